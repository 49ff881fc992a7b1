/*
 * Builds a list of at most two PNG AiImage values: an FFmpeg frame taken at the given position,
 * then a VLC snapshot of whatever the player is showing. Each capture goes to its own temp file,
 * is read as base64 and is then deleted. A failure in either capture is logged and that image is
 * left out, while cancellation always propagates. LoadImageFileAsync separately turns an image
 * file into an AiImage, choosing the media type from the extension.
 */
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services;

/// <summary>
/// Captures still frames of the current video at a given position for vision-AI input.
/// Uses FFmpeg's accurate single-frame seek and VLC's native snapshot
/// (the same frame the user is looking at). Both are best-effort —
/// a failure on one never blocks the chat request.
/// </summary>
public sealed class FrameCaptureService : IFrameCaptureService
{
    private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private static readonly Dictionary<string, string> ImageMediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".webp"] = "image/webp",
        [".gif"] = "image/gif"
    };

    private readonly IFfmpegService _ffmpeg;
    private readonly IVlcService _vlc;

    public FrameCaptureService(IFfmpegService ffmpeg, IVlcService vlc)
    {
        _ffmpeg = ffmpeg;
        _vlc = vlc;
    }

    public async Task<IReadOnlyList<AiImage>> CaptureCurrentFrameAsync(
        string videoPath, TimeSpan position, CancellationToken ct = default)
    {
        // An empty path returns no images, and neither capture is attempted.
        if (string.IsNullOrEmpty(videoPath))
            return [];

        // The list order is fixed: the FFmpeg frame, when present, always comes before the VLC
        // snapshot.
        List<AiImage> images = new(2);

        // 1) FFmpeg — accurate seek, consistent decode settings.
        if (_ffmpeg.IsAvailable)
        {
            // A GUID in the name keeps concurrent captures from sharing a temp file.
            string temp = Path.Combine(Path.GetTempPath(), $"iavc_frame_{Guid.NewGuid():N}.png");
            try
            {
                await _ffmpeg.ExtractFrameAsync(videoPath, position, temp, ct);
                // Success is judged by the file itself: a missing or empty output yields no image
                // without raising an error.
                var img = await TryReadAsImageAsync(temp, "image/png", ct);
                if (img is not null)
                    images.Add(img);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn(ex, "FFmpeg frame extraction failed for {Path}", videoPath);
            }
            finally
            {
                // The temp file is removed even when the capture was cancelled or failed.
                TryDelete(temp);
            }
        }

        // 2) VLC snapshot — exact frame shown on screen.
        string vlcTemp = Path.Combine(Path.GetTempPath(), $"iavc_snap_{Guid.NewGuid():N}.png");
        try
        {
            // The snapshot ignores videoPath and position; it takes whatever frame VLC currently
            // has on screen.
            bool taken = _vlc.TryTakeSnapshot(vlcTemp);
            if (taken)
                taken = await WaitForFileAsync(vlcTemp, ct);
            if (taken)
            {
                var img = await TryReadAsImageAsync(vlcTemp, "image/png", ct);
                if (img is not null)
                    images.Add(img);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn(ex, "VLC snapshot failed");
        }
        finally
        {
            TryDelete(vlcTemp);
        }

        return images;
    }

    public async Task<AiImage?> LoadImageFileAsync(string path, CancellationToken ct = default)
    {
        string ext = Path.GetExtension(path);
        // The extension, matched ignoring case, must be one of the five listed image types; a
        // ".bmp" file, for example, returns null before any read.
        if (!ImageMediaTypes.TryGetValue(ext, out string? mediaType))
            return null;
        if (!File.Exists(path))
            return null;
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(path, ct);
            if (bytes.Length == 0)
                return null;
            // Above 5 MiB (5,242,880 bytes) the image is only logged as large; it is still
            // returned.
            if (bytes.Length > 5 * 1024 * 1024)
                Logger.Warn("Dropped image is large ({Size} bytes): {Path}", bytes.Length, path);
            return new AiImage(Convert.ToBase64String(bytes), mediaType);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to load dropped image {Path}", path);
            return null;
        }
    }

    private static async Task<AiImage?> TryReadAsImageAsync(
        string path, string mediaType, CancellationToken ct)
    {
        if (!File.Exists(path))
            return null;
        byte[] bytes = await File.ReadAllBytesAsync(path, ct);
        return bytes.Length > 0 ? new AiImage(Convert.ToBase64String(bytes), mediaType) : null;
    }

    /// <summary>VLC snapshots land asynchronously; poll until the file exists and has
    /// a stable size (two identical non-zero reads in a row).</summary>
    private static async Task<bool> WaitForFileAsync(string path, CancellationToken ct)
    {
        long lastSize = -1;
        // Up to 20 polls spaced 100 ms apart, about two seconds in all. Success needs two equal
        // non-zero sizes, so it takes at least 200 ms.
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(100, ct);
            try
            {
                // Exceptions while reading the size, such as a file still being written, are
                // ignored and polling continues.
                if (!File.Exists(path)) continue;
                long size = new FileInfo(path).Length;
                if (size > 0 && size == lastSize)
                    return true;
                lastSize = size;
            }
            catch
            {
            }
        }
        return false;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
