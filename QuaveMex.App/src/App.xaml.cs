using System.Windows;
using QuaveMex.App.Localization;

namespace QuaveMex.App;

public partial class App : Application
{
    /// <summary>
    /// The start flags and the UI language are read from the command line before the main window
    /// is built, because the window reads both while it is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupLaunchArgs.Initialize(e.Args);
        LocalizationService.Initialize(e.Args);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// Saves and applies the chosen language, then puts a new main window, built in that language,
    /// in place of the old one, on the same page and spot. The start flags belong to the first
    /// window only, so they are cleared before the new one is built.
    /// </summary>
    internal void ReloadMainWindowForLanguage(MainWindow window, string cultureName)
    {
        var state = window.CaptureViewState();
        LocalizationService.SwitchCulture(cultureName);
        StartupLaunchArgs.Initialize([]);
        var replacement = new MainWindow();
        replacement.RestoreViewState(state);
        MainWindow = replacement;
        replacement.Show();
        window.Close();
    }
}
