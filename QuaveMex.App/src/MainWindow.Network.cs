using System.Windows;

namespace QuaveMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Started with --network-diagnostics, the app opens the network diagnostics window once the
    /// main window has been drawn, the same way the "Internet" button does.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (StartupLaunchArgs.OpenNetworkDiagnostics)
        {
            ShowNetworkDiagnostics(this, new RoutedEventArgs());
        }
    }
}
