/*
 * Code-behind for the settings window. Each time the window opens, it fills the view model from
 * the saved config, but only when the data context is a SettingsViewModel.
 */
using AiVideoCutty.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace AiVideoCutty.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            if (DataContext is SettingsViewModel vm) await vm.LoadAsync();
        };
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
