/*
 * Describes the detected GPU and the encoders and Whisper backend that go with it. When nothing is
 * known, CpuOnly is used in its place.
 */
namespace AiVideoCutty.Models;

public enum GpuVendor { Nvidia, Amd, Intel, Apple, Unknown }

public sealed record GpuInfo(GpuVendor Vendor, string Name, int? VramMb)
{
    /// <summary>
    /// Example: a Nvidia card named X with 8192 MB gives "X (Nvidia, 8192 MB)". A null VramMb
    /// leaves out the size.
    /// </summary>
    public string Display => VramMb is { } mb ? $"{Name} ({Vendor}, {mb} MB)" : $"{Name} ({Vendor})";
}

public enum WhisperBackend { Cpu, Cuda, CoreML }

public sealed record HardwareCapabilities(
    GpuInfo? Gpu,
    IReadOnlyList<string> FfmpegHardwareEncoders,
    WhisperBackend WhisperBackend)
{
    public static HardwareCapabilities CpuOnly { get; } = new(null, Array.Empty<string>(), WhisperBackend.Cpu);
}
