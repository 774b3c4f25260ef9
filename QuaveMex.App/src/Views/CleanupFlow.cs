using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
/// The guided cleanup flow: confirmation, running and result presented as phases of
/// one owned <see cref="OperationShellWindow"/>.  The stage order, the category order
/// and the grouping by parent stage are all taken from the spec.
/// </summary>
internal sealed class CleanupFlow
{
    private readonly Window _owner;
    private readonly ModuleRunner _runner;
    private readonly CleanupHost _host;
    private CleanupSpec _spec;
    private readonly CleanupSpec _basicSpec;
    private CleanupSpec _extendedSpec;
    private bool _useExtended;
    private OperationShellWindow? _shell;
    private CleanupOperationState _state;
    private DispatcherTimer? _timer;
    private DateTime _startedAt;
    private TextBlock? _elapsedCaption;
    private string? _logPath;
    private bool _running;

    private readonly string _moduleId;

    /// <summary>How many finished components the running screen lists at once; older ones
    /// are summarised in a single line above the list.</summary>
    internal const int RunningItemsShown = 5;

    public CleanupFlow(Window owner, ModuleRunner runner, CleanupSpec spec, CleanupHost host,
        string moduleId = "clean-system")
    {
        _moduleId = moduleId;
        _owner = owner;
        _runner = runner;
        _host = host;
        _spec = spec;
        _basicSpec = spec;
        _state = new CleanupOperationState(spec.StageIds, spec.CategoryIds);
    }

    /// <summary>Whether this flow offers the Basic / Extended choice — that is, whether the
    /// caller supplied a widened spec at all.  False for every other cleanup action.</summary>
    public bool CanChooseExtended => _host.ExtendedSpec != null;

    /// <summary>Whether the user chose Extended Cleanup.</summary>
    public bool ExtendedSelected => _useExtended;

    /// <summary>Lets the user choose how much this run touches, before anything runs.
    /// Basic is the default; Extended is open only when the host says it is allowed,
    /// otherwise the host's offer is shown.  The confirmation is redrawn for the choice.</summary>
    internal void SelectExtended(bool extended)
    {
        if (_running)
        {
            return;
        }

        if (extended)
        {
            if (_host.ExtendedSpec == null || !_host.ExtendedAllowed())
            {
                _host.OfferPro?.Invoke();
                PresentConfirmation();
                return;
            }

            _extendedSpec ??= _host.ExtendedSpec();
            _spec = _extendedSpec;
            _useExtended = true;
        }
        else
        {
            _spec = _basicSpec;
            _useExtended = false;
        }

        _state = new CleanupOperationState(_spec.StageIds, _spec.CategoryIds);
        PresentConfirmation();
    }

    /// <summary>True while the cleanup flow's shell is on screen.</summary>
    public bool IsOpen => _shell != null;

    /// <summary>The shell the flow draws into, or null when it is not open.</summary>
    public OperationShellWindow? Shell => _shell;

    /// <summary>The spec this flow is currently showing: the Basic spec, or the Extended
    /// spec once Extended is chosen.</summary>
    public CleanupSpec Spec => _spec;

    /// <summary>The roll-up the running phase has built so far.</summary>
    internal CleanupOperationState State { get => _state; set => _state = value; }

    private static string L(string key) => LocalizationService.Get(key);

    private static string F(string key, params object[] args) => LocalizationService.Format(key, args);

    private static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Item tokens use hyphens ("systemtemp", "aged-60d") where these catalogue
    /// keys use underscores.  One place does the join.</summary>
    private static string Key(string prefix, string token) => prefix + token.Replace('-', '_');

    /// <summary>Shows the cleanup's confirmation on the shell and brings it up.</summary>
    public void Show()
    {
        EnsureShell();
        PresentConfirmation();
        _shell!.Show();
        _shell.Activate();
    }

    /// <summary>Brings the shell to the front again.</summary>
    public void Activate() => _shell?.Activate();

    /// <summary>Creates the owned shell the phases draw into.  Idempotent.</summary>
    internal OperationShellWindow EnsureShell()
    {
        if (_shell != null)
        {
            return _shell;
        }

        _shell = new OperationShellWindow { Owner = _owner };
        _shell.Closed += (_, _) =>
        {
            _timer?.Stop();
            _shell = null;
            _host.WindowClosed();
        };
        return _shell;
    }

    /// <summary>Title / subtitle / step progress, set before every phase body.</summary>
    private void Header(string subtitleKey, int step)
    {
        var shell = EnsureShell();
        shell.SetHeader(L(_spec.TitleKey), L(subtitleKey), _spec.IconAssetPath);
        shell.SetSteps(new[] { L("Op15_Step_Confirm"), L("Op15_Step_Run"), L("Op15_Step_Result") }, step);
    }

    // --- screen 2: summary and confirmation -------------------------------

    /// <summary>The confirmation screen: the warnings and "what will happen", the technical
    /// detail collapsed, with a plain Cancel and a button that names the action itself.</summary>
    internal void PresentConfirmation()
    {
        Header(_spec.ConfirmSubtitleKey, 0);
        var shell = EnsureShell();
        var confirm = _spec.Confirm?.Invoke();

        var stack = new StackPanel();
        stack.Children.Add(OperationParts.Banner(OpTone.Warn, L("Cl_Before_Banner")));

        // One decision up front — the Basic cleanup proper, or the wider Extended pass.
        // Only offered where the host supplied a wider job.
        if (CanChooseExtended)
        {
            stack.Children.Add(ModeCard());

            if (_useExtended)
            {
                stack.Children.Add(DifferenceCard());
            }
        }
        else if (_host.OfferPro != null && _basicSpec.Mode == "safe")
        {
            // Basic is a scoped free job; the offer of the wider one sits beside it.
            stack.Children.Add(FreeOfferCard());
        }

        // Danger notices sit between the banners and what the job is about to do.
        if (!string.IsNullOrWhiteSpace(confirm?.WarningText))
        {
            stack.Children.Add(OperationParts.Card(
                [
                    OperationParts.CardTitle(L("Cl_Sens_Recycle_T")),
                    OperationParts.Label(confirm!.WarningText)
                ], OpTone.Warn, OpTone.Warn, warningBorder: true));
        }

        foreach (var (titleKey, textKey) in _spec.BeforeNotes)
        {
            stack.Children.Add(OperationParts.Card(
                [
                    OperationParts.CardTitle(L(titleKey)),
                    OperationParts.Label(L(textKey))
                ], OpTone.Warn, OpTone.Warn, warningBorder: true));
        }

        // "What will happen" — one section heading above a flat list.
        var what = new List<UIElement> { OperationParts.CardTitle(L("Cl_What_Title")) };
        if (!string.IsNullOrWhiteSpace(confirm?.IntroText))
        {
            what.Add(OperationParts.Label(confirm!.IntroText, marginOverride: new Thickness(0, 0, 0, 8)));
        }

        foreach (var stage in _spec.Stages)
        {
            var cats = _spec.Categories.Where(c => c.StageId == stage.Id).ToArray();
            if (cats.Length == 0)
            {
                continue;
            }

            // Stage names are set heavier: they divide phases where category names are
            // only the thing being cleaned.
            what.Add(OperationParts.Label(L(stage.TitleKey), 13.5, fontWeight: FontWeights.SemiBold, marginOverride: new Thickness(0, 6, 0, 0)));

            foreach (var cat in cats)
            {
                what.Add(OperationParts.Bullet(L(cat.TitleKey) + (cat.AgeDays > 0 ? " · " + F("Cl_Age_Only", cat.AgeDays) : "")));
                what.Add(OperationParts.Muted12(L(cat.WhatKey), new Thickness(18, 0, 0, 2)));
            }
        }

        stack.Children.Add(OperationParts.Card(what, OpTone.Warn));

        // The spec's own help sections ride in apart from the technical detail.
        foreach (var section in confirm?.Sections ?? Array.Empty<HelpInfoSection>())
        {
            stack.Children.Add(OperationParts.Card(
                [
                    OperationParts.CardTitle(section.Title),
                    OperationParts.RichLabel(section.Description, section.HighlightPhrases)
                ], OpTone.Neutral));
        }

        stack.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), new UIElement[]
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Cl_Tech_MeasureL"), L("Cl_Tech_Measure")),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"), L("Lm_Tech_Log"))
        }));

        shell.SetBody(stack, true, false);
        shell.SetActions(
        [
            new OperationAction(L("Op15_Btn_Cancel"), OpButtonKind.Secondary, () => shell.Close()),
            new OperationAction(confirm?.ConfirmButtonText ?? L("Confirm_Cleanup_Button"),
                OpButtonKind.Primary, () => _ = StartAsync())
        ]);
    }

    /// <summary>The free-versus-Extended choice: two radio cards and a short line on what
    /// changes.  Choosing one re-presents the confirmation from
    /// <see cref="PresentConfirmation"/>, so everything else on the page follows from the
    /// same decision.</summary>
    private FrameworkElement ModeCard()
    {
        return OperationParts.Card(
        [
            OperationParts.CardTitle(L("Ex_Mode_Title")),
            ModeRadio("CleanupModeBasic", L("Ex_Mode_Basic"), L("Ex_Mode_BasicHint"), selected: !_useExtended, extended: false),
            ModeRadio("CleanupModeExtended", L("Ex_Mode_Ext"), L("Ex_Mode_ExtHint"), selected: _useExtended, extended: true),
            OperationParts.Muted12(L("Ex_Safe_Note"), new Thickness(0, 6, 0, 0))
        ], OpTone.Info);
    }

    /// <summary>One of the two choices: a radio carrying its own title and hint line, with
    /// automation id and name.</summary>
    private FrameworkElement ModeRadio(string automationId, string title, string hint, bool selected, bool extended)
    {
        var content = new StackPanel();
        content.Children.Add(OperationParts.Label(title, 14, fontWeight: FontWeights.SemiBold));
        content.Children.Add(OperationParts.Muted12(hint));

        var radio = new RadioButton
        {
            GroupName = "CleanupMode",
            IsChecked = selected,
            Content = content,
            Margin = new Thickness(0, 4, 0, 4),
            VerticalContentAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAutomationId(radio, automationId);
        AutomationProperties.SetName(radio, title);
        radio.Checked += (_, _) =>
        {
            if (radio.IsChecked == true && extended != _useExtended)
            {
                SelectExtended(extended);
            }
        };
        return radio;
    }

    /// <summary>Extended only: the categories the Basic cleanup does not have, followed by
    /// the notes on what else differs.</summary>
    private FrameworkElement DifferenceCard()
    {
        var lines = new List<UIElement>
        {
            OperationParts.CardTitle(L("Ex_Diff_Title")),
            OperationParts.Label(L("Ex_Diff_Intro"), marginOverride: new Thickness(0, 0, 0, 4))
        };

        foreach (var category in _spec.Categories.Where(c => _basicSpec.Category(c.Id) == null))
        {
            lines.Add(OperationParts.Bullet(L(category.TitleKey)));
        }

        lines.Add(OperationParts.Label(L("Cl_Stage_maintenance_T"),
            fontWeight: FontWeights.SemiBold, marginOverride: new Thickness(0, 8, 0, 0)));
        lines.Add(OperationParts.Muted12(L("Ex_Diff_Update_X")));
        lines.Add(OperationParts.Label(L("Cl_Cat_prefetch_T"),
            fontWeight: FontWeights.SemiBold, marginOverride: new Thickness(0, 8, 0, 0)));
        lines.Add(OperationParts.Muted12(L("Ex_Diff_Prefetch_X")));
        lines.Add(OperationParts.Muted12(L("Ex_Diff_Others_X"), new Thickness(0, 8, 0, 0)));

        return OperationParts.Card(lines, OpTone.Warn, OpTone.Warn, warningBorder: true);
    }

    /// <summary>One quiet neighbor at the full Basic decision.  It uses the same host path as
    /// every other cleanup promotion rather than creating a parallel entitlement surface.</summary>
    private FrameworkElement FreeOfferCard()
    {
        var button = new Button
        {
            Content = L("Ex_Free_Btn"),
            Style = (Style)Application.Current.FindResource("BeeSecondaryButton"),
            MinWidth = 150,
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0),
            FontSize = 13
        };
        button.Click += (_, _) => _host.OfferPro?.Invoke();
        AutomationProperties.SetAutomationId(button, "CleanupProOffer");

        return OperationParts.NoteWithAction(L("Ex_Free_Title"), L("Ex_Free_Text"), button);
    }

    // --- screen 3: running stages -----------------------------------------

    /// <summary>
    /// Runs the cleanup module.  Each line the module reports is fed into
    /// <see cref="_state"/>; a line that moves a stage or finishes a component redraws the
    /// running screen.  When the module exits, the result screen is shown.
    /// </summary>
    private async Task StartAsync()
    {
        if (_running || _runner == null)
        {
            return;
        }

        var shell = EnsureShell();
        if (!_host.TryBeginRun(L(_spec.FooterRunningKey)))
        {
            _host.ShowMessage(shell, L("Op15_Busy"));
            return;
        }

        _running = true;
        _state = new CleanupOperationState(_spec.StageIds, _spec.CategoryIds);
        _logPath = null;
        _startedAt = DateTime.Now;
        shell.AllowClose = false;
        PresentRunning();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateElapsed();
        _timer.Start();

        CleanOutcome outcome;
        try
        {
            var progress = new Progress<string>(line =>
            {
                if (_running && _state.Ingest(line))
                {
                    PresentRunning(keepScroll: true);
                }
            });

            var result = await _runner.RunAsync(_moduleId, _spec.ActionId, progress);

            // Drain before reporting: progress lines are posted to the dispatcher and the
            // result screen is built from _state, so let the queued ones land first.
            await shell.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

            _logPath = result.TechnicalLogPath;
            outcome = _state.Complete(result.ExitCode, _spec.Mode);
        }
        catch (Exception)
        {
            outcome = _state.Complete(-1, _spec.Mode);
        }
        finally
        {
            _timer?.Stop();
            _running = false;
        }

        shell.AllowClose = true;
        try
        {
            PresentResult(outcome, _logPath);
        }
        finally
        {
            _host.RunFinished(_spec, outcome);
        }
    }


    private void UpdateElapsed()
    {
        if (_elapsedCaption != null)
        {
            _elapsedCaption.Text = ElapsedText(DateTime.Now - _startedAt);
        }
    }

    /// <summary>"Laufzeit: m:ss" — the module marks no intermediate percentages.</summary>
    private static string ElapsedText(TimeSpan elapsed)
        => F("Op15_Run_Elapsed", $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}");

    /// <summary>The stage list, driven by <see cref="_state"/> so a marker advances a row.</summary>
    internal void PresentRunning(bool keepScroll = false, TimeSpan? elapsedOverride = null)
    {
        Header(_spec.RunSubtitleKey, 1);
        var shell = EnsureShell();

        var stack = new StackPanel();
        stack.Children.Add(OperationParts.Banner(OpTone.Warn, L("Cl_Run_Banner")));

        // The only progress figure a stage-based cleaner has: elapsed time with an
        // indeterminate sweep.
        var elapsed = elapsedOverride ?? (_startedAt == default ? TimeSpan.Zero : DateTime.Now - _startedAt);
        stack.Children.Add(OperationParts.Card(
            [OperationParts.IndeterminateBar(ElapsedText(elapsed), out _elapsedCaption)]));

        var stageLines = new List<UIElement> { OperationParts.CardTitle(L("Op15_Run_Stages")) };
        foreach (var stage in _spec.Stages)
        {
            var (visual, badgeText) = RunningStageVisual(stage.Id);

            stageLines.Add(OperationParts.StageRow(visual, L(stage.TitleKey), badgeText));

            // The active stage's plain-language description rides under its row.
            if (visual == StageVisual.Active)
            {
                stageLines.Add(OperationParts.Muted12(L(stage.WhatKey), new Thickness(26, 0, 0, 4)));
            }
        }
        stack.Children.Add(OperationParts.Card(stageLines, OpTone.Warn));

        // Components as they finish: name left, freed size right.  Only the most recent few
        // are drawn; a line above them counts the rest, and the freed total covers them all.
        if (_state.Done.Count > 0)
        {
            var doneLines = new List<UIElement> { OperationParts.CardTitle(L("Cl_Run_Processed")) };
            var newestFirst = Math.Max(0, _state.Done.Count - RunningItemsShown);
            if (newestFirst > 0)
            {
                doneLines.Add(OperationParts.Muted12(F("Cl_Run_More", RunningItemsShown, _state.Done.Count),
                    new Thickness(0, 0, 0, 4)));
            }
            for (var i = newestFirst; i < _state.Done.Count; i++)
            {
                doneLines.Add(CategoryRow(_state.Done[i], i == _state.Done.Count - 1));
            }

            if (_state.FreedSoFar > 0)
            {
                doneLines.Add(OperationParts.Muted12(F("Cl_Run_FreedSoFar", CleanupFormat.Bytes(_state.FreedSoFar)), new Thickness(0, 6, 0, 0)));
            }
            stack.Children.Add(OperationParts.Card(doneLines));
        }

        stack.Children.Add(OperationParts.Card([OperationParts.Label(L("Cl_Run_Note"), 13)], null, OpTone.Neutral, true));

        // Redrawn on every marker: keep the reader's scroll position there instead of
        // jumping back to the top.
        shell.SetBody(stack, !keepScroll, keepScroll);
        shell.SetActions([new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, null, enabled: false)]);
    }

    /// <summary>The stage row while the run is still going, where a not-started stage is
    /// "waiting" and a finished one "done".</summary>
    private (StageVisual Visual, string BadgeText) RunningStageVisual(string id)
    {
        var state = _state.StageState(id);
        if (state == LightStageState.Active)
        {
            return (StageVisual.Active, L("Op15_State_Active"));
        }

        return state == LightStageState.Done
            ? (StageVisual.Done, L("Op15_State_Done"))
            : (StageVisual.Waiting, L("Op15_State_Waiting"));
    }

    // --- screen 4: result -------------------------------------------------

    /// <summary>The result: the banner and tiles carry the verdict and what was freed, the
    /// per-category groups how each category ended up, and the hint card the next step.</summary>
    internal void PresentResult(CleanOutcome outcome, string? logPath)
    {
        Header(_spec.DoneSubtitleKey, 2);
        var shell = EnsureShell();

        var stack = new StackPanel();
        stack.Children.Add(ResultBanner(outcome));

        if (outcome.Kind != CleanOutcomeKind.Unknown && RepairModuleExitCodes.IsBenign(outcome.ExitCode))
        {
            stack.Children.Add(Tiles(outcome));

            var breakdown = Breakdown(outcome);
            if (breakdown != null)
            {
                stack.Children.Add(breakdown);
            }

            stack.Children.Add(NextCard(outcome));

            var attention = AttentionCard(outcome);
            if (attention != null)
            {
                stack.Children.Add(attention);
            }

            var limited = LimitedCard(outcome);
            if (limited != null)
            {
                stack.Children.Add(limited);
            }

            // Only when the cleanup actually cleaned something AND a restart is pending,
            // so a run that freed nothing stays quiet.
            if (outcome.CleanedCount > 0 && _host.IsRestartPending())
            {
                stack.Children.Add(OperationParts.Card([OperationParts.Label(L("Op15_Reboot_Note"), 13)], OpTone.Warn, OpTone.Warn, warningBorder: true));
            }

            stack.Children.Add(Groups(outcome));
            stack.Children.Add(OperationParts.Muted12(L("Cl_Freed_Note"), new Thickness(2, 2, 2, 8)));
        }
        else
        {
            stack.Children.Add(NextCard(outcome));
        }

        // Module and transcript paths live in the Details block; the footer action below
        // opens that exact file.
        var technicalLines = new List<UIElement>
        {
            OperationParts.LabelRow(L("Lm_Tech_ModeL"), _spec.Mode),
            OperationParts.LabelRow(L("Op15_TechRes_CodeL"),
                F("Cl_Tech_Code", outcome.Reported, outcome.Expected, outcome.ExitCode)),
            OperationParts.LabelRow(L("Cl_Tech_MeasureL"), L("Cl_Tech_Measure")),
            OperationParts.LabelRow(L("Op15_TechRes_LogL"), string.IsNullOrWhiteSpace(logPath) ? L("Op15_TechRes_NoLog") : logPath!)
        };

        stack.Children.Add(OperationParts.Details(L("Op15_Tech_Header"), technicalLines));

        shell.SetBody(stack, true, false);
        shell.SetActions(
        [
            new OperationAction(L("Op15_Btn_Log"), OpButtonKind.Secondary,
                () => OpenLog(logPath), enabled: !string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath)),
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close())
        ]);
    }

    /// <summary>The result's freed total, as the shared formatter phrases it.</summary>
    private static string FreedText(CleanOutcome o)
        => CleanupFormat.Freed(o);

    /// <summary>The banner carries the run's verdict; for the benign runs the fuller "what
    /// was freed" is split across the tiles below, so the banner stays the short title-and-note.</summary>
    private FrameworkElement ResultBanner(CleanOutcome o)
    {
        if (!RepairModuleExitCodes.IsBenign(o.ExitCode))
        {
            return OperationParts.Banner(OpTone.Bad, L("Op15_Res_Err_T"), L("Op15_Res_Err_S"));
        }

        var f = FreedText(o);
        return o.Kind switch
        {
            CleanOutcomeKind.Success => OperationParts.Banner(OpTone.Ok, L("Cl_Res_Ok_T"), F("Cl_Res_Ok_S", f)),
            CleanOutcomeKind.NothingToClean => OperationParts.Banner(OpTone.Info, L("Cl_Res_None_T"), L("Cl_Res_None_S")),
            CleanOutcomeKind.Limited => OperationParts.Banner(OpTone.Info, L("Cl_Res_Lim_T"), F("Cl_Res_Lim_S", f)),
            CleanOutcomeKind.Partial => OperationParts.Banner(OpTone.Warn, L("Cl_Res_Part_T"), F("Cl_Res_Part_S", f, o.AttentionCount)),
            CleanOutcomeKind.Failed => OperationParts.Banner(OpTone.Bad, L("Cl_Res_Fail_T"), F("Cl_Res_Fail_S", o.AttentionCount)),
            _ => OperationParts.Banner(OpTone.Info, L("Op15_Res_Unk_T"), L("Op15_Res_Unk_S"))
        };
    }

    /// <summary>The tile reading of the benign runs: what was freed, whether
    /// everything was cleaned, what still needs attention.</summary>
    private FrameworkElement Tiles(CleanOutcome o)
    {
        var tiles = new List<(string Caption, string Value, OpTone Tone)>
        {
            (L("Cl_Tile_Freed"), FreedText(o), o.FreedAnything ? OpTone.Ok : OpTone.Neutral)
        };

        if (o.AllFullyCleaned)
        {
            tiles.Add((L("Cl_Tile_Cleaned"), $"{o.FullyCleanedCount} / {o.Categories.Count}", OpTone.Ok));
        }
        else
        {
            tiles.Add((L("Cl_Tile_Processed"), $"{o.ProcessedCount} / {o.Categories.Count}", o.ProcessedCount > 0 ? OpTone.Neutral : OpTone.Bad));
            tiles.Add((L("Cl_Tile_Full"), N(o.FullyCleanedCount), o.FullyCleanedCount > 0 ? OpTone.Ok : OpTone.Neutral));

            if (o.PartiallyCleanedCount > 0)
            {
                tiles.Add((L("Cl_Tile_Partial"), N(o.PartiallyCleanedCount), OpTone.Info));
            }

            if (o.SkippedCount > 0)
            {
                tiles.Add((L("Cl_Tile_Skipped"), N(o.SkippedCount), OpTone.Info));
            }
        }

        if (o.AttentionCount > 0)
        {
            tiles.Add((L("Cl_Tile_Attention"), N(o.AttentionCount), OpTone.Warn));
        }

        return OperationParts.Tiles(tiles);
    }

    /// <summary>The breakdown line of the freed bytes, absent when the formatter has
    /// nothing to add.</summary>
    private FrameworkElement? Breakdown(CleanOutcome o)
    {
        var line = CleanupFormat.Breakdown(o);
        return line.Length == 0 ? null : OperationParts.Muted12(line, new Thickness(2, 0, 2, 8));
    }

    /// <summary>"What to do next": the guidance for the kind.</summary>
    private FrameworkElement NextCard(CleanOutcome o)
    {
        var key = !RepairModuleExitCodes.IsBenign(o.ExitCode)
            ? "fail"
            : o.Kind switch
            {
                CleanOutcomeKind.Success => "ok",
                CleanOutcomeKind.NothingToClean => "none",
                CleanOutcomeKind.Limited => "lim",
                CleanOutcomeKind.Partial => "part",
                CleanOutcomeKind.Failed => "fail",
                _ => "unk"
            };

        return OperationParts.Card([
            OperationParts.CardTitle(L("Op15_Next_Title")),
            OperationParts.Label(L("Cl_Next_" + key))
        ], OpTone.Warn, OpTone.Warn, warningBorder: true);
    }

    /// <summary>"Attention points": which categories failed or ended in an unknown state,
    /// with why.</summary>
    private FrameworkElement? AttentionCard(CleanOutcome o)
    {
        var incomplete = o.Categories
            .Where(c => c.State is CleanState.Failed or CleanState.Unknown)
            .ToArray();
        if (incomplete.Length == 0)
        {
            return null;
        }

        var lines = new List<UIElement> { OperationParts.CardTitle(L("Cl_Attn_Title")) };
        foreach (var c in incomplete)
        {
            lines.Add(OperationParts.Bullet(F("Cl_Attn_Line", CategoryTitle(c.Id), ReasonText(c.Reason))));
        }

        lines.Add(OperationParts.Muted12(L("Cl_Attn_Hint"), new Thickness(0, 6, 0, 0)));

        return OperationParts.Card(lines, OpTone.Warn);
    }

    /// <summary>"Not fully removed": Partial and Skipped categories, named with the reason.</summary>
    private FrameworkElement? LimitedCard(CleanOutcome o)
    {
        var limited = o.Categories
            .Where(c => c.State is CleanState.Partial or CleanState.Skipped)
            .ToArray();
        if (limited.Length == 0)
        {
            return null;
        }

        var lines = new List<UIElement>
        {
            OperationParts.CardTitle(L("Cl_Lim_Title")),
            OperationParts.Label(L("Cl_Lim_Intro"), marginOverride: new Thickness(0, 0, 0, 6))
        };

        foreach (var c in limited)
        {
            lines.Add(OperationParts.Bullet(F("Cl_Attn_Line", CategoryTitle(c.Id), ReasonText(c.Reason))));
        }

        return OperationParts.Card(lines, OpTone.Info);
    }

    /// <summary>The result's component groups, one per parent stage.  The subtitle names
    /// the first few components the group holds; the tone is the worst state among them.</summary>
    private FrameworkElement Groups(CleanOutcome o)
    {
        var host = new StackPanel();

        foreach (var stage in _spec.Stages)
        {
            var cats = _spec.Categories.Where(c => c.StageId == stage.Id).ToArray();
            if (cats.Length == 0)
            {
                continue;
            }

            var results = cats.Select(c => o.Categories.First(r => r.Id == c.Id)).ToArray();

            var rows = new List<UIElement>();
            for (var i = 0; i < results.Length; i++)
            {
                rows.Add(CategoryRow(results[i], last: i == results.Length - 1));
            }

            var tone = results.Any(r => r.State is CleanState.Failed or CleanState.Unknown)
                ? OpTone.Bad
                : results.Any(r => r.State is CleanState.Partial or CleanState.Skipped)
                    ? OpTone.Warn
                    : results.Any(r => r.State == CleanState.Cleaned) ? OpTone.Ok : OpTone.Neutral;

            var names = string.Join(" · ", results.Take(3).Select(r => CategoryTitle(r.Id)));

            host.Children.Add(OperationParts.Group($"stage-{stage.Id}",
                F("Cl_Group_Stage", L(stage.TitleKey), results.Length), null, rows, names, tone, 6));
        }

        return host;
    }

    /// <summary>One component's row: kind colour, name, what happened to it, and its
    /// status chip.</summary>
    private FrameworkElement CategoryRow(CleanCategoryResult r, bool last)
    {
        var tone = r.State switch
        {
            CleanState.Cleaned => OpTone.Ok,
            CleanState.Partial => OpTone.Warn,
            CleanState.Failed => OpTone.Bad,
            CleanState.Unknown => OpTone.Warn,
            _ => OpTone.Info
        };

        string? detail = r.State is CleanState.Cleaned or CleanState.Nothing or CleanState.Empty or CleanState.NotFound
            ? null
            : ReasonText(r.Reason);

        return OperationParts.ItemRow(tone, CategoryTitle(r.Id), NumbersLine(r),
            L(Key("Cl_Chip_", r.State.ToString().ToLowerInvariant())), detail, last);
    }

    private string CategoryTitle(string id)
        => _spec.Category(id) is { } def ? L(def.TitleKey) : id;

    /// <summary>What the module reported for the component.</summary>
    private string NumbersLine(CleanCategoryResult r)
    {
        var aged = r.Kind == "aged";
        var age = _spec.Category(r.Id)?.AgeDays ?? 0;

        return r.State switch
        {
            CleanState.Cleaned => aged
                ? F("Cl_Num_AgedCleaned", r.Deleted, CleanupFormat.Bytes(r.FreedBytes))
                : F("Cl_Num_Cleaned", CleanupFormat.Bytes(r.BeforeBytes), CleanupFormat.Bytes(r.AfterBytes), CleanupFormat.Bytes(r.FreedBytes)),
            CleanState.Partial => aged
                ? F("Cl_Num_AgedPartial", r.Deleted, r.Failed, CleanupFormat.Bytes(r.FreedBytes))
                : F("Cl_Num_Partial", r.FilesBefore, r.FilesAfter, CleanupFormat.Bytes(r.FreedBytes)),
            CleanState.Nothing => F("Cl_Num_Fresh", r.Kept, age),
            CleanState.Empty => L("Cl_Num_Empty"),
            CleanState.NotFound => L("Cl_Num_NotFound"),
            CleanState.Skipped => L("Cl_Num_Skipped"),
            CleanState.Failed => aged
                ? F("Cl_Num_AgedFailed", r.Failed)
                : F("Cl_Num_NotRemoved", r.FilesAfter),
            _ => L("Cl_Num_Unknown")
        };
    }

    /// <summary>A skip/failure reason token → its localized label.</summary>
    internal static string ReasonText(string token)
        => token.Length == 0 ? "" : L(Key("Cl_Why_", token));

    private static void OpenLog(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("notepad.exe", path!) { UseShellExecute = true });
            }
        }
        catch (Exception)
        {
            // Best effort: the wizard must not crash because a viewer could not be started.
        }
    }
}
