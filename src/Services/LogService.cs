/*
 * Keeps a UI-bound list of chat messages, tagging each with a role string chosen by the calling
 * method. Changes to Messages always happen on the UI thread.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using Avalonia.Threading;

namespace AiVideoCutty.Services;

public sealed class LogService : ILogService
{
    public ObservableCollection<ChatMessage> Messages { get; } = new();

    public void Info(string message) => Add("system", message);
    public void Error(string message) => Add("error", message);
    public void Ai(string message) => Add("assistant", message);
    public void Command(string message) => Add("command", message);

    public void User(string message) => Add("user", message);

    /// <summary>
    /// The clear is always queued, even when called on the UI thread, while Add runs inline there.
    /// </summary>
    public void Clear() => Dispatcher.UIThread.Post(() => Messages.Clear());

    private void Add(string role, string content)
    {
        ChatMessage msg = new() { Role = role, Content = content };
        if (Dispatcher.UIThread.CheckAccess())
            Messages.Add(msg);
        else
            Dispatcher.UIThread.Post(() => Messages.Add(msg));
    }
}
