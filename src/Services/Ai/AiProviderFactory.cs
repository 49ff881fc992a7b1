/*
 * Picks the chat backend from the active provider in the configuration each time GetCurrent is
 * called, so a settings change applies to the next request.
 */
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Services.Ai;

public sealed class AiProviderFactory : IAiProviderFactory
{
    private readonly IServiceProvider _services;
    private readonly IConfigService _config;

    public AiProviderFactory(IServiceProvider services, IConfigService config)
    {
        _services = services;
        _config = config;
    }

    /// <summary>
    /// Each provider comes from the DI container, and GetRequiredService throws when a type is not
    /// registered. The default arm covers OpenAi and any undefined enum value.
    /// </summary>
    public IAiProvider GetCurrent() => _config.Current.ActiveProvider switch
    {
        AiProviderType.Anthropic => _services.GetRequiredService<AnthropicProvider>(),
        AiProviderType.Gemini => _services.GetRequiredService<GeminiProvider>(),
        AiProviderType.Grok => _services.GetRequiredService<GrokProvider>(),
        AiProviderType.Ollama => _services.GetRequiredService<OllamaProvider>(),
        _ => _services.GetRequiredService<OpenAiProvider>(),
    };
}
