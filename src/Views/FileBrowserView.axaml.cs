/*
 * Code-behind for a file-browser panel that turns keyboard shortcuts, context-menu clicks,
 * double-taps, Enter in the path box and drag-drop into calls on the FileBrowserViewModel found in
 * DataContext. Copy and cut put the selected rows on the system clipboard as storage items, then
 * tell the view model which paths were marked. Paste reads file items back from the clipboard and
 * passes their local paths to the view model. Delete first asks for confirmation when the panel
 * sits in a Window. Paste and drop both turn clipboard or drag payloads into path strings through
 * ExtractPaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AiVideoCutty.Models;
using AiVideoCutty.ViewModels;

namespace AiVideoCutty.Views;

/// <summary>
/// Compact file-browser panel that lives in the main window. All operations
/// route through the ViewModel.
///
/// Keyboard shortcuts:
///   • Ctrl+C   — copy selected items
///   • Ctrl+X   — cut selected items
///   • Ctrl+V   — paste into current folder
///   • Del      — delete (Recycle Bin on Windows, permanent elsewhere)
///   • F5       — refresh current folder
/// </summary>
public partial class FileBrowserView : UserControl
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public FileBrowserView()
    {
        InitializeComponent();

        // Wire drag-drop at the XAML root so the whole panel is a drop target.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Bubble routing lets the panel also receive drags and drops aimed at child controls such
        // as the grid.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // --- Navigation ---------------------------------------------------

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts on the view model's SelectedNode rather than on the tapped element, so it relies on
        // the first tap having already updated the selection.
        var vm = DataContext as FileBrowserViewModel;
        var node = vm?.SelectedNode;
        if (vm is not null && node is not null)
        {
            vm.OnNodeDoubleClicked(node);
        }
    }

    private void OnPathKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var vm = DataContext as FileBrowserViewModel;
            if (vm is not null)
            {
                // Navigates to whatever CurrentPath holds when Enter is pressed. Handled is set
                // only when a view model exists, so the key is left unhandled otherwise.
                vm.NavigateToCommand.Execute(vm.CurrentPath);
                e.Handled = true;
            }
        }
    }

    // --- Keyboard -----------------------------------------------------

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        // Tested as a bit mask, so Ctrl+Shift+C or Ctrl+Alt+V also match the branches below.
        var ctrl = (e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control;

        if (ctrl && e.Key == Key.C)
        {
            // The returned task is discarded, so Handled is set right away, before the clipboard
            // work has finished.
            _ = HandleCopyAsync(cut: false);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.X)
        {
            _ = HandleCopyAsync(cut: true);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.V)
        {
            _ = HandlePasteAsync();
            e.Handled = true;
            return;
        }
        // No modifier check here, so Shift+Delete also takes this path.
        if (e.Key == Key.Delete)
        {
            _ = HandleDeleteAsync();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F5)
        {
            // Refresh is synchronous, unlike the clipboard and delete handlers.
            HandleRefresh();
            e.Handled = true;
        }
    }

    // --- Context menu handlers ----------------------------------------

    private void OnCopyClick(object? sender, RoutedEventArgs e) => _ = HandleCopyAsync(cut: false);
    /// <summary>
    /// The context-menu items reuse the same handlers as the shortcuts, so both behave identically.
    /// </summary>
    private void OnCutClick(object? sender, RoutedEventArgs e) => _ = HandleCopyAsync(cut: true);
    private void OnPasteClick(object? sender, RoutedEventArgs e) => _ = HandlePasteAsync();
    private void OnDeleteClick(object? sender, RoutedEventArgs e) => _ = HandleDeleteAsync();
    private void OnRefreshClick(object? sender, RoutedEventArgs e) => HandleRefresh();

    private void HandleRefresh()
    {
        var vm = DataContext as FileBrowserViewModel;
        // With no view model the comparison is null == true, which is false, so nothing runs.
        if (vm?.RefreshCommand.CanExecute(null) == true)
        {
            vm.RefreshCommand.Execute(null);
        }
    }

    /// <summary>
    /// Yields the full path of every currently selected row.
    /// </summary>
    private IReadOnlyList<string> GetSelectedPaths()
    {
        var items = FileGrid.SelectedItems;
        if (items is null)
        {
            // A null selection collection is treated the same as an empty selection.
            return Array.Empty<string>();
        }

        var paths = new List<string>();
        foreach (var raw in items)
        {
            // Entries that are not FileSystemNode, or have an empty FullPath, are skipped instead
            // of causing an error.
            if (raw is FileSystemNode node && !string.IsNullOrEmpty(node.FullPath))
            {
                paths.Add(node.FullPath);
            }
        }

        return paths;
    }

    private async Task HandleCopyAsync(bool cut)
    {
        var vm = DataContext as FileBrowserViewModel;
        if (vm is null)
        {
            return;
        }

        var paths = GetSelectedPaths();
        if (paths.Count == 0)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Both services come from the same TopLevel. If either one is missing, the copy is
        // abandoned before the view model marks anything.
        if (clipboard is null || storageProvider is null)
        {
            Logger.Warn("No clipboard available on current TopLevel");
            return;
        }

        try
        {
            // Build IStorageItem list so other apps (Explorer, Linux file
            // managers via XDG portal) can paste as files.
            var list = new List<IStorageItem>();
            foreach (var path in paths)
            {
                var uri = new UriBuilder("file", string.Empty) { Path = path }.Uri;
                // Directory.Exists decides between a folder lookup and a file lookup. A path that
                // no longer exists goes to the file lookup.
                IStorageItem? item = Directory.Exists(path)
                    ? await storageProvider.TryGetFolderFromPathAsync(uri)
                    : await storageProvider.TryGetFileFromPathAsync(uri);
                // Items the storage provider cannot resolve are left off the clipboard, but
                // MarkCut or MarkCopied still receives every selected path.
                if (item is not null)
                {
                    list.Add(item);
                }
            }

            var data = new DataObject();
            data.Set(DataFormats.Files, list);
            await clipboard.SetDataObjectAsync(data);

            // Marking happens only after SetDataObjectAsync returns. If any earlier step throws,
            // the catch skips the marking.
            if (cut)
            {
                vm.MarkCut(paths);
            }
            else
            {
                vm.MarkCopied(paths);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Copy/Cut to clipboard failed");
        }
    }

    private async Task HandlePasteAsync()
    {
        var vm = DataContext as FileBrowserViewModel;
        if (vm is null)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        try
        {
            var formats = await clipboard.GetFormatsAsync();
            // The Files format is checked first so that GetDataAsync is only asked for data that
            // is present.
            if (formats is null || !Array.Exists(formats, f => f == DataFormats.Files))
            {
                return;
            }

            var data = await clipboard.GetDataAsync(DataFormats.Files);
            var paths = ExtractPaths(data);
            if (paths.Count == 0)
            {
                return;
            }

            // Awaited inside the try, so failures from the view model's paste are logged rather
            // than lost.
            await vm.PasteAsync(paths);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Paste from clipboard failed");
        }
    }

    private async Task HandleDeleteAsync()
    {
        var vm = DataContext as FileBrowserViewModel;
        if (vm is null)
        {
            return;
        }

        var paths = GetSelectedPaths();
        if (paths.Count == 0)
        {
            return;
        }

        // Confirm before anything destructive.
        var parent = TopLevel.GetTopLevel(this) as Window;
        // When the TopLevel is not a Window, no dialog can be shown and deletion goes ahead
        // without confirmation.
        if (parent is not null)
        {
            var loc = vm.Localization;
            var title = loc["FileBrowser.ConfirmDeleteTitle"];
            // The message key depends on the platform, and the selection count is passed as the
            // format argument.
            var body = loc.Get(
                OperatingSystem.IsWindows() ? "FileBrowser.ConfirmDeleteRecycle"
                                            : "FileBrowser.ConfirmDeletePermanent",
                paths.Count);
            var confirmed = await ConfirmDialog.ShowAsync(parent, title, body);
            if (!confirmed)
            {
                return;
            }
        }

        await vm.DeleteAsync(paths);
    }

    // --- Drag-drop ----------------------------------------------------

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Accept only file-list payloads (from Explorer, Finder, other apps).
        if (e.Data.Contains(DataFormats.Files))
        {
            // Only the Copy effect is offered, so the drag source never treats the drop as a move.
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else
        {
            // Handled stays false here, so the event keeps bubbling to other handlers.
            e.DragEffects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Must be async void to match the event signature. Exceptions after the first await can only
    /// be observed through the try below.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var vm = DataContext as FileBrowserViewModel;
        if (vm is null)
        {
            return;
        }

        if (!e.Data.Contains(DataFormats.Files))
        {
            return;
        }

        // Handled is set before any await so that later handlers on the route do not also process
        // the drop.
        e.Handled = true;

        try
        {
            var paths = ExtractPaths(e.Data.Get(DataFormats.Files));
            if (paths.Count == 0)
            {
                return;
            }

            await vm.DropExternalFilesAsync(paths);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Drop handler failed");
        }
    }

    /// <summary>
    /// Storage-item collections are tried first and plain string lists second. Any other payload,
    /// including null, yields an empty list.
    /// </summary>
    private static List<string> ExtractPaths(object? data)
    {
        var paths = new List<string>();

        // Collection form (Avalonia hands IStorageItem lists directly).
        if (data is IEnumerable<IStorageItem> items)
        {
            // Counts items that had no local path, so they can be reported together in one log
            // line.
            int sandboxed = 0;
            foreach (var item in items)
            {
                var local = item.TryGetLocalPath();
                if (!string.IsNullOrEmpty(local))
                {
                    paths.Add(local);
                    continue;
                }

                // No local path -- happens with Flatpak/Snap items where the
                // XDG document portal owns the file. Surface it so the user
                // knows why the drop did nothing.
                sandboxed++;
            }

            if (sandboxed > 0)
            {
                Logger.Info("{Count} item(s) had no local path (likely sandboxed via Flatpak/Snap portal)", sandboxed);
            }

            // Returns early so the plain-string branch is never tried for a storage-item payload.
            return paths;
        }

        // Plain path list format (X11 / xdg-portal targets on Linux).
        if (data is IEnumerable<string> plainList)
        {
            foreach (var p in plainList)
            {
                if (!string.IsNullOrEmpty(p))
                {
                    // Some Linux drag sources hand back file URIs even on the
                    // Files format. Decode them into local paths.
                    if (Uri.TryCreate(p, UriKind.Absolute, out var uri) && uri.IsFile)
                    {
                        paths.Add(uri.LocalPath);
                    }
                    else
                    {
                        paths.Add(p);
                    }
                }
            }
        }

        return paths;
    }
}
