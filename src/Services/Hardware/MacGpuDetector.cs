/*
 * Finds the Mac's GPU by running system_profiler and scanning its text report. Returns null when
 * the tool is missing, fails, exits non-zero or reports no chipset.
 */
using System.Diagnostics;
using AiVideoCutty.Models;
using NLog;

namespace AiVideoCutty.Services.Hardware;

/// <summary>
/// macOS GPU probe through <c>system_profiler SPDisplaysDataType</c>: the first "Chipset Model"
/// and its "VRAM" line. Apple silicon reports no VRAM (memory is shared).
/// </summary>
public sealed class MacGpuDetector : IGpuDetectionService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public async Task<GpuInfo?> DetectAsync(CancellationToken ct = default)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "system_profiler",
                Arguments = "SPDisplaysDataType",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc is null) return null;
            // The whole output is read before waiting for exit, so a full stdout pipe cannot stall
            // the child process.
            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0) return null;

            string? name = null;
            int? vram = null;
            foreach (var raw in output.Split('\n'))
            {
                var line = raw.Trim();
                // Only the first chipset name is kept, and VRAM lines are considered only after it
                // has been found.
                if (name is null && line.StartsWith("Chipset Model:", StringComparison.Ordinal))
                    name = line["Chipset Model:".Length..].Trim();
                else if (name is not null && vram is null && line.StartsWith("VRAM", StringComparison.Ordinal))
                {
                    // "VRAM (Total): 4 GB" or "VRAM (Dynamic, Max): 1536 MB"
                    var parts = line[(line.IndexOf(':') + 1)..].Trim().Split(' ');
                    // Only a two-word value with an integer count is used, and the result is in
                    // MB: "4 GB" gives 4096, "1536 MB" gives 1536. Any other shape leaves vram
                    // null, so a later VRAM line can still fill it.
                    if (parts.Length == 2 && int.TryParse(parts[0], out var n))
                        vram = parts[1] == "GB" ? n * 1024 : n;
                }
            }
            // Without a chipset line there is no GpuInfo at all; a null vram is passed through as
            // is.
            return name is null ? null : new GpuInfo(GpuNames.Classify(name), name, vram);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // A missing system_profiler, seen as Win32Exception or FileNotFoundException, is
            // treated as no GPU without any log entry.
            return null;
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, is logged and also yields null, so
            // callers never see this method throw.
            Logger.Warn(ex, "system_profiler GPU probe failed");
            return null;
        }
    }
}
