using System.Text.Json;
using AiVideoCutty.Models;
using AiVideoCutty.Services;
using AiVideoCutty.Services.Ai;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Security;
using AiVideoCutty.ViewModels;
using AiVideoCutty.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Saved_provider_model_and_key_are_what_the_next_chat_uses()
    {
        await using var sp = await ContainerAsync();
        var vm = sp.GetRequiredService<SettingsViewModel>();
        await vm.LoadAsync();

        vm.ActiveProvider = AiProviderType.Grok;
        vm.Model = "grok-test";
        vm.ApiKey = "xai-key-77";
        await vm.SaveCommand.ExecuteAsync(null);

        var reloaded = new ConfigService(new SecretsProtector());
        await reloaded.LoadAsync();
        Assert.Equal((AiProviderType.Grok, "grok-test", "xai-key-77"),
            (reloaded.Current.ActiveProvider, reloaded.Current.ActiveModel, reloaded.Current.GrokApiKey));
        // After saving, the factory picks Grok from the current config without a restart.
        Assert.IsType<GrokProvider>(sp.GetRequiredService<IAiProviderFactory>().GetCurrent());
    }

    [AvaloniaFact]
    public void Switching_the_language_relabels_the_window_at_once()
    {
        var vm = App.Services!.GetRequiredService<SettingsViewModel>();
        var loc = App.Services!.GetRequiredService<ILocalizationService>();
        var window = new SettingsWindow { DataContext = vm };
        window.Show();
        var label = window.FindControl<TextBlock>("LanguageLabel")!;
        Assert.Equal("Language", label.Text);

        vm.Language = "fr";
        // RunJobs runs the pending UI-thread work so the label has been updated before it is
        // checked.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("fr", loc.CurrentLanguage);
        Assert.Equal("Langue", label.Text);
        // Sets the language back to "en" so later tests see English text.
        vm.Language = "en";
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ollama_status_models_and_pull_against_the_server()
    {
        await using var sp = await ContainerAsync();
        var vm = sp.GetRequiredService<SettingsViewModel>();
        vm.OllamaBaseUrl = StubUrl("--ChunkDelayMs", "5");

        await vm.CheckOllamaCommand.ExecuteAsync(null);
        Assert.StartsWith("Ollama is running", vm.OllamaStatus);
        Assert.Contains("echo:latest", vm.OllamaModels);

        vm.PullModelName = "tinyllama";
        await vm.PullModelCommand.ExecuteAsync(null);
        Assert.Equal("success", vm.PullStatus);
        Assert.Contains("tinyllama:latest", vm.OllamaModels);

        // Nothing is expected to listen on port 9 locally, so the check must fail and empty the
        // model list.
        vm.OllamaBaseUrl = "http://127.0.0.1:9";
        await vm.CheckOllamaCommand.ExecuteAsync(null);
        Assert.Empty(vm.OllamaModels);
        Assert.Contains("not", vm.OllamaStatus);

        vm.Language = "fr";
        // The status is translated again when the language changes; the French text starts with
        // "Ollama n".
        Assert.True(await WaitForAsync(() => vm.OllamaStatus.StartsWith("Ollama n")), vm.OllamaStatus);
        vm.Language = "en";
    }

    [AvaloniaFact]
    public void The_three_strings_files_hold_the_same_keys()
    {
        List<string> Keys(string lang)
        {
            using var s = AssetLoader.Open(new Uri($"avares://AiVideoCutty/Assets/Strings/{lang}.json"));
            return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!.Keys.Order().ToList();
        }
        // Keys are sorted before comparing, so the order in each file does not matter.
        Assert.Equal(Keys("en"), Keys("fr"));
        Assert.Equal(Keys("en"), Keys("es"));
    }
}
