/*
 * Sends a chat history to a cloud model and yields the reply text piece by piece as it arrives.
 * The base class checks the key and sends the request a subclass builds. On an error response it
 * fails with the status and the start of the body. Otherwise it reads the event stream line by
 * line and hands each parsed event to the subclass to pull out its text. Subclasses differ only in
 * the body and headers they build and in where the text sits in an event. OpenAI and Grok share
 * one format and differ only in name, key and base URL.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;

namespace AiVideoCutty.Services.Ai;

/// <summary>
/// Shared plumbing of the cloud providers: a JSON POST whose reply streams as server-sent
/// events, one JSON object per "data:" line.
/// </summary>
public abstract class HttpAiProvider : IAiProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Subclasses read the key and base URL from the live configuration on every call, so a changed
    /// setting applies to the next request without rebuilding the provider.
    /// </summary>
    protected readonly IConfigService Config;

    protected HttpAiProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    {
        _httpClientFactory = httpClientFactory;
        Config = config;
    }

    protected abstract string Name { get; }
    protected abstract string? ApiKey { get; }
    protected abstract string BaseUrl { get; }

    protected abstract HttpRequestMessage BuildRequest(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model, string apiKey);

    /// <summary>
    /// The text carried by one event, or null.
    /// </summary>
    protected abstract string? ExtractText(JsonNode data);

    /// <summary>
    /// Being an async iterator, it sends nothing until the caller starts enumerating. The key
    /// check, the request and the stream all happen inside that enumeration. A token given through
    /// WithCancellation reaches ct by way of EnumeratorCancellation.
    /// </summary>
    public async IAsyncEnumerable<string> StreamMessageAsync(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var key = ApiKey;
        // A missing or blank key throws before any network call, and the message names the
        // provider.
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException($"No API key is set for {Name}. Enter it in the settings.");

        using var request = BuildRequest(history, systemPrompt, model, key);
        var client = _httpClientFactory.CreateClient();
        // The infinite timeout keeps a long streamed reply from being cut off by the client's
        // default timeout, so only ct ends the call.
        client.Timeout = Timeout.InfiniteTimeSpan;
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read as a
        // stream while the model is still writing.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read in full and cut short for the message. The status code is
            // kept on the exception.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"{Name} answered {(int)response.StatusCode} {response.ReasonPhrase}: {Truncate(body, 300)}",
                null, response.StatusCode);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Reads to the end of the stream. Event names, comment lines and blank separators are
        // skipped, because only data lines carry JSON.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Example: the line 'data: {"a":1}' gives '{"a":1}'.
            var payload = line[5..].Trim();
            // Empty payloads and the [DONE] end marker used by OpenAI-style streams are skipped
            // rather than parsed.
            if (payload.Length == 0 || payload == "[DONE]") continue;
            // Each data line must hold one complete JSON value. If JsonNode.Parse throws, the
            // exception ends the enumeration.
            var text = ExtractText(JsonNode.Parse(payload)!);
            // Events without text, such as role or stop events, yield nothing.
            if (!string.IsNullOrEmpty(text)) yield return text;
        }
    }

    protected Uri Endpoint(string path) => new(BaseUrl.TrimEnd('/') + path);

    protected static HttpRequestMessage JsonPost(Uri uri, JsonNode body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Asks the server for an event stream. The body was turned into a string above, so later
        // changes to the node do not reach the request.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        return request;
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 300 characters followed by "...".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "...";
}

/// <summary>
/// The OpenAI chat completions API, which Grok speaks too.
/// </summary>
public abstract class OpenAiCompatibleProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    : HttpAiProvider(httpClientFactory, config)
{
    protected override HttpRequestMessage BuildRequest(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model, string apiKey)
    {
        // The system prompt is sent as the first message, ahead of the history.
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = systemPrompt } };
        foreach (var m in history)
        {
            // Plain text goes as a string. A message with images switches content to an array of
            // parts: the text first, then each image as a data URL built from its media type and
            // base64 data.
            JsonNode content = m.Content;
            if (m.Images is { Count: > 0 })
            {
                var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = m.Content } };
                foreach (var img in m.Images)
                    parts.Add(new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = $"data:{img.MediaType};base64,{img.Base64}" }
                    });
                content = parts;
            }
            // Roles are passed through unchanged from AiMessage.Role.
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = content });
        }
        var request = JsonPost(Endpoint("/v1/chat/completions"),
            new JsonObject { ["model"] = model, ["stream"] = true, ["messages"] = messages });
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return request;
    }

    /// <summary>
    /// Takes the delta text of the first choice. An event missing any step of that path gives null
    /// and yields nothing.
    /// </summary>
    protected override string? ExtractText(JsonNode data)
        => data["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
}

public sealed class OpenAiProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    : OpenAiCompatibleProvider(httpClientFactory, config)
{
    protected override string Name => "OpenAI";
    protected override string? ApiKey => Config.Current.OpenAiApiKey;
    protected override string BaseUrl => Config.Current.OpenAiBaseUrl;
}

public sealed class GrokProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    : OpenAiCompatibleProvider(httpClientFactory, config)
{
    protected override string Name => "Grok";
    protected override string? ApiKey => Config.Current.GrokApiKey;
    protected override string BaseUrl => Config.Current.GrokBaseUrl;
}

/// <summary>
/// The Anthropic messages API.
/// </summary>
public sealed class AnthropicProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    : HttpAiProvider(httpClientFactory, config)
{
    protected override string Name => "Anthropic";
    protected override string? ApiKey => Config.Current.AnthropicApiKey;
    protected override string BaseUrl => Config.Current.AnthropicBaseUrl;

    protected override HttpRequestMessage BuildRequest(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model, string apiKey)
    {
        // Here the system prompt is not a message; it goes in the top-level system field.
        var messages = new JsonArray();
        foreach (var m in history)
        {
            // Every message is sent as a part array, even without images. Images come first and
            // the text last.
            var parts = new JsonArray();
            foreach (var img in m.Images ?? [])
                parts.Add(new JsonObject
                {
                    ["type"] = "image",
                    ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = img.MediaType, ["data"] = img.Base64 }
                });
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = m.Content });
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = parts });
        }
        // The reply is capped at 4096 tokens.
        var request = JsonPost(Endpoint("/v1/messages"), new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = 4096,
            ["stream"] = true,
            ["system"] = systemPrompt,
            ["messages"] = messages
        });
        // The key goes in x-api-key rather than a bearer header, alongside a fixed API version
        // header.
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        return request;
    }

    /// <summary>
    /// Only content_block_delta events carry text; every other event type gives null.
    /// </summary>
    protected override string? ExtractText(JsonNode data)
        => data["type"]?.GetValue<string>() == "content_block_delta"
            ? data["delta"]?["text"]?.GetValue<string>()
            : null;
}

/// <summary>
/// The Gemini streamGenerateContent API, in its SSE form.
/// </summary>
public sealed class GeminiProvider(IHttpClientFactory httpClientFactory, IConfigService config)
    : HttpAiProvider(httpClientFactory, config)
{
    protected override string Name => "Gemini";
    protected override string? ApiKey => Config.Current.GeminiApiKey;
    protected override string BaseUrl => Config.Current.GeminiBaseUrl;

    protected override HttpRequestMessage BuildRequest(
        IReadOnlyList<AiMessage> history, string systemPrompt, string model, string apiKey)
    {
        var contents = new JsonArray();
        foreach (var m in history)
        {
            // The text part comes first, then the images as inline_data parts.
            var parts = new JsonArray { new JsonObject { ["text"] = m.Content } };
            foreach (var img in m.Images ?? [])
                parts.Add(new JsonObject
                {
                    ["inline_data"] = new JsonObject { ["mime_type"] = img.MediaType, ["data"] = img.Base64 }
                });
            // Only two roles are sent: assistant becomes model, and every other role becomes user.
            contents.Add(new JsonObject { ["role"] = m.Role == "assistant" ? "model" : "user", ["parts"] = parts });
        }
        // The model name is escaped into the path, and alt=sse selects the data-line format the
        // base class reads.
        var request = JsonPost(Endpoint($"/v1beta/models/{Uri.EscapeDataString(model)}:streamGenerateContent?alt=sse"), new JsonObject
        {
            ["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray { new JsonObject { ["text"] = systemPrompt } } },
            ["contents"] = contents
        });
        // The key travels in a header, not in the URL.
        request.Headers.Add("x-goog-api-key", apiKey);
        return request;
    }

    protected override string? ExtractText(JsonNode data)
    {
        var parts = data["candidates"]?[0]?["content"]?["parts"]?.AsArray();
        // All text parts of the first candidate are joined. A part without text adds nothing,
        // because Concat treats null as empty.
        return parts is null ? null : string.Concat(parts.Select(p => p?["text"]?.GetValue<string>()));
    }
}
