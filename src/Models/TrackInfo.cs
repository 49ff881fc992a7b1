namespace AiVideoCutty.Models;

/// <summary>
/// A VLC track: the player's track id and its label.
/// </summary>
public sealed record TrackInfo(int Id, string Name);
