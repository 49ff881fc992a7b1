/*
 * Turns an assistant reply into a list of executable actions. It finds each fenced action block
 * and parses its JSON as one object or as an array of objects. It then maps each object, by its
 * type field, to an ffmpeg command, a player command or a transcription request. Failures stay
 * local: a block that is not JSON, or an item that cannot be mapped, is dropped, and the rest are
 * kept in reply order. The current file path fills in a missing ffmpeg input and anchors a
 * relative output.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AiVideoCutty.Helpers;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services.Ai;

/// <summary>
/// Reads the fenced `action` blocks of a reply, in the format SystemPromptBuilder teaches. A block
/// or an object that does not parse is skipped and logged.
/// </summary>
public sealed partial class CommandParser : ICommandParser
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The tag must be followed by a line break or by spaces, so a tag such as "actionx" is not
    /// matched. The lazy capture stops at the first closing fence, and Singleline lets it span
    /// lines. Example: both "```action\n{...}\n```" and "```action {...}```" capture "{...}". A
    /// block with no closing fence is not matched.
    /// </summary>
    [GeneratedRegex(@"```action(?:[ \t]*\r?\n|[ \t]+)(.*?)```", RegexOptions.Singleline)]
    private static partial Regex ActionBlock();

    public IReadOnlyList<ExecutableAction> Parse(string text, string? currentFilePath)
    {
        var actions = new List<ExecutableAction>();
        // A null reply is read as empty text and gives an empty list.
        foreach (Match match in ActionBlock().Matches(text ?? string.Empty))
        {
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(match.Groups[1].Value);
                // Clone detaches the root from the document, which is disposed when the using
                // block ends. Without it, the element could not be used after the try.
                root = doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                Logger.Warn(ex, "Skipped an action block that is not JSON");
                continue;
            }

            // A single object is wrapped in a one-item list, so both shapes go through the same
            // loop.
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : [root];
            foreach (var item in items)
            {
                try
                {
                    if (ParseOne(item, currentFilePath) is { } action)
                        actions.Add(action);
                    else
                        Logger.Warn("Skipped an action that is not understood: {Json}", item.GetRawText());
                }
                catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException)
                {
                    Logger.Warn(ex, "Skipped a malformed action: {Json}", item.GetRawText());
                }
            }
        }
        return actions;
    }

    private static ExecutableAction? ParseOne(JsonElement item, string? currentFilePath)
    {
        // An item that is not an object, such as a bare string inside an array, gives null and is
        // logged as not understood.
        if (item.ValueKind != JsonValueKind.Object) return null;
        // The type is matched without regard to case. A missing or non-string type falls to
        // default and gives null.
        switch (Str(item, "type")?.ToLowerInvariant())
        {
            case "ffmpeg":
            {
                // Without an input (no video open) the action is kept, so the chat can say so.
                var input = Str(item, "input") ?? currentFilePath ?? string.Empty;
                var output = Str(item, "output");
                // An ffmpeg action must name an output; without one the item is rejected.
                if (string.IsNullOrEmpty(output)) return null;
                // Example: input /videos/a.mp4 with output clip.mp4 gives /videos/clip.mp4. With
                // an empty input there is no directory, so the output stays clip.mp4.
                if (!Path.IsPathRooted(output))
                    output = Path.Combine(Path.GetDirectoryName(input) ?? string.Empty, output);
                return new ExecutableAction
                {
                    Kind = ActionKind.Ffmpeg,
                    Ffmpeg = new FfmpegCommand
                    {
                        InputPath = input,
                        Arguments = Str(item, "args") ?? string.Empty,
                        OutputPath = output,
                        Description = Str(item, "description") ?? string.Empty
                    }
                };
            }
            case "vlc":
            {
                // Each sub-action maps to one VlcAction. Seek, volume and the track choices return
                // null when their value is missing or unreadable, and that rejects the whole item.
                // Forward and rewind are kept even without seconds, leaving OffsetSeconds null.
                // The (int) casts cut toward zero, so 55.9 percent becomes 55; nothing here clamps
                // the volume to a range. A seek is kept only when TimeCodeParser returns a value.
                var nav = Str(item, "action")?.ToLowerInvariant() switch
                {
                    "play" => new VlcNavCommand { Action = VlcAction.Play },
                    "pause" => new VlcNavCommand { Action = VlcAction.Pause },
                    "stop" => new VlcNavCommand { Action = VlcAction.Stop },
                    "seek" => TimeCodeParser.Parse(Str(item, "position") ?? string.Empty) is { } pos
                        ? new VlcNavCommand { Action = VlcAction.Seek, SeekPosition = pos }
                        : null,
                    "forward" => new VlcNavCommand { Action = VlcAction.Forward, OffsetSeconds = Num(item, "seconds") },
                    "rewind" => new VlcNavCommand { Action = VlcAction.Rewind, OffsetSeconds = Num(item, "seconds") },
                    "volume" => Num(item, "percent") is { } pct
                        ? new VlcNavCommand { Action = VlcAction.SetVolume, VolumePercent = (int)pct }
                        : null,
                    "audio_track" => Num(item, "track") is { } a
                        ? new VlcNavCommand { Action = VlcAction.SelectAudioTrack, TrackIndex = (int)a }
                        : null,
                    "subtitle_track" => Num(item, "track") is { } s
                        ? new VlcNavCommand { Action = VlcAction.SelectSubtitleTrack, TrackIndex = (int)s }
                        : null,
                    _ => null
                };
                return nav is null ? null : new ExecutableAction { Kind = ActionKind.Vlc, Vlc = nav };
            }
            case "transcribe":
                // The language is "auto" when the field is absent or is not a string.
                return new ExecutableAction { Kind = ActionKind.Transcribe, Language = Str(item, "language") ?? "auto" };
            default:
                return null;
        }
    }

    /// <summary>
    /// Only a string value counts. A number, null or object in that field reads as missing.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// A number, or a string holding one ("10").
    /// </summary>
    private static double? Num(JsonElement e, string name)
    {
        // Example: 10 and "10" both give 10.0. "1.5" gives 1.5 under any locale, because the
        // invariant culture is used. true and "ten" give null.
        if (!e.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.Number) return p.GetDouble();
        return p.ValueKind == JsonValueKind.String
            && double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
