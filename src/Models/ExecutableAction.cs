namespace AiVideoCutty.Models;

public enum ActionKind { Ffmpeg, Vlc, Transcribe }

/// <summary>
/// One action read from the model's reply: an FFmpeg command, a VLC command or a transcription.
/// </summary>
public sealed class ExecutableAction
{
    public ActionKind Kind { get; init; }
    public FfmpegCommand? Ffmpeg { get; init; }
    public VlcNavCommand? Vlc { get; init; }
    public string Language { get; init; } = "auto";
}
