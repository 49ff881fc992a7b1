/*
 * Wraps the ffmpeg and ffprobe command-line tools behind IFfmpegService. Every call looks the
 * executable up again through the download service instead of caching it. All runs go through the
 * private RunAsync pair. That pair starts the process with both pipes redirected, collects stdout
 * and stderr line by line, and kills the whole process tree on cancellation. ExecuteAsync probes
 * the input first, so ffmpeg's progress output can become a 0 to 1 fraction. The encoder list,
 * probe and frame grab judge success by exit code and put the last stderr lines into an
 * InvalidOperationException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services.Ffmpeg;

/// <summary>
/// Runs ffmpeg and ffprobe, found through IFfmpegDownloadService (a fetched copy, else PATH).
/// </summary>
public sealed class FfmpegService : IFfmpegService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Encoder name parts that mark a hardware encoder.
    /// </summary>
    private static readonly string[] HardwareMarkers = ["nvenc", "qsv", "amf", "vaapi", "videotoolbox", "v4l2m2m"];

    private readonly IFfmpegDownloadService _download;

    public FfmpegService(IFfmpegDownloadService download)
    {
        _download = download;
    }

    /// <summary>
    /// True when the download service finds ffmpeg. ffprobe is not checked here, so
    /// ProbeMetadataAsync can still fail with its not-found error.
    /// </summary>
    public bool IsAvailable => _download.FindExecutable("ffmpeg") is not null;

    public async Task<IReadOnlyList<string>> ListAvailableEncodersAsync(CancellationToken ct = default)
    {
        var ffmpeg = Require("ffmpeg");
        // Only stdout is used and the exit code is ignored, so an empty or unexpected listing
        // gives an empty list, not an error. A row is kept only when its six-character flag column
        // starts with V, so audio rows and header lines drop out.
        var (_, stdout, _) = await RunAsync(ffmpeg, ["-hide_banner", "-encoders"], null, ct);
        // Lines look like " V....D h264_nvenc           NVIDIA NVENC H.264 encoder".
        var builtIn = stdout.Split('\n')
            .Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length > 1 && p[0].Length == 6 && p[0][0] == 'V')
            .Select(p => p[1])
            .Where(n => HardwareMarkers.Any(m => n.Contains(m, StringComparison.Ordinal)))
            .ToList();
        // Built in is not the same as usable: an encoder counts only when it encodes a test frame here.
        var works = await Task.WhenAll(builtIn.Select(async n => (await RunAsync(ffmpeg,
            ["-hide_banner", "-f", "lavfi", "-i", "color=s=256x256", "-frames:v", "1", "-c:v", n, "-f", "null", "-"],
            null, ct)).ExitCode == 0));
        // The test runs all start together, and Task.WhenAll returns their results in the order of
        // builtIn, so index i pairs each name with its own outcome. A cancelled token makes
        // WhenAll throw instead of returning a partial list.
        return builtIn.Where((_, i) => works[i]).ToList();
    }

    public async Task ExecuteAsync(FfmpegCommand command, IProgress<double>? progress = null,
        IProgress<string>? output = null, CancellationToken ct = default)
    {
        var ffmpeg = Require("ffmpeg");
        // Stays null when the probe fails for any reason other than cancellation. The run still
        // happens, but no fraction is reported apart from the final 1.0.
        double? totalSeconds = null;
        try { totalSeconds = (await ProbeMetadataAsync(command.InputPath, ct)).Duration.TotalSeconds; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Logger.Debug(ex, "Probe before ffmpeg run failed; progress stays unknown"); }

        // The model's arguments are one string, so the command line is built as a string too.
        var args = $"-hide_banner -y -nostats -progress pipe:1 -i {Quote(command.InputPath)} {command.Arguments} {Quote(command.OutputPath)}";
        Logger.Info("ffmpeg {Args}", args);
        var psi = NewStartInfo(ffmpeg);
        // The string form of Arguments is used here instead of ArgumentList. Quote wraps the two
        // paths in double quotes, and command.Arguments is passed through as it stands.
        psi.Arguments = args;

        // The callback sees only stdout, which -progress pipe:1 fills, while ffmpeg's log goes to
        // stderr for the error message. Example: out_time_us=45000000 against a 90 s probe
        // duration reports 0.5, and positions past the end clamp to 1. Every stdout line is also
        // forwarded to output.
        var (exitCode, _, stderr) = await RunAsync(psi, line =>
        {
            // -progress writes key=value lines; out_time_us is the position reached.
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan("out_time_us=".Length), out var us)
                && totalSeconds is > 0)
                progress?.Report(Math.Clamp(us / 1_000_000d / totalSeconds.Value, 0, 1));
            else if (line == "progress=end")
                progress?.Report(1.0);
            output?.Report(line);
        }, ct);

        // A non-zero exit is the only failure signal. The message carries the last five stderr
        // lines joined with " | ".
        if (exitCode != 0)
            throw new InvalidOperationException($"ffmpeg failed ({exitCode}): {LastLines(stderr, 5)}");
    }

    public async Task<VideoMetadata> ProbeMetadataAsync(string path, CancellationToken ct = default)
    {
        // ffprobe prints one JSON object with the container under format and every stream under
        // streams, and -v error keeps lower-level messages out of stderr.
        var (exitCode, stdout, stderr) = await RunAsync(Require("ffprobe"),
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", path], null, ct);
        if (exitCode != 0)
            throw new InvalidOperationException($"ffprobe failed ({exitCode}): {LastLines(stderr, 5)}");

        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;
        // Missing sections fall back to an empty stream list and a default element. So a file
        // without video or audio gives zero size, rate and counts and null codecs instead of
        // throwing.
        var streams = root.TryGetProperty("streams", out var s) ? s.EnumerateArray().ToList() : [];
        // FirstOrDefault yields a default JsonElement with ValueKind Undefined when nothing
        // matches, and the pattern turns that into null. Only the first video stream and the first
        // audio stream feed the size, rate and codec fields.
        JsonElement? video = streams.FirstOrDefault(x => Str(x, "codec_type") == "video") is { ValueKind: JsonValueKind.Object } v ? v : null;
        JsonElement? audio = streams.FirstOrDefault(x => Str(x, "codec_type") == "audio") is { ValueKind: JsonValueKind.Object } a ? a : null;
        var format = root.TryGetProperty("format", out var f) ? f : default;

        // Duration comes from the container, not a stream. An absent or unparsable value becomes 0
        // seconds, which ExecuteAsync treats as unknown progress.
        return new VideoMetadata
        {
            Duration = TimeSpan.FromSeconds(ParseDouble(format.ValueKind == JsonValueKind.Object ? Str(format, "duration") : null)),
            Width = video is { } vw && vw.TryGetProperty("width", out var w) ? w.GetInt32() : 0,
            Height = video is { } vh && vh.TryGetProperty("height", out var h) ? h.GetInt32() : 0,
            FrameRate = video is { } vr ? ParseRate(Str(vr, "avg_frame_rate")) : 0,
            VideoCodec = video is { } vc ? Str(vc, "codec_name") : null,
            AudioCodec = audio is { } ac ? Str(ac, "codec_name") : null,
            VideoStreams = streams.Count(x => Str(x, "codec_type") == "video"),
            AudioStreams = streams.Count(x => Str(x, "codec_type") == "audio"),
            SubtitleStreams = streams.Count(x => Str(x, "codec_type") == "subtitle"),
        };
    }

    public async Task ExtractFrameAsync(string videoPath, TimeSpan position, string outputPath, CancellationToken ct = default)
    {
        // -ss before -i makes ffmpeg seek in the input before decoding. The position uses
        // invariant culture and at most three decimals: 83.4567 s becomes "83.457" and 90 s
        // becomes "90".
        var (exitCode, _, stderr) = await RunAsync(Require("ffmpeg"),
            ["-hide_banner", "-y", "-ss", position.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
             "-i", videoPath, "-frames:v", "1", outputPath], null, ct);
        // A zero exit alone is not taken as success; the output file must also exist.
        if (exitCode != 0 || !File.Exists(outputPath))
            throw new InvalidOperationException($"ffmpeg frame extraction failed ({exitCode}): {LastLines(stderr, 5)}");
    }

    /// <summary>
    /// Turns a null lookup into the user-facing not-found message.
    /// </summary>
    private string Require(string name) =>
        _download.FindExecutable(name)
        ?? throw new InvalidOperationException($"{name} was not found. Install FFmpeg or download it in the settings.");

    /// <summary>
    /// UseShellExecute must be false for the pipes to be redirected, and CreateNoWindow keeps a
    /// console window from appearing on Windows.
    /// </summary>
    private static ProcessStartInfo NewStartInfo(string fileName) => new()
    {
        FileName = fileName,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    };

    /// <summary>
    /// Overload for argument lists: each item goes into ArgumentList, which quotes it as needed, so
    /// paths with spaces need no manual quoting on this path.
    /// </summary>
    private static Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(
        string fileName, IEnumerable<string> args, Action<string>? onLine, CancellationToken ct)
    {
        var psi = NewStartInfo(fileName);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return RunAsync(psi, onLine, ct);
    }

    /// <summary>
    /// Runs to the end, reading both pipes as lines. Cancellation kills the process.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(
        ProcessStartInfo psi, Action<string>? onLine, CancellationToken ct)
    {
        using var proc = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Line events arrive on background threads, so each builder is locked while appending. A
        // null Data marks the end of that stream. onLine runs only for stdout lines, outside the
        // lock.
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stdout) stdout.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
        };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        try
        {
            // On cancellation the whole process tree is killed and the exception rethrown, so
            // callers get no partial result; a failing Kill is ignored.
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw;
        }
        // The parameterless wait flushes the redirected streams.
        proc.WaitForExit();
        return (proc.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// Example: clip "1".mp4 becomes "clip \"1\".mp4" including the outer quotes.
    /// </summary>
    private static string Quote(string path) => "\"" + path.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Returns null for absent keys and for non-string values, so a field stored as a JSON number
    /// reads as null here.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Null or unparsable text becomes 0. Invariant culture keeps "29.97" readable on systems whose
    /// decimal separator is a comma.
    /// </summary>
    private static double ParseDouble(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static double ParseRate(string? rate)
    {
        // "30000/1001" gives 29.97.
        var parts = rate?.Split('/');
        // Text without exactly one slash is read as a plain number, so "25" gives 25. A "0/0" rate
        // takes the zero-denominator branch and gives 0.
        if (parts is not { Length: 2 }) return ParseDouble(rate);
        var den = ParseDouble(parts[1]);
        return den > 0 ? Math.Round(ParseDouble(parts[0]) / den, 3) : 0;
    }

    /// <summary>
    /// Example: "a\n\n b \nc\n" with count 2 gives "b | c". Blank lines are dropped and entries
    /// trimmed, which also strips the \r of Windows line endings.
    /// </summary>
    private static string LastLines(string text, int count) =>
        string.Join(" | ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(count));
}
