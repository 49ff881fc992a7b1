using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Updates;
using AiVideoCutty.ViewModels;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The text colour of a notification, by its type.
    /// </summary>
    public static IValueConverter NotificationBrush { get; } = new FuncValueConverter<NotificationType, IBrush>(t => t switch
    {
        NotificationType.Success => Brushes.LightGreen,
        NotificationType.Warning => Brushes.Orange,
        NotificationType.Error => Brushes.Salmon,
        _ => Brushes.White
    });

    public MainWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        if (App.Services?.GetService<IUpdateCheckService>() is { } updates)
            await updates.CheckAndPromptAsync(this);
    }

    /// <summary>
    /// VideoView hands its window to the player only when the player is set after the native
    /// window exists, so the player is set once the view is loaded rather than by a binding.
    /// </summary>
    private void OnVideoViewLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            VideoView.MediaPlayer = vm.Player.MediaPlayer;
    }

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var window = new SettingsWindow { DataContext = vm.Settings };
        await window.ShowDialog(this);
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        vm.License.Refresh();
        await new LicenseWindow { DataContext = vm.License }.ShowDialog(this);
    }

    private void OnDismissNotification(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: Notification n })
            App.Services?.GetService<INotificationService>()?.Dismiss(n);
    }
}
