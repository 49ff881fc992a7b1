/*
 * Talks to a local Ollama server: whether it runs, which models it has, and streamed text while
 * pulling a model.
 */
namespace AiVideoCutty.Services.Interfaces;

public interface IOllamaManagementService
{
    Task<bool> IsRunningAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListLocalModelsAsync(CancellationToken ct = default);
    IAsyncEnumerable<string> PullModelAsync(string modelName, CancellationToken ct = default);
}
