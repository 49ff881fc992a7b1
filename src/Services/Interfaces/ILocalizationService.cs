/*
 * Looks up localized strings by key, with format arguments through Get, and raises change
 * notifications when the language is switched.
 */
using System.ComponentModel;

namespace AiVideoCutty.Services.Interfaces;

public interface ILocalizationService : INotifyPropertyChanged
{
    string this[string key] { get; }
    string Get(string key, params object[] args);
    string CurrentLanguage { get; }
    IReadOnlyList<string> AvailableLanguages { get; }
    void SetLanguage(string languageCode);
    event EventHandler? LanguageChanged;
}
