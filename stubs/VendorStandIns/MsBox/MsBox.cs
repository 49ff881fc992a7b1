// Stand-in for the MessageBox.Avalonia library, which is served only for Avalonia 12: a small
// real dialog window with a title, a text and its buttons.
using Avalonia.Controls;
using Avalonia.Layout;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo }
    public enum ButtonResult { None, Ok, Yes, No }
    public enum Icon { None, Info, Plus, Warning, Error }
}

namespace MsBox.Avalonia
{
    public interface IMsBox<TResult>
    {
        Task<TResult> ShowWindowDialogAsync(Window owner);
    }

    public static class MessageBoxManager
    {
        /// <summary>
        /// The icon argument is ignored here, whereas the MessageBox.Avalonia library shows the
        /// chosen icon beside the text.
        /// </summary>
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum buttons = ButtonEnum.Ok, Icon icon = Icon.None,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
            => new StandardBox(title, text, buttons, windowStartupLocation);
    }

    internal sealed class StandardBox(string title, string text, ButtonEnum buttons,
        WindowStartupLocation location) : IMsBox<ButtonResult>
    {
        public Task<ButtonResult> ShowWindowDialogAsync(Window owner)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8
            };
            var window = new Window
            {
                Title = title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = location,
                Content = new StackPanel
                {
                    Margin = new global::Avalonia.Thickness(16),
                    Spacing = 16,
                    Children = { new TextBlock { Text = text, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap }, row }
                }
            };
            var results = buttons == ButtonEnum.YesNo
                ? new[] { ButtonResult.Yes, ButtonResult.No }
                : new[] { ButtonResult.Ok };
            foreach (var result in results)
            {
                var button = new Button { Content = result.ToString(), MinWidth = 72 };
                button.Click += (_, _) => window.Close(result);
                row.Children.Add(button);
            }
            return window.ShowDialog<ButtonResult>(owner);
        }
    }
}
