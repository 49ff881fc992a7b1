using System.Diagnostics;
using AiVideoCutty.Models;
using NLog;

namespace AiVideoCutty.Services.Hardware;

/// <summary>
/// Linux GPU probe. Tries nvidia-smi first (NVIDIA cards), falls back to
/// lspci parsing for AMD / Intel iGPU / Intel Arc. No app-level timeout
/// — caller controls cancellation via the supplied CancellationToken.
/// </summary>
public sealed class LinuxGpuDetector : IGpuDetectionService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Order matters. lspci also lists NVIDIA cards but gives no VRAM, so nvidia-smi is tried first
    /// to get the memory size.
    /// </summary>
    public async Task<GpuInfo?> DetectAsync(CancellationToken ct = default)
    {
        // Try NVIDIA first — nvidia-smi is fast.
        var nvidia = await TryNvidiaSmiAsync(ct);
        if (nvidia is not null) return nvidia;

        // Fall back to lspci for AMD / Intel iGPU / Intel Arc detection.
        var pci = await TryLspciAsync(ct);
        if (pci is not null) return pci;

        // No GPU detectable — caller treats as CPU-only.
        return null;
    }

    /// <summary>
    /// nvidia-smi query: returns GPU name + total memory MB on success.
    /// Returns null on any failure (binary missing, driver missing, non-zero exit).
    /// </summary>
    private static async Task<GpuInfo?> TryNvidiaSmiAsync(CancellationToken ct)
    {
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=name,memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(info);
            if (proc is null) return null;

            // Both streams are drained concurrently before waiting for exit, so neither pipe can
            // fill and stall nvidia-smi.
            var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errorTask = proc.StandardError.ReadToEndAsync(ct);
            var output = await outputTask;
            // Cancellation is not matched by the Win32Exception/FileNotFoundException filter. It
            // lands in the general catch, is logged as a warning and returns null.
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode != 0) return null;

            // Output: "NVIDIA GeForce RTX 3060, 12288\n"
            var line = output.Split('\n').FirstOrDefault()?.Trim();
            if (string.IsNullOrEmpty(line)) return null;

            // "NVIDIA GeForce RTX 3060, 12288" splits into name "NVIDIA GeForce RTX 3060" and
            // 12288 MB.
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            var name = parts.Length > 0 ? parts[0] : "NVIDIA GPU";
            // VRAM stays null when the second field is missing or not an integer.
            int? vramMb = parts.Length > 1 && int.TryParse(parts[1], out var v) ? v : null;

            return new GpuInfo(GpuVendor.Nvidia, name, vramMb);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                    or FileNotFoundException)
        {
            // nvidia-smi not installed or driver not loaded — fall through to lspci.
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure also yields null, so DetectAsync still moves on to lspci.
            Logger.Warn(ex, "nvidia-smi probe failed");
            return null;
        }
    }

    /// <summary>
    /// lspci parse: looks for VGA/3D controller entries, classifies vendor by name.
    /// </summary>
    private static async Task<GpuInfo?> TryLspciAsync(CancellationToken ct)
    {
        try
        {
            // -mm gives machine-readable quoted fields. Only case-insensitive substring matching
            // is applied to them.
            var info = new ProcessStartInfo
            {
                FileName = "lspci",
                Arguments = "-mm",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(info);
            if (proc is null) return null;

            var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errorTask = proc.StandardError.ReadToEndAsync(ct);
            var output = await outputTask;
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode != 0) return null;

            foreach (var line in output.Split('\n'))
            {
                // Only lines containing "VGA" or "3D controller" are considered GPUs.
                if (!line.Contains("VGA", StringComparison.OrdinalIgnoreCase) &&
                    !line.Contains("3D controller", StringComparison.OrdinalIgnoreCase))
                    continue;

                var trimmed = line.Trim();
                // Checks run in order NVIDIA, AMD/Radeon, Intel. A line matching more than one
                // takes the first vendor.
                var vendor = trimmed.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                    ? GpuVendor.Nvidia
                    : trimmed.Contains("AMD", StringComparison.OrdinalIgnoreCase)
                      || trimmed.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                    ? GpuVendor.Amd
                    : trimmed.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                    ? GpuVendor.Intel
                    : GpuVendor.Unknown;

                // The first matching device is returned, so with both an integrated and a discrete
                // GPU the one lspci lists first wins. The whole trimmed line becomes the name, and
                // VRAM is unknown.
                return new GpuInfo(vendor, trimmed, null);
            }

            // No VGA device found, despite lspci succeeding.
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                    or FileNotFoundException)
        {
            // lspci not installed — minimal Linux container.
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "lspci probe failed");
            return null;
        }
    }
}
