/*
 * Looks for the Ollama executable on PATH and in a fixed per-platform install folder, and opens
 * the download page through the operating system.
 */
using System.Diagnostics;

namespace AiVideoCutty.Services.Ollama;

/// <summary>
/// Tells whether the Ollama program is installed, and opens its download page.
/// </summary>
public sealed class OllamaInstallService : IOllamaInstallService
{
    public string DownloadUrl => "https://ollama.com/download";

    public bool IsInstalled()
    {
        var exe = OperatingSystem.IsWindows() ? "ollama.exe" : "ollama";
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator).ToList();
        if (OperatingSystem.IsWindows())
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama"));
        if (OperatingSystem.IsMacOS())
            paths.Add("/Applications/Ollama.app/Contents/Resources");
        // Empty PATH entries are skipped, because Path.Combine would turn them into a lookup in
        // the working directory. When PATH is unset, only the added folders are checked.
        return paths.Any(p => p.Length > 0 && File.Exists(Path.Combine(p, exe)));
    }

    /// <summary>
    /// With UseShellExecute the address goes to the operating system, which opens it with the
    /// default handler.
    /// </summary>
    public void OpenDownloadPage()
        => Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
}
