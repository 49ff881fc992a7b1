/*
 * Lists and changes the local file system as a tree of FileSystemNode objects. GetRoots gives the
 * top-level nodes: ready drives on Windows, or a single "/" elsewhere. GetChildren lists a
 * folder's subfolders and known media files, and ResolvePath turns one typed path into a node.
 * Folder nodes carry a placeholder "Loading..." child until their real children are fetched.
 * CopyAsync, MoveAsync and DeleteAsync run on the thread pool, handle sources in order, check
 * cancellation between items and stop at the first exception. Copy and move pick a free
 * destination name through GetUniqueDestination and refuse to put a folder inside itself.
 */
using System.Buffers;
using System.IO;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using NLog;

namespace AiVideoCutty.Services;

public sealed class FileSystemService : IFileSystemService
{
    private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Prefix and equality tests in the copy and move self-checks are case-sensitive on Linux and
    /// case-insensitive on every other OS, so on Windows "C:\clips" and "C:\Clips" count as the
    /// same folder.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Reported as true only when running on Windows.
    /// </summary>
    public bool SupportsUncPaths => OperatingSystem.IsWindows();

    /// <summary>
    /// GetChildren lists only files whose extension is in this set. The match ignores case, so
    /// ".MP4" is accepted, and a file with no extension is never listed.
    /// </summary>
    private static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // Video
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".m2ts", ".mts",
        ".mpg", ".mpeg", ".vob", ".ogv", ".3gp", ".3g2", ".f4v", ".divx", ".rm", ".rmvb", ".asf", ".mxf", ".nut", ".dv",
        // Audio
        ".mp3", ".aac", ".ac3", ".dts", ".flac", ".wav", ".ogg", ".oga", ".m4a", ".wma", ".opus",
        ".mka", ".aiff", ".aif", ".amr", ".ape", ".au", ".caf", ".eac3", ".mp2", ".mpc", ".ra", ".spx", ".tta", ".wv",
        // Subtitles
        ".srt", ".sub", ".ass", ".ssa", ".vtt", ".idx", ".sup", ".smi", ".lrc", ".txt", ".mks",
        // Images
        ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".gif", ".webp", ".ppm", ".pgm", ".pbm", ".tga", ".dpx", ".exr"
    };

    /// <summary>
    /// Browsing skips inaccessible entries instead of throwing, and leaves hidden and system
    /// entries out of the listing.
    /// </summary>
    private static readonly EnumerationOptions ResilientEnumerationOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
    };

    public IReadOnlyList<FileSystemNode> GetRoots()
    {
        if (OperatingSystem.IsWindows())
        {
            // Drives that are not ready are left out. A drive's name reads like "C:\ (Data)", or
            // "C:\ ()" when the volume has no label.
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .Select(d =>
                {
                    FileSystemNode node = new()
                    {
                        Name = d.Name + " (" + d.VolumeLabel + ")",
                        FullPath = d.RootDirectory.FullName,
                        IsDirectory = true,
                        HasDummyChild = true
                    };
                    // The placeholder gives the folder one child before its contents are read; the
                    // real entries come later from GetChildren.
                    AddDummyChild(node);
                    return node;
                })
                .ToList();
        }
        FileSystemNode root = new()
        {
            Name = "/",
            FullPath = "/",
            IsDirectory = true,
            HasDummyChild = true
        };
        AddDummyChild(root);
        return [root];
    }

    public IReadOnlyList<FileSystemNode> GetChildren(string directoryPath)
    {
        try
        {
            // A missing folder yields an empty list, and so does any exception, such as an
            // unreadable folder, through the catch below.
            DirectoryInfo di = new(directoryPath);
            if (!di.Exists)
                return Array.Empty<FileSystemNode>();

            List<FileSystemNode> nodes = new();

            // Subfolders come first, sorted by name, then files sorted by name; the two groups are
            // never mixed.
            foreach (DirectoryInfo d in di.EnumerateDirectories("*", ResilientEnumerationOptions).OrderBy(d => d.Name))
            {
                FileSystemNode node = new()
                {
                    Name = d.Name,
                    FullPath = d.FullName,
                    IsDirectory = true,
                    Modified = d.LastWriteTime,
                    HasDummyChild = true
                };
                AddDummyChild(node);
                nodes.Add(node);
            }

            // Files are filtered to the media set before sorting, so any other file in the folder
            // does not appear.
            foreach (FileInfo f in di.EnumerateFiles("*", ResilientEnumerationOptions)
                         .Where(f => MediaExtensions.Contains(f.Extension))
                         .OrderBy(f => f.Name))
            {
                nodes.Add(new FileSystemNode
                {
                    Name = f.Name,
                    FullPath = f.FullName,
                    IsDirectory = false,
                    SizeBytes = f.Length,
                    Modified = f.LastWriteTime
                });
            }

            return nodes;
        }
        catch
        {
            return Array.Empty<FileSystemNode>();
        }
    }

    public FileSystemNode? ResolvePath(string path)
    {
        try
        {
            // The folder test comes first, so a path that exists as a directory is never returned
            // as a file node.
            if (Directory.Exists(path))
            {
                DirectoryInfo di = new(path);
                return new FileSystemNode
                {
                    Name = di.Name,
                    FullPath = di.FullName,
                    IsDirectory = true,
                    HasDummyChild = true
                };
            }
            if (File.Exists(path))
            {
                FileInfo fi = new(path);
                return new FileSystemNode
                {
                    Name = fi.Name,
                    FullPath = fi.FullName,
                    IsDirectory = false,
                    SizeBytes = fi.Length,
                    Modified = fi.LastWriteTime
                };
            }
            // Null means the path names nothing. A check that throws, for example on an invalid
            // path string, also gives null.
            return null;
        }
        catch
        {
            return null;
        }
    }

    private static void AddDummyChild(FileSystemNode node)
    {
        // The placeholder has an empty FullPath and is not a directory, which sets it apart from
        // every real entry.
        node.Children.Add(new FileSystemNode { Name = "Loading...", FullPath = string.Empty, IsDirectory = false });
    }

    public Task CopyAsync(IReadOnlyList<string> sources, string destinationDir, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Creating the destination first does nothing when it already exists and lets a
            // not-yet-existing target folder be used directly.
            Directory.CreateDirectory(destinationDir);
            // Items copied before a failure or cancellation stay in place; the exception ends the
            // batch, so later sources are not processed.
            foreach (string src in sources)
            {
                ct.ThrowIfCancellationRequested();
                // Trailing separators are trimmed so "C:\Clips\" gives the name "Clips". A root
                // such as "/" trims to an empty string and is skipped.
                string name = Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(name)) continue;
                // If "clip.mp4" already exists in the destination, the copy lands as "clip
                // (1).mp4" instead of overwriting.
                string dst = GetUniqueDestination(Path.Combine(destinationDir, name));
                // A source that is neither an existing file nor an existing folder is passed over
                // without error.
                if (File.Exists(src))
                {
                    File.Copy(src, dst, overwrite: false);
                }
                else if (Directory.Exists(src))
                {
                    string fullSrc = Path.TrimEndingDirectorySeparator(Path.GetFullPath(src));
                    string fullDst = Path.GetFullPath(dst);
                    // Refuses a destination inside the source folder, which would otherwise keep
                    // copying into its own subtree. The source's own trailing separator is trimmed
                    // first; appending one stops "C:\Clips2" from matching "C:\Clips".
                    if (fullDst.StartsWith(fullSrc + Path.DirectorySeparatorChar, PathComparison) ||
                        string.Equals(fullSrc, fullDst, PathComparison))
                    {
                        throw new IOException("Cannot copy folder into itself: " + src);
                    }
                    // The check uses normalized full paths, but the copy itself reads from src as
                    // given.
                    CopyDirectoryRecursive(src, dst, ct);
                }
            }
        }, ct);

    public Task MoveAsync(IReadOnlyList<string> sources, string destinationDir, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string src in sources)
            {
                ct.ThrowIfCancellationRequested();
                string name = Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(name)) continue;
                string dst = GetUniqueDestination(Path.Combine(destinationDir, name));
                // A rename is tried first. An IO or access error, as for a move across volumes,
                // falls back to copy then delete.
                if (File.Exists(src))
                {
                    try
                    {
                        File.Move(src, dst);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The source is deleted only after the copy succeeds, so a failed copy
                        // leaves the original untouched.
                        File.Copy(src, dst, overwrite: false);
                        File.Delete(src);
                    }
                }
                else if (Directory.Exists(src))
                {
                    string fullSrc = Path.TrimEndingDirectorySeparator(Path.GetFullPath(src));
                    string fullDst = Path.GetFullPath(dst);
                    if (fullDst.StartsWith(fullSrc + Path.DirectorySeparatorChar, PathComparison) ||
                        string.Equals(fullSrc, fullDst, PathComparison))
                    {
                        throw new IOException("Cannot move folder into itself: " + src);
                    }
                    try
                    {
                        Directory.Move(src, dst);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // If the copy fails or is cancelled, the delete is never reached: the
                        // source tree stays whole and the partial copy remains at dst.
                        CopyDirectoryRecursive(src, dst, ct);
                        Directory.Delete(src, recursive: true);
                    }
                }
            }
        }, ct);

    public Task DeleteAsync(IReadOnlyList<string> paths, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            foreach (string path in paths)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // On Windows, files and folders go to the Recycle Bin; elsewhere they are
                    // deleted permanently. A path that exists as neither is ignored either way.
                    if (OperatingSystem.IsWindows())
                    {
                        DeleteToRecycleBinWindows(path);
                    }
                    else if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive: true);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and rethrown, so the first failure ends the loop and
                    // the remaining paths are left alone.
                    Logger.Warn(ex, "Failed to delete {Path}", path);
                    throw;
                }
            }
        }, ct);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void DeleteToRecycleBinWindows(string path)
    {
        if (File.Exists(path))
        {
            // OnlyErrorDialogs hides progress and confirmation UI but still lets the system show
            // an error dialog.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        else if (Directory.Exists(path))
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
    }

    private static string GetUniqueDestination(string candidate)
    {
        // The candidate is returned unchanged when no file or folder has that name.
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        string dir = Path.GetDirectoryName(candidate) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(candidate);
        string ext = Path.GetExtension(candidate);
        for (int i = 1; i < 1000; i++)
        {
            // The counter goes before the extension. "clip.mp4" becomes "clip (1).mp4", then "clip
            // (2).mp4", up to "clip (999).mp4". A folder "Clips" becomes "Clips (1)", and
            // "a.tar.gz" becomes "a.tar (1).gz".
            string test = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(test) && !Directory.Exists(test)) return test;
        }
        // After 999 taken names, the whole copy or move fails with this IOException.
        throw new IOException("Cannot find unique name for " + candidate);
    }

    private static void CopyDirectoryRecursive(string srcDir, string destDir, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        // Each level's files are copied before its subfolders are entered. Overwrite is off, so a
        // name that already exists in destDir throws.
        foreach (string file in Directory.EnumerateFiles(srcDir))
        {
            ct.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: false);
        }
        foreach (string subDir in Directory.EnumerateDirectories(srcDir))
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked before each file and each subfolder, so a cancelled copy
            // stops partway and leaves a partial tree.
            CopyDirectoryRecursive(subDir, Path.Combine(destDir, Path.GetFileName(subDir)), ct);
        }
    }
}
