using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Text.Json;
using AiVideoCutty.Services.Interfaces;
using Avalonia.Platform;

namespace AiVideoCutty.Services;

/// <summary>
/// Loads a single language JSON file from the embedded Assets/Strings folder and
/// exposes its entries as a dictionary. Switching language swaps the
/// dictionary wholesale and raises the indexer's PropertyChanged notification.
///
/// Language dictionaries are cached per-language after first load, so
/// switching back and forth (EN ↔ FR ↔ ES) doesn't re-read + re-parse the JSON.
/// </summary>
public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>
    /// At startup, codes outside this list fall back to "en".
    /// </summary>
    private static readonly string[] SupportedLanguages = ["en", "fr", "es"];

    private readonly IConfigService _config;

    /// <summary>Volatile reference swap — readers either see the old dictionary or the
    /// new one, never a half-updated state.</summary>
    private volatile FrozenDictionary<string, string> _strings = FrozenDictionary<string, string>.Empty;
    private readonly ConcurrentDictionary<string, FrozenDictionary<string, string>> _cache = new();

    public LocalizationService(IConfigService config)
    {
        _config = config;
        string current = config.Current.Language ?? "en";
        if (!SupportedLanguages.Contains(current)) current = "en";
        LoadLanguage(current);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the language has actually switched. Listeners (e.g.
    /// MainWindowViewModel) can re-issue localized chrome strings — like the terminal
    /// banner — that were captured via Get() and wouldn't otherwise refresh.</summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// A missing key returns the key itself, so untranslated text shows its key rather than blank.
    /// </summary>
    public string this[string key] => _strings.GetValueOrDefault(key, key);

    /// <summary>
    /// A template whose placeholders don't match args returns the raw template instead of throwing.
    /// </summary>
    public string Get(string key, params object[] args)
    {
        string template = this[key];
        try
        {
            return args.Length > 0 ? string.Format(template, args) : template;
        }
        catch (FormatException)
        {
            return template;
        }
    }

    public string CurrentLanguage { get; private set; } = "en";

    public IReadOnlyList<string> AvailableLanguages { get; } = SupportedLanguages;

    public void SetLanguage(string languageCode)
    {
        // Asking for the current code is a no-op and raises no events.
        if (CurrentLanguage == languageCode) return;
        LoadLanguage(languageCode);
        // Notify callers that captured localized strings as plain values (not bindings)
        // so they can re-issue — e.g. the terminal banner — now that _strings has swapped.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadLanguage(string languageCode)
    {
        // A failed load caches the empty dictionary, so that language is not retried while the
        // process runs. Under concurrent first use, GetOrAdd may call the loader more than once
        // but keeps one result.
        _strings = _cache.GetOrAdd(languageCode, LoadFromResource);
        CurrentLanguage = languageCode;
        // Fire the indexer's PropertyChanged as a blanket "any key changed" signal. Avalonia's
        // binding engine listens for the indexer under the name "Item", not WPF's "Item[]".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item"));
        // Also fire for CurrentLanguage so UIs that track the selected code change refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }

    private static FrozenDictionary<string, string> LoadFromResource(string lang)
    {
        // The "AiVideoCutty" segment must match the assembly that embeds the assets.
        Uri resUri = new($"avares://AiVideoCutty/Assets/Strings/{lang}.json");
        try
        {
            using Stream s = AssetLoader.Open(resUri);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(s,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON document of null deserializes to null and is treated as empty.
            return dict?.ToFrozenDictionary() ?? FrozenDictionary<string, string>.Empty;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Console.Error.WriteLine($"[Localization] Failed to load {lang}.json: {ex.Message}");
            return FrozenDictionary<string, string>.Empty;
        }
    }
}
