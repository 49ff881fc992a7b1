using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using Avalonia.Threading;

namespace AiVideoCutty.Services;

/// <summary>
/// Timed pop-ups held in Items. Each removes itself after its severity's duration plus the fade,
/// e.g. an error after 10,000 + 350 ms.
/// </summary>
public sealed class NotificationService : INotificationService
{
    /// <summary>Per-severity lifetime. Errors get longer lifespans so the user has time
    /// to scan the message and decide whether to investigate; success messages are
    /// transient confirmations and can clear up quickly.</summary>
    private static readonly Dictionary<NotificationType, int> DurationMs = new()
    {
        [NotificationType.Success] = 4000,
        [NotificationType.Info]    = 5000,
        [NotificationType.Warning] = 7000,
        [NotificationType.Error]   = 10000
    };

    /// <summary>Animation window — must match the .notification-host.hiding
    /// Transition Duration in MainWindow.axaml so visual fade and item removal happen
    /// together. Keep in sync if the XAML transition is ever retuned.</summary>
    private const int FadeOutMs = 350;

    public ObservableCollection<Notification> Items { get; } = new();

    public void ShowSuccess(string message) => Show(message, NotificationType.Success);
    public void ShowError(string message)   => Show(message, NotificationType.Error);
    public void ShowWarning(string message) => Show(message, NotificationType.Warning);
    public void ShowInfo(string message)    => Show(message, NotificationType.Info);

    public void Dismiss(Notification notification)
        => RunOnUi(() =>
        {
            // Drop IsShown so the .hiding class CSS picks up on the same dispatcher pass,
            // then remove the item after the canned fade window. DelayedRemoveAsync uses
            // its own delay so a manual close that fires while the auto-removal is still
            // pending doesn't double-remove (the Items.Contains check in AutoDismissAsync
            // guards that side, and Remove() on a missing item is a no-op anyway).
            notification.IsShown = false;
            _ = DelayedRemoveAsync(notification);
        });

    private void Show(string message, NotificationType type)
    {
        // Blank or whitespace-only messages are ignored.
        if (string.IsNullOrWhiteSpace(message)) return;

        Notification notif = new(message, type);
        RunOnUi(() =>
        {
            // Add to collection but keep IsShown false so the item enters the panel
            // in its hidden starting state. A second dispatch flips IsShown to true,
            // letting Avalonia animate Opacity / Margin between the two values via
            // the Transitions: Transitions on .notification-host.
            Items.Add(notif);
            // Background priority is lower than render, so the panel draws the hidden state before
            // the flip and the transition can run.
            Dispatcher.UIThread.Post(() => notif.IsShown = true, DispatcherPriority.Background);
        });
        // The timer starts at Show time. Dismiss does not cancel it; the Contains check covers
        // that.
        _ = AutoDismissAsync(notif, DurationMs[type]);
    }

    private async Task AutoDismissAsync(Notification notif, int durationMs)
    {
        try
        {
            // No cancellation token, so the wait always runs to the end.
            await Task.Delay(durationMs);
            if (!Items.Contains(notif)) return;
            RunOnUi(() => notif.IsShown = false);
            await DelayedRemoveAsync(notif);
        }
        catch
        {
            // Swallow — background UI cleanup shouldn't crash the app
        }
    }

    /// <summary>Removes the notification after the fade-out window has elapsed. Extracted
    /// as its own task so Dismiss() can call it without bypassing the animation, and so
    /// AutoDismissAsync can run it in the same way without an inline Task.Delay.</summary>
    private async Task DelayedRemoveAsync(Notification notif)
    {
        // Waits out the fade before removal so the item does not vanish mid-animation.
        await Task.Delay(FadeOutMs);
        RunOnUi(() => Items.Remove(notif));
    }

    /// <summary>Marshal a UI mutation to the dispatcher if we're not already on it.
    /// Skips the round-trip (a hop onto the dispatcher) when called from the UI
    /// thread, which is the common case for Show* invocations from VM commands.</summary>
    private static void RunOnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }
}
