/*
 * Init-only values, set once when a file is probed. SystemPromptBuilder prints them into the
 * assistant's context and writes "none" for a missing codec.
 */
namespace AiVideoCutty.Models;

/// <summary>
/// What ffprobe tells of a media file.
/// </summary>
public sealed class VideoMetadata
{
    public TimeSpan Duration { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public string? VideoCodec { get; init; }
    public string? AudioCodec { get; init; }
    public int VideoStreams { get; init; }
    public int AudioStreams { get; init; }
    public int SubtitleStreams { get; init; }
}
