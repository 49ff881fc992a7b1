/*
 * Keeps the log scrolled to its newest chat message. When the data context changes, handlers are
 * removed from the previous view model's message list and messages, then added to the new one.
 * Added messages get a content handler and removed ones lose it. Any list change or Content update
 * posts a scroll to the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AiVideoCutty.Models;
using AiVideoCutty.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;

namespace AiVideoCutty.Views;

public partial class LogView : UserControl
{
    /// <summary>
    /// Kept so the handlers can be removed from it when the data context changes.
    /// </summary>
    private ChatViewModel? _currentVm;

    public LogView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Cleanup on a switch
        if (_currentVm != null)
        {
            _currentVm.Messages.CollectionChanged -= OnMessagesChanged;
            // Each message was subscribed on its own, so each must be unsubscribed too.
            foreach (var m in _currentVm.Messages)
                m.PropertyChanged -= OnMessageContentChanged;
        }

        // Register again if it is a ChatViewModel
        if (DataContext is ChatViewModel vm)
        {
            _currentVm = vm;
            vm.Messages.CollectionChanged += OnMessagesChanged;
            foreach (var m in vm.Messages)
                m.PropertyChanged += OnMessageContentChanged;
        }
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems and OldItems are null for actions that carry no items, such as a reset.
        if (e.NewItems != null)
            foreach (ChatMessage m in e.NewItems)
                m.PropertyChanged += OnMessageContentChanged;
        if (e.OldItems != null)
            foreach (ChatMessage m in e.OldItems)
                m.PropertyChanged -= OnMessageContentChanged;
        ScheduleScrollToEnd();
    }

    private void OnMessageContentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Content changes scroll the view.
        if (e.PropertyName == nameof(ChatMessage.Content))
            ScheduleScrollToEnd();
    }

    private void ScheduleScrollToEnd()
    {
        // Background priority: after the layout pass
        Dispatcher.UIThread.Post(() =>
        {
            var sv = this.FindControl<ScrollViewer>("LogScroller");
            // If no control named LogScroller is found, nothing scrolls.
            sv?.ScrollToEnd();
        }, DispatcherPriority.Background);
    }
}
