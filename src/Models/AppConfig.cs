/*
 * Holds every user setting as one mutable object that ConfigService writes and reads as a whole.
 * Each property has a default, so a fresh instance is a working setup: OpenAI is the active
 * provider, each cloud service has its public base URL, and Ollama is expected on the local
 * machine.
 */
namespace AiVideoCutty.Models;

public enum AiProviderType { OpenAi, Anthropic, Gemini, Grok, Ollama }

/// <summary>
/// The settings kept in config.json. API keys are held here in plain text in memory only;
/// ConfigService protects them on disk.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// AiProviderFactory sends any value other than Anthropic, Gemini, Grok and Ollama to the
    /// OpenAI provider.
    /// </summary>
    public AiProviderType ActiveProvider { get; set; } = AiProviderType.OpenAi;
    public string? ActiveModel { get; set; }
    public Dictionary<AiProviderType, string> ProviderModels { get; set; } = new();

    public string? OpenAiApiKey { get; set; }
    public string? AnthropicApiKey { get; set; }
    public string? GeminiApiKey { get; set; }
    public string? GrokApiKey { get; set; }

    public string OpenAiBaseUrl { get; set; } = "https://api.openai.com";
    public string AnthropicBaseUrl { get; set; } = "https://api.anthropic.com";
    public string GeminiBaseUrl { get; set; } = "https://generativelanguage.googleapis.com";
    public string GrokBaseUrl { get; set; } = "https://api.x.ai";
    public string OllamaBaseUrl { get; set; } = "http://localhost:11434";

    public string Language { get; set; } = "en";
    public bool TelemetryDisabled { get; set; }
    public string WhisperModelFolder { get; set; } = "models";
    public string WhisperModelName { get; set; } = "ggml-base.bin";
}
