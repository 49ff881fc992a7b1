/*
 * Backs the chat pane. A typed message with optional images is added to the shared log and sent to
 * the AI service with the open file's metadata, tracks, companion subtitles and hardware, and the
 * streamed reply grows in a new log entry. After a successful stream, the parsed actions run one
 * after another: player commands, ffmpeg jobs and transcriptions. IsBusy covers the whole send,
 * IsThinking the wait for the first token, and IsProcessing a running job with FfmpegProgress and
 * ProgressLabel. One cancellation token spans both streaming and actions.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Hardware;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Subtitle;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AiVideoCutty.ViewModels;

/// <summary>
/// An image waiting to be sent, with its thumbnail.
/// </summary>
public sealed class ChatAttachment
{
    public ChatAttachment(AiImage image)
    {
        Image = image;
        // The base64 text is decoded only to build a 112-pixel-high thumbnail, while Image keeps
        // the original for sending. Invalid base64 makes the constructor throw.
        using var stream = new MemoryStream(Convert.FromBase64String(image.Base64));
        Thumbnail = Bitmap.DecodeToHeight(stream, 112);
    }

    public AiImage Image { get; }
    public Bitmap Thumbnail { get; }
}

/// <summary>
/// The chat: sends the message with the current video's context, streams the reply into the log,
/// then runs the actions the reply carries.
/// </summary>
public sealed partial class ChatViewModel : ViewModelBase
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IAiService _ai;
    private readonly ILogService _log;
    private readonly INotificationService _notifications;
    private readonly ILocalizationService _loc;
    private readonly IVlcService _vlc;
    private readonly IFfmpegService _ffmpeg;
    private readonly IWhisperService _whisper;
    private readonly IFrameCaptureService _frames;
    private readonly ISubtitleService _subtitles;
    private readonly HardwareCapabilitiesHolder _hardware;

    [ObservableProperty]
    private string _inputText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isThinking;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _ffmpegProgress;

    [ObservableProperty]
    private string _progressLabel = string.Empty;

    public ChatViewModel(IAiService ai, ILogService log, INotificationService notifications,
        ILocalizationService loc, PlayerViewModel player, IVlcService vlc, IFfmpegService ffmpeg,
        IWhisperService whisper, IFrameCaptureService frames, ISubtitleService subtitles,
        HardwareCapabilitiesHolder hardware)
    {
        _ai = ai;
        _log = log;
        _notifications = notifications;
        _loc = loc;
        Player = player;
        _vlc = vlc;
        _ffmpeg = ffmpeg;
        _whisper = whisper;
        _frames = frames;
        _subtitles = subtitles;
        _hardware = hardware;
        // HasAttachments is computed, so its change is raised by hand whenever the pending list
        // changes.
        PendingAttachments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAttachments));
    }

    public PlayerViewModel Player { get; }
    public ObservableCollection<ChatMessage> Messages => _log.Messages;
    public ObservableCollection<ChatAttachment> PendingAttachments { get; } = new();
    public bool HasAttachments => PendingAttachments.Count > 0;

    /// <summary>
    /// IncludeCancelCommand also generates a cancel command that cancels the ct passed here.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SendAsync(CancellationToken ct)
    {
        var text = InputText.Trim();
        if (text.Length == 0) return;

        // The pending images are copied before the list is cleared, so captures made during the
        // reply go with the next message.
        var attachments = PendingAttachments.ToList();
        var images = attachments.Select(a => a.Image).ToList();
        var userEntry = new ChatMessage { Role = "user", Content = text };
        // The log entry shows only thumbnails; the full images go to the service.
        foreach (var a in attachments) userEntry.Images.Add(a.Thumbnail);
        Messages.Add(userEntry);
        InputText = string.Empty;
        PendingAttachments.Clear();

        IsBusy = true;
        IsThinking = true;
        try
        {
            // Actions run only when streaming finished without error. A cancel anywhere lands in
            // the catch below, and the finally clears every busy flag even when an action was
            // mid-run.
            if (await StreamReplyAsync(text, images, ct))
                await RunActionsAsync(_ai.ParseLastResponse(), ct);
        }
        catch (OperationCanceledException)
        {
            _log.Info(_loc["Chat.Cancelled"]);
        }
        finally
        {
            IsThinking = false;
            IsProcessing = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Streams the reply into a new log entry. False when the request failed.
    /// </summary>
    private async Task<bool> StreamReplyAsync(string text, IReadOnlyList<AiImage> images, CancellationToken ct)
    {
        var path = Player.CurrentFilePath;
        // The file must still exist on disk for any file context to be sent; otherwise every file
        // argument is null.
        var hasFile = !string.IsNullOrEmpty(path) && File.Exists(path);
        VideoMetadata? metadata = null;
        if (hasFile && _ffmpeg.IsAvailable)
        {
            // A failed probe is logged and the request goes ahead without metadata; only
            // cancellation stops it.
            try { metadata = await _ffmpeg.ProbeMetadataAsync(path!, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Logger.Warn(ex, "Probe for the chat context failed"); }
        }

        ChatMessage? reply = null;
        try
        {
            await foreach (var token in _ai.StreamResponseAsync(
                text, images.Count > 0 ? images : null,
                hasFile ? path : null,
                hasFile ? _vlc.CurrentPosition : null,
                metadata,
                hasFile ? _vlc.GetAudioTracks() : null,
                hasFile ? _vlc.GetSubtitleTracks() : null,
                hasFile ? _subtitles.FindCompanionFiles(path!) : null,
                _whisper.IsModelDownloaded(),
                _hardware.Value,
                ct))
            {
                // The reply entry is created on the first token, which also ends the thinking
                // state. If no token arrives, no empty entry is added, yet the method still
                // returns true.
                if (reply is null)
                {
                    IsThinking = false;
                    reply = new ChatMessage { Role = "assistant" };
                    Messages.Add(reply);
                }
                reply.Content += token;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error(ex, "AI request failed");
            // Request failures end here and return false, so no actions run; cancellation passes
            // through to SendAsync.
            Fail(_loc.Get("Chat.RequestFailed", ex.Message));
            return false;
        }
    }

    private async Task RunActionsAsync(IReadOnlyList<ExecutableAction> actions, CancellationToken ct)
    {
        foreach (var action in actions)
        {
            // Checked between actions, so cancelling stops the rest. A failed action does not stop
            // them, since RunWithProgressAsync reports it and returns.
            ct.ThrowIfCancellationRequested();
            // Case order matters: a player command with no open file is rejected first. A player
            // or ffmpeg action with a null payload matches no case and is skipped silently, as is
            // any other kind.
            switch (action.Kind)
            {
                case ActionKind.Vlc when string.IsNullOrEmpty(Player.CurrentFilePath):
                    Fail(_loc["Chat.NoFile"]);
                    break;
                case ActionKind.Vlc when action.Vlc is { } nav:
                    _vlc.ExecuteNavCommand(nav);
                    // Player state is re-read after the command so the view reflects what the
                    // command changed.
                    Player.SyncStateFromVlc();
                    _log.Command($"VLC: {nav.Action}");
                    break;
                case ActionKind.Ffmpeg when action.Ffmpeg is { } command:
                    await RunFfmpegAsync(command, ct);
                    break;
                case ActionKind.Transcribe:
                    await TranscribeAsync(action.Language, ct);
                    break;
            }
        }
    }

    private async Task RunFfmpegAsync(FfmpegCommand command, CancellationToken ct)
    {
        // Both checks report and return without throwing, so later actions still run.
        if (string.IsNullOrEmpty(command.InputPath))
        {
            Fail(_loc["Chat.NoFile"]);
            return;
        }
        if (!_ffmpeg.IsAvailable)
        {
            Fail(_loc["Chat.FfmpegMissing"]);
            return;
        }
        // The logged line shows the paths and arguments but not the extra flags ExecuteAsync adds.
        _log.Command($"ffmpeg -i \"{command.InputPath}\" {command.Arguments} \"{command.OutputPath}\"");
        await RunWithProgressAsync(command.Description, async () =>
        {
            // The Progress is created on the calling thread, so each report is posted back to its
            // context before FfmpegProgress changes.
            await _ffmpeg.ExecuteAsync(command, new Progress<double>(p => FfmpegProgress = p), null, ct);
            return _loc.Get("Chat.FfmpegDone", command.OutputPath);
        });
    }

    private async Task TranscribeAsync(string language, CancellationToken ct)
    {
        var path = Player.CurrentFilePath;
        if (string.IsNullOrEmpty(path))
        {
            Fail(_loc["Chat.NoFile"]);
            return;
        }
        if (!_whisper.IsModelDownloaded())
        {
            Fail(_loc["Chat.WhisperModelMissing"]);
            return;
        }
        _log.Command($"Whisper: {path} ({language})");
        await RunWithProgressAsync(_loc["Chat.Transcribing"], async () =>
        {
            // Created before Task.Run, so its callbacks go to this thread's context and not the
            // worker's.
            var progress = new Progress<ProgressUpdate>(u =>
            {
                FfmpegProgress = u.Fraction;
                ProgressLabel = u.Label;
            });
            // Whisper decodes on the calling thread, so it runs off the UI thread.
            var srt = await Task.Run(() => _whisper.TranscribeAsync(path, language, null, progress, ct), ct);
            // The text returned by the whisper service goes into the done message as it stands.
            return _loc.Get("Chat.TranscriptionDone", srt);
        });
    }

    /// <summary>
    /// Shows the progress bar while the work runs, then its result or its failure.
    /// </summary>
    private async Task RunWithProgressAsync(string label, Func<Task<string>> work)
    {
        // The bar resets to 0 and takes the label before the work starts.
        IsProcessing = true;
        FfmpegProgress = 0;
        ProgressLabel = label;
        try
        {
            var done = await work();
            _log.Info(done);
            _notifications.ShowSuccess(done);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures become a log line and a notification and are swallowed. Cancellation is
            // rethrown so the whole send stops, while the finally still hides the bar.
            Logger.Error(ex, "Action failed");
            Fail(_loc.Get("Chat.ActionFailed", ex.Message));
        }
        finally
        {
            IsProcessing = false;
            ProgressLabel = string.Empty;
        }
    }

    /// <summary>
    /// Every user-visible error in the chat goes to both the log and an error notification.
    /// </summary>
    private void Fail(string message)
    {
        _log.Error(message);
        _notifications.ShowError(message);
    }

    [RelayCommand]
    private async Task CaptureFrameAsync()
    {
        var path = Player.CurrentFilePath;
        if (string.IsNullOrEmpty(path))
        {
            // Unlike the send path, a missing file here shows only an info notification and adds
            // nothing to the log.
            _notifications.ShowInfo(_loc["Chat.NoFile"]);
            return;
        }
        try
        {
            // Every returned image is queued as a pending attachment; any exception is logged and
            // reported.
            foreach (var image in await _frames.CaptureCurrentFrameAsync(path, _vlc.CurrentPosition))
                PendingAttachments.Add(new ChatAttachment(image));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Frame capture failed");
            Fail(_loc.Get("Chat.ActionFailed", ex.Message));
        }
    }

    public async Task AddDroppedImagesAsync(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            // A path that does not load as an image returns null and is skipped without a message.
            if (await _frames.LoadImageFileAsync(path) is { } image)
                PendingAttachments.Add(new ChatAttachment(image));
        }
    }

    /// <summary>
    /// Removing an attachment raises CollectionChanged, which refreshes HasAttachments.
    /// </summary>
    [RelayCommand]
    private void RemoveAttachment(ChatAttachment attachment) => PendingAttachments.Remove(attachment);
}
