/*
 * A message whose text and type are fixed when it is created. The toolkit generates IsShown from
 * _isShown, and it raises change notifications so a view can show and hide the message.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AiVideoCutty.Models;

public enum NotificationType { Success, Info, Warning, Error }

public sealed partial class Notification : ObservableObject
{
    public Notification(string message, NotificationType type)
    {
        Message = message;
        Type = type;
    }

    public string Message { get; }
    public NotificationType Type { get; }

    [ObservableProperty]
    private bool _isShown;
}
