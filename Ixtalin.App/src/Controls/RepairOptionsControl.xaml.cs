/*
 * Repair options for the modal "Repair AI" dialog: strength, the repair switches and the echo
 * settings, bound straight to the main view model. The host window has no buttons of its own, so
 * starting a repair or pressing "Schließen" closes it from here.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixtalin.App.Controls;

public partial class RepairOptionsControl : UserControl
{
    public RepairOptionsControl()
    {
        InitializeComponent();
    }

    private void CloseHost(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
