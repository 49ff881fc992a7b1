using System.Runtime.CompilerServices;
using AiVideoCutty.Services.Interfaces;
using OllamaSharp;

namespace AiVideoCutty.Services.Ollama;

/// <summary>
/// Talks to the Ollama HTTP API at the configured base URL to check whether
/// the server is reachable, list local models and pull models. This service
/// does NOT shell out to any binary, it talks HTTP.
/// </summary>
public sealed class OllamaManagementService : IOllamaManagementService
{
    private readonly IConfigService _config;

    public OllamaManagementService(IConfigService config)
    {
        _config = config;
    }

    public async Task<bool> IsRunningAsync(CancellationToken ct = default)
    {
        try
        {
            // Any failure, including a malformed base URL rejected by the Uri constructor, is
            // reported as "not running". The model listing only serves as a reachability probe.
            using var client = new OllamaApiClient(new Uri(_config.Current.OllamaBaseUrl), string.Empty);
            await client.ListLocalModelsAsync(ct);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<string>> ListLocalModelsAsync(CancellationToken ct = default)
    {
        // Unlike IsRunningAsync, connection and URL errors propagate to the caller here.
        using var client = new OllamaApiClient(new Uri(_config.Current.OllamaBaseUrl), string.Empty);
        var models = await client.ListLocalModelsAsync(ct);
        return models.Select(m => m.Name).ToList();
    }

    public async IAsyncEnumerable<string> PullModelAsync(
        string modelName,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var client = new OllamaApiClient(new Uri(_config.Current.OllamaBaseUrl), string.Empty);

        await foreach (var response in client.PullModelAsync(modelName, cancellationToken: ct))
        {
            // Null progress entries are skipped, not yielded as empty lines.
            if (response is null) continue;
            // Both counts must be positive, so a zero Total never divides. For example, Completed
            // 512 of Total 2048 gives "<Status> 25%", and the int cast truncates 2047/2048 to 99%.
            if (response.Total > 0 && response.Completed > 0)
            {
                var pct = (int)(100.0 * response.Completed / response.Total);
                yield return $"{response.Status} {pct}%";
            }
            else
            {
                yield return response.Status ?? string.Empty;
            }
        }
    }
}
