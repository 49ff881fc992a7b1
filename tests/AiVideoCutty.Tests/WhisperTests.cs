/*
 * Runs a transcribe action through the chat. The echo server returns the action block, and the
 * chat transcribes the open clip with a tiny Whisper model written for the test. The result must
 * be an .srt file beside the video, with progress ending at "Done" and no temporary WAV files left
 * behind. The tests also check the error for a missing model and the refusal to download an
 * unknown model name.
 */
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Subtitle;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class WhisperTests
{
    private const string TranscribeAction = "```action\n{\"type\":\"transcribe\",\"language\":\"auto\"}\n```";

    [AvaloniaFact]
    public async Task A_transcribe_action_writes_the_srt_beside_the_video()
    {
        await using var sp = await ChatTests.ChatContainerAsync(AiProviderType.OpenAi);
        var config = sp.GetRequiredService<IConfigService>().Current;
        config.WhisperModelName = "ggml-tiny-random.bin";
        // The model goes under the app base folder in WhisperModelFolder, under the configured
        // name.
        var model = Path.Combine(AppContext.BaseDirectory, config.WhisperModelFolder, config.WhisperModelName);
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        TinyWhisperModel.Write(model);
        var chat = sp.GetRequiredService<ChatViewModel>();
        var clip = MakeClip(NewFolder(), seconds: 3);
        sp.GetRequiredService<PlayerViewModel>().OpenFile(clip);
        // Takes a snapshot of the temporary whisper_*.wav files so the test can check that the run
        // leaves none behind.
        var wavsBefore = Directory.GetFiles(Path.GetTempPath(), "whisper_*.wav");
        var updates = new List<(double, string)>();
        chat.PropertyChanged += (_, e) =>
        {
            // Only non-empty labels are recorded; the last one must pair 1.0 with "Done".
            if (e.PropertyName == nameof(chat.ProgressLabel) && chat.ProgressLabel.Length > 0)
                updates.Add((chat.FfmpegProgress, chat.ProgressLabel));
        };

        await ChatTests.SendAsync(chat, TranscribeAction);

        var srt = Path.ChangeExtension(clip, ".srt");
        Assert.True(File.Exists(srt));
        Assert.Equal((1.0, "Done"), updates[^1]);
        Assert.Contains(chat.Messages, m => m.Role == "system" && m.Content.Contains(srt));
        Assert.Equal(wavsBefore, Directory.GetFiles(Path.GetTempPath(), "whisper_*.wav"));
        // The subtitle service must find the new .srt as a companion of the clip.
        Assert.Contains(srt, sp.GetRequiredService<ISubtitleService>().FindCompanionFiles(clip));
        sp.GetRequiredService<PlayerViewModel>().StopCommand.Execute(null);
        File.Delete(model);
    }

    [AvaloniaFact]
    public async Task A_missing_model_is_reported_and_an_unknown_one_is_refused()
    {
        await using var sp = await ChatTests.ChatContainerAsync(AiProviderType.OpenAi);
        sp.GetRequiredService<IConfigService>().Current.WhisperModelName = "ggml-absent.bin";
        var chat = sp.GetRequiredService<ChatViewModel>();
        sp.GetRequiredService<PlayerViewModel>().OpenFile(MakeClip(NewFolder(), seconds: 2));

        await ChatTests.SendAsync(chat, TranscribeAction);

        Assert.Contains("Whisper model is missing", chat.Messages.Last(m => m.Role == "error").Content);
        sp.GetRequiredService<PlayerViewModel>().StopCommand.Execute(null);
        // A model name the download service does not know must throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            sp.GetRequiredService<IWhisperDownloadService>().DownloadModelAsync("ggml-huge-v9.bin"));
    }
}
