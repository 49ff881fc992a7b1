/*
 * Loads and saves the application settings as one JSON file, turning the API key fields between
 * plain text in memory and protected text on disk. Loading parses the file into a JSON tree,
 * replaces each stored key with its unprotected value, and then deserializes the tree. Saving
 * serializes Current, protects the keys in the tree and writes it out. A semaphore lets only one
 * load or save run at a time. Callers change Current in place and call SaveAsync to keep the
 * change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Security;
using NLog;

namespace AiVideoCutty.Services;

/// <summary>
/// Keeps the settings in config.json, in the same ApplicationData folder as the logs and the
/// licence file. API keys are written protected, never in plain text. A missing or unreadable
/// file gives the defaults.
/// </summary>
public sealed class ConfigService : IConfigService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Keys are looked up by the C# property names, which the serializer uses as field names with
    /// these options.
    /// </summary>
    private static readonly string[] SecretProperties =
        [nameof(AppConfig.OpenAiApiKey), nameof(AppConfig.AnthropicApiKey), nameof(AppConfig.GeminiApiKey), nameof(AppConfig.GrokApiKey)];

    /// <summary>
    /// Enums are stored as names, such as "Anthropic", not as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ISecretsProtector _protector;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ConfigService(ISecretsProtector protector)
    {
        _protector = protector;
    }

    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty", "config.json");

    public AppConfig Current { get; private set; } = new();

    public async Task LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // On a first run the defaults are written, so the file exists afterwards.
            if (!File.Exists(ConfigPath))
            {
                Current = new AppConfig();
                await WriteAsync();
                return;
            }

            var node = JsonNode.Parse(await File.ReadAllTextAsync(ConfigPath))?.AsObject();
            // A file holding JSON null leaves Current unchanged. A file holding a value that is
            // not an object throws and falls back to the defaults.
            if (node is null) return;
            foreach (var name in SecretProperties)
            {
                // Each non-empty stored key becomes its plain text, or null when it cannot be
                // unprotected, so one unreadable key does not lose the others.
                if (node[name]?.GetValue<string>() is { Length: > 0 } stored)
                    node[name] = TryUnprotect(stored, name);
            }
            Current = node.Deserialize<AppConfig>(JsonOptions) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            // After any read, parse or deserialize failure, the defaults are held in memory and
            // the file on disk is left as it is.
            Logger.Warn(ex, "[Config] Failed to read {Path}; using defaults", ConfigPath);
            Current = new AppConfig();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await WriteAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync()
    {
        // Protection is applied to the serialized tree, not to Current, so the keys in memory stay
        // plain.
        var node = JsonSerializer.SerializeToNode(Current, JsonOptions)!.AsObject();
        foreach (var name in SecretProperties)
        {
            if (node[name]?.GetValue<string>() is { Length: > 0 } plain)
                node[name] = _protector.Protect(plain);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        await File.WriteAllTextAsync(ConfigPath, node.ToJsonString(JsonOptions));
    }

    private string? TryUnprotect(string stored, string name)
    {
        try
        {
            return _protector.Unprotect(stored);
        }
        catch (Exception ex)
        {
            // A key protected on another machine or account cannot be read back; it has to be
            // entered again.
            Logger.Warn(ex, "[Config] Could not read the stored {Name}", name);
            return null;
        }
    }
}
