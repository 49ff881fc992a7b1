using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;

namespace AiVideoCutty.Services.Vlc;

/// <summary>
/// <c>IVlcService</c> implementation on top of LibVLCSharp.
///
/// LibVLCSharp's MediaPlayer fires its events (PositionChanged,
/// EndReached) on LibVLC's internal worker thread —
/// every event handler below re-marshals to <see cref="Dispatcher.UIThread"/>
/// before raising <c>PositionChanged</c> / <c>MediaEnded</c>, so UI
/// bindings are never driven off the UI thread.
/// </summary>
public sealed class VlcService : IVlcService, IDisposable
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly object _initLock = new();
    private Media? _currentMedia;
    private LibVLC? _libVLC;
    private MediaPlayer? _mediaPlayer;
    /// <summary>
    /// Volatile because both flags are read outside the lock on the fast path.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;

    /// <summary>
    /// Reading either property forces initialization. After Dispose it throws
    /// ObjectDisposedException.
    /// </summary>
    public LibVLC LibVLC => EnsureInitialized()._libVLC!;
    public MediaPlayer MediaPlayer => EnsureInitialized()._mediaPlayer!;

    public event EventHandler<TimeSpan>? PositionChanged;
    public event EventHandler? MediaEnded;

    /// <summary>
    /// Thread-safe double-checked-locking initializer. Called from
    /// OpenFile and from the property accessors (LibVLC, MediaPlayer),
    /// so the player is created lazily on first use.
    /// </summary>
    private VlcService EnsureInitialized()
    {
        if (_initialized) return this;
        lock (_initLock)
        {
            if (_initialized) return this;
            if (_disposed) throw new ObjectDisposedException(nameof(VlcService));

            // Must run before the LibVLC instance is constructed.
            Core.Initialize();

            var args = new List<string>
            {
                "--verbose=0",
                "--no-video-title-show",
            };

            if (OperatingSystem.IsLinux())
            {
                args.Add("--no-xlib");
            }

            _libVLC = new LibVLC(args.ToArray());
            _mediaPlayer = new MediaPlayer(_libVLC);

            // Time is read when the event fires and captured before posting, so subscribers get
            // that moment's value. Negative times are dropped.
            _mediaPlayer.PositionChanged += (_, _) =>
            {
                var t = _mediaPlayer!.Time;
                if (t < 0) return;
                var pos = TimeSpan.FromMilliseconds(t);
                RaiseOnUi(() => { PositionChanged?.Invoke(this, pos); });
            };
            _mediaPlayer.EndReached += (_, _) =>
            {
                RaiseOnUi(() => { MediaEnded?.Invoke(this, EventArgs.Empty); });
            };
            // Set last, inside the lock, so the unlocked fast path never sees true before the
            // player and its handlers exist.
            _initialized = true;
        }
        return this;
    }

    private static void RaiseOnUi(Action raise)
    {
        // Runs synchronously when already on the UI thread, otherwise posts to it.
        if (Dispatcher.UIThread.CheckAccess()) raise();
        else Dispatcher.UIThread.Post(raise);
    }

    public void OpenFile(string filePath)
    {
        EnsureInitialized();
        // The previous media is released before being replaced.
        _currentMedia?.Dispose();
        _currentMedia = new Media(_libVLC!, filePath);
        _mediaPlayer!.Play(_currentMedia);
    }

    public void Play()
    {
        // No-op until a file has been opened; other members that check for null are no-ops before
        // initialization.
        if (_currentMedia == null || _mediaPlayer == null) return;
        // LibVLC ignores Play on a player that has ended until it is stopped; stopped, it plays
        // the file again from the start.
        if (_mediaPlayer.State == VLCState.Ended) _mediaPlayer.Stop();
        _mediaPlayer.Play();
    }

    public void Pause() => _mediaPlayer?.Pause();
    public void Stop() => _mediaPlayer?.Stop();

    public void Seek(TimeSpan position)
    {
        if (_mediaPlayer == null) return;
        // Sub-millisecond parts are truncated.
        _mediaPlayer.Time = (long)position.TotalMilliseconds;
        // LibVLC reports no position for a seek while paused, so the new one is raised here.
        if (!_mediaPlayer.IsPlaying) RaiseOnUi(() => { PositionChanged?.Invoke(this, position); });
    }

    public void Forward(TimeSpan duration)
    {
        var target = CurrentPosition + duration;
        // Duration is zero while the length is unknown, so the target is not capped then.
        if (Duration > TimeSpan.Zero && target > Duration) target = Duration;
        Seek(target);
    }

    public void Rewind(TimeSpan duration)
    {
        var target = CurrentPosition - duration;
        if (target < TimeSpan.Zero) target = TimeSpan.Zero;
        Seek(target);
    }

    // Volume is capped at 0–100; clamp rather than throw on a stray value.
    public void SetVolume(int percent)
    {
        if (_mediaPlayer == null) return;
        _mediaPlayer.Volume = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// Negative player time is reported as zero.
    /// </summary>
    public TimeSpan CurrentPosition =>
        _mediaPlayer == null
            ? TimeSpan.Zero
            : TimeSpan.FromMilliseconds(Math.Max(0L, _mediaPlayer.Time));

    public TimeSpan Duration =>
        _mediaPlayer is { Length: > 0 }
            ? TimeSpan.FromMilliseconds(_mediaPlayer.Length)
            : TimeSpan.Zero;

    public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;

    // Exposes the player's audio / subtitle track lists; a track without
    // a name gets a numbered fallback label.
    public IReadOnlyList<TrackInfo> GetAudioTracks() =>
        _mediaPlayer?.AudioTrackDescription is { } list
            ? list.Select(t => new TrackInfo(t.Id, t.Name ?? $"Track {t.Id}")).ToList()
            : new List<TrackInfo>();

    public IReadOnlyList<TrackInfo> GetSubtitleTracks() =>
        _mediaPlayer?.SpuDescription is { } list
            ? list.Select(t => new TrackInfo(t.Id, t.Name ?? $"Subtitle {t.Id}")).ToList()
            : new List<TrackInfo>();

    // -1 when no player exists yet.
    public int CurrentAudioTrackId => _mediaPlayer?.AudioTrack ?? -1;
    /// <summary>
    /// These are the player's track ids, not positions in the lists above.
    /// </summary>
    public int CurrentSubtitleTrackId => _mediaPlayer?.Spu ?? -1;

    public void SetAudioTrack(int id) => _mediaPlayer?.SetAudioTrack(id);
    public void SetSubtitleTrack(int id) => _mediaPlayer?.SetSpu(id);

    // One-shot grab of the player's current frame to `outputPath`;
    // returns false when there is no player or the snapshot fails.
    public bool TryTakeSnapshot(string outputPath)
    {
        var player = _mediaPlayer;
        if (player == null) return false;
        try
        {
            // Stream 0; zero width and height keep the video's own size.
            return player.TakeSnapshot(0, outputPath, 0, 0);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "VLC TakeSnapshot failed");
            return false;
        }
    }

    // Single typed entry point for the player's mutating verbs.
    public void ExecuteNavCommand(VlcNavCommand command)
    {
        switch (command.Action)
        {
            case VlcAction.Play: Play(); break;
            case VlcAction.Pause: Pause(); break;
            case VlcAction.Stop: Stop(); break;
            // Seek, volume and track actions without their value do nothing. Forward and Rewind
            // default to 10 seconds.
            case VlcAction.Seek when command.SeekPosition is { } target: Seek(target); break;
            case VlcAction.Forward: Forward(TimeSpan.FromSeconds(command.OffsetSeconds ?? 10d)); break;
            case VlcAction.Rewind: Rewind(TimeSpan.FromSeconds(command.OffsetSeconds ?? 10d)); break;
            case VlcAction.SetVolume when command.VolumePercent is { } v: SetVolume(v); break;
            case VlcAction.SelectAudioTrack when command.TrackIndex is { } i: SetAudioTrack(i); break;
            case VlcAction.SelectSubtitleTrack when command.TrackIndex is { } i: SetSubtitleTrack(i); break;
        }
    }

    public void Dispose()
    {
        // Uses the same lock as EnsureInitialized, so disposal cannot interleave with lazy
        // creation. Repeat calls return early.
        lock (_initLock)
        {
            if (_disposed) return;
            _disposed = true;
            try { _mediaPlayer?.Stop(); } catch { /* player may already be torn down */ }
            // Media and player are disposed before the LibVLC instance that created them.
            _currentMedia?.Dispose();
            _mediaPlayer?.Dispose();
            _libVLC?.Dispose();
            // Null the fields so the null-checked members become no-ops
            // instead of touching disposed native objects.
            _currentMedia = null;
            _mediaPlayer = null;
            _libVLC = null;
            // With _disposed set, this sends the next EnsureInitialized call to
            // ObjectDisposedException instead of re-creating the player.
            _initialized = false;
        }
    }
}
