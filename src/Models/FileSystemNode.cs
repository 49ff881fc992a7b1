using System.Collections.ObjectModel;

namespace AiVideoCutty.Models;

/// <summary>
/// One row of the file browser. SizeBytes is null for folders.
/// </summary>
public sealed class FileSystemNode
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public bool HasDummyChild { get; set; }
    public long? SizeBytes { get; set; }
    public DateTime? Modified { get; set; }
    public ObservableCollection<FileSystemNode> Children { get; } = new();
}
