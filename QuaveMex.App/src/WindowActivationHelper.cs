using System.Windows;

namespace QuaveMex.App;

public static class WindowActivationHelper
{
    /// <summary>
    /// Brings the window to the front after an installer started the app, whose own window would
    /// otherwise stay on top.
    /// </summary>
    public static void BringToFrontAfterInstallerLaunch(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        // Windows may refuse to hand the foreground to a process it did not start from the user's
        // input; turning Topmost on and off again still lifts the window above the installer's.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
