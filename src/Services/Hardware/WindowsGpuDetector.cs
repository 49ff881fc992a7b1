using System.Management;
using System.Runtime.Versioning;
using AiVideoCutty.Models;
using NLog;

namespace AiVideoCutty.Services.Hardware;

/// <summary>
/// Windows GPU probe through WMI (Win32_VideoController). A discrete card is preferred over the
/// first adapter listed. AdapterRAM is a 32-bit field, so cards above 4 GB report at most 4095 MB.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsGpuDetector : IGpuDetectionService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public Task<GpuInfo?> DetectAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
            using var collection = searcher.Get();
            var gpus = new List<GpuInfo>();
            foreach (ManagementObject obj in collection)
            {
                using (obj)
                {
                    ct.ThrowIfCancellationRequested();
                    var name = obj["Name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    int? vram = obj["AdapterRAM"] is { } ram && Convert.ToInt64(ram) > 0
                        ? (int)(Convert.ToInt64(ram) / (1024 * 1024))
                        : null;
                    gpus.Add(new GpuInfo(GpuNames.Classify(name), name, vram));
                }
            }
            return gpus.FirstOrDefault(g => g.Vendor is GpuVendor.Nvidia or GpuVendor.Amd) ?? gpus.FirstOrDefault();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn(ex, "WMI GPU probe failed");
            return null;
        }
    }, ct);
}

internal static class GpuNames
{
    /// <summary>
    /// Vendor from an adapter name, checked in the same order as LinuxGpuDetector.
    /// </summary>
    public static GpuVendor Classify(string name) =>
        name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
        : name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
        : name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
        : name.Contains("Apple", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Apple
        : GpuVendor.Unknown;
}
