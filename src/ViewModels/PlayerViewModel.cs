/*
 * Exposes an IVlcService as bindable player state for an Avalonia view. Commands call the service,
 * and service events, posted to the UI thread, update the play state, position, duration and their
 * formatted text. Property change handlers send volume, seek and track choices back to the
 * service. _isSyncing stops that write-back while state is read from the engine, and _isSeeking
 * keeps position updates from turning into seeks. The engine's Playing and Paused handlers are
 * attached on the first OpenFile; after that, each Playing event reloads the track lists.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using AiVideoCutty.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using AiVideoCutty.Services.Interfaces;

namespace AiVideoCutty.ViewModels;

public sealed partial class PlayerViewModel : ViewModelBase
{
    private readonly IVlcService _vlcService;

    public LibVLC? LibVLC => _vlcService.LibVLC;
    public MediaPlayer? MediaPlayer => _vlcService.MediaPlayer;

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private TimeSpan _currentPosition;

    [ObservableProperty]
    private TimeSpan _duration;

    /// <summary>
    /// Playback position as a fraction of Duration: for example, 15 minutes into a 60-minute file
    /// gives 0.25.
    /// </summary>
    [ObservableProperty]
    private double _seekPosition;

    [ObservableProperty]
    private int _volume = 80;

    [ObservableProperty]
    private string _currentFilePath;

    [ObservableProperty]
    private string _positionText = "00:00:00";

    [ObservableProperty]
    private string _durationText = "00:00:00";

    [ObservableProperty]
    private bool _hasTracks;

    [ObservableProperty]
    private TrackInfo _selectedAudioTrack;

    [ObservableProperty]
    private TrackInfo _selectedSubtitleTrack;

    /// <summary>
    /// Set while SeekPosition is being written, so OnSeekPositionChanged ignores writes that come
    /// from playback updates.
    /// </summary>
    private bool _isSeeking;
    /// <summary>
    /// Set only inside SyncStateFromVlc, so the change handlers don't send engine-read values back
    /// to the engine.
    /// </summary>
    private bool _isSyncing;
    private bool _eventsAttached;

    public ObservableCollection<TrackInfo> AudioTracks { get; } = [];
    public ObservableCollection<TrackInfo> SubtitleTracks { get; } = [];

    public static IValueConverter PlayPauseConverter { get; } = new PlayPauseIconConverter();

    private sealed class PlayPauseIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true shows the pause glyph; false, null or any other value shows play.
            return value is true ? "⏸" : "▶";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public PlayerViewModel(IVlcService vlcService)
    {
        _vlcService = vlcService;
        _vlcService.PositionChanged += OnPositionChanged;
        _vlcService.MediaEnded += OnMediaEnded;
    }

    /// <summary>
    /// Deferred VLC event attachment.
    /// </summary>
    private void EnsureVlcEvents()
    {
        // Runs once, so repeated OpenFile calls never add duplicate handlers.
        if (_eventsAttached) return;
        _eventsAttached = true;

        _vlcService.MediaPlayer.Playing += (_, __) =>
        {
            Dispatcher.UIThread.Post(RefreshTracks, DispatcherPriority.Background);
            // Play and Pause take effect after they return, so the engine's events keep IsPlaying
            // true to what it does.
            Dispatcher.UIThread.Post(() => IsPlaying = true);
        };
        _vlcService.MediaPlayer.Paused += (_, __) => Dispatcher.UIThread.Post(() => IsPlaying = false);
    }

    [RelayCommand]
    private void PlayPause()
    {
        if (IsPlaying)
            _vlcService.Pause();
        else
            _vlcService.Play();
        // Reads the service state right after the call, and the engine's Playing or Paused events
        // correct it later if needed.
        IsPlaying = _vlcService.IsPlaying;
    }

    [RelayCommand]
    private void Stop()
    {
        _vlcService.Stop();
        IsPlaying = false;
    }

    [RelayCommand]
    private void Forward() => _vlcService.Forward(TimeSpan.FromSeconds(10));

    [RelayCommand]
    private void Rewind() => _vlcService.Rewind(TimeSpan.FromSeconds(10));

    public void OpenFile(string filePath)
    {
        try
        {
            EnsureVlcEvents();
            CurrentFilePath = filePath;
            _vlcService.OpenFile(filePath);
            _vlcService.SetVolume(Volume);
            // Set before the engine reports Playing, which then confirms it through the handler
            // above.
            IsPlaying = true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to open file in VLC: {FilePath}", filePath);
            // Rethrows after logging, so the caller still sees the failure.
            throw;
        }
    }

    public void SyncStateFromVlc()
    {
        // The finally block clears the flag even if a read throws, so later user changes are not
        // silently dropped.
        _isSyncing = true;
        try
        {
            Volume = _vlcService.MediaPlayer.Volume;
            IsPlaying = _vlcService.IsPlaying;

            var audioId = _vlcService.CurrentAudioTrackId;
            // Gives null when the engine's track id is not in the current list.
            SelectedAudioTrack = AudioTracks.FirstOrDefault(t => t.Id == audioId);

            var subId = _vlcService.CurrentSubtitleTrackId;
            SelectedSubtitleTrack = SubtitleTracks.FirstOrDefault(t => t.Id == subId);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    private void RefreshTracks()
    {
        // Both lists are rebuilt on every Playing event, so they follow the currently loaded
        // media.
        AudioTracks.Clear();
        SubtitleTracks.Clear();

        foreach (var track in _vlcService.GetAudioTracks())
            AudioTracks.Add(track);

        foreach (var track in _vlcService.GetSubtitleTracks())
            SubtitleTracks.Add(track);

        // True when at least one audio or subtitle track exists.
        HasTracks = AudioTracks.Count > 0 || SubtitleTracks.Count > 0;

        // This runs without _isSyncing, so the selection is also set on the engine. The engine's
        // current track is kept: VLC lists "Disable" first, and selecting it would mute the file.
        if (AudioTracks.Count > 0)
            SelectedAudioTrack = AudioTracks.FirstOrDefault(t => t.Id == _vlcService.CurrentAudioTrackId) ?? AudioTracks[0];

        if (SubtitleTracks.Count > 0)
            SelectedSubtitleTrack = SubtitleTracks.FirstOrDefault(t => t.Id == _vlcService.CurrentSubtitleTrackId) ?? SubtitleTracks[0];
    }

    private void OnPositionChanged(object sender, TimeSpan position)
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentPosition = position;
            Duration = _vlcService.Duration;
            PositionText = position.ToString(@"hh\:mm\:ss");
            DurationText = Duration.ToString(@"hh\:mm\:ss");

            // The SeekPosition write triggers OnSeekPositionChanged, which returns because
            // _isSeeking is set. The Ticks check avoids dividing by zero before the duration is
            // known.
            if (!_isSeeking && Duration.Ticks > 0)
            {
                _isSeeking = true;
                SeekPosition = (double)position.Ticks / Duration.Ticks;
                _isSeeking = false;
            }
        });
    }

    private void OnMediaEnded(object sender, EventArgs e)
    {
        // Posted because the event may arrive off the UI thread.
        Dispatcher.UIThread.Post(() => IsPlaying = false);
    }

    // --- Property change handlers ---

    partial void OnSeekPositionChanged(double value)
    {
        // Skips writes that come from position updates, and any seek while Duration is still zero.
        if (_isSeeking || Duration.TotalSeconds <= 0) return;
        _isSeeking = true;
        // A slider value of 0.25 with a 40-minute Duration seeks to 10 minutes.
        _vlcService.Seek(TimeSpan.FromTicks((long)(value * Duration.Ticks)));
        _isSeeking = false;
    }

    partial void OnVolumeChanged(int value)
    {
        // Volumes read in SyncStateFromVlc are not written back.
        if (_isSyncing) return;
        _vlcService.SetVolume(value);
    }

    partial void OnSelectedAudioTrackChanged(TrackInfo value)
    {
        if (_isSyncing) return;
        // A null selection, such as an id that SyncStateFromVlc could not find, sends nothing to
        // the engine.
        if (value != null) _vlcService.SetAudioTrack(value.Id);
    }

    partial void OnSelectedSubtitleTrackChanged(TrackInfo value)
    {
        if (_isSyncing) return;
        // Same rules as the audio handler, applied to the subtitle track.
        if (value != null) _vlcService.SetSubtitleTrack(value.Id);
    }
}
