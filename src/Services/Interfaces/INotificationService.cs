/*
 * User notifications by severity, kept in an observable list from which Dismiss removes a single
 * entry.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface INotificationService
{
    ObservableCollection<Notification> Items { get; }
    void ShowSuccess(string message);
    void ShowError(string message);
    void ShowWarning(string message);
    void ShowInfo(string message);
    void Dismiss(Notification notification);
}
