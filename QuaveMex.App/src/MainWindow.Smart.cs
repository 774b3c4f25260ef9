using System.Windows;

namespace QuaveMex.App;

public partial class MainWindow
{
    /// <summary>
    /// With the --pc-health-disks start flag, the Disks and SMART view opens once the main window
    /// has shown its content, as the Disks button opens it.
    /// </summary>
    private void OnContentRenderedOpenPcHealthDisks(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRenderedOpenPcHealthDisks;
        RunDiagnosticsDisks(this, new RoutedEventArgs());
    }
}
