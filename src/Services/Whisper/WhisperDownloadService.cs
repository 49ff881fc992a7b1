/*
 * Downloads a fixed set of whisper model files into a folder taken from configuration, reporting
 * progress as a fraction from 0 to 1. After a successful download, the downloaded model is made
 * the configured one and the configuration is saved.
 */
using AiVideoCutty.Services.Interfaces;

namespace AiVideoCutty.Services.Whisper;

public sealed class WhisperDownloadService : IWhisperDownloadService
{
    /// <summary>
    /// Only these five file names are accepted for download; each maps to its download address.
    /// </summary>
    private static readonly Dictionary<string, string> ModelUrls = new()
    {
        ["ggml-tiny.bin"] = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin",
        ["ggml-base.bin"] = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin",
        ["ggml-small.bin"] = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin",
        ["ggml-medium.bin"] = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium.bin",
        ["ggml-large-v3.bin"] = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3.bin",
    };

    private readonly IConfigService _config;
    private readonly IHttpClientFactory _httpClientFactory;

    public WhisperDownloadService(IConfigService config, IHttpClientFactory httpClientFactory)
    {
        _config = config;
        _httpClientFactory = httpClientFactory;
    }

    public bool IsModelPresent(string? modelName = null)
    {
        // A null name falls back to the configured model. Only the file's existence is checked,
        // not its contents.
        string name = modelName ?? _config.Current.WhisperModelName;
        return File.Exists(GetModelPath(name));
    }

    public async Task DownloadModelAsync(string modelName = "ggml-base.bin",
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // An unknown name throws an ArgumentException that lists the accepted names.
        if (!ModelUrls.TryGetValue(modelName, out string? url))
            throw new ArgumentException($"Unknown model: {modelName}. Available: {string.Join(", ", ModelUrls.Keys)}");

        string outputPath = GetModelPath(modelName);
        // The data is written to a ".tmp" file first, so an interrupted download never leaves a
        // partial file at the model path.
        string tempPath = outputPath + ".tmp";

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using HttpResponseMessage response = await _httpClientFactory.CreateClient().GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // With no Content-Length the total is -1 and no progress is reported at all.
        long totalBytes = response.Content.Headers.ContentLength ?? -1;
        await using Stream downloadStream = await response.Content.ReadAsStreamAsync(ct);
        await using FileStream fileStream = File.Create(tempPath);

        byte[] buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;

        while ((bytesRead = await downloadStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            totalRead += bytesRead;

            // For example, 40 MB read of an 80 MB file reports 0.5.
            if (totalBytes > 0)
                progress?.Report((double)totalRead / totalBytes);
        }

        await fileStream.FlushAsync(ct);
        // The temp file is closed before the move; Windows cannot move a file that is still open.
        await fileStream.DisposeAsync();

        // Any existing model file of that name is replaced.
        File.Move(tempPath, outputPath, overwrite: true);

        _config.Current.WhisperModelName = modelName;
        await _config.SaveAsync();
    }

    private string GetModelPath(string modelName)
    {
        // A relative folder is resolved under the application directory; an absolute folder is
        // used as is, because Path.Combine keeps a rooted second argument.
        string basePath = Path.Combine(AppContext.BaseDirectory, _config.Current.WhisperModelFolder);
        return Path.Combine(basePath, modelName);
    }
}
