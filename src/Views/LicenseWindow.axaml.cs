/*
 * Code-behind for the licence window; it only loads its markup.
 */
using Avalonia.Controls;

namespace AiVideoCutty.Views;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }
}
