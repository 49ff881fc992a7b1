/*
 * Checks for the Ollama program and points the user to its download page.
 */
namespace AiVideoCutty.Services.Ollama;

public interface IOllamaInstallService
{
    bool IsInstalled();
    string DownloadUrl { get; }
    void OpenDownloadPage();
}
