/*
 * Transcribes a media file into an SRT subtitle file beside it. FFmpeg first extracts a temporary
 * 16 kHz mono 16-bit PCM WAV, then whisper.net processes that WAV and each recognized segment is
 * written as a numbered SRT cue. Progress goes to an optional plain fraction reporter and an
 * optional labeled one: 0–15% for extraction, the rest for inference scaled by segment end over
 * the probed duration. The model path comes from config relative to the app folder. GPU use
 * follows the shared cached hardware backend, which is downgraded to CPU if a GPU load fails. The
 * temporary WAV is deleted on every exit path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Hardware;
using AiVideoCutty.Services.Interfaces;
using Whisper.net;

namespace AiVideoCutty.Services.Whisper;

public sealed class WhisperService : IWhisperService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IConfigService _config;
    private readonly IWhisperDownloadService _downloadService;
    private readonly IFfmpegService _ffmpeg;
    // Cached hardware capabilities; decides whether Whisper runs on the GPU.
    private readonly HardwareCapabilitiesHolder _hwHolder;

    // Progress split for TranscribeAsync: FFmpeg pre-processing is the first 15%
    // and whisper.net inference owns the rest.
    private const double FfmpegPhaseEnd = 0.15;

    public WhisperService(
        IConfigService config,
        IWhisperDownloadService downloadService,
        IFfmpegService ffmpeg,
        HardwareCapabilitiesHolder hwHolder)
    {
        _config = config;
        _downloadService = downloadService;
        _ffmpeg = ffmpeg;
        _hwHolder = hwHolder;
    }

    public bool IsModelDownloaded()
    {
        return _downloadService.IsModelPresent();
    }

    public async Task<string> TranscribeAsync(string audioFilePath, string language = "auto",
        IProgress<double>? progress = null, IProgress<ProgressUpdate>? labeledProgress = null, CancellationToken ct = default)
    {
        var modelPath = Path.Combine(
            AppContext.BaseDirectory,
            _config.Current.WhisperModelFolder,
            _config.Current.WhisperModelName);

        // Checked before any temporary file or FFmpeg run, so a missing model fails fast with
        // nothing to clean up.
        if (!File.Exists(modelPath))
            throw new InvalidOperationException($"Whisper model not found at {modelPath}. Please download it first.");

        // The "N" GUID format gives each call its own file name, so concurrent transcriptions
        // don't overwrite each other's WAV.
        var tempWavPath = Path.Combine(Path.GetTempPath(), $"whisper_{Guid.NewGuid():N}.wav");
        try
        {
            // Phase 1: FFmpeg convert to 16kHz mono WAV (whisper.net expects this).
            ReportProgress(0d, "Preprocessing audio");
            // Scales FFmpeg's 0–1 progress into 0–0.15; for example, 0.5 is reported as 0.075.
            var ffmpegProgress = new Progress<double>(p => ReportProgress(p * FfmpegPhaseEnd, "Preprocessing audio"));
            await _ffmpeg.ExecuteAsync(new FfmpegCommand
            {
                InputPath = audioFilePath,
                Arguments = "-vn -ac 1 -ar 16000 -c:a pcm_s16le",
                OutputPath = tempWavPath,
                Description = "Whisper preprocessing"
            }, ffmpegProgress, null, ct);

            // Phase 2: whisper inference. Reported as [FfmpegPhaseEnd..1.0]
            // based on ratio of processed segment-end over the probed source
            // duration; Math.Clamp covers any edge rounding.
            ReportProgress(FfmpegPhaseEnd, "Loading model");
            using var whisperFactory = BuildFactory(modelPath);
            var builder = whisperFactory.CreateBuilder();
            // With "auto", no language is set on the builder.
            if (language != "auto")
                builder.WithLanguage(language);
            using var processor = builder.Build();

            // For example, movie.mp4 becomes movie.srt in the same folder; an existing file with
            // that name is overwritten.
            var srtPath = Path.ChangeExtension(audioFilePath, ".srt");
            await using var srtWriter = new StreamWriter(srtPath, false, Encoding.UTF8);
            await using var fileStream = File.OpenRead(tempWavPath);

            var index = 1;
            double? totalSeconds = null;
            // The duration is probed on the original input, not the WAV. Any failure leaves the
            // total null, and then only the stage reports, not per-segment progress, are sent.
            try { totalSeconds = (await _ffmpeg.ProbeMetadataAsync(audioFilePath, ct)).Duration.TotalSeconds; }
            catch { /* probe failure falls back to indeterminate */ }

            await foreach (var segment in processor.ProcessAsync(fileStream, ct))
            {
                // Cues are numbered from 1, and each ends with a blank line, as SRT requires
                // between cues.
                await srtWriter.WriteLineAsync($"{index}");
                await srtWriter.WriteLineAsync($"{FormatTimestamp(segment.Start)} --> {FormatTimestamp(segment.End)}");
                await srtWriter.WriteLineAsync(segment.Text.Trim());
                await srtWriter.WriteLineAsync();
                index++;

                // For example, with a 200 s total and a segment ending at 100 s, the fraction is
                // 0.5, giving 0.15 + 0.5 × 0.85 = 0.575.
                if (totalSeconds is double total && total > 0)
                {
                    var fraction = Math.Clamp(segment.End.TotalSeconds / total, 0.0, 1.0);
                    ReportProgress(FfmpegPhaseEnd + fraction * (1.0 - FfmpegPhaseEnd), "Transcribing");
                }
            }

            // "Done" is reported only on success; after an exception, progress stays at its last
            // value.
            ReportProgress(1.0, "Done");
            return srtPath;
        }
        finally
        {
            // Runs after success, failure or cancellation. An IOException during deletion is only
            // logged, so it doesn't replace the method's own result or exception.
            try { if (File.Exists(tempWavPath)) File.Delete(tempWavPath); }
            catch (IOException ex) { Logger.Warn(ex, "Failed to delete Whisper temp WAV {Path}", tempWavPath); }
        }

        // Sends each update to both reporters; either one may be null.
        void ReportProgress(double fraction, string label)
        {
            progress?.Report(fraction);
            labeledProgress?.Report(new ProgressUpdate(fraction, label));
        }
    }

    private WhisperFactory BuildFactory(string modelPath)
    {
        // Pick GPU off the detected backend — anything other than CPU counts as usable.
        var backend = _hwHolder.Value.WhisperBackend;
        // Any detected backend other than Cpu is treated as GPU-capable.
        bool useGpu = backend != WhisperBackend.Cpu;
        Logger.Info("Whisper: loading factory (UseGpu={UseGpu}, backend={Backend})", useGpu, backend);
        try
        {
            // Thanks to the when (useGpu) filter, a CPU-mode load failure propagates unchanged,
            // with no retry.
            return WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = useGpu });
        }
        catch (Exception ex) when (useGpu)
        {
            // Mis-detection (driver missing / native libs broken) — no reason to retry
            // GPU on every run, so update the cached backend in place.
            Logger.Warn(ex, "Whisper GPU init failed, falling back to CPU");
            // Stores a copy of the capabilities with the backend set to Cpu back into the shared
            // holder, so later factory builds skip the GPU attempt. If the CPU load here also
            // throws, that exception propagates.
            _hwHolder.Value = _hwHolder.Value with { WhisperBackend = WhisperBackend.Cpu };
            return WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = false });
        }
    }

    private static string FormatTimestamp(TimeSpan ts)
    {
        // SRT timestamps use a comma before the milliseconds; for example, 1 min 5.25 s becomes
        // "00:01:05,250".
        return $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2},{ts.Milliseconds:D3}";
    }
}
