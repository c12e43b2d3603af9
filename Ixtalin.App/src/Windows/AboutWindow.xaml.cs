/*
 * Code-behind for the info dialog; its button handler closes the window.
 */
using System.Windows;

namespace Ixtalin.App.Windows;

public partial class AboutWindow
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
