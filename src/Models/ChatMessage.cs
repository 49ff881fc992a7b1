using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AiVideoCutty.Models;

/// <summary>
/// One entry of the log pane. Content grows while a reply streams.
/// </summary>
public sealed partial class ChatMessage : ObservableObject
{
    [ObservableProperty]
    private string _role = "system";

    [ObservableProperty]
    private string _content = string.Empty;

    public ObservableCollection<Bitmap> Images { get; } = new();
}
