/*
 * One player instruction made by CommandParser. Action picks the operation, and only the matching
 * optional field is set, such as SeekPosition for Seek or TrackIndex for a track choice.
 */
namespace AiVideoCutty.Models;

public enum VlcAction
{
    Play, Pause, Stop, Seek, Forward, Rewind, SetVolume, SelectAudioTrack, SelectSubtitleTrack
}

public sealed class VlcNavCommand
{
    public VlcAction Action { get; set; }
    public TimeSpan? SeekPosition { get; set; }
    public double? OffsetSeconds { get; set; }
    public int? VolumePercent { get; set; }
    public int? TrackIndex { get; set; }
}
