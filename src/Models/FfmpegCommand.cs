namespace AiVideoCutty.Models;

/// <summary>
/// One FFmpeg run: ffmpeg -i InputPath Arguments OutputPath.
/// </summary>
public sealed class FfmpegCommand
{
    public string InputPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
