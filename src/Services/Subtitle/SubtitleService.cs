/*
 * Finds subtitle files that sit beside a video and share its base name.
 */
namespace AiVideoCutty.Services.Subtitle;

public sealed class SubtitleService : ISubtitleService
{
    private static readonly HashSet<string> SubtitleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".srt", ".ass", ".ssa", ".vtt", ".sub"
    };

    public IReadOnlyList<string> FindCompanionFiles(string videoPath)
    {
        var dir = Path.GetDirectoryName(videoPath);
        // A bare file name has no directory part and a missing folder cannot be listed, so both
        // give an empty list.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return [];
        var baseName = Path.GetFileNameWithoutExtension(videoPath);
        return Directory.EnumerateFiles(dir)
            .Where(f => SubtitleExtensions.Contains(Path.GetExtension(f)))
            .Where(f =>
            {
                var name = Path.GetFileNameWithoutExtension(f);
                // For movie.mkv this accepts movie.srt and movie.en.ass but not movie2.srt or
                // Movie.srt. The name test is ordinal, while the extension set ignores case.
                return name == baseName || name.StartsWith(baseName + ".", StringComparison.Ordinal);
            })
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }
}
