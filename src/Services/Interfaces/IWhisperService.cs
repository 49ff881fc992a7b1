/*
 * Contract for transcribing an audio file to text with Whisper, with optional plain or labeled
 * progress reporting and cancellation.
 */
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IWhisperService
{
    Task<string> TranscribeAsync(
        string audioFilePath,
        string language = "auto",
        IProgress<double>? progress = null,
        IProgress<ProgressUpdate>? labeledProgress = null,
        CancellationToken ct = default);
    bool IsModelDownloaded();
}
