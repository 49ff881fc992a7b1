/*
 * Produces chat images, captured from a video at a position or loaded from an image file;
 * ChatViewModel skips a null load.
 */
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IFrameCaptureService
{
    Task<IReadOnlyList<AiImage>> CaptureCurrentFrameAsync(string videoPath, TimeSpan position, CancellationToken ct = default);
    Task<AiImage?> LoadImageFileAsync(string path, CancellationToken ct = default);
}
