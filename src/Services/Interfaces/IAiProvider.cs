using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IAiProvider
{
    IAsyncEnumerable<string> StreamMessageAsync(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model, CancellationToken ct);
}

public interface IAiProviderFactory
{
    /// <summary>
    /// The provider named by the config's ActiveProvider.
    /// </summary>
    IAiProvider GetCurrent();
}
