/*
 * Plays a 30-second clip through PlayerViewModel and IVlcService and checks that their states
 * agree. It covers track listing, the default volume of 80, pausing, jumping while paused,
 * relative steps, direct navigation commands, the end of the clip and replay. Positions are
 * checked with ranges and waits because playback runs asynchronously.
 */
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class PlayerTests
{
    [AvaloniaFact]
    public async Task Plays_a_clip_moves_through_it_and_lists_its_tracks()
    {
        await using var sp = await ContainerAsync();
        var player = sp.GetRequiredService<PlayerViewModel>();
        var vlc = sp.GetRequiredService<IVlcService>();
        var clip = MakeClip(NewFolder(), seconds: 30);

        player.OpenFile(clip);
        Assert.True(await WaitForAsync(() => player.CurrentPosition > TimeSpan.FromMilliseconds(300)), "position did not advance");
        Assert.True(player.IsPlaying);
        Assert.True(await WaitForAsync(() => player.AudioTracks.Count > 0));
        Assert.Contains(player.AudioTracks, t => t.Id >= 0);
        Assert.True(player.HasTracks);
        Assert.True(vlc.CurrentAudioTrackId >= 0, "the sound was switched off");
        Assert.Equal(vlc.CurrentAudioTrackId, player.SelectedAudioTrack.Id);
        Assert.True(await WaitForAsync(() => vlc.MediaPlayer.Volume == 80), $"volume is {vlc.MediaPlayer.Volume}");

        player.PlayPauseCommand.Execute(null);
        Assert.True(await WaitForAsync(() => !player.IsPlaying && !vlc.IsPlaying));
        var paused = player.CurrentPosition;
        player.ForwardCommand.Execute(null);
        // Forward while paused must still move the position by more than 9 s.
        Assert.True(await WaitForAsync(() => player.CurrentPosition - paused > TimeSpan.FromSeconds(9)), "the position stayed while paused");
        player.PlayPauseCommand.Execute(null);
        Assert.True(await WaitForAsync(() => player.IsPlaying && vlc.IsPlaying), "the play button stayed on play");

        // SeekPosition is a fraction of the length: 0.5 of 30 s is 15 s.
        player.SeekPosition = 0.5;
        Assert.InRange(vlc.CurrentPosition.TotalSeconds, 14, 16.5);

        var before = vlc.CurrentPosition;
        player.ForwardCommand.Execute(null);
        Assert.InRange((vlc.CurrentPosition - before).TotalSeconds, 9, 11);
        player.RewindCommand.Execute(null);
        player.RewindCommand.Execute(null);
        // Forward and rewind each step about 10 s, so one forward followed by two rewinds ends
        // about 10 s before the starting point.
        Assert.InRange((before - vlc.CurrentPosition).TotalSeconds, 9, 11);

        vlc.ExecuteNavCommand(new VlcNavCommand { Action = VlcAction.Seek, SeekPosition = TimeSpan.FromSeconds(5) });
        vlc.ExecuteNavCommand(new VlcNavCommand { Action = VlcAction.SetVolume, VolumePercent = 30 });
        Assert.InRange(vlc.CurrentPosition.TotalSeconds, 4.5, 6);
        Assert.True(await WaitForAsync(() => vlc.MediaPlayer.Volume == 30), $"volume is {vlc.MediaPlayer.Volume}");
        // These commands went straight to VLC, so SyncStateFromVlc is needed to pull the new
        // volume into the view model.
        player.SyncStateFromVlc();
        Assert.Equal(30, player.Volume);

        // 0.97 of 30 s is 29.1 s, close enough for the clip to end shortly.
        player.SeekPosition = 0.97;
        Assert.True(await WaitForAsync(() => !player.IsPlaying), "the clip did not end");
        player.PlayPauseCommand.Execute(null);
        // Play after the end must restart from the beginning, under 5 s, and keep the sound on.
        Assert.True(await WaitForAsync(() => vlc.IsPlaying && player.CurrentPosition < TimeSpan.FromSeconds(5)), "play after the end did nothing");
        Assert.True(await WaitForAsync(() => vlc.CurrentAudioTrackId >= 0), "the sound was switched off");

        player.StopCommand.Execute(null);
        Assert.False(player.IsPlaying);
    }
}
