/*
 * Runs a three-step window (confirm, run, result) for a system measurement that either records a
 * "before" snapshot or compares the system against it, depending on MeasureSpec.IsCompare. Show
 * builds the shell lazily and renders the confirmation page, whose primary button calls
 * StartAsync. StartAsync asks the host for a run slot, starts the module runner, and feeds each
 * output line into MeasureOperationState, re-rendering the running page whenever a line changes
 * stage progress. When the runner returns, the state becomes a MeasureOutcome that PresentResult
 * renders before the host is told the run finished. Each page is rebuilt from a new StackPanel,
 * while _running, _startedAt, _state and _elapsedCaption are shared by the timer, the progress
 * callback and the renderers.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>
/// Holds at most one OperationShellWindow at a time. MeasureHost supplies file paths, the busy
/// gate, messages and close/finish notifications, and MeasureSpec supplies keys, stages and mode.
/// </summary>
internal sealed class MeasureFlow
{
    private readonly Window _owner;
    private readonly ModuleRunner _runner;
    private readonly string _moduleId;
    private readonly MeasureHost _host;
    private readonly MeasureSpec _spec;
    private OperationShellWindow? _shell;
    /// <summary>
    /// Replaced with a fresh state at the start of every run; the internal State setter lets other
    /// code swap it between renders.
    /// </summary>
    private MeasureOperationState _state;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Stays default until the first run, and PresentRunning treats default as zero elapsed time.
    /// </summary>
    private DateTime _startedAt;
    /// <summary>
    /// Points at the caption inside the most recently rendered progress bar, so the timer always
    /// updates the page currently shown.
    /// </summary>
    private TextBlock? _elapsedCaption;
    /// <summary>
    /// Blocks a second StartAsync while a run is active and makes late progress lines be ignored
    /// once the run has ended.
    /// </summary>
    private bool _running;

    /// <summary>
    /// moduleId defaults to "measure" and is passed unchanged to the runner as the module to
    /// execute.
    /// </summary>
    public MeasureFlow(Window owner, ModuleRunner runner, MeasureSpec spec, MeasureHost host, string moduleId = "measure")
    {
        _moduleId = moduleId;
        _owner = owner;
        _runner = runner;
        _host = host;
        _spec = spec;
        // Built from the spec's stage ids so PresentRunning can render before any run, with every
        // stage shown as waiting.
        _state = new MeasureOperationState(spec.StageIds);
    }

    /// <summary>
    /// True from EnsureShell until the window's Closed handler clears _shell.
    /// </summary>
    public bool IsOpen => _shell is not null;
    public OperationShellWindow? Shell => _shell;

    public MeasureSpec Spec => _spec;

    internal MeasureOperationState State { get => _state; set => _state = value; }

    private static string L(string key) => LocalizationService.Get(key);

    private static string F(string key, params object[] args) => LocalizationService.Format(key, args);

    /// <summary>
    /// Formats with the invariant culture, so tile counts do not depend on the UI culture.
    /// </summary>
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds resource keys from hyphenated tokens, e.g. prefix "Ms_Note_" with token "x-y" gives
    /// "Ms_Note_x_y".
    /// </summary>
    private static string Token(string prefix, string token) => prefix + token.Replace('-', '_');

    // ── Presentation ────────────────────────────────────────────────

    public void Show()
    {
        // The shell must exist before PresentConfirmation writes its header, body and actions into
        // it.
        EnsureShell();
        PresentConfirmation();
        _shell!.Show();
        _shell.Activate();
    }

    public void Activate() => _shell?.Activate();

    /// <summary>
    /// Returns the existing window or creates one owned by _owner. The Closed handler clears _shell
    /// so the next call builds a new window.
    /// </summary>
    internal OperationShellWindow EnsureShell()
    {
        if (_shell is not null)
        {
            return _shell;
        }

        _shell = new OperationShellWindow { Owner = _owner };
        _shell.Closed += (_, _) =>
        {
            // Stops the elapsed timer so it no longer ticks against a window that is gone, then
            // notifies the host.
            _timer?.Stop();
            _shell = null;
            _host.WindowClosed();
        };
        return _shell;
    }

    /// <summary>
    /// Sets the title, subtitle and icon, and highlights one of three step labels: 0 confirm, 1
    /// run, 2 result.
    /// </summary>
    private void Header(string subtitleKey, int step)
    {
        var shell = EnsureShell();
        shell.SetHeader(L(_spec.TitleKey), L(subtitleKey), _spec.IconAssetPath);
        shell.SetSteps(new[] { L("Op15_Step_Confirm"), L("Op15_Step_Run"), L("Op15_Step_Result") }, step);
    }

    // ── Confirmation ────────────────────────────────────────────────

    internal void PresentConfirmation()
    {
        Header(_spec.ConfirmSubtitleKey, 0);
        var shell = EnsureShell();
        // The before snapshot can be null when none is recorded, and both branches below depend on
        // that.
        var before = MeasureFiles.ReadSnapshot(_host.Files().Before);
        var stack = new StackPanel();

        // A compare with no before snapshot gets only a warning and a Close button. No start
        // action is offered, so StartAsync cannot be reached from this page.
        if (_spec.IsCompare && before is null)
        {
            stack.Children.Add(OperationParts.Banner(OpTone.Warn, L("Msg_No_Measur"), L("Msg_First_Measure_The_System_Apply_An_Optimization_Mode_And_Then_Run_The_Com")));
            stack.Children.Add(OperationParts.Card(
                new[]
                {
                    OperationParts.CardTitle(L("Msg_No_Measur")),
                    OperationParts.Label(L("Ms_Cmp_NoBefore_Steps"), 13.5),
                },
                OpTone.Warn));
            shell.SetBody(stack);
            shell.SetActions(new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close()));
            return;
        }

        stack.Children.Add(OperationParts.Banner(OpTone.Info, L(_spec.IsCompare ? "Ms_Cmp_Banner" : "Ms_Bf_Banner")));
        if (_spec.IsCompare)
        {
            // before is non-null here because the compare-without-before case returned above.
            stack.Children.Add(OperationParts.Card(
                new[]
                {
                    OperationParts.CardTitle(L("Ms_Bf_Title")),
                    OperationParts.LabelRow(L("Ms_Cond_Taken"), MeasureFormat.Time(before!.Taken)),
                    OperationParts.LabelRow(L("Ms_Cond_Uptime"), before.ConditionsRecorded ? MeasureFormat.Uptime(before.UptimeMinutes) : L("Ms_Cond_NotRecorded")),
                },
                OpTone.Info));
            stack.Children.Add(OperationParts.Card(
                new[]
                {
                    OperationParts.CardTitle(L("Ui_Before_Comparing")),
                    OperationParts.Label(L("Ui_For_A_More_Accurate_Comparison_Restart_The_Computer_After_Applying_The_O")),
                    OperationParts.Label(L("Ui_You_Can_View_The_Result_Without_Restarting_But_It_May_Be_Less_Accurate"), 13.5, null, null, new Thickness(0, 6, 0, 0)),
                },
                OpTone.Warn, OpTone.Warn, true));
            stack.Children.Add(OperationParts.Card(
                new[]
                {
                    OperationParts.CardTitle(L("Op15_Earlier_Losses_Title")),
                    OperationParts.Bullet(L("Ms_Cmp_Step1")),
                    OperationParts.Bullet(L("Ms_Cmp_Step2")),
                    OperationParts.Bullet(L("Ms_Cmp_Step3")),
                },
                Accent: OpTone.Neutral));
        }
        else
        {
            stack.Children.Add(MeasuredList());
            // In baseline mode an existing snapshot with a recorded time is announced as the one
            // this run will replace.
            if (before is not null && before.Taken is { } taken)
            {
                stack.Children.Add(OperationParts.Card(
                    new[] { OperationParts.Label(F("Ms_Bf_Replaces", MeasureFormat.Time(taken))) },
                    OpTone.Info, OpTone.Neutral, true));
            }
        }

        stack.Children.Add(OperationParts.Card(
            new[]
            {
                OperationParts.CardTitle(L("Ms_Cond_Title")),
                OperationParts.Bullet(L("Ms_Cond_Close")),
                OperationParts.Bullet(L("Ms_Cond_Wait")),
                OperationParts.Bullet(L("Ms_Cond_Background")),
                OperationParts.Bullet(L("Ms_Cond_Restart")),
            },
            OpTone.Warn, OpTone.Warn, true));
        stack.Children.Add(OperationParts.Card(
            new[]
            {
                OperationParts.CardTitle(L("Ms_Not_Title")),
                OperationParts.Bullet(L("Ms_Not_Readonly")),
                OperationParts.Bullet(L("Ms_Not_Benchmark")),
                OperationParts.Bullet(L("Ms_Not_Promise")),
            },
            OpTone.Neutral));
        // The Details section names the mode, the CPU method text, which files are written
        // (compare or baseline wording) and the log location.
        stack.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), new[]
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Ms_Tech_CpuL"), L("Ms_Tech_Cpu")),
            OperationParts.LabelRow(L("Ms_Tech_FilesL"), L(_spec.IsCompare ? "Ms_Tech_FilesCmp" : "Ms_Tech_FilesBf")),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"), L("Lm_Tech_Log")),
        }));
        shell.SetBody(stack);
        // Cancel closes the window. The primary button starts StartAsync without awaiting it,
        // discarding the returned task.
        shell.SetActions(
            new OperationAction(L("Op15_Btn_Cancel"), OpButtonKind.Secondary, () => shell.Close()),
            new OperationAction(L(_spec.IsCompare ? "Ui_Compare_Now" : "Ms_Btn_StartBf"), OpButtonKind.Primary, () => _ = StartAsync()));
    }

    /// <summary>
    /// Lists every metric definition under its section heading, in the order of
    /// MeasureMetrics.Sections, each with a unit suffix.
    /// </summary>
    private FrameworkElement MeasuredList()
    {
        var children = new List<UIElement> { OperationParts.CardTitle(L("Ms_Bf_What")) };
        foreach (var section in MeasureMetrics.Sections)
        {
            children.Add(OperationParts.Label(L("Ms_Sec_" + section), 13.5, null, FontWeights.SemiBold, new Thickness(0, 6, 0, 0)));
            foreach (var def in MeasureMetrics.All.Where(m => m.Section == section))
            {
                children.Add(OperationParts.Bullet(MeasureFormat.MetricName(def) + UnitSuffix(def)));
            }
        }

        return OperationParts.Card(children, OpTone.Info);
    }

    /// <summary>
    /// Gigabyte metrics get the localized unit, percent metrics get "%", and all others get
    /// nothing, e.g. "Name · %".
    /// </summary>
    private static string UnitSuffix(MeasureMetricDef def) => def.Unit == MeasureUnit.Gigabytes
        ? " · " + L("Ms_Unit_GB")
        : def.Unit == MeasureUnit.Percent ? " · %" : "";

    // ── Running ─────────────────────────────────────────────────────

    private async Task StartAsync()
    {
        // Re-entry guard: a second click while a run is active does nothing.
        if (_running || _runner is null)
        {
            return;
        }

        var shell = EnsureShell();
        // Comparing without a restart since the "before" measurement is asked for first.
        if (_spec.IsCompare && SameBootAsBefore() && new CompareRebootWarningWindow { Owner = shell }.ShowDialog() != true)
        {
            return;
        }

        // The host grants the run slot together with the footer text. When another operation holds
        // it, a busy message is shown and no state changes.
        if (!_host.TryBeginRun(L(_spec.FooterRunningKey)))
        {
            _host.ShowMessage(shell, L("Op15_Busy"));
            return;
        }

        // _running is set before the first render so progress lines are accepted. AllowClose is
        // false so the window stays open until the run ends.
        _running = true;
        // A fresh state keeps stage progress from a previous run out of this one.
        _state = new MeasureOperationState(_spec.StageIds);
        _startedAt = DateTime.Now;
        shell.AllowClose = false;
        if (_spec.IsCompare)
        {
            // For a compare, the host is prepared before the runner starts.
            _host.PrepareCompare();
        }

        PresentRunning();
        // A DispatcherTimer ticks on the UI thread once per second and only refreshes the elapsed
        // caption.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateElapsed();
        _timer.Start();

        MeasureOutcome? outcome = null;
        string? logPath = null;
        try
        {
            // Progress created on the UI thread posts its callbacks there. Ingest returns true
            // when a line changed stage state, and only then is the page rebuilt, keeping the
            // scroll position.
            var progress = new Progress<string>(line =>
            {
                if (_running && _state.Ingest(line))
                {
                    PresentRunning(true);
                }
            });
            // ConfigureAwait(true) resumes on the UI thread because the code below touches the
            // shell. The default token means this call is never cancelled from here.
            var run = await _runner.RunAsync(_moduleId, _spec.ActionId, progress, default, integrityGate: true).ConfigureAwait(true);
            // Drain buffered progress callbacks before the outcome is trusted.
            await shell.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            logPath = run.TechnicalLogPath;
            // Complete combines the exit code, mode, start time and host files into the outcome
            // shown on the result page.
            outcome = _state.Complete(run.ExitCode, _spec.Mode, _startedAt, _host.Files());
        }
        catch
        {
            // Any exception from the run is treated as exit code -1, so a result page is still
            // produced.
            outcome = _state.Complete(-1, _spec.Mode, _startedAt, _host.Files());
        }
        finally
        {
            // Clearing _running here makes progress callbacks that arrive after completion skip
            // rendering.
            _timer?.Stop();
            _running = false;
        }

        shell.AllowClose = true;
        try
        {
            // outcome was assigned by either the try or the catch branch above.
            PresentResult(outcome!, logPath);
        }
        finally
        {
            // In a finally block so the host is told the run ended even if rendering the result
            // throws.
            _host.RunFinished(_spec, outcome);
        }
    }

    /// <summary>True when the boot time the "before" snapshot recorded is the current one (within two minutes).</summary>
    private bool SameBootAsBefore() =>
        MeasureFiles.ReadSnapshot(_host.Files().Before)?.Boot is { } boot &&
        Math.Abs((boot - new QuaveMex.App.Services.Network.WindowsBootClock().GetBootTimeUtc().ToLocalTime()).TotalMinutes) < 2;

    /// <summary>
    /// Updates only the caption text rather than rebuilding the page.
    /// </summary>
    private void UpdateElapsed()
    {
        if (_elapsedCaption is not null)
        {
            _elapsedCaption.Text = ElapsedText(DateTime.Now - _startedAt);
        }
    }

    /// <summary>
    /// Formats total minutes and padded seconds, e.g. 125 seconds gives "2:05" and 65 minutes gives
    /// "65:00".
    /// </summary>
    private static string ElapsedText(TimeSpan elapsed) =>
        F("Op15_Run_Elapsed", $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}");

    /// <summary>
    /// keepScroll is true for re-renders driven by progress lines: the scroll position is kept and
    /// the body does not fill the height. elapsedOverride lets a caller fix the shown time.
    /// </summary>
    internal void PresentRunning(bool keepScroll = false, TimeSpan? elapsedOverride = null)
    {
        Header(_spec.RunSubtitleKey, 1);
        var shell = EnsureShell();
        var stack = new StackPanel();
        stack.Children.Add(OperationParts.Banner(OpTone.Warn, L("Ms_Run_Banner")));

        // Before any run, _startedAt is default, so zero is shown instead of the time since year
        // one.
        var elapsed = elapsedOverride ?? (_startedAt == default ? TimeSpan.Zero : DateTime.Now - _startedAt);
        // The out parameter swaps in the new caption, so UpdateElapsed writes to this page's bar.
        stack.Children.Add(OperationParts.Card(new[] { OperationParts.IndeterminateBar(ElapsedText(elapsed), out _elapsedCaption) }));

        var stages = new List<UIElement> { OperationParts.CardTitle(L("Op15_Run_Stages")) };
        foreach (var stage in _spec.Stages)
        {
            // Any stage state other than Active or Done is shown as waiting.
            var (visual, stateText) = _state.StageState(stage.Id) switch
            {
                LightStageState.Active => (StageVisual.Active, L("Op15_State_Active")),
                LightStageState.Done => (StageVisual.Done, L("Op15_State_Done")),
                _ => (StageVisual.Waiting, L("Op15_State_Waiting")),
            };
            stages.Add(OperationParts.StageRow(visual, L(stage.TitleKey), stateText));
            if (visual == StageVisual.Active)
            {
                // Only the active stage shows its explanatory line, indented 26 units under the
                // row.
                stages.Add(OperationParts.Muted12(L(stage.WhatKey), new Thickness(26, 0, 0, 4)));
            }
        }

        stack.Children.Add(OperationParts.Card(stages, OpTone.Warn));
        stack.Children.Add(OperationParts.Card(new[] { OperationParts.Label(L("Ms_Run_Note")) }, Accent: OpTone.Neutral, muted: true));
        shell.SetBody(stack, fillHeight: !keepScroll, preserveScroll: keepScroll);
        shell.SetActions(new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary));
    }

    // ── Result ──────────────────────────────────────────────────────

    internal void PresentResult(MeasureOutcome outcome, string? logPath)
    {
        Header(_spec.DoneSubtitleKey, 2);
        var shell = EnsureShell();
        var stack = new StackPanel();
        stack.Children.Add(ResultBanner(outcome));
        // measured covers Success and Limited, and every other kind goes to the failure branch
        // below.
        var measured = outcome.Kind is MeasureOutcomeKind.Success or MeasureOutcomeKind.Limited;
        // Baseline results are read from Snapshot and compare results from Compare. If the
        // expected object is missing, rendering falls to the next branch.
        if (measured && !_spec.IsCompare && outcome.Snapshot is { } s)
        {
            stack.Children.Add(SnapshotTiles(s));
            stack.Children.Add(NextCard("bf"));
            if (UnavailableCard(s.Unavailable) is { } bu)
            {
                stack.Children.Add(bu);
            }
            stack.Children.Add(SnapshotRows(s));
            stack.Children.Add(ConditionsCard(s));
            stack.Children.Add(LimitsCard());
        }
        else if (measured && outcome.Compare is { } c)
        {
            stack.Children.Add(CompareTiles(c));
            stack.Children.Add(NextCard(CompareNextKey(outcome, c)));
            // The union of both runs' unavailable groups, using ordinal comparison, lists a group
            // missing from either run once.
            if (UnavailableCard(c.BeforeUnavailable.Union(c.AfterUnavailable).ToHashSet(StringComparer.Ordinal)) is { } cu)
            {
                stack.Children.Add(cu);
            }
            stack.Children.Add(CompareRows(c));
            stack.Children.Add(NotesCard(outcome));
            stack.Children.Add(LimitsCard());
        }
        else
        {
            // Failures show only a next-step card keyed "nobefore", "unk" or "fail".
            stack.Children.Add(NextCard(FailureKey(outcome)));
        }

        var tech = new List<UIElement>
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Op15_TechRes_CodeL"), F("Ms_Tech_Code", outcome.ExitCode, string.IsNullOrEmpty(outcome.Reason) ? "—" : outcome.Reason)),
            OperationParts.LabelRow(L("Ms_Tech_FilesL"), _host.FilesFolder() ?? "—"),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"), string.IsNullOrWhiteSpace(logPath) ? L("Op15_TechRes_NoLog") : logPath!),
        };
        // Prefers the baseline snapshot, otherwise the compare's after snapshot. The CPU row goes
        // at index 2, between the exit-code row and the files row, only when a CPU method is
        // named.
        var result = outcome.Snapshot ?? outcome.AfterSnapshot;
        if (result is not null && result.CpuMethod.Length > 0)
        {
            tech.Insert(2, OperationParts.LabelRow(L("Ms_Tech_CpuL"), CpuDetail(result)));
        }
        stack.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), tech));
        shell.SetBody(stack);

        // The paths are read once at render time, and the buttons open whatever they pointed to
        // then.
        var report = _host.ReportPath();
        var folder = _host.FilesFolder();
        // Report is enabled only for measured results whose report file exists. Folder is enabled
        // whenever the folder exists, including after failures.
        shell.SetActions(
            new OperationAction(L("Ms_Btn_Report"), OpButtonKind.Secondary,
                () => OpenFile(report), measured && !string.IsNullOrWhiteSpace(report) && File.Exists(report)),
            new OperationAction(L("Ms_Btn_Folder"), OpButtonKind.Secondary,
                () => OpenFolder(folder), !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)),
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close()));
    }

    /// <summary>
    /// Arms are tested in order, so a failure with reason "exit" always gets the generic error
    /// banner before the compare- or baseline-specific failure banners. Success and Limited reach
    /// the last two arms.
    /// </summary>
    private FrameworkElement ResultBanner(MeasureOutcome o) => o.Kind switch
    {
        MeasureOutcomeKind.Failed when o.Reason == "exit" => OperationParts.Banner(OpTone.Bad, L("Op15_Res_Err_T"), L("Op15_Res_Err_S")),
        MeasureOutcomeKind.NoBefore => OperationParts.Banner(OpTone.Warn, L("Msg_No_Measur"), L("Msg_First_Measure_The_System_Apply_An_Optimization_Mode_And_Then_Run_The_Com")),
        MeasureOutcomeKind.Failed when _spec.IsCompare => OperationParts.Banner(OpTone.Bad, L("Ms_Cmp_Res_Fail_T"), F("Ms_Res_Fail_S", o.Reason.Length == 0 ? "—" : o.Reason)),
        MeasureOutcomeKind.Failed => OperationParts.Banner(OpTone.Bad, L("Ms_Bf_Res_Fail_T"), F("Ms_Res_Fail_S", o.Reason.Length == 0 ? "—" : o.Reason)),
        MeasureOutcomeKind.Unknown => OperationParts.Banner(OpTone.Info, L("Op15_Res_Unk_T"), L("Op15_Res_Unk_S")),
        _ when !_spec.IsCompare => new Func<FrameworkElement>(() =>
        {
            var s = o.Snapshot!;
            // Limited shows how many groups were unavailable, and Success shows when the snapshot
            // was taken.
            return o.Kind == MeasureOutcomeKind.Limited
                ? OperationParts.Banner(OpTone.Info, L("Ms_Bf_Res_Lim_T"), F("Ms_Bf_Res_Lim_S", s.Unavailable.Count))
                : OperationParts.Banner(OpTone.Ok, L("Ms_Bf_Res_Ok_T"), F("Ms_Bf_Res_Ok_S", MeasureFormat.Time(s.Taken)));
        })(),
        _ => new Func<FrameworkElement>(() =>
        {
            var c = o.Compare!;
            // Chooses the title from the better and worse counts, e.g. 3 better with 0 worse gives
            // Better/Ok, 2 with 1 gives Mixed, and 0 with 0 gives None.
            var (titleKey, tone) = (c.BetterCount > 0, c.WorseCount > 0) switch
            {
                (true, false) => ("Ms_Cmp_Res_Better_T", OpTone.Ok),
                (true, true) => ("Ms_Cmp_Res_Mixed_T", OpTone.Info),
                (false, true) => ("Ms_Cmp_Res_Worse_T", OpTone.Info),
                _ => ("Ms_Cmp_Res_None_T", OpTone.Info),
            };
            return OperationParts.Banner(tone, L(titleKey), F("Ms_Cmp_Res_S", c.BetterCount, c.WorseCount, c.SameCount, c.NotComparableCount));
        })(),
    };

    /// <summary>
    /// Four fixed headline metrics. A missing value shows the not-available text in the Warn tone
    /// instead of a number.
    /// </summary>
    private static FrameworkElement SnapshotTiles(MeasureSnapshot s)
    {
        (string, string, OpTone) cell(string metricKey, string captionKey)
        {
            var def = MeasureMetrics.ByKey(metricKey);
            return s.Value(def) is { } v
                ? (L(captionKey), MeasureFormat.Value(def, v), OpTone.Neutral)
                : (L(captionKey), L("Ms_NotAvailable"), OpTone.Warn);
        }

        return OperationParts.Tiles(new[]
        {
            cell("ProcessesTotal", "Ms_Tile_Processes"),
            cell("RamUsedGB", "Ms_Tile_Ram"),
            cell("StartupItems", "Ms_Tile_Startup"),
            cell("CpuIdleAveragePercent", "Ms_Tile_Cpu"),
        });
    }

    /// <summary>
    /// Builds one group per metric section. Each row shows the value with a source line, or a
    /// not-available row whose hint is the admin one for the "appx-prov" group and the generic one
    /// otherwise.
    /// </summary>
    private FrameworkElement SnapshotRows(MeasureSnapshot s)
    {
        var stack = new StackPanel();
        foreach (var section in MeasureMetrics.Sections)
        {
            var sectionDefs = MeasureMetrics.All.Where(m => m.Section == section).ToArray();
            var rows = new List<UIElement>();
            for (var i = 0; i < sectionDefs.Length; i++)
            {
                var def = sectionDefs[i];
                // The last row of a section is flagged so it is drawn without a separator.
                var last = i == sectionDefs.Length - 1;
                if (s.Value(def) is { } value)
                {
                    rows.Add(OperationParts.ItemRow(OpTone.Ok, MeasureFormat.MetricName(def), SourceLine(def, s), MeasureFormat.Value(def, value), null, last));
                }
                else
                {
                    rows.Add(OperationParts.ItemRow(OpTone.Warn, MeasureFormat.MetricName(def), "",
                        L("Ms_NotAvailable"), L("Ms_NotMeasured_" + (def.Group == "appx-prov" ? "admin" : "other")), last));
                }
            }

            // A section is toned Warn when any of its metrics has no value. Its summary lists the
            // first three metric names.
            var missing = sectionDefs.Any(d => s.Value(d) is null);
            stack.Children.Add(OperationParts.Group(
                "section-" + section, L("Ms_Sec_" + section), null, rows,
                string.Join(" · ", sectionDefs.Take(3).Select(MeasureFormat.MetricName)),
                missing ? OpTone.Warn : OpTone.Neutral));
        }

        return stack;
    }

    /// <summary>
    /// Only two metrics get a source line: RAM used, when a RAM percent exists, and CPU idle
    /// average, when samples were taken. Every other metric gets an empty string.
    /// </summary>
    private static string SourceLine(MeasureMetricDef def, MeasureSnapshot s)
    {
        if (def.Key == "RamUsedGB" && s.Value(MeasureMetrics.ByKey("RamUsedPercent")) is { } pct)
        {
            return F("Ms_Src_Ram", MeasureFormat.Number(pct));
        }

        if (def.Key == "CpuIdleAveragePercent" && s.CpuSamples > 0)
        {
            return CpuDetail(s);
        }

        return "";
    }

    /// <summary>
    /// An empty method maps to the "none" token, and missing minimum or maximum values are shown as
    /// 0.
    /// </summary>
    private static string CpuDetail(MeasureSnapshot s)
    {
        var method = L(Token("Ms_CpuMethod_", s.CpuMethod.Length == 0 ? "none" : s.CpuMethod));
        return F("Ms_Cpu_Detail", s.CpuSamples, s.CpuSampleSeconds, method, MeasureFormat.Number(s.CpuMin ?? 0), MeasureFormat.Number(s.CpuMax ?? 0));
    }

    /// <summary>
    /// The Windows row is "—" without a caption, and the build is appended in parentheses only when
    /// present.
    /// </summary>
    private FrameworkElement ConditionsCard(MeasureSnapshot s) => OperationParts.Card(new[]
    {
        OperationParts.CardTitle(L("Ms_Cond_Result")),
        OperationParts.LabelRow(L("Ms_Cond_Taken"), MeasureFormat.Time(s.Taken)),
        OperationParts.LabelRow(L("Ms_Cond_Uptime"), s.ConditionsRecorded ? MeasureFormat.Uptime(s.UptimeMinutes) : L("Ms_Cond_NotRecorded")),
        OperationParts.LabelRow(L("Ms_Cond_Rights"), L(s.IsAdmin ? "Ms_Cond_Admin" : "Ms_Cond_NoAdmin")),
        OperationParts.LabelRow(L("Ms_Cond_Windows"), s.WindowsCaption.Length == 0 ? "—" : s.WindowsCaption + (s.WindowsBuild.Length > 0 ? " (" + s.WindowsBuild + ")" : "")),
    }, OpTone.Info);

    /// <summary>
    /// Better is green only when above zero and worse is Warn only when above zero. The no-data
    /// tile is added only when some metrics could not be compared.
    /// </summary>
    private static FrameworkElement CompareTiles(MeasureCompare c)
    {
        var cells = new List<(string, string, OpTone)>
        {
            (L("Ms_Tile_Better"), N(c.BetterCount), c.BetterCount > 0 ? OpTone.Ok : OpTone.Neutral),
            (L("Ms_Tile_Same"), N(c.SameCount), OpTone.Neutral),
            (L("Ms_Tile_Worse"), N(c.WorseCount), c.WorseCount > 0 ? OpTone.Warn : OpTone.Neutral),
        };
        if (c.NotComparableCount > 0)
        {
            cells.Add((L("Ms_Tile_NoData"), N(c.NotComparableCount), OpTone.Info));
        }

        return OperationParts.Tiles(cells);
    }

    /// <summary>
    /// A reused after snapshot takes priority. Otherwise SameBoot false gives "cmp_restarted", true
    /// gives "cmp_sameboot", and null gives "cmp_unknown". NextCard prefixes each with "Ms_Next_".
    /// </summary>
    private static string CompareNextKey(MeasureOutcome o, MeasureCompare c)
    {
        if (o.Notes.Contains("after-reused"))
        {
            return "cmp_reused";
        }

        if (c.SameBoot is false)
        {
            return "cmp_restarted";
        }

        return c.SameBoot is true ? "cmp_sameboot" : "cmp_unknown";
    }

    /// <summary>
    /// Sections without rows are skipped. Each group starts with a header row and is toned Warn if
    /// any row got worse, otherwise Ok if any row got better, otherwise Neutral.
    /// </summary>
    private FrameworkElement CompareRows(MeasureCompare c)
    {
        var stack = new StackPanel();
        foreach (var section in MeasureMetrics.Sections)
        {
            var rows = c.Rows.Where(r => r.Def.Section == section).ToArray();
            if (rows.Length == 0)
            {
                continue;
            }

            var children = new List<UIElement> { HeaderRow() };
            for (var i = 0; i < rows.Length; i++)
            {
                children.Add(MetricRow(rows[i], i == rows.Length - 1));
            }

            var tone = rows.Any(r => r.Verdict == MeasureVerdict.Worse) ? OpTone.Warn
                : rows.Any(r => r.Verdict == MeasureVerdict.Better) ? OpTone.Ok
                : OpTone.Neutral;
            var summary = string.Join(" · ", rows.Take(3).Select(r => MeasureFormat.MetricName(r.Def)));
            stack.Children.Add(OperationParts.Group("section-" + section, L("Ms_Sec_" + section), null, children, summary, tone));
        }

        return stack;
    }

    // One grid metric row: metric | before | after | delta | verdict.
    private static Grid ColumnsGrid()
    {
        // A star column with a 120 minimum, then fixed columns of 86, 86, 78 and 118. HeaderRow
        // and MetricRow both use it, so their columns line up.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        return grid;
    }

    private static void Put(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static FrameworkElement HeaderRow()
    {
        var grid = ColumnsGrid();
        grid.Margin = new Thickness(0, 0, 0, 2);
        Put(grid, OperationParts.Muted12(L("Ms_Col_Metric")), 0);
        Put(grid, OperationParts.Muted12(L("Ms_Col_Before")), 1);
        Put(grid, OperationParts.Muted12(L("Ms_Col_After")), 2);
        Put(grid, OperationParts.Muted12(L("Ms_Col_Delta")), 3);
        Put(grid, OperationParts.Muted12(L("Ms_Col_Verdict")), 4);
        return grid;
    }

    /// <summary>
    /// NotComparable rows show "—" for before, after and delta even when values exist. Verdicts not
    /// listed are shown as Same.
    /// </summary>
    private static FrameworkElement MetricRow(MeasureRow r, bool last)
    {
        var (verdictKey, tone) = r.Verdict switch
        {
            MeasureVerdict.Better => ("Ms_Verdict_Better", OpTone.Ok),
            MeasureVerdict.Worse => ("Ms_Verdict_Worse", OpTone.Warn),
            MeasureVerdict.Changed => ("Ms_Verdict_Changed", OpTone.Info),
            MeasureVerdict.NotComparable => ("Ms_Verdict_NoData", OpTone.Info),
            _ => ("Ms_Verdict_Same", OpTone.Neutral),
        };

        var grid = ColumnsGrid();
        Put(grid, OperationParts.Label(MeasureFormat.MetricName(r.Def), 13.5, null, FontWeights.SemiBold), 0);
        var comparable = r.Verdict != MeasureVerdict.NotComparable;
        Put(grid, OperationParts.Label(r.Before is { } b && comparable ? MeasureFormat.Value(r.Def, b) : "—"), 1);
        Put(grid, OperationParts.Label(r.After is { } a && comparable ? MeasureFormat.Value(r.Def, a) : "—"), 2);
        Put(grid, OperationParts.Label(r.Delta is { } d && comparable ? MeasureFormat.Delta(r.Def, d) : "—"), 3);
        Put(grid, OperationParts.Chip(L(verdictKey), tone), 4);

        // Every row except the last gets a one-unit bottom separator.
        return new Border
        {
            BorderBrush = Brushes.Gainsboro,
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
            Padding = new Thickness(0, 6, 0, 6),
            Child = grid,
        };
    }

    /// <summary>
    /// Returns null for an empty set so callers add no card. Groups are sorted ordinally so the
    /// list order is stable.
    /// </summary>
    private FrameworkElement? UnavailableCard(IReadOnlySet<string> groups)
    {
        if (groups.Count == 0)
        {
            return null;
        }

        var children = new List<UIElement>
        {
            OperationParts.CardTitle(L("Ms_Un_Title")),
            OperationParts.Label(L("Ms_Un_Intro"), 13.5, null, null, new Thickness(0, 0, 0, 6)),
        };
        foreach (var group in groups.OrderBy(g => g, StringComparer.Ordinal))
        {
            children.Add(OperationParts.Bullet(MeasureFormat.GroupName(group)));
        }

        return OperationParts.Card(children, OpTone.Info);
    }

    private FrameworkElement NotesCard(MeasureOutcome o)
    {
        var children = new List<UIElement> { OperationParts.CardTitle(L("Ms_Notes_Title")) };
        foreach (var note in o.Notes)
        {
            // "after-reused" uses a fixed key formatted with the after time. Other notes map
            // through Token, e.g. "x-y" becomes "Ms_Note_x_y". The card turns Warn when a reused
            // after snapshot is present.
            var key = note == "after-reused" ? "Ms_Note_after_reused" : Token("Ms_Note_", note);
            string text = note == "after-reused"
                ? F(key, MeasureFormat.Time(o.Compare?.AfterTaken))
                : L(key);
            children.Add(OperationParts.Bullet(text));
        }

        return OperationParts.Card(children, o.Notes.Contains("after-reused") ? OpTone.Warn : OpTone.Info);
    }

    private static FrameworkElement LimitsCard() => OperationParts.Card(new[]
    {
        OperationParts.CardTitle(L("Ms_Limits_Title")),
        OperationParts.Bullet(L("Ms_Limits_Ram"), 13),
        OperationParts.Bullet(L("Ms_Limits_Cpu"), 13),
        OperationParts.Bullet(L("Ms_Limits_Noise"), 13),
        OperationParts.Bullet(L("Ms_Limits_Scope"), 13),
    }, muted: true);

    /// <summary>
    /// kind is appended to "Ms_Next_", e.g. "bf" gives "Ms_Next_bf".
    /// </summary>
    private static FrameworkElement NextCard(string kind) => OperationParts.Card(new[]
    {
        OperationParts.CardTitle(L("Op15_Next_Title")),
        OperationParts.Label(L("Ms_Next_" + kind)),
    }, OpTone.Warn, OpTone.Warn, true);

    /// <summary>
    /// NoBefore maps to "nobefore", Unknown to "unk", and every other kind to "fail".
    /// </summary>
    private static string FailureKey(MeasureOutcome o) => o.Kind switch
    {
        MeasureOutcomeKind.NoBefore => "nobefore",
        MeasureOutcomeKind.Unknown => "unk",
        _ => "fail",
    };

    private static void OpenFile(string path)
    {
        // Rechecks at click time that the file still exists, opens it in Notepad, and discards any
        // exception from Process.Start.
        try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) Process.Start(new ProcessStartInfo("notepad.exe", path) { UseShellExecute = true }); }
        catch { }
    }

    private static void OpenFolder(string path)
    {
        // The path is quoted so a folder with spaces reaches Explorer as one argument, and start
        // errors are discarded.
        try { if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch { }
    }
}
