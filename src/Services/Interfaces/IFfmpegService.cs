using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IFfmpegService
{
    bool IsAvailable { get; }
    /// <summary>
    /// The hardware encoders (NVENC, QSV, AMF, VAAPI, VideoToolbox) this ffmpeg offers.
    /// </summary>
    Task<IReadOnlyList<string>> ListAvailableEncodersAsync(CancellationToken ct = default);
    Task ExecuteAsync(FfmpegCommand command, IProgress<double>? progress = null,
        IProgress<string>? output = null, CancellationToken ct = default);
    Task<VideoMetadata> ProbeMetadataAsync(string path, CancellationToken ct = default);
    Task ExtractFrameAsync(string videoPath, TimeSpan position, string outputPath, CancellationToken ct = default);
}

public interface IFfmpegDownloadService
{
    /// <summary>
    /// ffmpeg or ffprobe: the downloaded copy if there is one, else the one on PATH, else null.
    /// </summary>
    string? FindExecutable(string name);
    Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default);
}
