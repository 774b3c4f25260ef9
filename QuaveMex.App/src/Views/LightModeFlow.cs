/*
 * Drives a three-step operation window (confirm, run, result) for one light-mode operation
 * described by a LightModeSpec. Show and PresentConfirmation build the first view, and its start
 * button calls StartAsync. StartAsync claims the host's run slot, runs the module through
 * ModuleRunner, feeds each progress line into LightOperationState and re-renders the running view,
 * then turns the exit code into a LightOutcome for PresentResult and reports back to the host. The
 * views share the mutable fields _spec, _state, _skipped, _resultSignals and _logPath, and each
 * Present method rebuilds the whole body and action row from them. PresentRestoreFromResult swaps
 * _spec for the restore spec and keeps a closure that returns to the earlier result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>
/// Holds one operation window's state across its three views. Every view replaces the shell's body
/// wholesale instead of patching it, so any field read by a Present method must be set before that
/// method is called.
/// </summary>
internal sealed class LightModeFlow
{
    private readonly Window _owner;
    /// <summary>
    /// May be null. StartAsync then returns at once, so the flow can show confirmation but never
    /// run.
    /// </summary>
    private readonly ModuleRunner? _runner;
    private readonly LightModeHost _host;
    /// <summary>
    /// Not readonly, because PresentRestoreFromResult replaces it with the restore spec and the
    /// back closure puts the previous spec back.
    /// </summary>
    private LightModeSpec _spec;
    private OperationShellWindow? _shell;
    /// <summary>
    /// Recreated for every run and on the switch to restore, so stage states and processed items
    /// never carry over from an earlier run.
    /// </summary>
    private LightOperationState _state;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Stays default until the first run. PresentRunning checks for default so a running view
    /// rendered without a run shows zero elapsed time.
    /// </summary>
    private DateTime _startedAt;
    /// <summary>
    /// Points at the caption inside the latest running body, which lets the timer rewrite the text
    /// in place each second without rebuilding the view.
    /// </summary>
    private TextBlock? _elapsedCaption;
    private string? _logPath;
    /// <summary>
    /// True only between the start of a run and the finally block. It blocks a second start and
    /// makes late progress callbacks do nothing.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Starts as the spec's action, and StartAsync resets it on every attempt before ChooseAction
    /// may replace it.
    /// </summary>
    private string _actionId;
    private IReadOnlyCollection<string> _skipped = Array.Empty<string>();
    private IReadOnlyList<string> _resultSignals = Array.Empty<string>();
    /// <summary>
    /// Non-null only while confirmation was reached from a result view. It turns the Cancel button
    /// into a back button.
    /// </summary>
    private Action? _backToResult;
    /// <summary>
    /// True when this flow created the shell. Only an owned shell gets the Closed handler that
    /// stops the timer and notifies the host; a passed-in shell is left to its caller.
    /// </summary>
    private readonly bool _ownsShell;
    private readonly string _moduleId;

    /// <summary>
    /// Number of most recent processed items listed while running; older ones collapse into a
    /// "more" note.
    /// </summary>
    internal const int RunningItemsShown = 5;
    /// <summary>
    /// Passed to every OperationParts.Group built here.
    /// </summary>
    internal const int GroupOpenLimit = 5;
    /// <summary>
    /// Number of item names shown in a collapsed group's summary line.
    /// </summary>
    private const int PreviewNames = 3;

    public LightModeFlow(
        Window owner,
        ModuleRunner? runner,
        LightModeSpec spec,
        LightModeHost host,
        OperationShellWindow? existingShell = null,
        Action? back = null,
        string moduleId = "light-windows")
    {
        _moduleId = moduleId;
        _owner = owner;
        _runner = runner;
        _host = host;
        _spec = spec;
        _actionId = spec.ActionId;
        // Seeded from the spec's stage ids so the running view has a row per stage before any
        // progress line arrives.
        _state = new LightOperationState(spec.StageIds);
        _shell = existingShell;
        // Ownership is decided once, here, from whether a shell was passed in.
        _ownsShell = existingShell is null;
        _backToResult = back;
    }

    /// <summary>
    /// Only an owned shell's Closed handler clears _shell, so for a borrowed shell this stays true
    /// after that window closes.
    /// </summary>
    public bool IsOpen => _shell is not null;
    public OperationShellWindow? Shell => _shell;
    public LightModeSpec Spec => _spec;
    /// <summary>
    /// These setters and SetSkippedStages let code elsewhere set state directly. StartAsync
    /// overwrites all three when a run begins.
    /// </summary>
    internal LightOperationState State { get => _state; set => _state = value; }
    internal IReadOnlyList<string> ResultSignals { get => _resultSignals; set => _resultSignals = value; }
    internal void SetSkippedStages(IReadOnlyCollection<string> ids) => _skipped = ids;

    // ---------- localization helpers ----------

    private static string L(string key) => LocalizationService.Get(key);
    /// <summary>
    /// LocalizationService.Format does the formatting, so argument placement follows each localized
    /// string.
    /// </summary>
    private static string F(string key, params object[] args) => LocalizationService.Format(key, args);
    /// <summary>
    /// Formats counts with the invariant culture, so digits do not depend on the user's locale.
    /// </summary>
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    // ---------- window / header ----------

    public void Show()
    {
        // The body is built before Show so the window first appears with the confirmation content,
        // not empty. EnsureShell always assigns _shell, which makes the null-forgiving access
        // below valid.
        EnsureShell();
        PresentConfirmation();
        _shell!.Show();
        _shell.Activate();
    }

    public void Activate() => _shell?.Activate();

    internal OperationShellWindow EnsureShell()
    {
        // Returns the existing window, so repeated calls from every Present method share one
        // shell.
        if (_shell is not null) return _shell;

        _shell = new OperationShellWindow { Owner = _owner };
        // A borrowed shell gets no handler, so closing it does not touch this flow or the host.
        if (_ownsShell)
        {
            _shell.Closed += (_, _) =>
            {
                // Stops the timer so ticks no longer write into a closed window. Clearing _shell
                // makes IsOpen false and makes the next EnsureShell create a new window.
                _timer?.Stop();
                _shell = null;
                _host.WindowClosed();
            };
        }

        return _shell;
    }

    /// <summary>
    /// The step index 0, 1 or 2 selects which of the three fixed step labels is highlighted.
    /// </summary>
    private void Header(string subtitleKey, int step)
    {
        var shell = EnsureShell();
        shell.SetHeader(L(_spec.TitleKey), L(subtitleKey), _spec.IconAssetPath);
        shell.SetSteps(new[] { L("Op15_Step_Confirm"), L("Op15_Step_Run"), L("Op15_Step_Result") }, step);
    }

    // ---------- Confirmation ----------

    internal void PresentConfirmation()
    {
        Header(_spec.ConfirmSubtitleKey, 0);
        var shell = EnsureShell();
        // The Confirm callback is optional. When it is absent, preview is null and every preview
        // access below falls back to spec keys or empty sections.
        var preview = _spec.Confirm?.Invoke();

        var body = new StackPanel();
        body.Children.Add(OperationParts.Banner(OpTone.Warn, L("Op15_Before_Banner")));

        // The preview warning gets its own warning card only when it has visible text.
        if (!string.IsNullOrWhiteSpace(preview?.WarningText))
        {
            body.Children.Add(OperationParts.Card(new UIElement[]
            {
                OperationParts.Label(preview!.WarningText!),
            }, OpTone.Warn, OpTone.Warn, true));
        }

        // Each before-note is a pair of localization keys (title, text) shown as a warning card.
        foreach (var (titleKey, textKey) in _spec.BeforeNotes)
        {
            body.Children.Add(OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(L(titleKey)),
                OperationParts.Label(L(textKey)),
            }, OpTone.Warn, OpTone.Warn, true));
        }

        // Restore and apply use different titles for the card that lists what will be done.
        var what = new List<UIElement> { OperationParts.CardTitle(L(_spec.IsRestore ? "Lm_What_RTitle" : "Lm_What_Title")) };
        if (!string.IsNullOrWhiteSpace(preview?.IntroText))
        {
            what.Add(OperationParts.Label(preview!.IntroText!, margin: new Thickness(0, 0, 0, 8)));
        }

        // Lists every stage's title and description, including stages that may later be skipped,
        // because skipped stages are only known once an action is chosen in StartAsync.
        foreach (var stage in _spec.Stages)
        {
            what.Add(OperationParts.Label(L(stage.TitleKey), weight: FontWeights.SemiBold,
                margin: new Thickness(0, 4, 0, 0)));
            what.Add(OperationParts.Label(L(stage.WhatKey), fontSize: 13.0, margin: new Thickness(0, 0, 0, 2)));
        }

        body.Children.Add(OperationParts.Card(what, OpTone.Warn, OpTone.Neutral, false));

        // Sections that carry highlight phrases get a warning tone; the others are neutral.
        foreach (var section in preview?.Sections ?? Array.Empty<HelpInfoSection>())
        {
            body.Children.Add(OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(section.Title),
                OperationParts.RichLabel(section.Description, section.HighlightPhrases),
            }, section.HighlightPhrases.Count > 0 ? OpTone.Warn : OpTone.Neutral, OpTone.Neutral, false));
        }

        // Technical details show the spec's mode and fixed texts for backup and log, since no run
        // has produced a log yet.
        body.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), new UIElement[]
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Op15_Tech_BackupL"), L("Lm_Tech_Backup")),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"), L("Lm_Tech_Log")),
        }));

        shell.SetBody(body);

        // Reached from a result view. The back action clears _backToResult before calling the
        // closure, so if confirmation is shown again it offers Cancel again.
        if (_backToResult is { } back)
        {
            shell.SetActions(new[]
            {
                new OperationAction(L("Lm_Btn_BackToResult"), OpButtonKind.Secondary, () =>
                {
                    _backToResult = null;
                    back();
                }),
                new OperationAction(preview?.ConfirmButtonText ?? L(_spec.StartButtonKey),
                    OpButtonKind.Primary, () => _ = StartAsync()),
            });
        }
        else
        {
            // Cancel closes the shell; for an owned shell this runs the Closed handler and
            // notifies the host.
            shell.SetActions(new[]
            {
                new OperationAction(L("Op15_Btn_Cancel"), OpButtonKind.Secondary, () => shell.Close()),
                new OperationAction(preview?.ConfirmButtonText ?? L(_spec.StartButtonKey),
                    OpButtonKind.Primary, () => _ = StartAsync()),
            });
        }
    }

    // ---------- Running ----------

    private async Task StartAsync()
    {
        // Ignores clicks while a run is active and does nothing at all when no runner was given.
        if (_running || _runner is null) return;

        var shell = EnsureShell();
        // Reset on each attempt so a choice from an earlier run does not leak into this one.
        _actionId = _spec.ActionId;

        // ChooseAction may show UI on the shell. A null result means the user backed out, and
        // nothing has been changed yet at that point.
        if (_spec.ChooseAction is { } choose)
        {
            var chosen = choose(shell);
            if (chosen is null) return; // cancelled — stay on confirmation
            _actionId = chosen;
        }

        // The host's run slot is claimed before any field is reset, so a refused start leaves the
        // confirmation view and its state untouched.
        if (!_host.TryBeginRun(L(_spec.FooterRunningKey)))
        {
            _host.ShowMessage(shell, L("Op15_Busy"));
            return;
        }

        // From here on every field that a run or the result view reads is reset for this run, and
        // the window cannot be closed until AllowClose is restored below.
        _running = true;
        _backToResult = null;
        _state = new LightOperationState(_spec.StageIds);
        // The skipped stages depend on the chosen action, which is why they are computed after
        // ChooseAction.
        _skipped = _spec.SkippedStagesFor?.Invoke(_actionId) ?? Array.Empty<string>();
        _logPath = null;
        _resultSignals = Array.Empty<string>();
        _startedAt = DateTime.Now;
        shell.AllowClose = false;

        // The first running view is rendered before the timer starts, so the caption the timer
        // updates already exists.
        PresentRunning();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateElapsed();
        _timer.Start();

        LightOutcome? outcome = null;
        try
        {
            // Progress raises this handler on the context captured when it is constructed. The
            // _running check drops lines that arrive after the finally block, so they cannot
            // overwrite the result view.
            var progress = new Progress<string>(line =>
            {
                // Re-renders only when Ingest returns true, and keeps the scroll position so the
                // user can read while lines stream in.
                if (_running && _state.Ingest(line)) PresentRunning(keepScroll: true);
            });
            var result = await _runner.RunAsync(_moduleId, _actionId, progress, flushUi: true);

            // Awaiting an empty call at ApplicationIdle priority lets progress callbacks already
            // queued at higher priority run first, so the final lines are ingested before
            // Complete.
            await shell.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);

            _logPath = result.TechnicalLogPath;
            _resultSignals = result.ResultSignals;
            outcome = _state.Complete(result.ExitCode, _spec.Mode);
        }
        catch (Exception)
        {
            outcome = _state.Complete(-1, _spec.Mode);
        }
        finally
        {
            // Runs whether or not the run threw, so the timer never keeps ticking and a later
            // start is not blocked.
            _timer?.Stop();
            _running = false;
        }

        shell.AllowClose = true;
        try
        {
            // RunFinished is in a finally block so the host is told the run ended, and can release
            // its busy state, even if building the result view throws.
            PresentResult(outcome!, _logPath);
        }
        finally
        {
            _host.RunFinished(_spec, outcome!);
        }
    }

    private void UpdateElapsed()
    {
        if (_elapsedCaption is not null)
            _elapsedCaption.Text = ElapsedText(DateTime.Now - _startedAt);
    }

    /// <summary>
    /// Shows total minutes without wrapping into hours plus zero-padded seconds. For example, 125 s
    /// gives "2:05" and 3725 s gives "62:05".
    /// </summary>
    private static string ElapsedText(TimeSpan elapsed)
        => F("Op15_Run_Elapsed", $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}");

    /// <summary>
    /// Rebuilds the whole running view. elapsedOverride, when given, replaces the time computed
    /// from _startedAt.
    /// </summary>
    internal void PresentRunning(bool keepScroll = false, TimeSpan? elapsedOverride = null)
    {
        Header(_spec.RunSubtitleKey, 1);
        var shell = EnsureShell();

        var body = new StackPanel();
        body.Children.Add(OperationParts.Banner(OpTone.Warn, L("Op15_Run_Banner")));

        var elapsed = elapsedOverride
            ?? (_startedAt == default ? TimeSpan.Zero : DateTime.Now - _startedAt);
        body.Children.Add(OperationParts.Card(
            new[] { OperationParts.IndeterminateBar(ElapsedText(elapsed), out var elapsedCaption) },
            null, OpTone.Neutral, false));
        // Repointed on every rebuild so the timer always updates the caption that is currently
        // shown.
        _elapsedCaption = elapsedCaption;

        var stages = new List<UIElement> { OperationParts.CardTitle(L("Op15_Run_Stages")) };
        foreach (var stage in _spec.Stages)
        {
            var (visual, stateText) = RunningStageVisual(stage.Id);
            stages.Add(OperationParts.StageRow(visual, L(stage.TitleKey), stateText));
            // Only the active stage also shows its description, indented under its row.
            if (visual == StageVisual.Active)
            {
                stages.Add(OperationParts.Muted12(L(stage.WhatKey), margin: new Thickness(26, 0, 0, 4)));
            }
        }

        body.Children.Add(OperationParts.Card(stages, OpTone.Warn, OpTone.Neutral, false));

        if (_state.Items.Count > 0)
        {
            var items = new List<UIElement> { OperationParts.CardTitle(L("Op15_Run_Processed")) };
            // Shows only the newest items. With 12 items, first is 7, rows 7 to 11 are listed, and
            // the note is formatted with 5 and 12.
            var first = Math.Max(0, _state.Items.Count - RunningItemsShown);
            if (first > 0)
            {
                items.Add(OperationParts.Muted12(F("Op15_Run_More", RunningItemsShown, _state.Items.Count),
                    margin: new Thickness(0, 0, 0, 4)));
            }

            for (var i = first; i < _state.Items.Count; i++)
            {
                items.Add(ItemRow(_state.Items[i], i == _state.Items.Count - 1));
            }

            body.Children.Add(OperationParts.Card(items, null, OpTone.Neutral, false));
        }

        body.Children.Add(OperationParts.Card(new UIElement[]
        {
            OperationParts.Label(L(_spec.IsRestore ? "Lm_Restore_RunNote" : "Lm_Run_Note"), 13.0),
        }, null, OpTone.Neutral, true));

        // Progress re-renders keep the scroll position; a plain render scrolls automatically.
        shell.SetBody(body, autoScroll: !keepScroll, preserveScroll: keepScroll);
        // While running, the only action is a disabled Close button, matching AllowClose being
        // false.
        shell.SetActions(new[]
        {
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, null, enabled: false),
        });
    }

    private (StageVisual Visual, string StateText) RunningStageVisual(string id)
    {
        // A skipped stage is shown as skipped whatever state the log lines reported for it.
        if (_skipped.Contains(id)) return (StageVisual.Skipped, L("Lm_State_Skipped"));
        return _state.StageState(id) switch
        {
            LightStageState.Active => (StageVisual.Active, L("Op15_State_Active")),
            LightStageState.Done => (StageVisual.Done, L("Op15_State_Done")),
            _ => (StageVisual.Waiting, L("Op15_State_Waiting")),
        };
    }

    // ---------- Result ----------

    internal void PresentResult(LightOutcome outcome, string? logPath)
    {
        Header(_spec.DoneSubtitleKey, 2);
        var shell = EnsureShell();
        var body = new StackPanel();

        var isRestore = _spec.IsRestore;
        // Only restore reads the startup result code from the signals. trouble counts not-restored
        // items for restore, and problems plus unconfirmed changes for apply.
        var startup = isRestore ? ReadRestoreStartup(_resultSignals) : null;
        var restored = isRestore ? RestoredTotal(outcome, startup) : 0;
        var notRestored = isRestore ? NotRestoredTotal(outcome, startup) : 0;
        var trouble = isRestore ? notRestored : outcome.Problems + outcome.Unconfirmed;

        body.Children.Add(ResultBanner(outcome, restored, trouble));

        // The counter tiles need a known summary; without one only the banner, the next-steps card
        // and the item groups are shown.
        if (outcome.SummaryKnown)
        {
            body.Children.Add(isRestore ? RestoreTiles(outcome, startup, notRestored) : ApplyTiles(outcome, trouble));
        }

        body.Children.Add(NextCard(outcome));

        if (outcome.SummaryKnown)
        {
            var attention = AttentionCard(outcome, startup);
            // The restricted card is added before the attention card even though attention is
            // computed first.
            if (RestrictedCard(outcome) is { } restricted) body.Children.Add(restricted);
            if (attention is not null) body.Children.Add(attention);
            // The update card appears only for apply runs whose update choice is exactly
            // "disabled" or "kept".
            if (!isRestore && outcome.UpdateChoice is "disabled" or "kept")
                body.Children.Add(UpdateCard(outcome.UpdateChoice));
            // The no-snapshot warning appears only when the outcome knows whether a snapshot
            // existed and says none was used.
            if (isRestore && outcome.SnapshotKnown && !outcome.SnapshotUsed)
            {
                body.Children.Add(OperationParts.Card(new UIElement[]
                {
                    OperationParts.CardTitle(L("Lm_Restore_NoSnapT")),
                    OperationParts.Label(L("Lm_Restore_NoSnapX")),
                }, OpTone.Warn, OpTone.Warn, true));
            }
        }

        // Shown only when the spec has an irreversible-note key, and then for any restore, in
        // hardcore mode, or when the outcome's "appx" value is positive.
        if (_spec.IrreversibleKey is { } irrKey
            && (isRestore || outcome.T("appx") > 0 || _spec.Mode == "hardcore"))
        {
            body.Children.Add(OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(L("Lm_Irreversible_T")),
                OperationParts.Label(L(irrKey)),
            }, OpTone.Warn, OpTone.Warn, true));
        }

        // Failed and NothingChanged do not count as needing a restart here. A restore still
        // qualifies on any kind except NothingChanged, including Failed.
        var needRestart = outcome.Kind
            is LightOutcomeKind.Success or LightOutcomeKind.Limited or LightOutcomeKind.Partial or LightOutcomeKind.Unknown;
        if (needRestart || (isRestore && outcome.Kind != LightOutcomeKind.NothingChanged))
        {
            // Whether a restart is needed is not enough on its own; the note also needs the spec
            // to recommend a restart or the host to report one pending.
            if (_spec.RecommendRestart || _host.IsRestartPending())
            {
                body.Children.Add(OperationParts.Card(new UIElement[]
                {
                    OperationParts.Label(L("Op15_Reboot_Note"), 13.0),
                }, OpTone.Warn, OpTone.Warn, true));
            }
        }

        if (outcome.SummaryKnown)
            body.Children.Add(CategoriesGroup(outcome, startup));
        // Item groups are added even without a known summary, since they come from the outcome's
        // item lists.
        AddItemGroups(body, outcome);

        body.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), new UIElement[]
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Op15_TechRes_CodeL"), TechnicalCode(outcome)),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"),
                string.IsNullOrWhiteSpace(logPath) ? L("Op15_TechRes_NoLog") : logPath!),
        }));

        shell.SetBody(body);

        // The log button is enabled only if the path is non-blank and the file exists when this
        // view is built.
        var actions = new List<OperationAction>
        {
            new(L("Op15_Btn_Log"), OpButtonKind.Secondary, () => OpenLog(logPath),
                !string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath)),
        };

        // Restore is offered only after an apply run whose kind suggests something may have
        // changed.
        if (!isRestore && outcome.Kind is LightOutcomeKind.Success or LightOutcomeKind.Limited or LightOutcomeKind.Partial or LightOutcomeKind.Unknown)
        {
            actions.Add(new OperationAction(L("Op15_Btn_Restore"), OpButtonKind.Secondary,
                () => PresentRestoreFromResult(outcome, logPath)));
        }
        // Compare needs the spec to offer it, an outcome kind that needs a restart, and the host
        // to allow it.
        if (_spec.OffersCompare && needRestart && _host.CanCompare())
        {
            actions.Add(new OperationAction(L("Lm_Btn_Compare"), OpButtonKind.Accent, () =>
            {
                // Closes this window before the host opens the compare view.
                shell.Close();
                _host.OpenCompare();
            }));
        }

        actions.Add(new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close()));
        shell.SetActions(actions);
    }

    /// <summary>
    /// Switches this window to restore confirmation. The closure captures the current outcome and
    /// log path, and restores the spec and signals before redrawing that result. _state stays as
    /// the fresh restore state, since PresentResult uses the captured outcome.
    /// </summary>
    private void PresentRestoreFromResult(LightOutcome outcome, string? logPath)
    {
        if (_running) return; // a restore can never overlap a repair
        var previous = _spec;
        var previousSignals = _resultSignals;
        _backToResult = () =>
        {
            _spec = previous;
            _resultSignals = previousSignals;
            PresentResult(outcome, logPath);
        };
        _spec = LightModeSpecs.Restore();
        _state = new LightOperationState(_spec.StageIds);
        PresentConfirmation();
    }

    // ---- result pieces ----

    private FrameworkElement ResultBanner(LightOutcome o, int restored, int trouble)
    {
        // An exit code that RepairModuleExitCodes does not treat as benign gives the error banner,
        // whatever the outcome kind.
        if (!RepairModuleExitCodes.IsBenign(o.ExitCode))
        {
            return OperationParts.Banner(OpTone.Bad, L("Op15_Res_Err_T"), L("Op15_Res_Err_S"));
        }

        // The prefix picks the key family. For example, a successful restore uses "Lm_RRes_Ok_T"
        // formatted with the restored total, and a successful apply uses "Lm_Res_Ok_T" with the
        // confirmed change count.
        var p = _spec.IsRestore ? "Lm_RRes_" : "Lm_Res_";
        var n = _spec.IsRestore ? restored : o.ConfirmedChanges;
        return o.Kind switch
        {
            LightOutcomeKind.Success => OperationParts.Banner(OpTone.Ok, F(p + "Ok_T", n), L(p + "Ok_S")),
            LightOutcomeKind.NothingChanged => OperationParts.Banner(OpTone.Info, L(p + "None_T"), L(p + "None_S")),
            LightOutcomeKind.Limited => OperationParts.Banner(OpTone.Info, L(p + "Lim_T"), F(p + "Lim_S", n, o.RestrictedShown)),
            LightOutcomeKind.Partial => OperationParts.Banner(OpTone.Warn, L(p + "Part_T"), F(p + "Part_S", n, trouble)),
            LightOutcomeKind.Failed => OperationParts.Banner(OpTone.Bad, L(p + "Fail_T"), F(p + "Fail_S", trouble)),
            _ => OperationParts.Banner(OpTone.Info, L("Op15_Res_Unk_T"), L("Op15_Res_Unk_S")),
        };
    }

    /// <summary>
    /// Policies and startup tiles are always shown. Services and tasks are shown only when a
    /// privacy or extras stage exists, and apps only when an apps stage exists.
    /// </summary>
    private FrameworkElement ApplyTiles(LightOutcome o, int trouble)
    {
        var tiles = new List<(string, string, OpTone)>
        {
            (L("Lm_Tile_Policies"), N(o.T("polc")), o.T("polc") > 0 ? OpTone.Ok : OpTone.Neutral),
        };
        if (HasStage("privacy") || HasStage("extras"))
        {
            tiles.Add((L("Lm_Tile_Services"), N(o.T("svcc")), o.T("svcc") > 0 ? OpTone.Ok : OpTone.Neutral));
            tiles.Add((L("Lm_Tile_Tasks"), N(o.T("taskc")), o.T("taskc") > 0 ? OpTone.Ok : OpTone.Neutral));
        }
        if (HasStage("apps"))
            tiles.Add((L("Lm_Tile_Apps"), N(o.T("appx")), o.T("appx") > 0 ? OpTone.Ok : OpTone.Neutral));
        tiles.Add((L("Lm_Tile_Startup"), N(o.T("sod")), o.T("sod") > 0 ? OpTone.Ok : OpTone.Neutral));
        // The tile is shown when RestrictedCount is positive but displays RestrictedShown.
        if (o.RestrictedCount > 0)
            tiles.Add((L("Lm_Tile_Restricted"), N(o.RestrictedShown), OpTone.Info));
        if (trouble > 0) tiles.Add((L("Lm_Tile_Problems"), N(trouble), OpTone.Warn));
        return OperationParts.Tiles(tiles);
    }

    /// <summary>
    /// Each restore tile shows the "ok" figure of its stage, with 0 when the stage is missing.
    /// Startup uses the signal code and shows a dash when that code is unknown.
    /// </summary>
    private FrameworkElement RestoreTiles(LightOutcome o, RestoreStartupCode? startup, int notRestored)
    {
        var tiles = new List<(string, string, OpTone)>
        {
            (L("Lm_Tile_Policies"), N(o.Stage("registry")?.N("ok") ?? 0),
                (o.Stage("registry")?.N("ok") ?? 0) > 0 ? OpTone.Ok : OpTone.Neutral),
            (L("Lm_Tile_Services"), N(o.Stage("services")?.N("ok") ?? 0),
                (o.Stage("services")?.N("ok") ?? 0) > 0 ? OpTone.Ok : OpTone.Neutral),
            (L("Lm_Tile_Tasks"), N(o.Stage("tasks")?.N("ok") ?? 0),
                (o.Stage("tasks")?.N("ok") ?? 0) > 0 ? OpTone.Ok : OpTone.Neutral),
            (L("Lm_Tile_Startup"), startup is { Known: true } s ? N(s.Restored) : "—",
                startup is { Known: true, Restored: > 0 } ? OpTone.Ok : OpTone.Neutral),
        };
        if (notRestored > 0) tiles.Add((L("Op15_Tile_NotRestored"), N(notRestored), OpTone.Warn));
        return OperationParts.Tiles(tiles);
    }

    private bool HasStage(string id) => _spec.Stages.Any(s => s.Id == id);

    private FrameworkElement NextCard(LightOutcome o)
    {
        // Builds a state token for a per-mode key. For example, mode "hardcore" with a Partial
        // outcome looks up "Lm_Next_hardcore_part", and a non-benign exit always gives "fail".
        var state = !RepairModuleExitCodes.IsBenign(o.ExitCode) ? "fail" : o.Kind switch
        {
            LightOutcomeKind.Success => "ok",
            LightOutcomeKind.Limited => "lim",
            LightOutcomeKind.NothingChanged => "none",
            LightOutcomeKind.Partial => "part",
            LightOutcomeKind.Failed => "fail",
            _ => "unk",
        };

        var lines = new List<UIElement>
        {
            OperationParts.CardTitle(L("Op15_Next_Title")),
            OperationParts.Label(L($"Lm_Next_{_spec.Mode}_{state}")),
        };
        // Adds an extra note when comparison is offered and the outcome is not a failure or
        // unknown, but the host cannot compare right now.
        if (_spec.OffersCompare && state is "ok" or "lim" or "part" or "none" && !_host.CanCompare())
        {
            lines.Add(OperationParts.Label(L("R12_Ui_293"), 13, margin: new Thickness(0, 6, 0, 0)));
        }

        return OperationParts.Card(lines, OpTone.Warn, OpTone.Warn, true);
    }

    /// <summary>
    /// Builds one bullet per stage that has data, is not skipped and has a positive "warn" plus
    /// "err" sum. Returns null when there are no bullets, so the caller adds no card.
    /// </summary>
    private FrameworkElement? AttentionCard(LightOutcome o, RestoreStartupCode? startup)
    {
        var lines = new List<UIElement>();
        foreach (var stage in _spec.Stages)
        {
            var data = o.Stage(stage.Id);
            if (data is null || _skipped.Contains(stage.Id)) continue;
            var attention = data.N("warn") + data.N("err");
            if (attention > 0)
                lines.Add(OperationParts.Bullet(F("Lm_Attn_Stage", L(stage.TitleKey), attention)));
        }

        if (!_spec.IsRestore && o.Unconfirmed > 0)
            lines.Add(OperationParts.Bullet(F("Lm_Attn_Unconfirmed", o.Unconfirmed)));
        if (_spec.IsRestore && startup is { Known: true, NotRestored: > 0 })
            lines.Add(OperationParts.Bullet(F("Lm_Attn_StartupNot", startup.NotRestored)));

        if (lines.Count == 0) return null;
        // The title and hint are added only after the emptiness check, so a card never holds just
        // a title.
        lines.Insert(0, OperationParts.CardTitle(L("Lm_Attn_Title")));
        lines.Add(OperationParts.Muted12(L("Lm_Attn_Hint"), margin: new Thickness(0, 6, 0, 0)));
        return OperationParts.Card(lines, OpTone.Warn, OpTone.Neutral, false);
    }

    private FrameworkElement? RestrictedCard(LightOutcome o)
    {
        // Apply runs only; a restore or an outcome without restricted items gets no card.
        if (_spec.IsRestore || o.RestrictedCount == 0) return null;

        var lines = new List<UIElement>
        {
            OperationParts.CardTitle(L("Lm_Rs_Title")),
            OperationParts.Label(L("Lm_Rs_Intro"), margin: new Thickness(0, 0, 0, 6)),
        };

        // A verified outcome lists each distinct item with its localized name and reason. An
        // unverified one gives only the count.
        if (o.RestrictedVerified)
        {
            foreach (var item in o.RestrictedDistinct)
            {
                lines.Add(OperationParts.Bullet(F("Lm_Rs_Line", RestrictedName(item.Id), RestrictedReason(item.Reason))));
            }
        }
        else
        {
            lines.Add(OperationParts.Bullet(F("Lm_Rs_CountOnly", o.RestrictedCount)));
        }

        lines.Add(OperationParts.Muted12(L("Lm_Rs_Hint"), margin: new Thickness(0, 6, 0, 0)));
        return OperationParts.Card(lines, OpTone.Info, OpTone.Neutral, false);
    }

    private static string RestrictedReason(string token)
    {
        // Hyphens become underscores, so "access-denied" looks up "Lm_RsWhy_access_denied". An
        // empty result, or one equal to the key, counts as missing and falls back to the generic
        // reason text.
        var key = "Lm_RsWhy_" + token.Replace('-', '_');
        var text = LocalizationService.Get(key);
        return !string.IsNullOrWhiteSpace(text) && text != key ? text : ReasonText(token);
    }

    internal static string RestrictedName(string id)
    {
        // Same lookup rule as RestrictedReason, but falls back to the raw id.
        var key = "Lm_RsName_" + id.Replace('-', '_');
        var text = LocalizationService.Get(key);
        return !string.IsNullOrWhiteSpace(text) && text != key ? text : id;
    }

    /// <summary>
    /// Only "disabled" gets the warning card; any other value, here always "kept", gets the
    /// positive card.
    /// </summary>
    private static FrameworkElement UpdateCard(string choice)
        => choice == "disabled"
            ? OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(L("Lm_Update_T")),
                OperationParts.Label(L("Lm_Update_Off")),
            }, OpTone.Warn, OpTone.Warn, true)
            : OperationParts.Card(new UIElement[]
            {
                OperationParts.CardTitle(L("Lm_Update_T")),
                OperationParts.Label(L("Lm_Update_Kept")),
            }, OpTone.Ok, OpTone.Neutral, false);

    /// <summary>
    /// Adds one row per stage. Skipped stages come first, then stages not marked Done, then Done
    /// stages toned by their counts. last marks the final row.
    /// </summary>
    private FrameworkElement CategoriesGroup(LightOutcome o, RestoreStartupCode? startup)
    {
        var rows = new List<UIElement>();
        for (var i = 0; i < _spec.Stages.Count; i++)
        {
            var stage = _spec.Stages[i];
            var last = i == _spec.Stages.Count - 1;
            if (_skipped.Contains(stage.Id))
            {
                rows.Add(OperationParts.ItemRow(OpTone.Info, L(stage.TitleKey), L("Lm_Upd_SkippedLine"),
                    L("Lm_State_Skipped"), null, last, "–"));
                continue;
            }

            var result = o.Stage(stage.Id);
            if (result.State != LightStageState.Done)
            {
                rows.Add(OperationParts.ItemRow(OpTone.Warn, L(stage.TitleKey), L("Lm_Num_StageNotRun"),
                    L("Lm_State_NotDone"), null, last, "○"));
                continue;
            }

            var attention = result.N("warn") + result.N("err");
            // An apply stage with no warnings or errors but a positive "rs" figure is shown as
            // limited with the info tone, not as plainly done.
            var limitedFlagOnly = attention == 0 && !_spec.IsRestore && result.N("rs") > 0;
            var tone = attention > 0 ? OpTone.Warn : limitedFlagOnly ? OpTone.Info : OpTone.Ok;
            rows.Add(OperationParts.ItemRow(tone, L(stage.TitleKey), NumbersLine(stage.Id, result, startup),
                attention > 0 ? L("Lm_State_Notes") : limitedFlagOnly ? L("Lm_State_Limited") : L("Op15_State_Done"),
                null, last));
        }

        // The collapsed summary names at most the first four stages, followed by the expand hint.
        var summary = string.Join(" · ", _spec.Stages.Take(4).Select(s => L(s.TitleKey)))
            + " · " + L("Op15_Group_Expand");
        return OperationParts.Group("categories", F("Lm_Group_Categories", _spec.Stages.Count),
            null, rows, summary, OpTone.Neutral, GroupOpenLimit);
    }

    /// <summary>
    /// Builds a stage's result line from fixed parts joined with " · ", and gives the nothing-to-do
    /// text when no part applies.
    /// </summary>
    private string NumbersLine(string id, LightStageResult r, RestoreStartupCode? startup)
    {
        if (!r.CountsKnown) return L("Lm_Num_Unknown");
        var parts = new List<string>();

        if (_spec.IsRestore)
        {
            // The restore startup stage takes its numbers from the signal code when that code is
            // known, since the code carries the exact restored and not-restored split.
            if (id == "startup" && startup is { Known: true } su)
            {
                parts.Add(F("Lm_Num_Restored", su.Restored));
                if (su.NotRestored > 0) parts.Add(F("Lm_Num_NotDone", su.NotRestored));
                return string.Join(" · ", parts);
            }
            if (r.N("ok") > 0) parts.Add(F("Lm_Num_Restored", r.N("ok")));
            if (r.N("info") > 0) parts.Add(F("Lm_Num_Same", r.N("info")));
            var notDone = r.N("warn") + r.N("err");
            if (notDone > 0) parts.Add(F("Lm_Num_NotDone", notDone));
            return parts.Count == 0 ? L("Lm_Num_NothingToDo") : string.Join(" · ", parts);
        }

        // The snapshot stage gets one phrase: new snapshot, kept snapshot, not-done count, or
        // unknown, checked in that order.
        if (id == "snapshot")
        {
            if (r.N("ok") > 0) return L("Lm_Num_SnapNew");
            if (r.N("info") > 0) return L("Lm_Num_SnapKept");
            var snapNotDone = r.N("warn") + r.N("err");
            return snapNotDone > 0 ? F("Lm_Num_NotDone", snapNotDone) : L("Lm_Num_Unknown");
        }

        // Parts appear in this fixed order. For example, pc=3, so=2 and warn=1 give the policies,
        // startup and not-done parts in that sequence.
        if (r.N("pc") > 0) parts.Add(F("Lm_Num_Policies", r.N("pc")));
        if (r.N("sc") > 0) parts.Add(F("Lm_Num_Services", r.N("sc")));
        if (r.N("tc") > 0) parts.Add(F("Lm_Num_Tasks", r.N("tc")));
        if (r.N("ar") > 0) parts.Add(F("Lm_Num_Apps", r.N("ar")));
        if (r.N("ps") > 0) parts.Add(F("Lm_Num_Processes", r.N("ps")));
        if (r.N("so") > 0) parts.Add(F("Lm_Num_Startup", r.N("so")));
        if (r.N("rs") > 0) parts.Add(F("Lm_Num_Restricted", r.N("rs")));
        var attention = r.N("warn") + r.N("err");
        if (attention > 0) parts.Add(F("Lm_Num_NotDone", attention));
        return parts.Count == 0 ? L("Lm_Num_NothingToDo") : string.Join(" · ", parts);
    }

    private void AddItemGroups(StackPanel body, LightOutcome o)
    {
        // The startup group lists only entries that were done, and only when startup is verified.
        // Entries not done go to the failed group instead.
        var startupOff = o.Startup.Where(i => i.Done).ToArray();
        var startupFail = o.Startup.Where(i => !i.Done).ToArray();
        if (o.StartupVerified && startupOff.Length > 0)
        {
            body.Children.Add(ItemGroup("startup", F("Lm_Group_Startup", startupOff.Length),
                L("Op15_Group_OffNote"), startupOff, OpTone.Ok));
        }

        // Show each app name once, preferring a row that was not done.
        var apps = o.Apps
            .GroupBy(a => a.Name)
            .Select(g => g.Any(a => !a.Done) ? g.First(a => !a.Done) : g.First())
            .ToArray();
        // appsDone feeds the apps group only when apps are verified; appsFail always feeds the
        // failed group.
        var appsDone = apps.Where(i => i.Done).ToArray();
        var appsFail = apps.Where(i => !i.Done).ToArray();
        if (o.AppsVerified && appsDone.Length > 0)
        {
            body.Children.Add(ItemGroup("apps", F("Lm_Group_Apps", appsDone.Length),
                L("Lm_Group_AppsNote"), appsDone, OpTone.Ok));
        }

        // The failed group collects startup failures, app failures and failed settings without
        // checking the verified flags.
        var failed = startupFail.Concat(appsFail).Concat(o.FailedSettings).ToArray();
        if (failed.Length > 0)
        {
            body.Children.Add(ItemGroup("failed", F("Lm_Group_Failed", failed.Length), null, failed, OpTone.Warn));
        }
    }

    /// <summary>
    /// Shortcut names lose their .lnk suffix, settings use the localized restricted name, and all
    /// other kinds use the raw name.
    /// </summary>
    private static string DisplayName(LightProcessedItem item) => item.Kind switch
    {
        "shortcut" => F("Op15_Kind_Shortcut", StripLnk(item.Name)),
        "setting" => RestrictedName(item.Name),
        _ => item.Name,
    };

    private static FrameworkElement ItemGroup(string id, string title, string? note,
        IReadOnlyList<LightProcessedItem> items, OpTone tone)
    {
        var rows = new List<UIElement>();
        for (var i = 0; i < items.Count; i++)
            rows.Add(ItemRow(items[i], i == items.Count - 1));

        // With 5 items, the summary shows three names followed by a "more" note formatted with 2.
        var names = string.Join(", ", items.Take(PreviewNames).Select(DisplayName));
        if (items.Count > PreviewNames) names += " " + F("Op15_Group_More", items.Count - PreviewNames);
        return OperationParts.Group(id, title, note, rows, names + " · " + L("Op15_Group_Expand"), tone, GroupOpenLimit);
    }

    private static FrameworkElement ItemRow(LightProcessedItem item, bool last)
    {
        var isApp = item.Kind == "app";
        // Apps and settings have a fixed source label; other items show their localized location.
        var source = isApp
            ? L("Lm_App_Source")
            : item.Kind == "setting" ? L("Lm_Setting_Source") : LocationText(item.Location);
        var chip = item.Done
            ? (isApp ? L("Lm_Chip_Removed") : L("Op15_Chip_Off"))
            : (isApp ? L("Lm_Chip_NotRemoved") : L("Op15_Chip_Fail"));
        // A reason line is shown only for items that were not done.
        var reason = item.Done ? null : ReasonText(item.Reason);
        return OperationParts.ItemRow(item.Done ? OpTone.Ok : OpTone.Warn, DisplayName(item),
            source, chip, reason, last);
    }

    private static string StripLnk(string name)
        => name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>
    /// Any token not listed, including an empty one, gives the generic location text.
    /// </summary>
    internal static string LocationText(string token) => token switch
    {
        "hkcu-run" => L("Op15_Loc_hkcu_run"),
        "hklm-run" => L("Op15_Loc_hklm_run"),
        "hkcu-wow-run" => L("Op15_Loc_hkcu_wow_run"),
        "hklm-wow-run" => L("Op15_Loc_hklm_wow_run"),
        "startup-user" => L("Op15_Loc_startup_user"),
        "startup-common" => L("Op15_Loc_startup_common"),
        "startup-all" => L("Op15_Loc_startup_all"),
        _ => L("Op15_Loc_other"),
    };

    /// <summary>
    /// Unlisted tokens give the generic reason text.
    /// </summary>
    internal static string ReasonText(string token) => token switch
    {
        "access-denied" => L("Op15_Reason_access_denied"),
        "file-locked" => L("Op15_Reason_file_locked"),
        "backup-failed" => L("Op15_Reason_backup_failed"),
        "not-kept" => L("Op15_Reason_not_kept"),
        _ => L("Op15_Reason_other"),
    };

    // ---- restore-specific ----

    internal sealed record RestoreStartupCode(bool Known, int Restored, int NotRestored);

    internal static RestoreStartupCode ReadRestoreStartup(IEnumerable<string> signals)
    {
        // Takes the first code whose name starts with "STARTUP_RESTORE", which also matches
        // "STARTUP_RESTORED". The cast to a nullable lets FirstOrDefault return null when none is
        // found.
        var code = ModuleResultCode.Extract(signals)
            .Where(c => c.Code.StartsWith("STARTUP_RESTORE", StringComparison.Ordinal))
            .Cast<ModuleResultCode?>()
            .FirstOrDefault();
        if (code is null) return new RestoreStartupCode(false, 0, 0);

        switch (code.Value.Code)
        {
            case "STARTUP_RESTORE_NONE":
                return new RestoreStartupCode(true, 0, 0);
            // A detail that is not a number, or is negative, skips this case and falls to the
            // unknown result.
            case "STARTUP_RESTORED" when int.TryParse(code.Value.Detail, out var restored) && restored >= 0:
                return new RestoreStartupCode(true, restored, 0);
            case "STARTUP_RESTORE_PARTIAL":
                // Expects "ok-total". For example, "3-5" gives 3 restored and 2 not restored; a
                // wrong shape or total less than ok falls through to unknown.
                var parts = code.Value.Detail.Split('-');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out var ok) && int.TryParse(parts[1], out var total) && ok >= 0 && total >= ok)
                {
                    return new RestoreStartupCode(true, ok, total - ok);
                }
                break;
        }

        return new RestoreStartupCode(false, 0, 0);
    }

    /// <summary>
    /// Adds the "ok" figures of the registry, services and tasks stages, treating missing stages as
    /// 0, plus the startup count when the code is known.
    /// </summary>
    private static int RestoredTotal(LightOutcome o, RestoreStartupCode? startup)
        => (o.Stage("registry")?.N("ok") ?? 0)
           + (o.Stage("services")?.N("ok") ?? 0)
           + (o.Stage("tasks")?.N("ok") ?? 0)
           + (startup is { Known: true } s ? s.Restored : 0);

    /// <summary>
    /// Sums "warn" plus "err" over the guard, registry, services and tasks stages. Startup uses the
    /// signal code when it is known and the stage's own counts otherwise, so startup is never
    /// counted twice.
    /// </summary>
    private static int NotRestoredTotal(LightOutcome o, RestoreStartupCode? startup)
    {
        var total = 0;
        foreach (var id in new[] { "guard", "registry", "services", "tasks" })
        {
            var data = o.Stage(id);
            if (data is not null) total += data.N("warn") + data.N("err");
        }

        if (startup is { Known: true }) total += startup.NotRestored;
        else
        {
            var data = o.Stage("startup");
            if (data is not null) total += data.N("warn") + data.N("err");
        }

        return total;
    }

    // ---- technical details / code / log ----

    private string TechnicalCode(LightOutcome o)
    {
        // Lists every result code from the signals, then either the summary counters or a dash,
        // then the exit code, all joined with " · ".
        var codes = ModuleResultCode.Extract(_resultSignals).Select(c => c.ToString()).ToArray();
        var tail = o.SummaryKnown
            ? $"ok={o.T("ok")} info={o.T("info")} warn={o.T("warn")} err={o.T("err")} · pol={o.T("pol")}/{o.T("polc")} svc={o.T("svc")}/{o.T("svcc")} task={o.T("task")}/{o.T("taskc")}"
            : "—";
        return string.Join(" · ", codes.Concat(new[] { tail })) + $" · exit={o.ExitCode}";
    }

    private static void OpenLog(string? path)
    {
        try
        {
            // Existence is checked again because the file may have gone since the button was
            // enabled. Any failure to start Notepad is swallowed, so the result view stays usable.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                Process.Start(new ProcessStartInfo("notepad.exe", path) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
