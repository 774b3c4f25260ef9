/*
 * Runs a three-screen quick diagnostics window: confirmation, live progress, then a result or
 * error screen. StartAsync calls the host's PC check, stress and analysis delegates in that order
 * and records each stage in a QuickDiagnosticsRunState. Progress and stress-tick callbacks only
 * mark the screen dirty, and a one-second DispatcherTimer redraws the running screen when that
 * flag is set. EnsureShell creates the window lazily, and its Closed handler stops the timer,
 * drops the window and notifies the host. Every Present method rebuilds the whole body and action
 * bar from the current run state, and the verdict rules pick the result banner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>
/// Quick Diagnostics state machine.
/// Screens: confirmation → running → result. Owns the operation shell window; engine steps
/// run on this instance so the user can follow and cancel the stress window.
/// </summary>
internal sealed class QuickDiagnosticsFlow
{
    /// <summary>
    /// Becomes the Owner of each shell window that EnsureShell creates.
    /// </summary>
    private readonly Window _owner;
    /// <summary>
    /// Supplies the stage delegates, entitlement flags, the reports folder, navigation and the busy
    /// gate for a run.
    /// </summary>
    private readonly QuickDiagnosticsHost _host;

    /// <summary>
    /// Stays null until EnsureShell runs and is cleared again by the Closed handler, so IsOpen
    /// tracks whether a window exists.
    /// </summary>
    private OperationShellWindow? _shell;
    /// <summary>
    /// A new timer is created for each run; it is stopped in StartAsync's finally block and when
    /// the window closes.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Holds the local start time of the current run; while it is still default, PresentRunning
    /// shows zero elapsed.
    /// </summary>
    private DateTime _startedAt;
    /// <summary>
    /// Points at the caption inside the most recent running screen, so OnSecond can update the
    /// elapsed text between full redraws.
    /// </summary>
    private TextBlock? _elapsedCaption;
    /// <summary>
    /// Blocks a second StartAsync while a run is in progress and limits OnSecond redraws to an
    /// active run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set by the log and tick callbacks and cleared by OnSecond, so a burst of updates leads to at
    /// most one redraw per timer tick.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Only the stress delegate receives this token; the PC check gets a default token and analysis
    /// gets none, so Stop affects the stress step alone.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// StartAsync replaces this object at the start of every run, so a new run begins with no
    /// earlier stages, ticks or log lines.
    /// </summary>
    private QuickDiagnosticsRunState _state = new();

    public QuickDiagnosticsFlow(Window owner, QuickDiagnosticsHost host)
    {
        _owner = owner;
        _host = host;
    }

    public bool IsOpen => _shell != null;
    public OperationShellWindow? Shell => _shell;
    /// <summary>
    /// The internal setter swaps in a whole state object, and the Present methods then draw from
    /// whatever instance is set.
    /// </summary>
    internal QuickDiagnosticsRunState State { get => _state; set => _state = value; }

    private static string L(string key) => LocalizationService.Get(key);
    private static string F(string key, params object[] args) => LocalizationService.Format(key, args);
    /// <summary>
    /// Engine-produced display text and log lines pass through this helper before they are shown.
    /// </summary>
    private static string D(string russianText) => LocalizationService.LocalizeDisplayText(russianText);
    /// <summary>
    /// Uses the invariant culture so counts are written the same way whatever the current culture
    /// is.
    /// </summary>
    private static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public void Show()
    {
        // The confirmation content is built before Show, so the window never appears empty.
        EnsureShell();
        PresentConfirmation();
        _shell!.Show();
        _shell.Activate();
    }

    public void Activate() => _shell?.Activate();

    /// <summary>Constructs the shell without showing it.</summary>
    internal OperationShellWindow EnsureShell()
    {
        // Idempotent: repeated calls return the same window until it closes.
        if (_shell != null) return _shell;
        _shell = new OperationShellWindow { Owner = _owner };
        _shell.Closed += (_, _) =>
        {
            // Stops the timer so OnSecond no longer touches the controls of a closed window, and
            // nulls the field so the next Show builds a fresh shell.
            _timer?.Stop();
            _shell = null;
            _host.WindowClosed();
        };
        return _shell;
    }

    private void Header(string subtitleKey, int step)
    {
        // The step index (0 to 2) marks the current screen in the three-item step strip.
        var shell = EnsureShell();
        shell.SetHeader(L("R12_Ui_297"), L(subtitleKey), "QuickDiagnostics/summary.png");
        shell.SetSteps([L("Op15_Step_Confirm"), L("Op15_Step_Run"), L("Op15_Step_Result")], step);
    }

    private Button LinkButton(string text, Action action, string automationId)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource("BeeSecondaryButton"),
            MinWidth = 150,
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The automation id lets UI automation find the button; callers pass ids that include the
        // navigation target.
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Confirmation screen.</summary>
    internal void PresentConfirmation()
    {
        // Sets the confirmation header at step 0, then fills the body with cards describing what
        // the run will and will not do.
        Header("Qd_Sub1", 0);
        var shell = EnsureShell();

        var root = new StackPanel();
        root.Children.Add(OperationParts.Banner(OpTone.Info, L("Qd_Before_Banner")));

        root.Children.Add(StepCard("Qd_St_Pc_T", "Qd_Chip_Read", OpTone.Ok, [L("Qd_Pc_What")]));
        root.Children.Add(StepCard("Qd_St_Stress_T", "Qd_Chip_Load", OpTone.Warn,
            [L("Qd_Stress_What"), L("Qd_Stress_Gpu"), L("Qd_Stress_Care")]));
        // The analysis description depends on ProExtras, and free mode also gets the extra
        // explanatory card below it.
        root.Children.Add(StepCard("Qd_St_Analysis_T", "Qd_Chip_Read", OpTone.Ok,
            [L(_host.ProExtras ? "Qd_Analysis_Pro" : "Qd_Analysis_Free")]));

        if (!_host.ProExtras)
        {
            root.Children.Add(OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(L("Qd_Free_Title")),
                OperationParts.Label(L("Qd_Free_Text"), 13.5)
            }, OpTone.Neutral));
        }

        root.Children.Add(OperationParts.Card(new UIElement[]
        {
            OperationParts.CardTitle(L("Qd_Not_Title")),
            OperationParts.Bullet(L("Qd_Not_Fix"), 13.5),
            OperationParts.Bullet(L("Qd_Not_Delete"), 13.5),
            OperationParts.Bullet(L("Qd_Not_Settings"), 13.5),
            OperationParts.Bullet(L("Qd_Not_Report"), 13.5)
        }, OpTone.Neutral));

        root.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), new UIElement[]
        {
            OperationParts.LabelRow(L("Qd_Tech_StepsL"), L("Qd_Tech_Steps")),
            OperationParts.LabelRow(L("Qd_Tech_StressL"), L("Qd_Tech_Stress")),
            OperationParts.LabelRow(L("Qd_Tech_FilesL"),
                string.IsNullOrWhiteSpace(_host.ReportsFolder) ? L("Qd_Tech_FilesDefault") : _host.ReportsFolder)
        }));

        shell.SetBody(root, scroll: true);
        shell.SetActions(
        [
            new OperationAction(L("Op15_Btn_Cancel"), OpButtonKind.Secondary, () => shell.Close()),
            new OperationAction(L("Ui_Run_Diagnostics"), OpButtonKind.Primary, () => _ = StartAsync())
        ]);
    }

    private static FrameworkElement StepCard(string titleKey, string chipKey, OpTone chipTone, IReadOnlyList<string> lines)
    {
        // A star column holds the title and an auto column holds the chip, so the chip stays
        // right-aligned at its natural width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(OperationParts.CardTitle(L(titleKey)));
        var chip = OperationParts.Chip(L(chipKey), chipTone);
        Grid.SetColumn(chip, 1);
        grid.Children.Add(chip);

        var children = new List<UIElement> { grid };
        // The first line becomes the main label and any further lines become muted text with a
        // 4-unit top gap; the stress card, for example, yields one label and two muted lines.
        for (var i = 0; i < lines.Count; i++)
        {
            children.Add(i == 0
                ? OperationParts.Label(lines[i], 13.5)
                : OperationParts.Muted12(lines[i], new Thickness(0, 4, 0, 0)));
        }
        // The card tone matches the chip tone, so the stress card shows as a warning and the
        // read-only steps show as OK.
        return OperationParts.Card(children, chipTone);
    }

    /// <summary>Runs the fixed sequence and drives the live screen.</summary>
    internal async Task StartAsync()
    {
        // Returns silently if a run is already active or any of the three host delegates is
        // missing, before any state changes.
        if (_running || _host.CheckPc == null || _host.RunStress == null || _host.Analyze == null) return;
        var shell = EnsureShell();
        // The host-level gate can refuse when other work is running; the user then sees the busy
        // message and the window stays on the confirmation screen.
        if (!_host.TryBeginRun(L("Msg_Quick_Diagnostics_Checking")))
        {
            _host.ShowMessage(shell, L("Op15_Busy"));
            return;
        }

        _running = true;
        // Fresh state, token and start time are set before the first PresentRunning, so the screen
        // opens with every stage waiting and zero elapsed.
        _state = new QuickDiagnosticsRunState();
        _stop = new CancellationTokenSource();
        _startedAt = DateTime.Now;
        // Closing is disabled for the length of the run and enabled again only after the finally
        // block.
        shell.AllowClose = false;
        PresentRunning();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnSecond();
        _timer.Start();

        // Log lines are written to the run's own state object, even if _state is later replaced
        // through the State setter.
        var state = _state;
        // Progress<T> captures the UI synchronization context on creation, so log lines from the
        // delegates are applied on the UI thread.
        var log = new Progress<string>(line =>
        {
            state.AddLog(line);
            _dirty = true;
        });

        DiagnosticsCompositeResult? result = null;
        Exception? error = null;
        try
        {
            // Each stage is marked active and redrawn at once, so its row shows as active without
            // waiting for the next timer tick.
            _state.Begin(QuickDiagStage.Pc);
            PresentRunning(keepScroll: true);
            var pc = await _host.CheckPc(log, default);
            _state.PcDone(pc);

            _state.Begin(QuickDiagStage.Stress);
            PresentRunning(keepScroll: true);
            var stress = await _host.RunStress(OnTick, _stop.Token);
            // Records whether Stop was pressed, which later chooses between the stopped and
            // partial wording and the verdict.
            _state.StressDone(stress, _stop.IsCancellationRequested);

            _state.Begin(QuickDiagStage.Analysis);
            PresentRunning(keepScroll: true);
            result = await _host.Analyze(pc, stress, log);
            // The technical-report flag is true only when the path is non-blank and the file
            // exists when analysis returns.
            _state.AnalysisDone(
                !string.IsNullOrWhiteSpace(result.TechnicalReportPath) && File.Exists(result.TechnicalReportPath),
                _host.ProExtras);
        }
        catch (Exception exception)
        {
            // An exception from any stage marks the run failed; if it came before Analyze
            // returned, result stays null and the error screen follows.
            error = exception;
            _state.Fail();
        }
        finally
        {
            // Runs whether or not a stage failed, so the timer stops and a late OnSecond cannot
            // redraw the running screen over the final one.
            _timer?.Stop();
            _running = false;
        }

        // Awaiting an empty operation at ApplicationIdle priority lets queued higher-priority
        // dispatcher work, such as posted log lines, run first, so the final screen sees the full
        // log.
        await shell.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        shell.AllowClose = true;

        // The run counts as Failed unless both the analysis result and the stress result exist.
        var verdict = result != null && _state.Stress != null
            ? QuickDiagnosticsVerdictRules.Of(result, _state.Stress, _state.StoppedByUser)
            : QuickDiagVerdict.Failed;
        try
        {
            if (result != null && _state.Stress != null)
            {
                PresentResult(result, _state.Stress, _state.StoppedByUser);
            }
            else
            {
                PresentError(error);
            }
        }
        catch (Exception exception)
        {
            // A failure while showing the result collapses to the error screen.
            verdict = QuickDiagVerdict.Failed;
            // The error screen is drawn in place of a result screen that threw part way through.
            PresentError(exception);
        }
        finally
        {
            // The host is told the outcome even when drawing the result or error screen throws.
            _host.RunFinished(result, verdict);
        }
    }

    private void OnTick(QuickStressTick tick)
    {
        // A new engine status line goes to the log, not only the elapsed label.
        var statusChanged = !string.Equals(_state.LastTick?.Status, tick.Status, StringComparison.Ordinal);
        // The status comparison must happen before Tick replaces LastTick. For statuses A, A, B
        // the log gets A once and B once, and the first tick counts as changed because LastTick is
        // null.
        _state.Tick(tick);
        if (statusChanged && !string.IsNullOrWhiteSpace(tick.Status))
        {
            _state.AddLog(L("R12_Ui_363") + tick.Status);
        }
        // The tick only marks the screen dirty; the redraw waits for the next timer tick.
        _dirty = true;
    }

    private void OnSecond()
    {
        // A full redraw happens only when something changed during an active run; otherwise just
        // the caption text is updated.
        if (_dirty && _running)
        {
            _dirty = false;
            PresentRunning(keepScroll: true);
        }
        if (_elapsedCaption != null)
        {
            // Updates the caption from the latest PresentRunning without rebuilding the screen.
            _elapsedCaption.Text = ElapsedText(DateTime.Now - _startedAt);
        }
    }

    /// <summary>
    /// Minutes are total minutes, not reduced by hours: 75 s gives "1:15" and 3725 s gives "62:05".
    /// </summary>
    private static string ElapsedText(TimeSpan elapsed) =>
        F("Op15_Run_Elapsed", $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}");

    /// <summary>
    /// The default arm covers Report and any other stage value.
    /// </summary>
    private static string StageTitleKey(QuickDiagStage s) => s switch
    {
        QuickDiagStage.Pc => "Qd_St_Pc_T",
        QuickDiagStage.Stress => "Qd_St_Stress_T",
        QuickDiagStage.Analysis => "Qd_St_Analysis_T",
        _ => "Qd_St_Report_T"
    };

    /// <summary>
    /// Running screen.
    /// keepScroll keeps the board's reading position while the 1 s cadence refreshes it.
    /// </summary>
    internal void PresentRunning(bool keepScroll = false, TimeSpan? elapsedOverride = null)
    {
        // Rebuilds the whole running screen at step 1; the timer calls it again when the dirty
        // flag is set.
        Header("Qd_Sub2", 1);
        var shell = EnsureShell();
        var body = new StackPanel();
        body.Children.Add(OperationParts.Banner(OpTone.Warn, L("Qd_Run_Banner")));

        // Uses the override when given; otherwise the time since start, or zero if no run has
        // started.
        var elapsed = elapsedOverride ?? (_startedAt == default ? TimeSpan.Zero : DateTime.Now - _startedAt);
        var elapsedCard = OperationParts.Card([OperationParts.IndeterminateBar(
            ElapsedText(elapsed), out var caption)]);
        // Each redraw makes a new caption, so the field is repointed to keep OnSecond updating the
        // visible one.
        _elapsedCaption = caption;
        body.Children.Add(elapsedCard);

        var rows = new List<UIElement> { OperationParts.CardTitle(L("Op15_Run_Stages")) };
        // Stages are listed in enum declaration order.
        foreach (var stage in Enum.GetValues<QuickDiagStage>())
        {
            var state = _state.State(stage);
            // In free mode the Report row always shows as not included, whatever its recorded
            // state.
            if (stage == QuickDiagStage.Report && !_host.ProExtras)
            {
                rows.Add(OperationParts.StageRow(StageVisual.Skipped, L(StageTitleKey(stage)), L("Qd_State_NotInFree")));
                continue;
            }
            // A failed stage reuses the skipped visual with failure text, and any unlisted state
            // shows as waiting.
            var (visual, text) = state switch
            {
                QuickDiagStageState.Done => (StageVisual.Done, L("Op15_State_Done")),
                QuickDiagStageState.Active => (StageVisual.Active, L("Op15_State_Active")),
                QuickDiagStageState.Skipped => (StageVisual.Skipped, L("Qd_State_NotCreated")),
                QuickDiagStageState.Failed => (StageVisual.Skipped, L("Qd_State_Failed")),
                _ => (StageVisual.Waiting, L("Op15_State_Waiting"))
            };
            rows.Add(OperationParts.StageRow(visual, L(StageTitleKey(stage)), text));
            if (state == QuickDiagStageState.Active)
            {
                // Stage-specific detail line — what is actually happening now.
                rows.Add(OperationParts.Muted12(ActiveDetail(stage), new Thickness(26, 0, 0, 4)));
            }
        }
        body.Children.Add(OperationParts.Card(rows, OpTone.Warn));

        // The known-facts card appears once the PC check or the stress step has recorded a result.
        if (_state.Pc != null || _state.Stress != null)
        {
            var known = new List<UIElement> { OperationParts.CardTitle(L("Qd_Known_Title")) };
            var pc = _state.Pc;
            if (pc != null)
            {
                known.Add(OperationParts.Label(L("Ui_PC_Health"), 13.5, weight: FontWeights.SemiBold));
                known.Add(OperationParts.Bullet("Windows: " + D(pc.Summary.WindowsDisplayText), 13));
                known.Add(OperationParts.Bullet(L("R12_Ui_389") + D(pc.Summary.StorageDisplayText), 13));
                known.Add(OperationParts.Bullet("SMART: " + D(pc.Summary.SmartDisplayText), 13));
            }
            var stress = _state.Stress;
            if (stress != null)
            {
                known.Add(OperationParts.Label(L("R12_Ui_302"), 13.5, weight: FontWeights.SemiBold,
                    margin: new Thickness(0, 6, 0, 0)));
                known.Add(OperationParts.Bullet(L("R12_Ui_393") + StressStatus(stress), 13));
            }
            body.Children.Add(OperationParts.Card(known));
        }

        body.Children.Add(OperationParts.Card([OperationParts.Label(L("Qd_Run_Note"), 13)], silentChip: true));

        if (_state.Log.Count > 0)
        {
            // Only the last 20 log lines are shown here; the result screen shows up to 40.
            var log = _state.Log.TakeLast(20).Select(D);
            body.Children.Add(OperationParts.Details(L("Qd_Log_Header"),
                [OperationParts.Muted12(string.Join(Environment.NewLine, log))]));
        }

        // When keepScroll is set, the shell keeps the reader's scroll position instead of the
        // default scroll setup.
        shell.SetBody(body, scroll: !keepScroll, keepScroll: keepScroll);
        // Stop is enabled only while stress is active and no cancel has been requested; the
        // property pattern is also true when _stop is null.
        var canCancel = _state.State(QuickDiagStage.Stress) == QuickDiagStageState.Active
                        && _stop is not { IsCancellationRequested: true };
        shell.SetActions(
        [
            new OperationAction(L("StressWin_Stop"), OpButtonKind.Secondary, () => _stop?.Cancel(), canCancel),
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, null, false)
        ]);
    }

    /// <summary>
    /// What is actually happening on the active step: a countdown for the stress step,
    /// a plain activity line for the others.
    /// </summary>
    private string ActiveDetail(QuickDiagStage stage)
    {
        // The stress row shows a countdown once ticks arrive and the engine has left the preparing
        // state.
        if (stage == QuickDiagStage.Stress)
        {
            return _state.LastTick is null or { State: StressTestRunState.Preparing }
                ? L("Qd_Stress_Preparing")
                : F("Qd_Stress_Remaining", (int)Math.Ceiling(_state.LastTick.Remaining.TotalSeconds));
        }

        // The analysis line depends on ProExtras, and the default arm covers the Report stage.
        return stage switch
        {
            QuickDiagStage.Pc => L("Qd_St_Pc_W"),
            QuickDiagStage.Analysis => L(_host.ProExtras ? "Qd_St_Analysis_WPro" : "Qd_St_Analysis_W"),
            _ => L("Qd_St_Report_W")
        };
    }

    /// <summary>
    /// Stopped and Completed get their own texts; every other run state gets the third text.
    /// </summary>
    private static string StressStatus(DiagnosticsStressRunResult stress) => stress.State switch
    {
        StressTestRunState.Stopped => L("R12_Ui_367"),
        StressTestRunState.Completed => L("R12_Ui_366"),
        _ => L("R12_Ui_385")
    };

    /// <summary>Finished run (ready / problem) or cancelled.</summary>
    internal void PresentResult(DiagnosticsCompositeResult result, DiagnosticsStressRunResult stress, bool stoppedByUser)
    {
        // Builds the result screen at step 2; the verdict is computed with the same rule
        // StartAsync used for the host.
        Header("Qd_Sub3", 2);
        var shell = EnsureShell();
        var verdict = QuickDiagnosticsVerdictRules.Of(result, stress, stoppedByUser);
        var body = new StackPanel();

        body.Children.Add(Banner(verdict, result, stoppedByUser));
        body.Children.Add(Tiles(result));
        body.Children.Add(AttentionCard(result));
        body.Children.Add(StateGroup(result));
        body.Children.Add(StressGroup(result, stress, stoppedByUser));
        body.Children.Add(TemperatureGroup(result));
        body.Children.Add(OperationParts.Card(
        [
            OperationParts.CardTitle(L("Op15_Next_Title")),
            OperationParts.Label(D(result.FinalMessage), 13.5)
        ], OpTone.Warn, OpTone.Warn, silentChip: true));

        // Blank report paths show as a dash; the PC path comes from run state, not from the
        // result.
        var tech = new List<UIElement>
        {
            OperationParts.LabelRow(L("Msg_Pc_Report_Choose_Path"), string.IsNullOrWhiteSpace(_state.Pc?.ReportPath) ? "—" : _state.Pc!.ReportPath),
            OperationParts.LabelRow(L("Qd_Tech_StressReportL"), string.IsNullOrWhiteSpace(stress.ReportPath) ? "—" : stress.ReportPath),
            OperationParts.LabelRow(L("Qd_Tech_TechReportL"), TechnicalReportText(result)),
            OperationParts.LabelRow(L("Qd_Tech_FilesL"),
                string.IsNullOrWhiteSpace(_host.ReportsFolder) ? L("Qd_Tech_FilesDefault") : _host.ReportsFolder)
        };
        if (_state.Log.Count > 0)
        {
            // The technical details list up to the last 40 log lines.
            tech.Add(OperationParts.Muted12(string.Join(Environment.NewLine, _state.Log.TakeLast(40).Select(D)),
                new Thickness(0, 6, 0, 0)));
        }
        body.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), tech));

        shell.SetBody(body, scroll: true);
        // Without the technical-report entitlement the action offers PRO; otherwise it opens
        // the report and is enabled only once the report exists.
        var technicalAllowed = _host.TechnicalReportAllowed();
        // The path is captured when the screen is built, and the button's enabled state is fixed
        // from the file's existence at that moment.
        var technicalPath = result.TechnicalReportPath;
        var actions = new List<OperationAction>
        {
            new(technicalAllowed ? L("R12_Ui_396") : L("R12_Ui_397"),
                OpButtonKind.Secondary, () =>
                {
                    if (!technicalAllowed)
                    {
                        _host.OfferPro(shell);
                        return;
                    }
                    // The file is checked again on click, so if it has gone since the screen was
                    // built the click does nothing.
                    if (string.IsNullOrWhiteSpace(technicalPath) || !File.Exists(technicalPath))
                    {
                        return;
                    }
                    _host.OpenTechnicalReport(shell, technicalPath!);
                }, !technicalAllowed || (!string.IsNullOrWhiteSpace(technicalPath) && File.Exists(technicalPath)))
        };

        actions.Add(new OperationAction(L("Ui_Reports_Folder"), OpButtonKind.Secondary, () => _host.OpenReportsFolder()));
        actions.Add(new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close()));
        shell.SetActions(actions);
    }

    private string TechnicalReportText(DiagnosticsCompositeResult result)
    {
        // In free mode the free-tier text is shown whatever the result holds; in Pro a blank path
        // shows the not-created text.
        if (!_host.ProExtras)
        {
            return L("Qd_Tech_NoReportFree");
        }
        return string.IsNullOrWhiteSpace(result.TechnicalReportPath)
            ? L("Qd_Tech_NoReportCreated")
            : result.TechnicalReportPath;
    }

    /// <summary>The check or stress itself failed.</summary>
    internal void PresentError(Exception? error)
    {
        // Shares the step-2 header with the result screen but has no verdict; it uses the error
        // banner and a fixed next-steps text.
        Header("Qd_Sub3", 2);
        var shell = EnsureShell();
        var body = new StackPanel();
        body.Children.Add(OperationParts.Banner(OpTone.Bad, L("Qd_Err_T"), L("Qd_Err_S")));

        // The PC half of the check may already have succeeded — show what is known.
        var pc = _state.Pc;
        // Only PC facts are shown here; a stress result in the run state is not displayed.
        if (pc != null)
        {
            body.Children.Add(OperationParts.Card(
            [
                OperationParts.CardTitle(L("Qd_Known_Title")),
                OperationParts.Bullet("Windows: " + D(pc.Summary.WindowsDisplayText), 13),
                OperationParts.Bullet(L("R12_Ui_389") + D(pc.Summary.StorageDisplayText), 13),
                OperationParts.Bullet("SMART: " + D(pc.Summary.SmartDisplayText), 13)
            ], OpTone.Info));
        }

        body.Children.Add(OperationParts.Card(
        [
            OperationParts.CardTitle(L("Op15_Next_Title")),
            OperationParts.Label(L("Qd_Next_error"), 13.5)
        ], OpTone.Warn, OpTone.Warn, silentChip: true));

        body.Children.Add(OperationParts.Details(L("Op15_Tech_Header"),
        [
            OperationParts.LabelRow(L("Qd_Tech_ErrorL"), error?.Message ?? "—"),
            OperationParts.LabelRow(L("Qd_Tech_FilesL"),
                string.IsNullOrWhiteSpace(_host.ReportsFolder) ? L("Qd_Tech_FilesDefault") : _host.ReportsFolder)
        ]));

        shell.SetBody(body, scroll: true);
        shell.SetActions(
        [
            new OperationAction(L("Ui_Reports_Folder"), OpButtonKind.Secondary, () => _host.OpenReportsFolder()),
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close())
        ]);
    }

    private FrameworkElement Banner(QuickDiagVerdict verdict, DiagnosticsCompositeResult result, bool stoppedByUser)
    {
        // Partial splits its wording on stoppedByUser, Clean picks its subtitle by whether the CPU
        // temperature was checked, and Failed or any other verdict gets the error banner.
        return verdict switch
        {
            QuickDiagVerdict.Partial => OperationParts.Banner(OpTone.Warn,
                L(stoppedByUser ? "Qd_Res_Stopped_T" : "R12_Ui_313"),
                L(stoppedByUser ? "Qd_Res_Stopped_S" : "Qd_Res_Partial_S")),
            QuickDiagVerdict.Problems => OperationParts.Banner(OpTone.Warn, L("R12_Ui_377"), L("Qd_Res_Problems_S")),
            QuickDiagVerdict.Recommendations => OperationParts.Banner(OpTone.Info, L("R12_Ui_378"), L("Qd_Res_Rec_S")),
            QuickDiagVerdict.Clean => OperationParts.Banner(OpTone.Ok, L("R12_Ui_379"),
                L(result.CpuTemperatureChecked ? "Qd_Res_Clean_S" : "Qd_Res_Clean_NoTemp_S")),
            _ => OperationParts.Banner(OpTone.Bad, L("Qd_Err_T"), L("Qd_Err_S"))
        };
    }

    /// <summary>
    /// Count tiles take a colour only when non-zero; the stress and CPU temperature tiles stay
    /// neutral.
    /// </summary>
    private FrameworkElement Tiles(DiagnosticsCompositeResult r) => OperationParts.Tiles(
    [
        (L("Qd_Tile_Critical"), N(r.PcSummary.CriticalRemarksCount),
            r.PcSummary.CriticalRemarksCount > 0 ? OpTone.Warn : OpTone.Neutral),
        (L("Qd_Tile_Recs"), N(r.Recommendations.Count),
            r.Recommendations.Count > 0 ? OpTone.Info : OpTone.Neutral),
        (L("Qd_Tile_Stress"), r.StressStatusText, OpTone.Neutral),
        (L("Qd_Tile_CpuMax"), r.CpuMaxTemperatureText, OpTone.Neutral)
    ]);

    private FrameworkElement AttentionCard(DiagnosticsCompositeResult result)
    {
        var children = new List<UIElement> { OperationParts.CardTitle(L("Ui_Items_Requiring_Attention")) };
        // With no recommendations the card shows a single all-clear line in the OK tone.
        if (result.SmartRecommendations.Count == 0)
        {
            children.Add(OperationParts.Label(L("R12_Ui_398"), 13.5));
            return OperationParts.Card(children, OpTone.Ok);
        }

        // The overall tone follows the most serious recommendation.
        var top = result.SmartRecommendations.Select(r => r.Level).Max();
        // The highest level is computed from the enum's ordering before the blocks are added.
        foreach (var rec in result.SmartRecommendations)
        {
            children.Add(RecommendationBlock(rec));
        }

        // An extra line notes that more recommendations exist than the ones listed.
        if (result.HasMoreSmartRecommendations)
        {
            children.Add(OperationParts.Muted12(L("R12_Ui_399"), new Thickness(0, 8, 0, 0)));
        }

        // Only a Serious top level makes the card Bad; any other top level gives a warning tone.
        return OperationParts.Card(children, top == QuickDiagnosticsRecommendationLevel.Serious ? OpTone.Bad : OpTone.Warn);
    }

    private FrameworkElement RecommendationBlock(QuickDiagnosticsRecommendation rec)
    {
        // Levels other than Attention and Serious get the informational tone.
        var tone = rec.Level switch
        {
            QuickDiagnosticsRecommendationLevel.Attention => OpTone.Warn,
            QuickDiagnosticsRecommendationLevel.Serious => OpTone.Bad,
            _ => OpTone.Info
        };

        var titleRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(OperationParts.Label(D(rec.Title), 14, weight: FontWeights.SemiBold));
        var chip = OperationParts.Chip(D(rec.LevelDisplayText), tone);
        Grid.SetColumn(chip, 1);
        titleRow.Children.Add(chip);

        var block = new StackPanel();
        block.Children.Add(titleRow);
        block.Children.Add(OperationParts.Label(D(rec.Description), 13, margin: new Thickness(0, 4, 0, 0)));
        // The automation id adds the target's string form, so each recommendation button gets its
        // own id.
        block.Children.Add(LinkButton(D(rec.ButtonText), () => _host.Navigate(rec.Target), "QuickDiagGo_" + rec.Target));
        return block;
    }

    private OpTone ToneOf(string text, params string[] okTexts)
    {
        // No-data and incomplete texts are checked first and give Info even if they also appear in
        // okTexts.
        if (string.Equals(text, L("Ui_No_Data"), StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, L("DrvSec_Incomplete"), StringComparison.OrdinalIgnoreCase))
        {
            return OpTone.Info;
        }
        // Comparison ignores case. For example, Windows text equal to the localized R12_Ui_373
        // gives Ok, and any other text gives Warn.
        return okTexts.Any(o => string.Equals(text, o, StringComparison.OrdinalIgnoreCase))
            ? OpTone.Ok
            : OpTone.Warn;
    }

    private FrameworkElement StateGroup(DiagnosticsCompositeResult result)
    {
        var pc = result.PcSummary;
        var rows = new List<UIElement>
        {
            Row(ToneOf(pc.WindowsDisplayText, L("R12_Ui_373")), "Windows", D(pc.WindowsDisplayText)),
            Row(ToneOf(pc.StorageDisplayText, L("R12_Ui_374")), L("R12_Ui_389").TrimEnd(' ', ':'), D(pc.StorageDisplayText)),
            Row(ToneOf(pc.SmartDisplayText, L("R12_Ui_376")), "SMART", D(pc.SmartDisplayText)),
            Row(pc.CriticalRemarksCount > 0 ? OpTone.Warn : OpTone.Ok, L("R12_Ui_390").TrimEnd(' ', ':'), N(pc.CriticalRemarksCount)),
            Row(pc.RecommendationCount > 0 ? OpTone.Info : OpTone.Ok, L("R12_Ui_391").TrimEnd(' ', ':'), N(pc.RecommendationCount), last: true),
            LinkButton(L("R12_Ui_392"), () => _host.Navigate(QuickDiagnosticsNavigationTarget.PcState), "QuickDiagOpenPc")
        };
        return OperationParts.Group("pc", L("Ui_PC_Health"), null, rows, "Windows · " + L("Ui_Drives") + " · SMART");
    }

    private FrameworkElement StressGroup(DiagnosticsCompositeResult result, DiagnosticsStressRunResult stress, bool stoppedByUser)
    {
        var rows = new List<UIElement>
        {
            Row(stress.State == StressTestRunState.Completed && !stoppedByUser ? OpTone.Ok : OpTone.Warn,
                L("R12_Ui_393").TrimEnd(' ', ':'), stoppedByUser ? L("Qd_Stress_StoppedByUser") : result.StressStatusText),
            Row(OpTone.Neutral, L("Msg_Duration").TrimEnd(' ', ':'), result.StressDurationText),
            Row(OpTone.Neutral, L("Qd_Row_Conclusion"), D(result.StressConclusionText), last: true),
            LinkButton(L("R12_Ui_394"), () => _host.Navigate(QuickDiagnosticsNavigationTarget.StressTest), "QuickDiagOpenStress")
        };
        return OperationParts.Group("stress", L("R12_Ui_302"), null, rows, result.StressStatusText);
    }

    private FrameworkElement TemperatureGroup(DiagnosticsCompositeResult result)
    {
        var noData = L("Ui_No_Data");
        // Temperatures are not judged against limits here: no data gives Info and any reading
        // stays neutral.
        OpTone TemperatureTone(string v) => string.Equals(v, noData, StringComparison.OrdinalIgnoreCase) ? OpTone.Info : OpTone.Neutral;

        var rows = new List<UIElement>
        {
            Row(TemperatureTone(result.CpuMaxTemperatureText), "CPU max", result.CpuMaxTemperatureText),
            Row(TemperatureTone(result.GpuMaxTemperatureText), "GPU max", result.GpuMaxTemperatureText),
            Row(TemperatureTone(result.DriveMaxTemperatureText), L("R12_Ui_395").TrimEnd(' ', ':'), result.DriveMaxTemperatureText, last: true)
        };
        return OperationParts.Group("temp", L("R12_Ui_386"), L("Qd_Temp_Note"), rows, "CPU · GPU · " + L("Ui_Drives"));
    }

    /// <summary>
    /// The check glyph is added only for OK rows; the empty string and null fill the row's unused
    /// text slots.
    /// </summary>
    private static FrameworkElement Row(OpTone tone, string name, string value, bool last = false) =>
        OperationParts.ItemRow(tone, name, value, string.Empty, detail: null, last: last,
            leadingGlyph: tone == OpTone.Ok ? "✓" : null);
}
