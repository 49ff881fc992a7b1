/*
 * Keeps a running chat history with the current AI provider, streams each reply token by token to
 * the caller and later turns the recorded reply into executable actions. StreamResponseAsync adds
 * the user turn and takes a copy of the history. It then builds a system prompt from the playback
 * context and streams from the provider, recording the reply when streaming ends.
 * ParseLastResponse reads the reply and file path saved by the most recent stream.
 * ClearConversation empties the history. One lock guards all shared state.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services.Ai;

public sealed class AiService : IAiService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IAiProviderFactory _providerFactory;
    private readonly IConfigService _config;
    private readonly ICommandParser _commandParser;
    /// <summary>
    /// Guards the history list, _lastResponse and _lastFilePath. It is held only for short copies
    /// and updates, never across an await.
    /// </summary>
    private readonly object _historyLock = new();
    private readonly List<AiMessage> _conversationHistory = [];
    private string _lastResponse = string.Empty;
    private string? _lastFilePath;

    public AiService(IAiProviderFactory providerFactory, IConfigService config, ICommandParser commandParser)
    {
        _providerFactory = providerFactory;
        _config = config;
        _commandParser = commandParser;
    }

    public async IAsyncEnumerable<string> StreamResponseAsync(
        string userMessage,
        IReadOnlyList<AiImage>? images,
        string? currentFilePath,
        TimeSpan? currentPosition,
        VideoMetadata? metadata = null,
        IReadOnlyList<TrackInfo>? vlcAudioTracks = null,
        IReadOnlyList<TrackInfo>? vlcSubtitleTracks = null,
        IReadOnlyList<string>? pendingCompanionFiles = null,
        bool whisperModelDownloaded = false,
        HardwareCapabilities? hardware = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Snapshot history under lock (fast) so StreamMessageAsync can run without holding it
        IReadOnlyList<AiMessage> historySnapshot;
        lock (_historyLock)
        {
            _conversationHistory.Add(new AiMessage("user", userMessage, images));
            _lastFilePath = currentFilePath;
            historySnapshot = _conversationHistory.ToList();
        }

        var provider = _providerFactory.GetCurrent();
        // Model falls back in order: the explicitly active model, then the model configured for
        // the active provider, then "gpt-4o".
        var model = _config.Current.ActiveModel
            ?? _config.Current.ProviderModels.GetValueOrDefault(_config.Current.ActiveProvider)
            ?? "gpt-4o";

        Logger.Debug("AI request: provider={Provider}, model={Model}, msgLen={Length}",
            _config.Current.ActiveProvider, model, userMessage.Length);

        string systemPrompt;
        try
        {
            systemPrompt = SystemPromptBuilder.Build(
                currentFilePath, currentPosition, metadata,
                vlcAudioTracks, vlcSubtitleTracks,
                pendingCompanionFiles, whisperModelDownloaded, hardware);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "SystemPromptBuilder.Build failed");
            // Rethrown after logging so the caller's enumeration fails. No tokens have been
            // yielded at this point.
            throw;
        }

        var sb = new StringBuilder();
        try
        {
            await foreach (var token in provider.StreamMessageAsync(
                historySnapshot, systemPrompt, model, ct))
            {
                sb.Append(token);
                yield return token;
            }
        }
        finally
        {
            // The finally block runs on normal completion and on cancellation. It also runs on a
            // provider exception or when the consumer stops enumerating early, so partial text is
            // still recorded.
            var responseText = sb.ToString();
            lock (_historyLock)
            {
                _lastResponse = responseText;
                // An empty reply adds no assistant turn. The user turn added above is removed so
                // an unanswered message does not stay in the history.
                if (responseText.Length > 0)
                    _conversationHistory.Add(new AiMessage("assistant", responseText, null));
                else if (_conversationHistory.Count > 0 && _conversationHistory[^1].Role == "user")
                    _conversationHistory.RemoveAt(_conversationHistory.Count - 1);
            }
            // Long replies are cut to their first 500 characters plus "..." in the log.
            Logger.Debug("AI response ({Length} chars): {Response}",
                responseText.Length,
                responseText.Length > 500 ? responseText[..500] + "..." : responseText);
        }
    }

    public IReadOnlyList<ExecutableAction> ParseLastResponse()
    {
        string text;
        string? filePath;
        lock (_historyLock)
        {
            text = _lastResponse;
            filePath = _lastFilePath;
        }
        // Parsing runs outside the lock on the copied values.
        return _commandParser.Parse(text, filePath);
    }

    public void ClearConversation()
    {
        lock (_historyLock)
        {
            _conversationHistory.Clear();
            _lastResponse = string.Empty;
        }
    }
}
