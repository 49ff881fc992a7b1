/*
 * Drives FileBrowserViewModel against a temporary folder. SetUpAsync fills that folder with a
 * subfolder, two media files and a .docx, then navigates into it. The tests cover listing and
 * navigation, copy or cut followed by paste, deletion and external drops. They also cover
 * failures, which must leave the folder unchanged while reaching the notification and log
 * services. Each test owns the provider SetUpAsync returns and disposes it.
 */
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Tests;

public class FileBrowserTests
{
    private static async Task<(FileBrowserViewModel Vm, ServiceProvider Sp, string Dir)> SetUpAsync()
    {
        var sp = await TestSupport.ContainerAsync();
        var dir = TestSupport.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.mp4"), "a");
        File.WriteAllText(Path.Combine(dir, "b.mkv"), "b");
        // A .docx is not a media file, so it must never be listed.
        File.WriteAllText(Path.Combine(dir, "notes.docx"), "n");
        var vm = sp.GetRequiredService<FileBrowserViewModel>();
        vm.NavigateToCommand.Execute(dir);
        return (vm, sp, dir);
    }

    [AvaloniaFact]
    public async Task Navigates_and_lists_folders_first_then_media_files()
    {
        var (vm, sp, dir) = await SetUpAsync();
        await using var _ = sp;

        Assert.Equal(dir, vm.CurrentPath);
        // Folders come first and media files follow; notes.docx is filtered out.
        Assert.Equal(["sub", "a.mp4", "b.mkv"], vm.Roots.Select(n => n.Name));
        // a.mp4 holds the single character "a", so its size is 1 byte.
        Assert.Equal(1L, vm.Roots[1].SizeBytes);

        vm.OnNodeDoubleClicked(vm.Roots[0]);
        Assert.Equal(Path.Combine(dir, "sub"), vm.CurrentPath);
        vm.GoUpCommand.Execute(null);
        Assert.Equal(dir, vm.CurrentPath);
    }

    [AvaloniaFact]
    public async Task Paste_copies_after_a_copy_and_moves_after_a_cut()
    {
        var (vm, sp, dir) = await SetUpAsync();
        await using var _ = sp;
        var a = Path.Combine(dir, "a.mp4");
        var b = Path.Combine(dir, "b.mkv");

        vm.MarkCopied([a]);
        // Pasting a copy into the folder it came from keeps the original and names the copy "a
        // (1).mp4".
        await vm.PasteAsync([a]);
        Assert.True(File.Exists(a));
        Assert.Contains(vm.Roots, n => n.Name == "a (1).mp4");

        vm.MarkCut([b]);
        // Double-clicking a folder enters it, and paste targets the current folder.
        vm.OnNodeDoubleClicked(vm.Roots.First(n => n.Name == "sub"));
        await vm.PasteAsync([b]);
        Assert.False(File.Exists(b));
        Assert.True(File.Exists(Path.Combine(dir, "sub", "b.mkv")));
        // After navigating into sub, the listing shows only sub's contents.
        Assert.Equal(["b.mkv"], vm.Roots.Select(n => n.Name));
    }

    [AvaloniaFact]
    public async Task Delete_and_drop_change_the_folder_and_refresh_it()
    {
        var (vm, sp, dir) = await SetUpAsync();
        await using var _ = sp;
        var outside = TestSupport.NewFolder();
        File.WriteAllText(Path.Combine(outside, "dropped.mov"), "d");

        await vm.DeleteAsync([Path.Combine(dir, "a.mp4")]);
        await vm.DropExternalFilesAsync([Path.Combine(outside, "dropped.mov")]);

        Assert.Equal(["sub", "b.mkv", "dropped.mov"], vm.Roots.Select(n => n.Name));
        // A dropped external file is copied in; the source stays where it was.
        Assert.True(File.Exists(Path.Combine(outside, "dropped.mov")));
    }

    [AvaloniaFact]
    public async Task Failures_reach_the_user_and_leave_the_folder_as_it_was()
    {
        var (vm, sp, dir) = await SetUpAsync();
        await using var _ = sp;
        var notifications = sp.GetRequiredService<INotificationService>();
        var log = sp.GetRequiredService<ILogService>();

        // Navigating to a folder that does not exist keeps the current path and listing.
        vm.NavigateToCommand.Execute(Path.Combine(dir, "missing"));
        Assert.Equal(dir, vm.CurrentPath);
        Assert.Equal(3, vm.Roots.Count);

        vm.OnNodeDoubleClicked(vm.Roots[0]);
        // After entering sub, pasting sub itself must be refused with an "into itself" message in
        // both the notifications and the log.
        await vm.PasteAsync([Path.Combine(dir, "sub")]);
        Assert.Contains(notifications.Items, n => n.Message.Contains("into itself"));
        Assert.Contains(log.Messages, m => m.Role == "error" && m.Content.Contains("into itself"));
        Assert.Empty(Directory.GetDirectories(Path.Combine(dir, "sub")));

        // A trailing separator must still be recognised as the same folder, both for a plain paste
        // and for a paste after a cut. That makes three refusals in total.
        var subWithSeparator = Path.Combine(dir, "sub") + Path.DirectorySeparatorChar;
        await vm.PasteAsync([subWithSeparator]);
        vm.MarkCut([subWithSeparator]);
        await vm.PasteAsync([subWithSeparator]);
        Assert.Empty(Directory.GetDirectories(Path.Combine(dir, "sub")));
        Assert.Equal(3, log.Messages.Count(m => m.Role == "error" && m.Content.Contains("into itself")));
    }
}
