/*
 * Sets up the main window's services and event hooks, drives the Office removal panel from the
 * latest analysis, and opens the light, cleanup and measure operation windows. `_isModuleRunning`
 * acts as a single-run gate that all three operation hosts share. Each host's `TryBeginRun` claims
 * it and disables the main buttons, and the matching Finish method releases it and writes the
 * footer. The Office panel is state driven: `SetOfficeUiState` stores `_officeUiState` first and
 * then calls `UpdateOfficeActionAvailability`, which reads that field, so button availability
 * always matches the latest state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.OfficeCleanup;
using QuaveMex.App.Views;
using WpfApplication = System.Windows.Application;
using WindowsClipboard = System.Windows.Clipboard;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfPoint = System.Windows.Point;

namespace QuaveMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One `AppPaths` instance is passed to the catalog, log, install, sensor and diagnostics
    /// services built in the constructor, so they all resolve paths from the same source.
    /// </summary>
    private readonly AppPaths _paths = new();
    private string _lastDiagnosticsTechnicalReportPath = string.Empty;

    /// <summary>
    /// Order matters here: named controls exist only after `InitializeComponent`, services are
    /// built before any handler that might use them, and the one-shot startup handlers are attached
    /// last.
    /// </summary>
    public MainWindow()
    {
        // Vyhodnotit rozložení co nejdřív, ještě před InitializeComponent().
        _useLaptopLayout = ShouldUseNativeLaptopLayout();
        // `SetOfficeUiState`, `ApplyHeaderBannerSource` and `SetActiveNav` below all write to
        // XAML-named elements, which are null until this call has run.
        InitializeComponent();
        LanguageSelector.CultureChosen += OnLanguageChosen;
        // In the `NotChecked` state the check button is primary and the details button is hidden.
        // The remove button stays visible but disabled, because enabling it requires the `Found`
        // state.
        SetOfficeUiState(OfficeUiState.NotChecked);
        ApplyHeaderBannerSource();
        Title = BuildLabel;
        ApplyVersionLabels();
        RefreshUpdateIndicator();
        // `UpdateNotifier` exposes a static event, so this subscription is removed again on
        // `Closed`; otherwise the static event would keep the closed window reachable.
        UpdateNotifier.AvailabilityChanged += OnUpdateAvailabilityChanged;
        // The runner takes the catalog, so the catalog must be created first.
        _catalog = new ModuleCatalog(_paths);
        _runner = new ModuleRunner(_catalog, new LogService(_paths));
        _installManager = new AppInstallManager(_paths);
        InitializeOfficeCleanup();

        _liveSensors = new LiveSensorsService(_paths);
        // The diagnostics service receives the live sensors service, so the sensors service is
        // constructed before it.
        _hardwareDiagnostics = new HardwareDiagnosticsService(_paths, _liveSensors);

        // The diagnostics navigation entry is the one selected when the window first opens.
        SetActiveNav(NavDiagnostics);

        SourceInitialized += (_, _) =>
        {
            // `SourceInitialized` is the first point at which the window has a native handle, so
            // the adaptive sizing runs here with `true`; later DPI changes call it with `false`.
            ApplyAdaptiveWindowSize(true);
        };

        SizeChanged += (_, _) =>
        {
            UpdateMainScrollPolicy();
        };

        DpiChanged += (_, _) =>
        {
            // `BeginInvoke` defers the resize until the DPI change has been fully processed,
            // rather than resizing inside the event itself.
            Dispatcher.BeginInvoke(new Action(() => ApplyAdaptiveWindowSize(false)));
        };

        // Work area changes arrive through a static `SystemParameters` event, so the handler is
        // detached when the window closes.
        SystemParameters.StaticPropertyChanged += OnDisplayWorkAreaChanged;
        Closed += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= OnDisplayWorkAreaChanged;
        };

        Closed += (_, _) => UpdateNotifier.AvailabilityChanged -= OnUpdateAvailabilityChanged;

        // The launch flags each attach their own `ContentRendered` handler, so a single launch can
        // trigger both.
        if (StartupLaunchArgs.FromInstaller)
        {
            ContentRendered += OnContentRenderedFromInstaller;
        }

        if (StartupLaunchArgs.OpenPcHealthDisks)
        {
            ContentRendered += OnContentRenderedOpenPcHealthDisks;
        }
    }

    /// <summary>
    /// An analysis that is null or incomplete maps to `Failed`. If every installation is a support
    /// component the state is `NotFound`, and because `All` returns true on an empty list, an
    /// analysis with no installations also counts as `NotFound`.
    /// </summary>
    private void ShowOfficeAnalysis()
    {
        SetOfficeUiState(_officeAnalysis?.IsComplete != true
            ? OfficeUiState.Failed
            : _officeAnalysis.Installations.All(p => p.IsSupportComponent)
                ? OfficeUiState.NotFound
                : OfficeUiState.Found);
        // This must follow `SetOfficeUiState`, because that method resets the hint text to a fixed
        // string.
        OfficeHintText.Text = OfficeSummary();
        // When any installation is broken, this overrides the status text that `SetOfficeUiState`
        // has just written, so it has to come after that call.
        if (_officeAnalysis?.Installations.Any(p => p.Health == OfficeHealth.Broken) == true)
        {
            OfficeStatusText.Text = LocalizationService.Get("R12_Office_026");
        }
    }

    /// <summary>
    /// Builds the panel hint from at most eight installation lines, an overflow count and any
    /// problems, and falls back to a fixed message when nothing is left.
    /// </summary>
    private string OfficeSummary()
    {
        if (_officeAnalysis is null) return LocalizationService.Get("R12_Office_027");
        const int max = 8;
        var list = string.Join('\n', OfficeInstallLines(_officeAnalysis).Take(max));
        // The overflow count uses all installations. For example, 11 installations show eight
        // lines followed by a "3 more" style suffix.
        if (_officeAnalysis.Installations.Count > max)
        {
            list += LocalizationService.Format("R12_Fmt_019", _officeAnalysis.Installations.Count - max);
        }

        if (_officeAnalysis.Problems.Count > 0)
        {
            list += LocalizationService.Get("R12_Office_028") + string.Join("; ", _officeAnalysis.Problems);
        }

        // `Trim` strips the whitespace left when there are no installation lines but the problems
        // text was still appended.
        return string.IsNullOrWhiteSpace(list) ? LocalizationService.Get("R12_Office_029") : list.Trim();
    }

    /// <summary>
    /// Returns the distinct display names of support components joined by "; " and ending in a
    /// newline, or an empty string when the analysis is null or has no support components.
    /// </summary>
    internal static string OfficePreservedNote(OfficeAnalysis? analysis)
    {
        var support = analysis?.Installations.Where(p => p.IsSupportComponent).Select(p => p.DisplayName).Distinct().ToArray();
        support ??= [];
        if (support.Length > 0)
        {
            return LocalizationService.Get("R12_Office_221") + string.Join("; ", support) + "\n";
        }
        return "";
    }

    /// <summary>
    /// Skips Click-to-Run auxiliary entries. Each remaining line reads name • type • architecture,
    /// with a localized marker appended for support components.
    /// </summary>
    internal static IReadOnlyList<string> OfficeInstallLines(OfficeAnalysis analysis) =>
        analysis.Installations.Where(p => !OfficeCleanupSafety.IsC2rAuxiliary(p)).Select(p => $"{p.DisplayName} • {p.InstallationType} • {p.Architecture}"
            + (p.IsSupportComponent ? " • " + LocalizationService.Get("R12_Man_026") : "")).ToArray();

    /// <summary>
    /// Counts removal plan steps rather than installations, leaving out support components and
    /// steps handled as C2R managed components. It is 0 when no analysis exists, and the `Found`
    /// status text shows this number.
    /// </summary>
    private int OfficeInstallCount =>
        _officeAnalysis?.Plan.Steps.Count(s => !s.Product.IsSupportComponent
            && s.Strategy != OfficeRemovalStrategy.C2rManagedComponent) ?? 0;

    /// <summary>
    /// Produces one "name — outcome" line per entity with a trailing newline. A null or empty
    /// `Entities` list gives an empty string, because a null count compared with 0 is false.
    /// </summary>
    internal static string OfficeEntityLines(OfficeCleanupResult result) =>
        result.Entities?.Count > 0
            ? string.Join('\n', result.Entities.Select(x => $"{x.DisplayName} — {GetOfficeOutcomeText(x.Outcome)}")) + '\n'
            : "";

    /// <summary>
    /// Every state resets the hint text. Callers that want a specific hint, as `ShowOfficeAnalysis`
    /// does, must set it after this call.
    /// </summary>
    private void SetOfficeUiState(OfficeUiState state)
    {
        _officeUiState = state;
        // `NotFound` and `Success` are the finished states: they get the green badge and text
        // colours and hide the remove button.
        var finalState = state is OfficeUiState.NotFound or OfficeUiState.Success;

        OfficeStatusText.Text = state switch
        {
            OfficeUiState.Checking => LocalizationService.Get("R12_Office_030"),
            OfficeUiState.Found => LocalizationService.Get("R12_Office_210") + OfficeInstallCount,
            OfficeUiState.NotFound => LocalizationService.Get("R12_Office_032"),
            OfficeUiState.Removing => LocalizationService.Get("R12_Office_033"),
            OfficeUiState.Success => LocalizationService.Get("R12_Office_034"),
            OfficeUiState.RestartRequired => LocalizationService.Get("R12_Office_035"),
            OfficeUiState.Partial => LocalizationService.Get("R12_Office_036"),
            OfficeUiState.Failed => LocalizationService.Get("R12_Office_037"),
            OfficeUiState.Cancelled => LocalizationService.Get("R12_Office_038"),
            _ => LocalizationService.Get("R12_Main_008")
        };
        OfficeHintText.Text = LocalizationService.Get("R12_Main_009");
        OfficeStatusBadge.Background = finalState
            ? new SolidColorBrush(Color.FromRgb(0xED, 0xF7, 0xEF))
            : (Brush)FindResource("BeeSoftOrange");
        OfficeStatusText.Foreground = finalState
            ? new SolidColorBrush(Color.FromRgb(0x23, 0x6B, 0x3A))
            : (Brush)FindResource("BeeText");

        OfficeCheckButton.Content = state == OfficeUiState.NotChecked
            ? LocalizationService.Get("R12_Main_011")
            : LocalizationService.Get("R12_Office_039");
        OfficeCheckButton.Style = (Style)FindResource(state == OfficeUiState.NotChecked ? "BeePrimaryButton" : "BeeSecondaryButton");
        OfficeRemoveButton.Content = LocalizationService.Get("R12_Office_212");
        OfficeRemoveButton.Style = (Style)FindResource(state == OfficeUiState.Found ? "BeePrimaryButton" : "BeeSecondaryButton");
        // `RestartRequired` also hides the remove button, because nothing more can be removed
        // until the machine restarts.
        OfficeRemoveButton.Visibility = finalState || state == OfficeUiState.RestartRequired ? Visibility.Collapsed : Visibility.Visible;
        OfficeRemoveButton.ToolTip = state == OfficeUiState.Found
            ? LocalizationService.Get("R12_Office_040")
            : LocalizationService.Get("R12_Office_041");
        OfficeDetailsButton.Visibility = state == OfficeUiState.NotChecked ? Visibility.Collapsed : Visibility.Visible;
        OfficeDiagnosticButton.Visibility = state == OfficeUiState.Partial ? Visibility.Visible : Visibility.Collapsed;
        OfficeCancelButton.Visibility = OfficeBusy ? Visibility.Visible : Visibility.Collapsed;
        OfficeProgressPanel.Visibility = OfficeBusy ? Visibility.Visible : Visibility.Collapsed;

        // The `is A or B` pattern binds more tightly than `&&`, so this reads as busy AND
        // (checking OR removing).
        if (OfficeBusy && state is OfficeUiState.Checking or OfficeUiState.Removing)
        {
            OfficeStageText.Text = state == OfficeUiState.Checking ? LocalizationService.Get("R12_Main_010") : LocalizationService.Get("R12_Office_042");
        }

        // Runs last, so that availability is computed from the `_officeUiState` value stored at
        // the top of this method.
        UpdateOfficeActionAvailability();
    }

    /// <summary>
    /// Passing `false` force-disables the actions. The details button is the exception: it stays
    /// enabled while an Office operation is busy, as long as a check has happened.
    /// </summary>
    private void UpdateOfficeActionAvailability(bool enabled = true)
    {
        OfficeCheckButton.IsEnabled = enabled && !_isModuleRunning && !OfficeBusy;
        // Removal needs the `Found` state, a complete analysis, and at least one step for a
        // non-support product whose strategy is supported.
        OfficeRemoveButton.IsEnabled = enabled
            && !_isModuleRunning
            && !OfficeBusy
            && _officeUiState == OfficeUiState.Found
            && _officeAnalysis?.IsComplete == true
            && _officeAnalysis.Plan.Steps.Any(s => !s.Product.IsSupportComponent
                && s.Strategy != OfficeRemovalStrategy.Unsupported);
        OfficeDetailsButton.IsEnabled = _officeUiState != OfficeUiState.NotChecked && (enabled || OfficeBusy);
        // The diagnostic action applies only to an incomplete analysis or when recovery data
        // exists.
        OfficeDiagnosticButton.IsEnabled = enabled && !_isModuleRunning && !OfficeBusy && (_officeAnalysis?.IsComplete == false || _officeRecovery is not null);
        // Cancel remains enabled while busy until a cancellation is requested; a null cancellation
        // source counts as not requested.
        OfficeCancelButton.IsEnabled = OfficeBusy && _officeCancellation?.IsCancellationRequested != true;
    }

    private void OfficeDetails_Click(object sender, RoutedEventArgs e)
    {
        // Builds one section per installation, then adds sections for problems, readiness (only if
        // present) and the log path, which shows a fallback text when there is no engine.
        var sections = _officeAnalysis?.Installations.Select(p => new HelpInfoSection
        {
            Title = p.DisplayName,
            Description = LocalizationService.Format("R12_Man_020", p.InstallationType, p.Version, p.Architecture, p.Health, p.Source, p.ProductId, p.Diagnostic,
                LocalizationService.Get(p.CanRemove ? "R12_Man_021" : "R12_Office_043"))
        }).ToList() ?? [];
        if (_officeAnalysis?.Problems.Count > 0)
        {
            sections.Add(new HelpInfoSection { Title = LocalizationService.Get("R12_Office_044"), Description = string.Join("\n", _officeAnalysis.Problems) });
        }

        if (_officeReadiness is not null)
        {
            sections.Add(new HelpInfoSection { Title = LocalizationService.Get("R12_Office_045"), Description = _officeReadiness.Summary + "\n" + string.Join("\n", _officeReadiness.Limitations) });
        }

        sections.Add(new HelpInfoSection { Title = LocalizationService.Get("R12_Office_046"), Description = _officeEngine?.LogPath ?? LocalizationService.Get("R12_Office_047") });

        var dialog = new OperationConfirmWindow { Owner = this };
        var config = new OperationConfirmConfig
        {
            Title = LocalizationService.Get("R12_Office_048"),
            Subtitle = LocalizationService.Get("R12_Office_049"),
            Sections = sections,
            ConfirmButtonText = LocalizationService.Get("R12_Office_050"),
            CancelButtonText = LocalizationService.Get("Ui_Close")
        };
        // The confirm button opens the log, which needs an engine to supply the path; closing the
        // dialog does nothing.
        if (dialog.ShowDialog(config) is true && _officeEngine is not null)
        {
            try
            {
                // Notepad is started from the system folder without shell execution.
                // `ArgumentList` quotes the log path, so paths containing spaces still arrive as a
                // single argument.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe"))
                {
                    UseShellExecute = false,
                    ArgumentList = { _officeEngine.LogPath },
                });
            }
            catch (Exception)
            {
                // If starting Notepad fails, the path is shown in the hint so the user can still
                // find the log.
                OfficeHintText.Text = LocalizationService.Get("R12_Office_051") + _officeEngine.LogPath;
            }
        }
    }

    private void OpenLightOperation(LightModeSpec spec)
    {
        // Only one light operation window exists at a time; a second request brings the open one
        // to the front.
        if (_lightOperation is not null && _lightOperation.IsOpen)
        {
            _lightOperation.Activate();
            return;
        }

        var host = new LightModeHost
        {
            TryBeginRun = footer =>
            {
                // Refuses to start while any other module run holds the shared gate; otherwise it
                // claims the gate before the run begins.
                if (_isModuleRunning) return false;
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(footer);
                return true;
            },
            RunFinished = FinishLightOperation,
            CanCompare = () => MeasureSnapshotHelper.HasBeforeSnapshot(_catalog),
            OpenCompare = () => RunMeasureCompareAsync(),
            IsRestartPending = PendingRebootChecker.IsPendingReboot,
            WindowClosed = BringMainWindowBack,
        };
        _lightOperation = new LightModeFlow(this, _runner, spec, host, moduleId: "light-windows");
        _lightOperation.Show();
    }

    private void FinishLightOperation(LightModeSpec spec, LightOutcome? outcome)
    {
        _isModuleRunning = false;
        SetMainButtonsEnabled(true);
        // A null outcome falls through to the default key. Success and nothing-changed share the
        // same footer text.
        var key = outcome?.Kind switch
        {
            LightOutcomeKind.Success or LightOutcomeKind.NothingChanged => "R12_Fmt_005",
            LightOutcomeKind.Limited => "Lm_Footer_Lim",
            LightOutcomeKind.Partial => "Lm_Footer_Part",
            LightOutcomeKind.Unknown => "Lm_Footer_Unk",
            _ => "R12_Fmt_008",
        };
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Format(key,
            LocalizationService.Get(spec.TitleKey)));
    }

    /// <summary>
    /// Follows the same single-window and shared run-gate pattern as the light operation.
    /// </summary>
    private void OpenCleanupOperation(CleanupSpec spec)
    {
        if (_cleanupOperation is not null && _cleanupOperation.IsOpen)
        {
            _cleanupOperation.Activate();
            return;
        }

        var host = new CleanupHost
        {
            TryBeginRun = footer =>
            {
                if (_isModuleRunning) return false;
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(footer);
                return true;
            },
            RunFinished = FinishCleanupOperation,
            IsRestartPending = PendingRebootChecker.IsPendingReboot,
            WindowClosed = BringMainWindowBack,
            OfferPro = spec.Mode == "safe" ? () => EditionService.ShowProRequiredDialog(this) : null,
        };
        _cleanupOperation = new CleanupFlow(this, _runner, spec, host, moduleId: "clean-system");
        _cleanupOperation.Show();
    }

    private void OpenMeasureOperation(MeasureSpec spec)
    {
        if (_measureOperation is not null && _measureOperation.IsOpen)
        {
            _measureOperation.Activate();
            return;
        }

        var host = new MeasureHost
        {
            TryBeginRun = footer =>
            {
                if (_isModuleRunning) return false;
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(footer);
                return true;
            },
            RunFinished = FinishMeasureOperation,
            WindowClosed = BringMainWindowBack,
            Files = () => new MeasureFilePaths(
                MeasureSnapshotHelper.GetBeforeJsonPath(_catalog),
                MeasureSnapshotHelper.GetAfterJsonPath(_catalog),
                MeasureSnapshotHelper.GetCompareJsonPath(_catalog)),
            PrepareCompare = () => MeasureSnapshotHelper.SetAsideAfterSnapshot(_catalog),
            ReportPath = () => spec.IsCompare
                ? MeasureSnapshotHelper.GetCompareTxtPath(_catalog)
                : MeasureSnapshotHelper.GetBeforeTxtPath(_catalog),
            FilesFolder = () => MeasureSnapshotHelper.GetMeasureLogsDir(_catalog),
        };
        _measureOperation = new MeasureFlow(this, _runner, spec, host, moduleId: "measure");
        _measureOperation.Show();
    }

    private void FinishMeasureOperation(MeasureSpec spec, MeasureOutcome? outcome)
    {
        _isModuleRunning = false;
        SetMainButtonsEnabled(true);
        // A run without a before snapshot gets its own footer, and a null outcome falls back to
        // the default key.
        var key = outcome?.Kind switch
        {
            MeasureOutcomeKind.Success => "R12_Fmt_005",
            MeasureOutcomeKind.Limited => "Ms_Footer_Lim",
            MeasureOutcomeKind.NoBefore => "Ms_Footer_NoBefore",
            MeasureOutcomeKind.Unknown => "Lm_Footer_Unk",
            _ => "R12_Fmt_008",
        };
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Format(key,
            LocalizationService.Get(spec.TitleKey)));
    }

    private void FinishCleanupOperation(CleanupSpec spec, CleanOutcome? outcome)
    {
        _isModuleRunning = false;
        SetMainButtonsEnabled(true);
        // Success and nothing-to-clean share the success footer; partial and unknown outcomes
        // reuse the light-mode footer keys.
        var key = outcome?.Kind switch
        {
            CleanOutcomeKind.Success or CleanOutcomeKind.NothingToClean => "R12_Fmt_005",
            CleanOutcomeKind.Limited => "Cl_Footer_Lim",
            CleanOutcomeKind.Partial => "Lm_Footer_Part",
            CleanOutcomeKind.Unknown => "Lm_Footer_Unk",
            _ => "R12_Fmt_008",
        };
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Format(key,
            LocalizationService.Get(spec.TitleKey)));
    }
}
