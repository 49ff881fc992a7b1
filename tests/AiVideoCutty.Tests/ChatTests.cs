using AiVideoCutty.Models;
using AiVideoCutty.Services;
using AiVideoCutty.Services.Ai;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Security;
using AiVideoCutty.ViewModels;
using AiVideoCutty.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class ChatTests
{
    /// <summary>
    /// The container with every provider pointed at the stand-in server.
    /// </summary>
    internal static async Task<ServiceProvider> ChatContainerAsync(AiProviderType provider, string? key = "test-key", int chunkDelayMs = 5)
    {
        var sp = await ContainerAsync();
        var c = sp.GetRequiredService<IConfigService>().Current;
        var url = StubUrl("--ChunkDelayMs", chunkDelayMs.ToString());
        // The chained assignment gives all five providers the same server URL, so each one can be
        // tested with an identical echo.
        c.OpenAiBaseUrl = c.AnthropicBaseUrl = c.GeminiBaseUrl = c.GrokBaseUrl = c.OllamaBaseUrl = url;
        c.OpenAiApiKey = c.AnthropicApiKey = c.GeminiApiKey = c.GrokApiKey = key;
        c.ActiveProvider = provider;
        c.ActiveModel = "test-model";
        return sp;
    }

    internal static async Task<ChatMessage?> SendAsync(ChatViewModel chat, string text)
    {
        chat.InputText = text;
        await chat.SendCommand.ExecuteAsync(null);
        // Returns null when no assistant message exists, as when the request fails before any
        // reply.
        return chat.Messages.LastOrDefault(m => m.Role == "assistant");
    }

    [AvaloniaTheory]
    [InlineData(AiProviderType.OpenAi)]
    [InlineData(AiProviderType.Anthropic)]
    [InlineData(AiProviderType.Gemini)]
    [InlineData(AiProviderType.Grok)]
    [InlineData(AiProviderType.Ollama)]
    public async Task Each_provider_streams_the_reply_and_carries_the_images(AiProviderType provider)
    {
        await using var sp = await ChatContainerAsync(provider);
        var chat = sp.GetRequiredService<ChatViewModel>();
        var png = Path.Combine(NewFolder(), "red.png");
        // Makes a 16x16 red PNG with ffmpeg's lavfi colour source.
        Run("ffmpeg", "-loglevel", "error", "-f", "lavfi", "-i", "color=red:size=16x16", "-frames:v", "1", png);
        await chat.AddDroppedImagesAsync([png]);

        var reply = await SendAsync(chat, "hello there, how long is this video?");

        // The "[1 image(s) received]" prefix proves the image reached the server in each
        // provider's own request format.
        Assert.Equal("[1 image(s) received]\nhello there, how long is this video?", reply?.Content);
        var user = chat.Messages.Last(m => m.Role == "user");
        Assert.Single(user.Images);
        Assert.False(chat.HasAttachments);
        Assert.False(chat.IsBusy);
    }

    [AvaloniaFact]
    public async Task Enter_during_the_reply_leaves_it_and_Stop_keeps_what_arrived()
    {
        // 40 ms per chunk keeps the reply streaming long enough for the Enter key and the cancel
        // to happen mid-reply.
        await using var sp = await ChatContainerAsync(AiProviderType.OpenAi, chunkDelayMs: 40);
        var chat = sp.GetRequiredService<ChatViewModel>();
        var view = new ChatView { DataContext = chat };
        new Window { Content = view }.Show();
        // 40 repeats of a 13-character phrase give a 520-character prompt that is echoed back.
        var text = string.Concat(Enumerable.Repeat("a long reply ", 40));
        chat.InputText = text;

        var sending = chat.SendCommand.ExecuteAsync(null);
        Assert.True(await WaitForAsync(() => chat.Messages.Any(m => m.Role == "assistant" && m.Content.Length > 0)));
        view.FindControl<TextBox>("InputBox")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        var streamed = chat.Messages.Last(m => m.Role == "assistant").Content.Length;
        // At least 20 more characters must arrive after Enter, proving Enter did not end the
        // stream.
        Assert.True(await WaitForAsync(() => chat.Messages.Last(m => m.Role == "assistant").Content.Length > streamed + 20), "Enter cut the reply");
        Assert.True(chat.IsBusy);
        chat.SendCancelCommand.Execute(null);
        await sending;

        var reply = chat.Messages.Last(m => m.Role == "assistant");
        // Only part of the reply is kept: between 1 and 519 characters, never the full 520.
        Assert.InRange(reply.Content.Length, 1, text.Length - 1);
        Assert.Equal("Request cancelled.", chat.Messages.Last().Content);
        Assert.False(chat.IsBusy);
    }

    [AvaloniaFact]
    public async Task A_missing_key_ends_in_an_error_line_and_the_chat_stays_usable()
    {
        await using var sp = await ChatContainerAsync(AiProviderType.Anthropic, key: null);
        var chat = sp.GetRequiredService<ChatViewModel>();

        // With no key, no assistant message appears; an error line and a notification are expected
        // instead.
        Assert.Null(await SendAsync(chat, "hi"));
        Assert.Contains("No API key is set for Anthropic", chat.Messages.Last(m => m.Role == "error").Content);
        Assert.NotEmpty(sp.GetRequiredService<INotificationService>().Items);

        // The key is set on the live config, and the next send uses it without reloading; the echo
        // returns "hi".
        sp.GetRequiredService<IConfigService>().Current.AnthropicApiKey = "k";
        Assert.Equal("hi", (await SendAsync(chat, "hi"))?.Content);
    }

    [AvaloniaFact]
    public async Task Clear_empties_the_log_and_the_conversation()
    {
        await using var sp = await ChatContainerAsync(AiProviderType.OpenAi);
        var chat = sp.GetRequiredService<ChatViewModel>();
        // Because of the echo, the reply holds one pause action, which ParseLastResponse reads
        // back.
        await SendAsync(chat, "```action\n{\"type\":\"vlc\",\"action\":\"pause\"}\n```");
        var ai = sp.GetRequiredService<IAiService>();
        Assert.Single(ai.ParseLastResponse());

        sp.GetRequiredService<LogViewModel>().ClearCommand.Execute(null);

        // Clearing from the log view model also empties the chat, and not necessarily at once,
        // hence the wait.
        Assert.True(await WaitForAsync(() => chat.Messages.Count == 0));
        Assert.Empty(ai.ParseLastResponse());
    }

    [Fact]
    public async Task Saved_keys_load_back_and_are_not_plain_in_the_file()
    {
        // A real ConfigService reads and writes ConfigService.ConfigPath, the same file the app
        // uses.
        var config = new ConfigService(new SecretsProtector());
        await config.LoadAsync();
        config.Current.GeminiApiKey = "gm-secret-4242";
        await config.SaveAsync();

        // The key must not appear verbatim in the saved file, yet it must load back intact.
        Assert.DoesNotContain("gm-secret-4242", File.ReadAllText(ConfigService.ConfigPath));
        var reloaded = new ConfigService(new SecretsProtector());
        await reloaded.LoadAsync();
        Assert.Equal("gm-secret-4242", reloaded.Current.GeminiApiKey);
    }

    [Fact]
    public void The_prompt_names_the_context_it_is_given()
    {
        var prompt = SystemPromptBuilder.Build(
            "/videos/holiday.mp4", TimeSpan.FromSeconds(83),
            new VideoMetadata { Duration = TimeSpan.FromMinutes(3), Width = 1920, Height = 1080, FrameRate = 25, VideoCodec = "h264" },
            [new TrackInfo(1, "English")], [new TrackInfo(3, "French subs")],
            ["/videos/holiday.srt"], false,
            new HardwareCapabilities(new GpuInfo(GpuVendor.Nvidia, "RTX 3060", 12288), ["h264_nvenc"], WhisperBackend.Cuda));

        // 83 seconds must be written as "00:01:23", and tracks as "id = name". The prompt must
        // also contain "not downloaded" and the action fence the replies are expected to use.
        foreach (var expected in new[] { "/videos/holiday.mp4", "00:01:23", "1920x1080", "1 = English", "3 = French subs",
                     "/videos/holiday.srt", "h264_nvenc", "RTX 3060", "not downloaded", "```action" })
            Assert.Contains(expected, prompt);
    }
}
