/*
 * Streams a reply from an Ollama server through OllamaSharp, in the same shape as the cloud
 * providers. The system prompt is put first as a system message. History roles map to assistant,
 * or else to user, and images travel as bare base64 strings. No key is needed, and the base URL is
 * read from the configuration on each call.
 */
using System.Runtime.CompilerServices;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using OllamaSharp;
using OllamaSharp.Models.Chat;

namespace AiVideoCutty.Services.Ai;

/// <summary>
/// A local Ollama server at OllamaBaseUrl, through OllamaSharp as OllamaManagementService uses it.
/// </summary>
public sealed class OllamaProvider : IAiProvider
{
    private readonly IConfigService _config;

    public OllamaProvider(IConfigService config)
    {
        _config = config;
    }

    public async IAsyncEnumerable<string> StreamMessageAsync(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // A new client is made for each call and disposed when the enumeration ends, so a changed
        // URL applies to the next request.
        using var client = new OllamaApiClient(new Uri(_config.Current.OllamaBaseUrl), model);
        var messages = new List<Message> { new(ChatRole.System, systemPrompt) };
        foreach (var m in history)
        {
            messages.Add(new Message(m.Role == "assistant" ? ChatRole.Assistant : ChatRole.User, m.Content)
            {
                Images = m.Images?.Select(i => i.Base64).ToArray()
            });
        }

        var request = new ChatRequest { Model = model, Messages = messages, Stream = true };
        await foreach (var chunk in client.ChatAsync(request, ct))
        {
            var text = chunk?.Message?.Content;
            // Chunks that are empty or have no message yield nothing.
            if (!string.IsNullOrEmpty(text)) yield return text;
        }
    }
}
