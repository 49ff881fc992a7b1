/*
 * Contracts for the chat model service and for turning reply text into runnable actions.
 */
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IAiService
{
    /// <summary>
    /// ChatViewModel appends each yielded string to one log entry and calls ParseLastResponse only
    /// after the stream ends without error.
    /// </summary>
    IAsyncEnumerable<string> StreamResponseAsync(
        string userMessage,
        IReadOnlyList<AiImage>? images,
        string? currentFilePath,
        TimeSpan? currentPosition,
        VideoMetadata? metadata = null,
        IReadOnlyList<TrackInfo>? vlcAudioTracks = null,
        IReadOnlyList<TrackInfo>? vlcSubtitleTracks = null,
        IReadOnlyList<string>? pendingCompanionFiles = null,
        bool whisperModelDownloaded = false,
        HardwareCapabilities? hardware = null,
        CancellationToken ct = default);

    IReadOnlyList<ExecutableAction> ParseLastResponse();
    void ClearConversation();
}

public interface ICommandParser
{
    IReadOnlyList<ExecutableAction> Parse(string text, string? currentFilePath);
}
