/*
 * Finds the ffmpeg tools and, when asked, installs them beside the program. Lookup checks the
 * program's own ffmpeg folder before each PATH entry. Installation downloads each archive for the
 * platform into a new temporary folder and extracts each into its own subfolder. It then searches
 * the extracted files for ffmpeg and ffprobe, copies them into the install folder and, outside
 * Windows, marks them executable. The temporary folder is removed whether or not the install
 * succeeds.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services.Ffmpeg;

/// <summary>
/// Finds ffmpeg and ffprobe: a copy fetched into the program's ffmpeg folder first, then PATH.
/// Where the system has none, DownloadAsync fetches a static build for this platform.
/// </summary>
public sealed class FfmpegDownloadService : IFfmpegDownloadService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IHttpClientFactory _httpClientFactory;

    public FfmpegDownloadService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The folder a downloaded copy lives in.
    /// </summary>
    private static string InstallFolder => Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    public string? FindExecutable(string name)
    {
        // The .exe suffix is added only on Windows.
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var local = Path.Combine(InstallFolder, file);
        // A downloaded copy wins over one on PATH.
        if (File.Exists(local)) return local;
        // PATH entries are tried in order, and empty entries, such as from a doubled separator,
        // are skipped. The first file that exists is returned; null means neither place has the
        // tool.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (dir.Length == 0) continue;
            var candidate = Path.Combine(dir, file);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// The archives holding ffmpeg and ffprobe for this platform.
    /// </summary>
    private static string[] ArchiveUrls()
    {
        // Only Linux chooses by architecture.
        var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        if (OperatingSystem.IsWindows())
            return ["https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip"];
        // macOS fetches two archives, one for each tool. The other platforms get both tools in one
        // archive.
        if (OperatingSystem.IsMacOS())
            return ["https://evermeet.cx/ffmpeg/getrelease/zip", "https://evermeet.cx/ffmpeg/getrelease/ffprobe/zip"];
        return [arm
            ? "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-linuxarm64-gpl.tar.xz"
            : "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-linux64-gpl.tar.xz"];
    }

    public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var urls = ArchiveUrls();
        // A unique folder name keeps separate runs from sharing files.
        var work = Path.Combine(Path.GetTempPath(), $"iavc_ffmpeg_{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        try
        {
            var client = _httpClientFactory.CreateClient();
            for (int i = 0; i < urls.Length; i++)
            {
                // The saved name records only the archive kind, which ExtractAsync goes by. URLs
                // ending in .tar.xz become "i.tar.xz"; all others, the extensionless macOS links
                // included, become "i.zip".
                var archive = Path.Combine(work, urls[i].EndsWith(".tar.xz", StringComparison.Ordinal) ? $"{i}.tar.xz" : $"{i}.zip");
                using (var response = await client.GetAsync(urls[i], HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    // The length is -1 when the server sends none, and then no progress is
                    // reported for that download.
                    var total = response.Content.Headers.ContentLength ?? -1;
                    await using var source = await response.Content.ReadAsStreamAsync(ct);
                    await using var target = File.Create(archive);
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    while ((n = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, n), ct);
                        read += n;
                        // Each archive covers an equal share of the range from 0 to 1. Example:
                        // with two archives, halfway through the second reports (1 + 0.5) / 2 =
                        // 0.75.
                        if (total > 0) progress?.Report((i + (double)read / total) / urls.Length);
                    }
                }
                // Each archive gets its own x{i} folder, so files with the same path in two
                // archives do not collide.
                await ExtractAsync(archive, Path.Combine(work, $"x{i}"), ct);
            }

            Directory.CreateDirectory(InstallFolder);
            foreach (var name in new[] { "ffmpeg", "ffprobe" })
            {
                var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
                // Takes the first match anywhere under the work folder. A missing tool throws and
                // stops the install.
                var found = Directory.EnumerateFiles(work, file, SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException($"{file} is not in the downloaded archive.");
                var dest = Path.Combine(InstallFolder, file);
                File.Copy(found, dest, overwrite: true);
                // The mode is 755: the owner may read, write and execute, and the group and others
                // may read and execute.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(dest, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            // Reported last, so 1.0 means both tools are in place.
            progress?.Report(1.0);
            Logger.Info("FFmpeg installed in {Folder}", InstallFolder);
        }
        finally
        {
            // Cleanup errors are swallowed so they do not replace the download's own result or
            // exception.
            try { Directory.Delete(work, recursive: true); } catch { /* best effort */ }
        }
    }

    private static async Task ExtractAsync(string archive, string dest, CancellationToken ct)
    {
        Directory.CreateDirectory(dest);
        if (archive.EndsWith(".zip", StringComparison.Ordinal))
        {
            ZipFile.ExtractToDirectory(archive, dest);
            return;
        }
        // .NET reads tar but not xz, so the system's tar unpacks it.
        using var tar = Process.Start(new ProcessStartInfo("tar", ["-xJf", archive, "-C", dest]) { UseShellExecute = false })
            ?? throw new InvalidOperationException("tar could not be started.");
        // A non-zero exit code becomes an exception, so the install never searches a folder tar
        // failed to fill.
        await tar.WaitForExitAsync(ct);
        if (tar.ExitCode != 0) throw new InvalidOperationException($"tar failed with exit code {tar.ExitCode}.");
    }
}
