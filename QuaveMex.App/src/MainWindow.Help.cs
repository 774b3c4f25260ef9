/*
 * Helper members of the main window. They cover timing logging for the PC state check, help and
 * logs-folder actions, a placeholder notice, brush parsing, a window view-state record, the Office
 * panel's states, and localized Office cleanup outcome text.
 */
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.OfficeCleanup;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace QuaveMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes one line per stage, for example "[PC_STATE_TIMING] scan: 120 ms", or "scan: timeout
    /// after 5000 ms" when timedOut is set.
    /// </summary>
    private void LogPcStateTiming(string stageName, long milliseconds, bool timedOut = false)
    {
        try
        {
            // AppendAllText does not create missing folders, so the logs directory is created
            // first.
            Directory.CreateDirectory(_paths.LogsDir);
            var message = timedOut
                ? $"[PC_STATE_TIMING] {stageName}: timeout after {milliseconds} ms"
                : $"[PC_STATE_TIMING] {stageName}: {milliseconds} ms";
            File.AppendAllText(Path.Combine(_paths.LogsDir, "pc_state_timing.log"), message + Environment.NewLine);
        }
        catch
        {
            // Эот лог не влияет на основной алгоритм проверки.
        }
    }

    private void ShowSecurity(object sender, RoutedEventArgs e) =>
        ShowHelpInfoWindow(QuaveMex.App.Views.HelpInfoPresets.Security());

    private void OpenLogsFolder(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so Explorer is handed a path that exists, even before any log
        // has been written.
        Directory.CreateDirectory(_paths.LogsDir);
        Process.Start(new ProcessStartInfo("explorer.exe", _paths.LogsDir) { UseShellExecute = true });
    }

    private void ShowComingSoon(object sender, RoutedEventArgs e) => LocalizedMessageBox.Show(this, LocalizationService.Get("Msg_This_Module_Is_Part_Of_The_Architecture_But_Will_Be_Implemented_In_A_Lat"), "LorvoLio Center", MessageBoxButton.OK, MessageBoxImage.Information);


    /// <summary>
    /// A string such as "#FF2A2A2A" becomes a brush; a string the converter cannot parse makes it
    /// throw rather than return a value.
    /// </summary>
    private static SolidColorBrush BrushFrom(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    internal sealed record MainWindowViewState(
        string Page,
        double Left,
        double Top,
        double Width,
        double Height,
        WindowState State);

    private enum OfficeUiState
    {
        NotChecked,
        Checking,
        Found,
        NotFound,
        Removing,
        Success,
        RestartRequired,
        Partial,
        Failed,
        Cancelled
    }

    internal static string GetOfficeOutcomeText(OfficeEntityOutcome outcome)
    {
        // Each outcome maps to a numbered resource key, so PartiallyRemoved becomes
        // "R12_Office_214". Any value not listed, including an undefined enum value, falls back to
        // key 217.
        const string keyPrefix = "R12_Office_";
        return LocalizationService.Get(outcome switch
        {
            OfficeEntityOutcome.Removed => keyPrefix + 213,
            OfficeEntityOutcome.PartiallyRemoved => keyPrefix + 214,
            OfficeEntityOutcome.StillPresent => keyPrefix + 215,
            OfficeEntityOutcome.Failed => keyPrefix + 216,
            _ => keyPrefix + 217
        });
    }
}
