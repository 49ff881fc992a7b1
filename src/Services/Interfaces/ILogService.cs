/*
 * The chat log: one observable list of messages, appended through one method per message kind and
 * shown by the chat pane.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface ILogService
{
    ObservableCollection<ChatMessage> Messages { get; }
    void Info(string message);
    void Error(string message);
    void Ai(string message);
    void Command(string message);
    void User(string message);
    void Clear();
}
