namespace AiVideoCutty.Services.Subtitle;

public interface ISubtitleService
{
    /// <summary>
    /// The subtitle files beside a video that share its base name, e.g. clip.srt or clip.en.srt.
    /// </summary>
    IReadOnlyList<string> FindCompanionFiles(string videoPath);
}
