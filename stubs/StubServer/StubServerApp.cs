/*
 * Test server that imitates the streaming chat endpoints of OpenAI, Anthropic, Gemini and Ollama,
 * the Ollama model list and pull, and an update check. Every chat reply echoes the text of the
 * last user message, led by an image count, and is sent in 8-character chunks with a pause between
 * them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace StubServer;

/// <summary>
/// Options (command line or environment): --urls, --LatestVersion (the update check's newest
/// version, default 1.1.0), --Files (a folder served under /files), --ChunkDelayMs (pause between
/// reply chunks, default 30), --OllamaModels (comma list of models listed at start).
/// </summary>
public static class StubServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var config = app.Configuration;
        var delay = TimeSpan.FromMilliseconds(config.GetValue("ChunkDelayMs", 30));
        var ollamaModels = new List<string>(
            (config["OllamaModels"] ?? "echo:latest").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            // Only checks that a non-empty Bearer token is sent; unlike OpenAI, any token is
            // accepted.
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                || ctx.Request.Headers.Authorization.ToString().Length <= "Bearer ".Length)
            {
                await Unauthorized(ctx);
                return;
            }
            var body = await ReadJson(ctx);
            var (text, images) = Content(LastUser(body["messages"], "user"), "image_url");
            await StreamSse(ctx, Reply(text, images), delay,
                chunk => new JsonObject { ["choices"] = new JsonArray { new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["content"] = chunk } } } },
                end: "[DONE]");
        });

        app.MapPost("/v1/messages", async (HttpContext ctx) =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["x-api-key"]))
            {
                await Unauthorized(ctx);
                return;
            }
            var body = await ReadJson(ctx);
            var (text, images) = Content(LastUser(body["messages"], "user"), "image");
            // Sends only content_block_delta events and a message_stop, whereas the Anthropic API
            // also sends message_start, content_block_start and other events around them.
            await StreamSse(ctx, Reply(text, images), delay,
                chunk => new JsonObject { ["type"] = "content_block_delta", ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = chunk } },
                end: "{\"type\":\"message_stop\"}");
        });

        app.MapPost("/v1beta/models/{model}:streamGenerateContent", async (HttpContext ctx, string model) =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["x-goog-api-key"]) && string.IsNullOrEmpty(ctx.Request.Query["key"]))
            {
                await Unauthorized(ctx);
                return;
            }
            var body = await ReadJson(ctx);
            var last = LastUser(body["contents"], "user");
            var parts = last?["parts"] as JsonArray ?? [];
            var text = string.Concat(parts.Select(p => p?["text"]?.GetValue<string>()));
            var images = parts.Count(p => p?["inline_data"] is not null || p?["inlineData"] is not null);
            // Always answers as server-sent events, whereas the Gemini API sends a JSON array
            // unless the request asks for alt=sse.
            await StreamSse(ctx, Reply(text, images), delay,
                chunk => new JsonObject { ["candidates"] = new JsonArray { new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray { new JsonObject { ["text"] = chunk } } } } } },
                end: null);
        });

        app.MapPost("/api/chat", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx);
            // Any model name is answered, listed or not, unlike Ollama, which returns an error for
            // a model it does not have.
            var model = body["model"]?.GetValue<string>() ?? "";
            var last = LastUser(body["messages"], "user");
            var text = last?["content"]?.GetValue<string>() ?? "";
            var images = (last?["images"] as JsonArray)?.Count ?? 0;
            ctx.Response.ContentType = "application/x-ndjson";
            foreach (var chunk in Chunks(Reply(text, images)))
            {
                await WriteLine(ctx, new JsonObject
                {
                    ["model"] = model,
                    ["created_at"] = DateTime.UtcNow.ToString("O"),
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = chunk },
                    ["done"] = false
                });
                await Task.Delay(delay, ctx.RequestAborted);
            }
            await WriteLine(ctx, new JsonObject
            {
                ["model"] = model,
                ["created_at"] = DateTime.UtcNow.ToString("O"),
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "" },
                ["done"] = true,
                ["done_reason"] = "stop"
            });
        });

        app.MapGet("/api/tags", () =>
        {
            lock (ollamaModels)
                return Results.Json(new
                {
                    models = ollamaModels.Select(m => new
                    {
                        name = m, model = m, modified_at = DateTime.UtcNow.ToString("O"), size = 1024, digest = "sha256:" + Hex(m)
                    })
                });
        });

        app.MapPost("/api/pull", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx);
            var name = body["model"]?.GetValue<string>() ?? body["name"]?.GetValue<string>() ?? "";
            if (name.Length == 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = "model is required" });
                return;
            }
            if (!name.Contains(':')) name += ":latest";
            ctx.Response.ContentType = "application/x-ndjson";
            await WriteLine(ctx, new JsonObject { ["status"] = "pulling manifest" });
            const long total = 4096;
            for (long done = 1024; done <= total; done += 1024)
            {
                await Task.Delay(delay, ctx.RequestAborted);
                // Reports four fixed progress steps and downloads nothing; the name is then only
                // added to the list.
                await WriteLine(ctx, new JsonObject { ["status"] = "pulling " + Hex(name)[..12], ["digest"] = "sha256:" + Hex(name), ["total"] = total, ["completed"] = done });
            }
            lock (ollamaModels)
                if (!ollamaModels.Contains(name)) ollamaModels.Add(name);
            await WriteLine(ctx, new JsonObject { ["status"] = "success" });
        });

        app.MapGet("/api/updatecheck", (HttpContext ctx) =>
        {
            var latest = config["LatestVersion"] ?? "1.1.0";
            var current = ctx.Request.Query["currentVersion"].ToString();
            var newer = Version.TryParse(latest, out var l) && (!Version.TryParse(current, out var c) || l > c);
            return Results.Json(new
            {
                name = ctx.Request.Query["name"].ToString(),
                latestVersion = latest,
                platform = ctx.Request.Query["platform"].ToString(),
                architecture = ctx.Request.Query["architecture"].ToString(),
                currentVersion = current.Length > 0 ? current : null,
                updateAvailable = newer,
                releaseDate = DateTime.UtcNow.Date,
                downloadUrl = $"https://vendor.example/download/{latest}",
                blogPageUrl = $"https://vendor.example/blog/{latest}",
                fileSizeBytes = 0,
                changelog = new { version = latest, language = "en", text = $"Changes in {latest}." }
            });
        });

        if (config["Files"] is { Length: > 0 } folder)
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
                RequestPath = "/files",
                ServeUnknownFileTypes = true
            });
        }

        return app;
    }

    /// <summary>
    /// The echo, led by the count of images the message carried.
    /// </summary>
    private static string Reply(string text, int images) =>
        images > 0 ? $"[{images} image(s) received]\n{text}" : text;

    private static IEnumerable<string> Chunks(string text)
    {
        for (int i = 0; i < text.Length; i += 8)
            yield return text.Substring(i, Math.Min(8, text.Length - i));
    }

    private static async Task StreamSse(HttpContext ctx, string reply, TimeSpan delay, Func<string, JsonNode> frame, string? end)
    {
        ctx.Response.ContentType = "text/event-stream";
        foreach (var chunk in Chunks(reply))
        {
            await ctx.Response.WriteAsync("data: " + frame(chunk).ToJsonString() + "\n\n", ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            await Task.Delay(delay, ctx.RequestAborted);
        }
        if (end is not null)
            await ctx.Response.WriteAsync("data: " + end + "\n\n", ctx.RequestAborted);
    }

    private static async Task WriteLine(HttpContext ctx, JsonNode node)
    {
        await ctx.Response.WriteAsync(node.ToJsonString() + "\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }

    private static async Task<JsonNode> ReadJson(HttpContext ctx)
        => await JsonNode.ParseAsync(ctx.Request.Body) ?? new JsonObject();

    private static JsonNode? LastUser(JsonNode? messages, string role)
        => (messages as JsonArray)?.LastOrDefault(m => m?["role"]?.GetValue<string>() == role);

    /// <summary>
    /// The text of a message whose content is a string or a list of parts, and how many of its
    /// parts are of the given image type.
    /// </summary>
    private static (string Text, int Images) Content(JsonNode? message, string imageType) => message?["content"] switch
    {
        JsonArray parts => (Texts(parts, "text"), parts.Count(p => p?["type"]?.GetValue<string>() == imageType)),
        JsonNode n => (n.GetValue<string>(), 0),
        _ => ("", 0)
    };

    private static string Texts(JsonArray parts, string field)
        => string.Concat(parts.Select(p => p?[field] is JsonValue v && v.TryGetValue<string>(out var s) ? s : ""));

    private static Task Unauthorized(HttpContext ctx)
    {
        ctx.Response.StatusCode = 401;
        return ctx.Response.WriteAsJsonAsync(new { error = new { message = "Missing or invalid API key." } });
    }

    private static string Hex(string s) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
