using AiVideoCutty.Services.Interfaces;
using CommunityToolkit.Mvvm.Input;

namespace AiVideoCutty.ViewModels;

/// <summary>
/// The log pane's own commands. The entries themselves are ILogService.Messages.
/// </summary>
public sealed partial class LogViewModel : ViewModelBase
{
    private readonly ILogService _log;
    private readonly IAiService _ai;

    public LogViewModel(ILogService log, IAiService ai)
    {
        _log = log;
        _ai = ai;
    }

    /// <summary>
    /// Empties the log and the AI's conversation.
    /// </summary>
    [RelayCommand]
    private void Clear()
    {
        _log.Clear();
        _ai.ClearConversation();
    }
}
