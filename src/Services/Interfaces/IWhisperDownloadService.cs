/*
 * Contract for downloading a Whisper model file and checking whether one is already present
 * locally.
 */
namespace AiVideoCutty.Services.Interfaces;

public interface IWhisperDownloadService
{
    Task DownloadModelAsync(string modelName = "ggml-base.bin", IProgress<double>? progress = null, CancellationToken ct = default);
    bool IsModelPresent(string? modelName = null);
}
