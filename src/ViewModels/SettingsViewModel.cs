/*
 * Edits a working copy of the app settings and writes it back to the shared config object only on
 * Save. The language is the exception: it is applied and saved at once. LoadAsync must run first
 * (the window calls it when it opens) to fill the fields from IConfigService.Current and read the
 * status of Whisper, FFmpeg and Ollama. Ollama checks and pulls use the address typed on screen,
 * which is lent to the shared config for the duration of each call. The model and key fields
 * follow the chosen provider, and the per-provider model map keeps one model for each provider
 * across switches.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Ollama;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AiVideoCutty.ViewModels;

/// <summary>
/// The settings screen: provider, model and key, Ollama, the Whisper model, FFmpeg, language and
/// telemetry. Edits are held here until Save writes them to config.json.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigService _config;
    private readonly ILocalizationService _loc;
    private readonly IOllamaManagementService _ollama;
    private readonly IOllamaInstallService _ollamaInstall;
    private readonly IWhisperDownloadService _whisperDownload;
    private readonly IFfmpegDownloadService _ffmpegDownload;
    private readonly INotificationService _notifications;

    [ObservableProperty] private AiProviderType _activeProvider;
    [ObservableProperty] private string _model = string.Empty;
    [ObservableProperty] private string _apiKey = string.Empty;
    [ObservableProperty] private string _ollamaBaseUrl = string.Empty;
    [ObservableProperty] private string _ollamaStatus = string.Empty;
    [ObservableProperty] private bool _ollamaMissing;
    [ObservableProperty] private string? _selectedOllamaModel;
    [ObservableProperty] private string _pullModelName = string.Empty;
    [ObservableProperty] private string _pullStatus = string.Empty;
    [ObservableProperty] private string _whisperStatus = string.Empty;
    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty] private string _ffmpegStatus = string.Empty;
    [ObservableProperty] private bool _ffmpegMissing;
    /// <summary>
    /// Starts as "en". LoadAsync then copies the current language in, which calls
    /// OnLanguageChanged, but that handler returns at once because the value equals the current
    /// language.
    /// </summary>
    [ObservableProperty] private string _language = "en";
    [ObservableProperty] private bool _telemetryDisabled;

    public SettingsViewModel(IConfigService config, ILocalizationService loc,
        IOllamaManagementService ollama, IOllamaInstallService ollamaInstall,
        IWhisperDownloadService whisperDownload,
        IFfmpegDownloadService ffmpegDownload, INotificationService notifications)
    {
        _config = config;
        _loc = loc;
        _ollama = ollama;
        _ollamaInstall = ollamaInstall;
        _whisperDownload = whisperDownload;
        _ffmpegDownload = ffmpegDownload;
        _notifications = notifications;
    }

    public IReadOnlyList<string> Languages => _loc.AvailableLanguages;
    public ObservableCollection<string> OllamaModels { get; } = new();
    public string OllamaDownloadUrl => _ollamaInstall.DownloadUrl;

    /// <summary>
    /// Fills the screen from the saved config and reads the status of each part.
    /// </summary>
    public async Task LoadAsync()
    {
        var c = _config.Current;
        ActiveProvider = c.ActiveProvider;
        OllamaBaseUrl = c.OllamaBaseUrl;
        Language = _loc.CurrentLanguage;
        TelemetryDisabled = c.TelemetryDisabled;
        // Called directly because setting ActiveProvider above raises OnActiveProviderChanged only
        // when the value actually changes.
        LoadProviderFields();
        RefreshLocalStatus();
        await CheckOllamaAsync();
    }

    /// <summary>
    /// Switching provider reloads Model and ApiKey from the saved config, so unsaved edits made for
    /// the previous provider are replaced.
    /// </summary>
    partial void OnActiveProviderChanged(AiProviderType value) => LoadProviderFields();

    partial void OnLanguageChanged(string value)
    {
        if (string.IsNullOrEmpty(value) || value == _loc.CurrentLanguage) return;
        _loc.SetLanguage(value);
        RefreshLocalStatus();
        _ = CheckOllamaAsync();
        // Unlike the other fields, the language goes into the config and is saved straight away;
        // the save is not awaited.
        _config.Current.Language = value;
        _ = _config.SaveAsync();
    }

    private void LoadProviderFields()
    {
        var c = _config.Current;
        // The saved model for this provider comes first. If none is stored and this is the saved
        // active provider, ActiveModel is used; otherwise the field is empty. For example, with
        // Ollama saved as active, ActiveModel "llama3" and no Ollama entry in ProviderModels, the
        // field shows llama3.
        Model = c.ProviderModels.GetValueOrDefault(ActiveProvider)
            ?? (c.ActiveProvider == ActiveProvider ? c.ActiveModel : null) ?? string.Empty;
        ApiKey = GetKey(c, ActiveProvider) ?? string.Empty;
    }

    private void RefreshLocalStatus()
    {
        var model = _config.Current.WhisperModelName;
        WhisperStatus = _whisperDownload.IsModelPresent()
            ? _loc.Get("Settings.WhisperPresent", model)
            : _loc.Get("Settings.WhisperMissing", model);
        // The same lookup FfmpegService.IsAvailable makes, read once for the path as well.
        var ffmpegPath = _ffmpegDownload.FindExecutable("ffmpeg");
        FfmpegMissing = ffmpegPath is null;
        FfmpegStatus = ffmpegPath is null ? _loc["Settings.FfmpegMissing"] : _loc.Get("Settings.FfmpegFound", ffmpegPath);
    }

    /// <summary>
    /// OllamaManagementService reads its address from the config, so the edited address is lent
    /// to the config for the call and the saved one put back after it.
    /// </summary>
    private async Task WithEditedOllamaUrlAsync(Func<Task> call)
    {
        var saved = _config.Current.OllamaBaseUrl;
        _config.Current.OllamaBaseUrl = OllamaBaseUrl;
        try
        {
            await call();
        }
        finally
        {
            // Restored in finally, so a failing or cancelled call does not leave the unsaved
            // address in the shared config.
            _config.Current.OllamaBaseUrl = saved;
        }
    }

    [RelayCommand]
    private Task CheckOllamaAsync() => WithEditedOllamaUrlAsync(async () =>
    {
        try
        {
            OllamaModels.Clear();
            if (await _ollama.IsRunningAsync())
            {
                foreach (var m in await _ollama.ListLocalModelsAsync()) OllamaModels.Add(m);
                OllamaStatus = _loc.Get("Settings.OllamaRunning", OllamaModels.Count);
                OllamaMissing = false;
            }
            else
            {
                // When the server does not answer, the local install check separates "not
                // installed" from "installed but not running".
                OllamaMissing = !_ollamaInstall.IsInstalled();
                OllamaStatus = OllamaMissing ? _loc["Settings.OllamaNotInstalled"] : _loc["Settings.OllamaNotRunning"];
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a bad address, ends in an error status; OllamaMissing keeps its
            // last value.
            OllamaStatus = _loc.Get("Settings.OllamaError", ex.Message);
        }
    });

    [RelayCommand]
    private async Task PullModelAsync(CancellationToken ct)
    {
        var name = PullModelName.Trim();
        if (name.Length == 0) return;
        await WithEditedOllamaUrlAsync(async () =>
        {
            // Cancellation passes the exception filter below, so a cancelled pull leaves the
            // command without the list refresh at the end.
            try
            {
                await foreach (var line in _ollama.PullModelAsync(name, ct))
                    PullStatus = line;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                PullStatus = _loc.Get("Settings.OllamaError", ex.Message);
                _notifications.ShowError(PullStatus);
            }
        });
        // The list is read again after a pull, whether it succeeded or failed, so a newly pulled
        // model appears in OllamaModels.
        await CheckOllamaAsync();
    }

    partial void OnSelectedOllamaModelChanged(string? value)
    {
        // Picking a listed model copies it into Model only while Ollama is the provider; clearing
        // the choice leaves Model unchanged.
        if (!string.IsNullOrEmpty(value) && ActiveProvider == AiProviderType.Ollama) Model = value;
    }

    [RelayCommand]
    private void InstallOllama()
    {
        try { _ollamaInstall.OpenDownloadPage(); }
        catch (Exception ex) { _notifications.ShowError(_loc.Get("Settings.OllamaError", ex.Message)); }
    }

    [RelayCommand]
    private async Task DownloadWhisperModelAsync(CancellationToken ct)
    {
        DownloadProgress = 0;
        try
        {
            await _whisperDownload.DownloadModelAsync(_config.Current.WhisperModelName,
                new Progress<double>(p => DownloadProgress = p), ct);
            _notifications.ShowSuccess(_loc.Get("Settings.WhisperPresent", _config.Current.WhisperModelName));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(ex, "Whisper model download failed");
            _notifications.ShowError(_loc.Get("Settings.DownloadFailed", ex.Message));
        }
        // Runs after both success and failure so the Whisper line shows whether the file is now
        // present; a cancellation skips it.
        RefreshLocalStatus();
    }

    [RelayCommand]
    private async Task DownloadFfmpegAsync(CancellationToken ct)
    {
        DownloadProgress = 0;
        try
        {
            await _ffmpegDownload.DownloadAsync(new Progress<double>(p => DownloadProgress = p), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn(ex, "FFmpeg download failed");
            _notifications.ShowError(_loc.Get("Settings.DownloadFailed", ex.Message));
        }
        RefreshLocalStatus();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var c = _config.Current;
        c.ActiveProvider = ActiveProvider;
        // A blank model is stored as null and removes this provider's entry from ProviderModels.
        // Otherwise the trimmed name goes into both places: " gpt-4o " is saved as "gpt-4o" in
        // ActiveModel and in the provider's entry.
        c.ActiveModel = string.IsNullOrWhiteSpace(Model) ? null : Model.Trim();
        if (c.ActiveModel is null) c.ProviderModels.Remove(ActiveProvider);
        else c.ProviderModels[ActiveProvider] = c.ActiveModel;
        // A blank key is saved as null. For providers without a key field, SetKey changes nothing.
        SetKey(c, ActiveProvider, string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim());
        c.OllamaBaseUrl = OllamaBaseUrl.Trim();
        c.Language = _loc.CurrentLanguage;
        c.TelemetryDisabled = TelemetryDisabled;
        await _config.SaveAsync();
        _notifications.ShowSuccess(_loc["Settings.Saved"]);
    }

    /// <summary>
    /// Maps each provider to its key field in AppConfig; providers not listed have no key and give
    /// null.
    /// </summary>
    private static string? GetKey(AppConfig c, AiProviderType p) => p switch
    {
        AiProviderType.OpenAi => c.OpenAiApiKey,
        AiProviderType.Anthropic => c.AnthropicApiKey,
        AiProviderType.Gemini => c.GeminiApiKey,
        AiProviderType.Grok => c.GrokApiKey,
        _ => null
    };

    private static void SetKey(AppConfig c, AiProviderType p, string? key)
    {
        switch (p)
        {
            case AiProviderType.OpenAi: c.OpenAiApiKey = key; break;
            case AiProviderType.Anthropic: c.AnthropicApiKey = key; break;
            case AiProviderType.Gemini: c.GeminiApiKey = key; break;
            case AiProviderType.Grok: c.GrokApiKey = key; break;
        }
    }
}
