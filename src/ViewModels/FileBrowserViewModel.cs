/*
 * Drives the file pane. ShowFolder alone changes what is listed: it fetches a folder's rows, or
 * the roots for an empty path, then sets ListedFolder and CurrentPath together. Navigation, going
 * up and double clicks open folders through it and hand files to the player. Paste, delete and
 * external drops run through one wrapper that turns any exception into a log line and an error
 * notification, then always re-lists the folder. The cut set decides whether a paste moves or
 * copies.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AiVideoCutty.ViewModels;

/// <summary>
/// The file pane: the current folder's rows, navigation, and copy, cut, paste, delete and drop
/// through FileSystemService. Failures reach the user as a notification and a log line.
/// </summary>
public sealed partial class FileBrowserViewModel : ViewModelBase
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IFileSystemService _fs;
    private readonly PlayerViewModel _player;
    private readonly INotificationService _notifications;
    private readonly ILogService _log;
    /// <summary>
    /// Paths last marked by MarkCut; PasteAsync moves only when every pasted path is in this set.
    /// </summary>
    private readonly HashSet<string> _cutPaths = new();

    [ObservableProperty]
    private string _currentPath = string.Empty;

    [ObservableProperty]
    private FileSystemNode? _selectedNode;

    public FileBrowserViewModel(IFileSystemService fs, PlayerViewModel player,
        INotificationService notifications, ILogService log, ILocalizationService localization)
    {
        _fs = fs;
        _player = player;
        _notifications = notifications;
        _log = log;
        Localization = localization;
        // Starts in the user's profile folder by calling the command method directly.
        NavigateTo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    public ILocalizationService Localization { get; }

    /// <summary>
    /// The rows of the current folder; the roots where there is no folder.
    /// </summary>
    public ObservableCollection<FileSystemNode> Roots { get; } = new();

    /// <summary>
    /// The folder whose rows are listed; CurrentPath is what the path box holds.
    /// </summary>
    public string ListedFolder { get; private set; } = string.Empty;

    [RelayCommand]
    private void NavigateTo(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Blank or whitespace input shows the roots.
            ShowFolder(string.Empty);
            return;
        }
        // Input is trimmed before resolving, and the node's FullPath, not the typed text, is what
        // gets listed or opened.
        var node = _fs.ResolvePath(path.Trim());
        if (node is null)
        {
            Report(Localization.Get("FileBrowser.PathNotFound", path));
            // On failure the path box returns to the listed folder, so it never keeps a path that
            // was not opened.
            CurrentPath = ListedFolder;
            return;
        }
        // A file opens in the player and the listing stays as it was.
        if (node.IsDirectory)
            ShowFolder(node.FullPath);
        else
            OpenInPlayer(node.FullPath);
    }

    [RelayCommand]
    private void GoUp()
    {
        if (ListedFolder.Length == 0) return;
        // At a root GetParent returns null, so going up lists the roots; at the roots level the
        // method does nothing.
        var parent = Directory.GetParent(ListedFolder);
        ShowFolder(parent?.FullName ?? string.Empty);
    }

    [RelayCommand]
    private void Refresh() => ShowFolder(ListedFolder);

    public void OnNodeDoubleClicked(FileSystemNode node)
    {
        if (node.IsDirectory)
            ShowFolder(node.FullPath);
        else if (!string.IsNullOrEmpty(node.FullPath))
            OpenInPlayer(node.FullPath);
    }

    /// <summary>
    /// Clears the cut set, so a paste after a copy copies even paths that were cut before.
    /// </summary>
    public void MarkCopied(IReadOnlyList<string> paths) => _cutPaths.Clear();

    public void MarkCut(IReadOnlyList<string> paths)
    {
        _cutPaths.Clear();
        _cutPaths.UnionWith(paths);
    }

    /// <summary>
    /// Pastes into the listed folder: a move when the paths were cut, a copy otherwise.
    /// </summary>
    public async Task PasteAsync(IReadOnlyList<string> paths)
    {
        // At the roots level there is no target folder, so paste does nothing.
        if (ListedFolder.Length == 0) return;
        // Example: after cutting {a, b}, pasting [a, b] moves them while pasting [a, c] copies
        // both; an empty list always takes the copy branch.
        var isCut = paths.Count > 0 && paths.All(_cutPaths.Contains);
        await RunAsync(async () =>
        {
            if (isCut)
            {
                await _fs.MoveAsync(paths, ListedFolder);
                // The cut set is cleared only after a successful move; if MoveAsync throws, the
                // marks stay and RunAsync reports the error.
                _cutPaths.Clear();
            }
            else
            {
                await _fs.CopyAsync(paths, ListedFolder);
            }
            _log.Info(Localization.Get(isCut ? "FileBrowser.Moved" : "FileBrowser.Copied", paths.Count, ListedFolder));
        });
    }

    public Task DeleteAsync(IReadOnlyList<string> paths) => RunAsync(async () =>
    {
        // The given paths are deleted as they are, whether or not they lie in the listed folder.
        await _fs.DeleteAsync(paths);
        _log.Info(Localization.Get("FileBrowser.Deleted", paths.Count));
    });

    /// <summary>
    /// Files dropped from another program are copied into the listed folder.
    /// </summary>
    public Task DropExternalFilesAsync(IReadOnlyList<string> paths)
    {
        // As with paste, dropping at the roots level is ignored; dropped files are always copied,
        // whatever the cut set holds.
        if (ListedFolder.Length == 0) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            await _fs.CopyAsync(paths, ListedFolder);
            _log.Info(Localization.Get("FileBrowser.Copied", paths.Count, ListedFolder));
        });
    }

    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a warning in the NLog log plus an
            // error in the chat log and notifications.
            Logger.Warn(ex, "File operation failed");
            Report(Localization.Get("FileBrowser.OperationFailed", ex.Message));
        }
        finally
        {
            // Refresh runs on success and failure alike, so the rows show whatever part of the
            // operation took effect.
            Refresh();
        }
    }

    private void ShowFolder(string folder)
    {
        // Rows are fetched first, so if listing throws, ListedFolder, CurrentPath and the rows all
        // keep their old values.
        var rows = folder.Length == 0 ? _fs.GetRoots() : _fs.GetChildren(folder);
        ListedFolder = folder;
        CurrentPath = folder;
        // The same collection instance is cleared and refilled, so observers get change events
        // instead of a new object.
        Roots.Clear();
        foreach (var row in rows) Roots.Add(row);
    }

    private void OpenInPlayer(string path)
    {
        try
        {
            // Open failures get a chat-log line and a notification but no NLog entry.
            _player.OpenFile(path);
            _log.Info(Localization.Get("FileBrowser.Opened", path));
        }
        catch (Exception ex)
        {
            Report(Localization.Get("FileBrowser.OperationFailed", ex.Message));
        }
    }

    private void Report(string message)
    {
        // Errors go to both the chat log and an error notification.
        _log.Error(message);
        _notifications.ShowError(message);
    }
}
