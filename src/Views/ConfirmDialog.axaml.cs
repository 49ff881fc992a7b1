/*
 * Shows a modal yes/no dialog over an owner window with a given title and message, returning true
 * for Yes or Enter and false for No or Escape.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace AiVideoCutty.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
    }

    public static async Task<bool> ShowAsync(Window owner, string title, string message)
    {
        var dialog = new ConfirmDialog
        {
            TitleText = { Text = title },
            MessageText = { Text = message }
        };
        // Completes when one of the handlers calls Close, whose argument becomes this result.
        return await dialog.ShowDialog<bool>(owner);
    }

    private void OnYesClick(object? sender, RoutedEventArgs e) => Close(true);
    private void OnNoClick(object? sender, RoutedEventArgs e) => Close(false);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
            // Marking the key handled stops it from reaching other handlers.
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Close(true);
            e.Handled = true;
        }
    }
}
