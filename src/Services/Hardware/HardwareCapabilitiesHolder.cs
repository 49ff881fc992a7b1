using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Hardware;

/// <summary>
/// Session-scoped singleton holding the cached hardware-detection result.
///
/// Design rationale: GPU capabilities don't change mid-session. The cache
/// eliminates per-request probe overhead.
///
/// Seeded with <see cref="HardwareCapabilities.CpuOnly"/> so callers never
/// see null on the first request.
/// </summary>
public sealed class HardwareCapabilitiesHolder
{
    /// <summary>
    /// Volatile so a value written by the detection thread is seen by readers on other threads
    /// without a lock.
    /// </summary>
    private volatile HardwareCapabilities _value = HardwareCapabilities.CpuOnly;

    public HardwareCapabilities Value
    {
        get => _value;
        set => _value = value;
    }
}
