using System.Windows;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.App;

public partial class MainWindow
{
    private void ShowHelpInfoWindow(HelpInfoContent content)
    {
        new HelpDialog(content) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Shows the header's update indicator (the element named UpdateIndicator, when the layout has
    /// one) while a newer version is known.
    /// </summary>
    private void RefreshUpdateIndicator()
    {
        if (FindName("UpdateIndicator") is UIElement indicator)
        {
            indicator.Visibility = UpdateNotifier.IsUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The notifier may raise its event from a background thread, so the indicator is refreshed on
    /// the window's own thread.
    /// </summary>
    private void OnUpdateAvailabilityChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshUpdateIndicator);
    }
}
