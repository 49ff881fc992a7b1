/*
 * Defines the contract for a video playback service built on LibVLC: opening a file, transport and
 * seek controls, volume, audio and subtitle track selection, and snapshots. It raises events for
 * position updates and for the end of media. The underlying LibVLC and MediaPlayer objects are
 * exposed directly, and implementations must be disposed.
 */
using LibVLCSharp.Shared;
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IVlcService : IDisposable
{
    LibVLC LibVLC { get; }
    MediaPlayer MediaPlayer { get; }
    void OpenFile(string filePath);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void Forward(TimeSpan duration);
    void Rewind(TimeSpan duration);
    void SetVolume(int percent);
    TimeSpan CurrentPosition { get; }
    TimeSpan Duration { get; }
    bool IsPlaying { get; }
    event EventHandler<TimeSpan> PositionChanged;
    event EventHandler MediaEnded;

    // VLC navigation commands
    void ExecuteNavCommand(VlcNavCommand command);

    // Audio & Subtitle track selection
    IReadOnlyList<TrackInfo> GetAudioTracks();
    IReadOnlyList<TrackInfo> GetSubtitleTracks();
    int CurrentAudioTrackId { get; }
    int CurrentSubtitleTrackId { get; }
    void SetAudioTrack(int id);
    void SetSubtitleTrack(int id);
    bool TryTakeSnapshot(string outputPath);
}
