/*
 * Assembles the system prompt as plain text in two parts. The first is fixed instructions that
 * teach the model the action block format. The second is a context section: the open file, the
 * player state, the available tracks, the Whisper model and the hardware. Optional inputs that are
 * null or empty are left out or replaced by a plain statement, so every section is always present.
 */
using System.Globalization;
using System.Text;
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Ai;

/// <summary>
/// Builds the system prompt: the assistant's role, the action format that CommandParser reads,
/// and the context of the current video.
/// </summary>
public static class SystemPromptBuilder
{
    public static string Build(
        string? currentFilePath,
        TimeSpan? currentPosition,
        VideoMetadata? metadata,
        IReadOnlyList<TrackInfo>? vlcAudioTracks,
        IReadOnlyList<TrackInfo>? vlcSubtitleTracks,
        IReadOnlyList<string>? pendingCompanionFiles,
        bool whisperModelDownloaded,
        HardwareCapabilities? hardware)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are the assistant of a video editing program. You help the user cut, convert and navigate the current video.");
        // The tag, field names and values written here must stay in step with CommandParser's
        // pattern and switch. A field renamed here gives actions the parser skips.
        sb.AppendLine("To act, put each action in a fenced code block tagged `action`, holding one JSON object or an array of them:");
        sb.AppendLine("```action");
        sb.AppendLine("{\"type\":\"ffmpeg\",\"args\":\"-ss 00:00:10 -to 00:00:20 -c copy\",\"output\":\"clip.mp4\",\"description\":\"Cut 10-20 s\"}");
        sb.AppendLine("```");
        // These rules describe how CommandParser fills in a missing input and places a relative
        // output beside it.
        sb.AppendLine("- ffmpeg: \"args\" go between the input and the output; the input is the current file unless \"input\" names another; a relative \"output\" is written beside the input.");
        sb.AppendLine("- vlc: {\"type\":\"vlc\",\"action\":\"seek\",\"position\":\"00:01:30\"}; \"forward\" or \"rewind\" with \"seconds\"; \"play\", \"pause\", \"stop\"; \"volume\" with \"percent\" (0-100); \"audio_track\" or \"subtitle_track\" with \"track\" (a track id listed below).");
        sb.AppendLine("- transcribe: {\"type\":\"transcribe\",\"language\":\"auto\"} writes an .srt subtitle file beside the current file with Whisper.");
        sb.AppendLine("Explain briefly what you do. Do not invent files or tracks that are not listed.");
        sb.AppendLine();
        sb.AppendLine("## Context");

        // With no file open, the position, metadata, tracks and companion files are not reported,
        // even if they are passed.
        if (string.IsNullOrEmpty(currentFilePath))
        {
            sb.AppendLine("No file is open in the player.");
        }
        else
        {
            sb.AppendLine($"Current file: {currentFilePath}");
            if (currentPosition is { } pos)
                sb.AppendLine($"Player position: {pos:hh\\:mm\\:ss\\.fff}");
            if (metadata is not null)
            {
                // The invariant culture prints the frame rate with a dot, such as 29.97, under
                // every locale.
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"Duration: {metadata.Duration:hh\\:mm\\:ss\\.fff}; video: {metadata.Width}x{metadata.Height}, {metadata.FrameRate} fps, codec {metadata.VideoCodec ?? "none"}; audio codec {metadata.AudioCodec ?? "none"}"));
                sb.AppendLine($"Streams: {metadata.VideoStreams} video, {metadata.AudioStreams} audio, {metadata.SubtitleStreams} subtitle");
            }
            // Tracks are listed as "id = name", so the model can quote an id in an audio_track or
            // subtitle_track action.
            AppendTracks(sb, "Audio tracks", vlcAudioTracks);
            AppendTracks(sb, "Subtitle tracks", vlcSubtitleTracks);
            if (pendingCompanionFiles is { Count: > 0 })
                sb.AppendLine("Subtitle files beside the video: " + string.Join(", ", pendingCompanionFiles));
        }

        // Reported even with no file open, so the model can warn the user before a transcribe
        // action.
        sb.AppendLine(whisperModelDownloaded
            ? "The Whisper model is present: transcription is possible."
            : "The Whisper model is not downloaded: tell the user to download it in the settings before transcribing.");

        // A null hardware argument counts as CPU only, which makes the prompt suggest software
        // encoders.
        var hw = hardware ?? HardwareCapabilities.CpuOnly;
        sb.AppendLine($"GPU: {hw.Gpu?.Display ?? "none (CPU only)"}");
        sb.AppendLine(hw.FfmpegHardwareEncoders.Count > 0
            ? "FFmpeg hardware encoders: " + string.Join(", ", hw.FfmpegHardwareEncoders)
            : "FFmpeg hardware encoders: none; use software encoders such as libx264.");
        return sb.ToString();
    }

    private static void AppendTracks(StringBuilder sb, string label, IReadOnlyList<TrackInfo>? tracks)
    {
        // A null or empty list adds no line at all.
        if (tracks is not { Count: > 0 }) return;
        sb.AppendLine($"{label}: " + string.Join(", ", tracks.Select(t => $"{t.Id} = {t.Name}")));
    }
}
