using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Hardware;

public interface IGpuDetectionService
{
    /// <summary>
    /// The main GPU, or null when none is found.
    /// </summary>
    Task<GpuInfo?> DetectAsync(CancellationToken ct = default);
}
