/*
 * Tests the path from an assistant reply to executed actions. CommandParser turns fenced action
 * blocks into typed actions. The ffmpeg service probes, cuts, grabs frames and reports its
 * failures against a clip generated on disk. The chat view model then runs the actions found in a
 * reply against the player. Containers come from TestSupport and from the ChatTests helpers. A
 * video must be open in the player before any reply action can run, so the last test sends the
 * same block twice, once without a clip and once with one.
 */
using AiVideoCutty.Models;
using AiVideoCutty.Services.Ai;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class ActionTests
{
    [Fact]
    public void Parser_reads_the_action_blocks_and_skips_broken_ones()
    {
        // The reply holds three blocks: one object on a single line, an object cut off mid-JSON,
        // and an array of four actions whose third has the unknown type "teleport".
        var reply = """
            I will cut it.
            ```action {"type":"ffmpeg","args":"-ss 00:00:10 -to 00:00:20 -c copy","output":"clip.mp4","description":"Cut 10-20 s"} ```
            ```action
            {"type":"vlc","action":"seek", "position": 
            ```
            ```action
            [{"type":"vlc","action":"seek","position":"01:30"},{"type":"vlc","action":"forward","seconds":15},
             {"type":"teleport"},{"type":"transcribe","language":"fr"}]
            ```
            """;

        var actions = new CommandParser().Parse(reply, "/videos/in.mkv");

        // Four actions are expected. The broken block is dropped as a whole, but the unknown
        // "teleport" element is skipped while its neighbours in the same array survive.
        Assert.Equal([ActionKind.Ffmpeg, ActionKind.Vlc, ActionKind.Vlc, ActionKind.Transcribe], actions.Select(a => a.Kind));
        var ffmpeg = actions[0].Ffmpeg!;
        Assert.Equal("/videos/in.mkv", ffmpeg.InputPath);
        // A bare output name is placed in the input's folder: "clip.mp4" beside "/videos/in.mkv"
        // becomes "/videos/clip.mp4".
        Assert.Equal("/videos/clip.mp4", ffmpeg.OutputPath);
        Assert.Equal("-ss 00:00:10 -to 00:00:20 -c copy", ffmpeg.Arguments);
        // "01:30" is read as hours and minutes, giving 90 minutes rather than 90 seconds.
        Assert.Equal(TimeSpan.FromMinutes(90), actions[1].Vlc!.SeekPosition);
        Assert.Equal(15, actions[2].Vlc!.OffsetSeconds);
        Assert.Equal("fr", actions[3].Language);
    }

    [AvaloniaFact]
    public async Task Ffmpeg_probes_cuts_with_progress_extracts_a_frame_and_reports_its_errors()
    {
        await using var sp = await ContainerAsync();
        var ffmpeg = sp.GetRequiredService<IFfmpegService>();
        var dir = NewFolder();
        var clip = MakeClip(dir);

        var meta = await ffmpeg.ProbeMetadataAsync(clip);
        Assert.InRange(meta.Duration.TotalSeconds, 5.9, 6.2);
        Assert.Equal((320, 240, 25d, "h264", "aac", 1, 1), (meta.Width, meta.Height, meta.FrameRate, meta.VideoCodec, meta.AudioCodec, meta.VideoStreams, meta.AudioStreams));

        var reports = new List<double>();
        var cut = Path.Combine(dir, "cut.mp4");
        // SynchronousProgress is used so each report lands in the list before ExecuteAsync
        // returns. Progress<T> would post reports through the captured context, and the final one
        // could arrive late.
        await ffmpeg.ExecuteAsync(new FfmpegCommand { InputPath = clip, Arguments = "-t 2 -c:v libx264 -preset ultrafast", OutputPath = cut },
            new SynchronousProgress(reports.Add));
        // The last report must be exactly 1.0, not merely close to it.
        Assert.Equal(1.0, reports[^1]);
        Assert.InRange((await ffmpeg.ProbeMetadataAsync(cut)).Duration.TotalSeconds, 1.9, 2.2);

        var frame = Path.Combine(dir, "frame.png");
        await ffmpeg.ExtractFrameAsync(clip, TimeSpan.FromSeconds(3), frame);
        Assert.True(new FileInfo(frame).Length > 0);

        // An unknown codec makes the run throw InvalidOperationException, and the message must
        // carry the codec name.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ffmpeg.ExecuteAsync(
            new FfmpegCommand { InputPath = clip, Arguments = "-c:v no_such_codec", OutputPath = Path.Combine(dir, "x.mp4") }));
        Assert.Contains("no_such_codec", error.Message);

        // Every encoder the service lists must really encode one generated 256x256 frame to the
        // null output.
        foreach (var encoder in await ffmpeg.ListAvailableEncodersAsync())
            Run("ffmpeg", "-f", "lavfi", "-i", "color=s=256x256", "-frames:v", "1", "-c:v", encoder, "-f", "null", "-");
    }

    [AvaloniaFact]
    public async Task Actions_in_the_reply_cut_the_file_and_move_the_player()
    {
        await using var sp = await ChatTests.ChatContainerAsync(AiProviderType.OpenAi);
        var chat = sp.GetRequiredService<ChatViewModel>();
        var player = sp.GetRequiredService<PlayerViewModel>();
        var dir = NewFolder();
        var block = """
            ```action
            [{"type":"ffmpeg","args":"-ss 2 -t 3 -c copy","output":"part.mp4","description":"Cut 2-5 s"},
             {"type":"vlc","action":"seek","position":"00:00:20"}]
            ```
            """;
        await ChatTests.SendAsync(chat, block);
        // With no video open, each of the two actions produces its own error line, so exactly two
        // are expected.
        Assert.Equal(2, chat.Messages.Count(m => m.Role == "error" && m.Content == "No video is open in the player."));

        var clip = MakeClip(dir, seconds: 30);
        player.OpenFile(clip);
        // Waits until playback has moved so the player has media loaded before the actions run.
        Assert.True(await WaitForAsync(() => player.CurrentPosition > TimeSpan.Zero));
        var progress = new List<double>();
        chat.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(chat.FfmpegProgress)) progress.Add(chat.FfmpegProgress); };

        await ChatTests.SendAsync(chat, block);

        var ffmpeg = sp.GetRequiredService<IFfmpegService>();
        // The "-ss 2 -t 3 -c copy" cut should last about 3 s. The range is wide because stream
        // copy starts on a keyframe.
        Assert.InRange((await ffmpeg.ProbeMetadataAsync(Path.Combine(dir, "part.mp4"))).Duration.TotalSeconds, 2.5, 3.5);
        Assert.Equal(1.0, progress.Max());
        // The seek to 00:00:20 must move the player to about 20 s.
        Assert.InRange(sp.GetRequiredService<IVlcService>().CurrentPosition.TotalSeconds, 19.5, 21.5);
        Assert.Contains(chat.Messages, m => m.Role == "command" && m.Content.StartsWith("ffmpeg"));
        Assert.Contains(chat.Messages, m => m.Role == "system" && m.Content.Contains("part.mp4"));
        // Stops playback so the player lets go of the clip.
        player.StopCommand.Execute(null);
    }

    /// <summary>
    /// Calls the callback inline on the reporting thread, with no context switch.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
