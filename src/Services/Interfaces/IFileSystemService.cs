/*
 * Abstracts the file pane's browsing and bulk operations. It lists roots and folder children,
 * resolves typed paths to nodes, and copies, moves or deletes many paths at once.
 */
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IFileSystemService
{
    bool SupportsUncPaths { get; }
    IReadOnlyList<FileSystemNode> GetRoots();
    IReadOnlyList<FileSystemNode> GetChildren(string directoryPath);
    FileSystemNode? ResolvePath(string path);
    Task CopyAsync(IReadOnlyList<string> sources, string destinationDir, CancellationToken ct = default);
    Task MoveAsync(IReadOnlyList<string> sources, string destinationDir, CancellationToken ct = default);
    Task DeleteAsync(IReadOnlyList<string> paths, CancellationToken ct = default);
}
