using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Views;

/// <summary>
/// Progress of one operation. Plain mode shows the status lines; diagnostics mode (four fixed
/// stages) and staged-operation mode (the stages of a profile) show stage rows, the current stage
/// with its bar, clock and activity, and fold the status lines into the technical details. The
/// window can be closed only once the operation is marked finished.
/// </summary>
internal partial class ProgressWindow : Window
{
    /// <summary>DISM silence after which the idle warning is shown.</summary>
    private static readonly TimeSpan DismIdleWarningAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Ticks on the UI thread once a second. It is started only by EnterStageMode before finish,
    /// and stopped on finish and on Closed.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<(TextBlock Prefix, TextBlock Text)> _stageRows = new();
    private DateTime _stageStartedUtc = DateTime.UtcNow;
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private bool _dismStageMode;
    private bool _finished;
    /// <summary>
    /// Never cleared once set: MarkFinished then keeps the stage outcome, and SetStagedProgress
    /// leaves the status line empty.
    /// </summary>
    private bool _outcomeShown;
    private string? _logPath;
    private Action? _compareAction;

    public ProgressWindow(string title, string subtitle, string? moduleId = null, string? actionId = null)
    {
        InitializeComponent();
        Title = title;
        HeaderTitle.Text = title;
        HeaderSubtitle.Text = subtitle;
        DetailsExpander.Header = LocalizationService.Get("Ui_Progress_Details");
        CompareButton.Content = LocalizationService.Get("Ui_Progress_Compare");
        OpenLogButton.Content = LocalizationService.Get("Ui_Progress_Open_Log");
        CloseButton.Content = LocalizationService.Get("Ui_Progress_Close");
        LongStageText.Text = LocalizationService.Get("Ui_Progress_Long_Stage");
        DismIdleText.Text = LocalizationService.Get("Ui_Progress_Dism_Idle");
        if (!string.IsNullOrWhiteSpace(moduleId))
        {
            // Concatenation treats a null actionId as empty, giving "moduleId / ".
            AppendLine(DetailsBox, moduleId + " / " + actionId);
        }

        _clock.Tick += (_, _) => OnClockTick();
        Closed += (_, _) => _clock.Stop();
    }

    public void AppendStatus(string line)
    {
        var text = Display(line);
        AppendLine(StatusBox, text);
        AppendLine(DetailsBox, text);
    }

    public void AppendTechnicalDetail(string line) => AppendLine(DetailsBox, Display(line));

    public void AppendCompletionNote(string note)
    {
        NotesText.Text = string.IsNullOrEmpty(NotesText.Text)
            ? Display(note)
            : NotesText.Text + Environment.NewLine + Display(note);
        NotesText.Visibility = Visibility.Visible;
    }

    public void SetLogPath(string path)
    {
        _logPath = path;
        // The log button follows whether the file exists at this moment. MarkFinished checks
        // again, so a log written later still enables it.
        OpenLogButton.IsEnabled = File.Exists(path);
    }

    /// <summary>
    /// Ends the operation: the window may close. An outcome already shown by the stage modes stays;
    /// otherwise the plain done or failed text is shown.
    /// </summary>
    public void MarkFinished(bool success)
    {
        _finished = true;
        _clock.Stop();
        _dismStageMode = false;
        HideDismIdleWarning();
        CloseButton.IsEnabled = true;
        OpenLogButton.IsEnabled = _logPath is not null && File.Exists(_logPath);
        if (!_outcomeShown)
        {
            ShowOutcome(
                LocalizationService.Get(success ? "Ui_Progress_Done" : "Ui_Progress_Failed"),
                success ? ModuleCompletionKind.Success : ModuleCompletionKind.WithError);
        }
    }

    public void EnableCompareAction(bool enabled, Action onCompare)
    {
        _compareAction = onCompare;
        CompareButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Diagnostics mode: four fixed stages ─────────────────────────

    public void EnableDiagnosticsMode() => EnterStageMode(LocalizationService.Get("Ui_Progress_Stages"), 4);

    public void SetDiagnosticsStages(
        string prefix1, string text1,
        string prefix2, string text2,
        string prefix3, string text3,
        string prefix4, string text4)
    {
        // Indices 0 to 3 match the four rows EnableDiagnosticsMode creates; without those rows,
        // SetStageState ignores each call.
        SetStageState(0, prefix1, text1);
        SetStageState(1, prefix2, text2);
        SetStageState(2, prefix3, text3);
        SetStageState(3, prefix4, text4);
    }

    public void SetDiagnosticsProgress(string title, string description, double percent, string status)
    {
        CurrentStageTitle.Text = Display(title);
        CurrentStageDescription.Text = Display(description);
        StageProgress.Value = Math.Clamp(percent, 0, 100);
        StatusLineText.Text = Display(status);
    }

    public void MarkDiagnosticsFinished(bool success, bool hasRemarks)
    {
        // Failure outranks remarks: a failed run with remarks still shows the failed text.
        var (key, kind) = !success
            ? ("Ui_Progress_Diag_Failed", ModuleCompletionKind.WithError)
            : hasRemarks
                ? ("Ui_Progress_Diag_Remarks", ModuleCompletionKind.WithRecommendations)
                : ("Ui_Progress_Diag_Ok", ModuleCompletionKind.Success);
        ShowOutcome(LocalizationService.Get(key), kind);
    }

    // ── Staged-operation mode: the stages of a profile ──────────────

    public void EnableStagedOperationMode(StagedOperationProfile profile)
    {
        EnterStageMode(profile.StagesHeader, profile.Steps.Count);
        for (var i = 0; i < profile.Steps.Count; i++)
        {
            SetStageState(i, "○", profile.Steps[i].PendingText);
        }

        CurrentStageTitle.Text = Display(profile.InitialStageTitle);
        CurrentStageDescription.Text = Display(profile.InitialStageDescription);
        ResetStageClock();
    }

    public void SetStageState(int index, string prefix, string text)
    {
        // Out-of-range indices are ignored, including any index sent before a stage mode has built
        // rows.
        if (index < 0 || index >= _stageRows.Count)
        {
            return;
        }

        var (prefixBlock, textBlock) = _stageRows[index];
        prefixBlock.Text = prefix;
        textBlock.Text = Display(text);
        prefixBlock.Foreground = textBlock.Foreground = PrefixBrush(prefix);
        // "●" marks the current stage, shown bold; the prefix also picks the colour via
        // PrefixBrush.
        textBlock.FontWeight = prefix == "●" ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <param name="isTimeEstimate">The status line is a remaining-time estimate.</param>
    /// <param name="forceRender">A reading to show as given; otherwise the bar never moves back.</param>
    public void SetStagedProgress(string stageTitle, string description, double percent, string statusLine, bool isTimeEstimate, bool forceRender = false)
    {
        CurrentStageTitle.Text = Display(stageTitle);
        if (!string.IsNullOrWhiteSpace(description))
        {
            CurrentStageDescription.Text = Display(description);
        }

        var value = Math.Clamp(percent, 0, 100);
        // The bar never moves back unless forced: at 40, a reading of 35 is dropped, while the
        // title and status line still update.
        if (forceRender || value >= StageProgress.Value)
        {
            StageProgress.Value = value;
        }

        // Once the outcome is shown there is nothing left to estimate.
        StatusLineText.Text = _outcomeShown
            ? string.Empty
            : isTimeEstimate ? LocalizationService.Format("Ui_Progress_Remaining", Display(statusLine)) : Display(statusLine);
    }

    public void FinalizeWithStages(ModuleCompletionResult result, IReadOnlyList<(int Index, string Prefix, string Text)> stages)
    {
        foreach (var (index, prefix, text) in stages)
        {
            SetStageState(index, prefix, text);
        }

        _dismStageMode = false;
        HideDismIdleWarning();
        SetLongStageMode(false);
        // A Recommendation, when given, goes on its own line below the description.
        var summary = Display(result.Description);
        if (!string.IsNullOrWhiteSpace(result.Recommendation))
        {
            summary += Environment.NewLine + Display(result.Recommendation);
        }

        ShowOutcome(summary, result.Kind);
    }

    public void ResetStageClock()
    {
        _stageStartedUtc = DateTime.UtcNow;
        // Ticking at once shows 00:00 immediately instead of the old time for up to a second.
        OnClockTick();
    }

    public void NotifyActivity(string summary)
    {
        _lastActivityUtc = DateTime.UtcNow;
        HideDismIdleWarning();
        if (!string.IsNullOrWhiteSpace(summary))
        {
            ActivityText.Text = LocalizationService.Format("Ui_Progress_Activity", Display(summary));
        }
    }

    public void SetLongStageMode(bool enabled) =>
        LongStageText.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

    public void SetDismStageMode(bool enabled)
    {
        _dismStageMode = enabled;
        _lastActivityUtc = DateTime.UtcNow;
        if (!enabled)
        {
            HideDismIdleWarning();
        }
    }

    public void HideDismIdleWarning() => DismIdleWarning.Visibility = Visibility.Collapsed;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until MarkFinished the close is refused, whatever the source: the title-bar X, Alt+F4 or
        // Close() from code.
        if (!_finished)
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private void EnterStageMode(string header, int stageCount)
    {
        StagePanel.Visibility = Visibility.Visible;
        // StatusBox is only hidden: AppendStatus keeps writing to it, and the same lines reach the
        // details box.
        StatusBox.Visibility = Visibility.Collapsed;
        DetailsExpander.Visibility = Visibility.Visible;
        StagesHeaderText.Text = Display(header);
        StageList.Children.Clear();
        _stageRows.Clear();
        for (var i = 0; i < stageCount; i++)
        {
            var prefix = new TextBlock { Text = "○", Width = 22 };
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            DockPanel.SetDock(prefix, Dock.Left);
            row.Children.Add(prefix);
            row.Children.Add(text);
            StageList.Children.Add(row);
            _stageRows.Add((prefix, text));
        }

        // A finished window never restarts the clock, even if a stage mode is entered afterwards.
        if (!_finished)
        {
            _clock.Start();
        }
    }

    private void OnClockTick()
    {
        var elapsed = DateTime.UtcNow - _stageStartedUtc;
        // Below an hour the clock shows mm:ss, e.g. 75 s → 01:15; from an hour on it shows
        // h:mm:ss, e.g. 3725 s → 1:02:05.
        StageClockText.Text = LocalizationService.Format("Ui_Progress_Stage_Clock", elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss"));
        // The warning shows only in DISM stage mode once five minutes pass without NotifyActivity
        // or SetDismStageMode. Later ticks leave it visible until something hides it.
        if (_dismStageMode && DateTime.UtcNow - _lastActivityUtc >= DismIdleWarningAfter)
        {
            DismIdleWarning.Visibility = Visibility.Visible;
        }
    }

    private void ShowOutcome(string text, ModuleCompletionKind kind)
    {
        _outcomeShown = true;
        ResultText.Text = text;
        ResultText.Foreground = kind switch
        {
            ModuleCompletionKind.Success => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
            ModuleCompletionKind.WithError => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
            _ => new SolidColorBrush(Color.FromRgb(0xB2, 0x6A, 0x00))
        };
        ResultText.Visibility = Visibility.Visible;
        StatusLineText.Text = string.Empty;
    }

    /// <summary>
    /// Any other prefix, including the pending "○", is drawn grey.
    /// </summary>
    private static Brush PrefixBrush(string prefix) => prefix switch
    {
        "✓" => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
        "●" => new SolidColorBrush(Color.FromRgb(0xF2, 0x8C, 0x16)),
        "✕" => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
        "!" => new SolidColorBrush(Color.FromRgb(0xB2, 0x6A, 0x00)),
        _ => new SolidColorBrush(Color.FromRgb(0x5F, 0x66, 0x72))
    };

    /// <summary>Texts come in Russian from the stage logic; the English UI shows them translated.</summary>
    private static string Display(string? text) => LocalizationService.LocalizeDisplayText(text);

    private static void AppendLine(TextBox box, string line)
    {
        box.AppendText(line + Environment.NewLine);
        box.ScrollToEnd();
    }

    private void OnCompareClick(object sender, RoutedEventArgs e) => _compareAction?.Invoke();

    private void OnOpenLogClick(object sender, RoutedEventArgs e)
    {
        if (_logPath is null)
        {
            return;
        }

        // Only Win32Exception and InvalidOperationException become a warning box; other exceptions
        // propagate.
        try
        {
            // Without UseShellExecute the log path could not be started, since it is not an
            // executable.
            Process.Start(new ProcessStartInfo(_logPath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            LocalizedMessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
