using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AiVideoCutty.ViewModels;
using NLog;

namespace AiVideoCutty.Views;

/// <summary>
/// Chat input panel: progress label, pending attachments, input + send / stop,
/// with a thin progress bar that lights up while the LLM is working. Enter sends.
/// </summary>
public partial class ChatView : UserControl
{
  private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
  private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
  {
    ".png", ".jpg", ".jpeg", ".webp", ".gif"
  };

  private ChatViewModel? _previousVm;

  public ChatView()
  {
    InitializeComponent();

    DataContextChanged += OnDataContextChanged;
    // Direct plus Bubble so drags over child controls such as the input box still reach these
    // handlers.
    AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
  }

  /// <summary>
  /// Unsubscribe from the old view model so a replaced one stops driving focus in this view.
  /// </summary>
  private void OnDataContextChanged(object? sender, EventArgs e)
  {
    if (_previousVm != null)
    {
      _previousVm.PropertyChanged -= OnViewModelPropertyChanged;
    }

    _previousVm = DataContext as ChatViewModel;

    if (_previousVm != null)
    {
      _previousVm.PropertyChanged += OnViewModelPropertyChanged;
    }
  }

  private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(ChatViewModel.IsBusy) &&
        sender is ChatViewModel vm)
    {
      // Posted at Background priority so it runs after the IsBusy bindings have swapped the
      // buttons' visibility.
      Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        // The Send button collapses while busy and the Stop button takes its
        // place. Without redirected focus, Avalonia moves focus to a neighbour
        // when the focused button collapses. Anchor focus on whichever button
        // is about to become visible so the chat keyboard flow stays stable.
        if (vm.IsBusy)
        {
          StopButton.Focus();
        }
        else
        {
          SendButton.Focus();
        }
      }, Avalonia.Threading.DispatcherPriority.Background);
    }
  }

  private void OnInputKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.Enter)
    {
      if (DataContext is ChatViewModel vm)
      {
        // While a reply runs the command cannot execute; executing it anyway would cancel the reply.
        if (vm.SendCommand.CanExecute(null))
        {
          vm.SendCommand.Execute(null);
        }

        e.Handled = true;
      }
    }
  }

  private void OnDragOver(object? sender, DragEventArgs e)
  {
    // Copy is offered only when at least one dropped file is an image, so other drops show a
    // no-drop cursor.
    if (e.Data.Contains(DataFormats.Files) &&
        ExtractImagePaths(e.Data.Get(DataFormats.Files)).Count > 0)
    {
      e.DragEffects = DragDropEffects.Copy;
      e.Handled = true;
    }
    else
    {
      e.DragEffects = DragDropEffects.None;
    }
  }

  /// <summary>
  /// async void handler, so every failure is caught and logged here rather than escaping to the
  /// dispatcher.
  /// </summary>
  private async void OnDrop(object? sender, DragEventArgs e)
  {
    if (DataContext is not ChatViewModel vm)
    {
      return;
    }

    if (!e.Data.Contains(DataFormats.Files))
    {
      return;
    }

    // Marked handled once files are present, even if none turn out to be images.
    e.Handled = true;

    try
    {
      var paths = ExtractImagePaths(e.Data.Get(DataFormats.Files));
      if (paths.Count == 0)
      {
        return;
      }

      await vm.AddDroppedImagesAsync(paths);
    }
    catch (Exception ex)
    {
      Logger.Error(ex, "Chat image drop failed");
    }
  }

  private static List<string> ExtractImagePaths(object? data)
  {
    var paths = new List<string>();

    if (data is IEnumerable<IStorageItem> items)
    {
      foreach (var item in items)
      {
        var localPath = item.TryGetLocalPath();
        if (!string.IsNullOrEmpty(localPath) && IsImage(localPath))
        {
          paths.Add(localPath);
        }
      }
    }
    else if (data is IEnumerable<string> textItems)
    {
      foreach (var item in textItems)
      {
        if (string.IsNullOrEmpty(item))
        {
          continue;
        }

        var path = Uri.TryCreate(item, UriKind.Absolute, out var uri) && uri.IsFile
            ? uri.LocalPath
            : item;
        if (IsImage(path))
        {
          paths.Add(path);
        }
      }
    }

    return paths;
  }

  private static bool IsImage(string path)
  {
    // Extension includes the dot and matches case-insensitively, so "clip.JPG" counts; a file
    // without an extension never does.
    return ImageExtensions.Contains(Path.GetExtension(path));
  }
}
