/*
 * Wires the main window's free-edition actions: locked features open the Pro dialog, while quick
 * diagnostics and Microsoft Office cleanup run through injected services. Quick diagnostics hands
 * a callback host to a separate flow window, which calls back to check the PC, run a timed stress
 * test and build recommendations. Office cleanup drives one engine through check, removal,
 * recovery and guided-diagnosis operations. Each Office operation is bracketed by
 * BeginOfficeOperation and EndOfficeOperation. The shared _isModuleRunning flag and the Office
 * cancellation source keep one operation at a time, and InitializeOfficeCleanup must run before
 * any Office button does anything.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.OfficeCleanup;
using QuaveMex.App.Views;

namespace QuaveMex.App;

public partial class MainWindow : Window
{
    private const double DesignWidth = 1240;
    private const double DesignHeight = 960;
    private const double LaptopHeight = 820;
    /// <summary>
    /// Appended to the localized ready message in the footer once an Office operation ends.
    /// </summary>
    private const string BuildLabel = "LorvoLio Center Free 1.5";
    private bool _useLaptopLayout;
    private readonly ModuleCatalog _catalog;
    private readonly ModuleRunner _runner;
    private readonly AppInstallManager _installManager;
    private readonly HardwareDiagnosticsService _hardwareDiagnostics;
    private readonly LiveSensorsService _liveSensors;
    /// <summary>
    /// Shared busy flag: set by the diagnostics TryBeginRun callback and by BeginOfficeOperation,
    /// cleared by FinishQuickDiagnostics and EndOfficeOperation, and checked by every Office
    /// handler before it starts.
    /// </summary>
    private bool _isModuleRunning;
    private string _readyFooterText;
    /// <summary>
    /// Written by QuickCheckPcAsync and read by QuickAnalyzeAsync, so the PC check has to finish
    /// before analysis for recommendations to see the drive data.
    /// </summary>
    private SmartctlDriveSnapshot? _quickDriveSnapshot;
    private QuickDiagnosticsFlow? _diagnosticsOperation;
    private OfficeUiState _officeUiState;
    private IOfficeCleanupEngine? _officeEngine;
    private OfficeAnalysis? _officeAnalysis;
    private InstallationReadinessResult? _officeReadiness;
    private OfficeRecoveryPlan? _officeRecovery;
    /// <summary>
    /// Non-null exactly between BeginOfficeOperation and EndOfficeOperation; OfficeBusy is derived
    /// from it.
    /// </summary>
    private CancellationTokenSource? _officeCancellation;
    private LightModeFlow? _lightOperation;
    private CleanupFlow? _cleanupOperation;
    private MeasureFlow? _measureOperation;

    /// <summary>
    /// Each locked feature handler below routes here, so the free build shows the Pro dialog
    /// instead of running anything.
    /// </summary>
    private void OfferPro()
    {
        EditionService.ShowProRequiredDialog(this);
    }

    private void RunDiagnosticsErrors(object sender, RoutedEventArgs e) => OfferPro();

    private void RunDiagnosticsStartup(object sender, RoutedEventArgs e) => OfferPro();

    private void RunCleanExtended(object sender, RoutedEventArgs e) => OfferPro();

    private void RunCleanPro(object sender, RoutedEventArgs e) => OfferPro();

    private void RunSystemSafe(object sender, RoutedEventArgs e) => OfferPro();

    private void RunQuickRestore(object sender, RoutedEventArgs e) => OfferPro();

    private void RunSystemPro(object sender, RoutedEventArgs e) => OfferPro();

    private void RunLightOptimal(object sender, RoutedEventArgs e) => OfferPro();

    private void RunLightHardcore(object sender, RoutedEventArgs e) => OfferPro();

    private void RunLightStartup(object sender, RoutedEventArgs e) => OfferPro();

    private void RunInternetDeep(object sender, RoutedEventArgs e) => OfferPro();

    private void ShowAskQuestion(object sender, RoutedEventArgs e) => OfferPro();

    private void OpenDiagnosticsTechnicalReport(object sender, RoutedEventArgs e) => OfferPro();

    private void OpenCriticalErrorsWindow() => OfferPro();

    private void OpenStartupBackgroundWindow() => OfferPro();

    private void OpenQuickDiagnostics()
    {
        // Only one diagnostics window is kept; a second request brings the open one to the front.
        if (_diagnosticsOperation != null && _diagnosticsOperation.IsOpen)
        {
            _diagnosticsOperation.Activate();
            return;
        }

        // The host is the flow's only link to this window: every check, stress, analysis and
        // navigation step goes through these callbacks.
        var host = new QuickDiagnosticsHost
        {
            TryBeginRun = footer =>
            {
                // Returning false tells the flow that another module or an Office operation
                // already holds the busy flag, so the run must not start.
                if (_isModuleRunning)
                    return false;
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(footer);
                return true;
            },
            RunFinished = FinishQuickDiagnostics,
            WindowClosed = BringMainWindowBack,
            CheckPc = QuickCheckPcAsync,
            RunStress = QuickRunStressAsync,
            Analyze = QuickAnalyzeAsync,
            Navigate = NavigateFromDiagnosticsRecommendation,
            ReportsFolder = _paths.ReportsDir,
            TechnicalReportAllowed = () => EditionService.CanUseFeature(AppFeatureId.DiagnosticsTechnicalReport),
            OfferPro = owner => EditionService.ShowProRequiredDialog(owner ?? this),
            OpenReportsFolder = () =>
            {
                // The folder is created first so Explorer always opens an existing path, even
                // before any report is written.
                Directory.CreateDirectory(_paths.ReportsDir);
                Process.Start(new ProcessStartInfo("explorer.exe", _paths.ReportsDir) { UseShellExecute = true });
            },
            ProExtras = false
        };

        _diagnosticsOperation = new QuickDiagnosticsFlow(this, host);
        _diagnosticsOperation.Show();
    }

    private async Task<QuickPcCheck> QuickCheckPcAsync(IProgress<string> progress, CancellationToken cancellationToken)
    {
        progress.Report(LocalizationService.Get("R12_Ui_300"));
        progress.Report(LocalizationService.Get("R12_Ui_301"));

        // The hardware service returns a report file path; its text is read as UTF-8 and
        // summarized together with the drive snapshot.
        var reportPath = await _hardwareDiagnostics.RunAsync("hardware", progress, cancellationToken);
        var reportText = ReadUtf8Text(reportPath);

        _quickDriveSnapshot = await SmartctlDriveReader.ReadAsync(_paths, cancellationToken);
        return new QuickPcCheck(reportPath, reportText, BuildPcDiagnosticsSummary(reportText, _quickDriveSnapshot));
    }

    private async Task<DiagnosticsStressRunResult> QuickRunStressAsync(Action<QuickStressTick> tick, CancellationToken stop)
    {
        // The live sensor session starts before the try block, so the finally stops it whether the
        // stress run ends normally, throws or is stopped by the user.
        await _liveSensors.InitializeStressLiveSessionAsync();
        try
        {
            using var execution = new StressTestExecutionService(_paths);
            var snapshot = _liveSensors.GetLatestStressSnapshot();
            var start = await execution.StartAsync(StressTestModeCatalog.Quick, snapshot);
            // When the start update is neither Preparing nor Running and execution is not running,
            // for example if start failed, that update is the final result and the loop is
            // skipped.
            if (!execution.IsRunning && start.State is not (StressTestRunState.Preparing or StressTestRunState.Running))
                return DiagnosticsStressRunResult.FromUpdate(start);

            StressExecutionUpdate last = start;
            // Polls once per second until the run ends; because cancellation is only checked after
            // the delay, a stop request takes up to about one second to act.
            while (execution.IsRunning
                   || last.State is StressTestRunState.Preparing or StressTestRunState.Running)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (stop.IsCancellationRequested)
                {
                    // The stop result replaces the last update, so the returned result reflects
                    // the user stop rather than the last sensor tick.
                    last = await execution.StopByUserAsync();
                    break;
                }

                snapshot = _liveSensors.GetLatestStressSnapshot();
                last = await execution.ProcessSnapshotAsync(snapshot);
                // Each processed snapshot is reported to the flow with elapsed and planned time
                // for its progress display.
                tick(new QuickStressTick(
                    last.State,
                    execution.Elapsed,
                    execution.PlannedDuration,
                    BuildStressTechnicalStatus(last)));
            }

            return DiagnosticsStressRunResult.FromUpdate(last);
        }
        finally
        {
            _liveSensors.StopStressLiveSession();
        }
    }

    private async Task<DiagnosticsCompositeResult> QuickAnalyzeAsync(
        QuickPcCheck pc,
        DiagnosticsStressRunResult stress,
        IProgress<string> progress)
    {
        progress.Report(LocalizationService.Get("R12_Ui_308"));

        // Supplemental data is gathered after the PC check and stress run because recommendations
        // combine all three.
        var supplemental = await TryGatherQuickDiagnosticsSupplementalDataAsync(progress);
        var recommendations = BuildSmartRecommendations(pc.ReportText, pc.Summary, stress, supplemental, _quickDriveSnapshot);
        // No technical report is produced in this path, so an empty path is passed on.
        var technicalReportPath = string.Empty;
        // Any single source marks remarks: for example, a clean hardware report and stress run
        // with one recommendation still gives true.
        var hasRemarks = HasHardwareRemarks(pc.ReportText)
                         || HasStressRemarks(stress)
                         || recommendations.All.Count > 0;
        var composite = BuildDiagnosticsCompositeResult(pc.Summary, stress, technicalReportPath, hasRemarks, recommendations);

        progress.Report(LocalizationService.Get("R12_Ui_309"));
        return composite;
    }

    private void FinishQuickDiagnostics(DiagnosticsCompositeResult result, QuickDiagVerdict verdict)
    {
        // Releases the busy flag taken in TryBeginRun and re-enables the main buttons before the
        // footer is updated.
        _isModuleRunning = false;
        SetMainButtonsEnabled(true);
        // Partial and Failed have their own footer messages; every other verdict is treated as
        // done.
        var msgKey = verdict switch
        {
            QuickDiagVerdict.Partial => "Qd_Footer_Partial",
            QuickDiagVerdict.Failed => "Msg_Quick_Diagnostics_Error",
            _ => "Msg_Quick_Diagnostics_Done"
        };
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get(msgKey));
    }

    private bool OfficeBusy => _officeCancellation != null;

    /// <summary>
    /// Builds the Office object graph with one logger and one process runner shared by all parts;
    /// recovery data goes under the machine-wide application data folder. Until this runs
    /// _officeEngine stays null and every Office handler returns at once.
    /// </summary>
    private void InitializeOfficeCleanup()
    {
        var logDirectory = Path.Combine(_paths.LogsDir, "OfficeCleanup");
        var recoveryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorvoLio Center", "OfficeCleanup", "Recovery");
        var logger = new OfficeCleanupLogger(logDirectory);
        var processes = new OfficeProcessRunner(logger);
        var environment = new WindowsOfficeEnvironment(processes);
        var tools = new OfficeToolProvider(processes, logger, Path.Combine(_paths.RuntimeDir, "Tools", "OfficeODT", "setup.exe"));
        var orphans = new OfficeOrphanCleanup(environment, logger, recoveryDirectory);
        _officeEngine = new OfficeCleanupEngine(
            new OfficeInstallationDetector(environment),
            new OfficeRemovalExecutor(processes, tools, orphans, logger),
            logger,
            new OfficeGetHelpRecovery(processes, new OfficeGetHelpProvider(tools, logger), logger));
        Closing += OfficeWindow_Closing;
    }

    private void OfficeWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while an Office operation runs, so the cancellation source and UI are
        // never torn down mid-operation; the user is told why instead.
        if (!OfficeBusy) return;
        e.Cancel = true;
        OfficeHintText.Text = LocalizationService.Get("R12_Office_001");
    }

    private async void CheckOffice_Click(object sender, RoutedEventArgs e)
    {
        // Silently ignored while any module or Office operation runs, or before the engine exists.
        if (_isModuleRunning || OfficeBusy || _officeEngine == null) return;
        BeginOfficeOperation(OfficeUiState.Checking);
        try
        {
            // The cancellation source was just created by BeginOfficeOperation, which makes the
            // null-forgiving access valid here.
            _officeAnalysis = await _officeEngine.AnalyzeAsync(OfficeProgress(), _officeCancellation!.Token);
            _officeReadiness = InstallationReadinessResult.Evaluate(_officeAnalysis);
            ShowOfficeAnalysis();
        }
        catch (OperationCanceledException)
        {
            // A user cancel is shown as Cancelled rather than Failed; any other exception falls to
            // the next handler.
            SetOfficeUiState(OfficeUiState.Cancelled);
        }
        catch (Exception)
        {
            SetOfficeUiState(OfficeUiState.Failed);
            OfficeHintText.Text = LocalizationService.Get("R12_Office_002");
        }
        finally
        {
            EndOfficeOperation();
        }
    }

    private async void RemoveOffice_Click(object sender, RoutedEventArgs e)
    {
        // Removal needs a complete analysis; incomplete analyses go through OfficeDiagnostic_Click
        // instead.
        if (_isModuleRunning || OfficeBusy || _officeEngine == null || _officeAnalysis == null || !_officeAnalysis.IsComplete) return;
        var analysis = _officeAnalysis;
        // Removal is refused while Office apps are running, and the hint lists them by name.
        if (analysis.RunningApps.Count != 0)
        {
            OfficeHintText.Text = LocalizationService.Get("R12_Office_003") + string.Join(", ", analysis.RunningApps) + LocalizationService.Get("R12_Office_004");
            return;
        }
        var confirmation = new OfficeRemovalConfirmWindow { Owner = this };
        // ShowDialog returns a nullable bool, so only an explicit true confirmation proceeds;
        // closing the window counts as no.
        if (confirmation.ShowDialog(OfficeRemovalConfirmModel.Build(analysis)) != true) return;
        await RunOfficeRemovalAsync(OfficeCleanupPlanner.CompleteRemoval(analysis));
    }

    private async Task RunOfficeRemovalAsync(OfficeCleanupPlan? plan, OfficeRecoveryPlan? recovery = null)
    {
        BeginOfficeOperation(OfficeUiState.Removing);
        try
        {
            // The engine is not null because RemoveOffice_Click and OfficeDiagnostic_Click check it
            // before calling this method. A recovery plan runs the recovery the last removal offered.
            var result = recovery is null
                ? await _officeEngine!.ExecuteAsync(plan!, OfficeProgress(), _officeCancellation!.Token)
                : await _officeEngine!.RecoverAsync(recovery, new OfficeRecoveryInteraction(this), OfficeProgress(), _officeCancellation!.Token);
            // Stored so the next OfficeDiagnostic_Click can run it; a result without a recovery
            // clears any earlier one.
            _officeRecovery = result.Recovery;
            OfficeStageText.Text = LocalizationService.Get("R12_Office_009");
            _officeAnalysis = result.Verification;
            _officeReadiness = result.Readiness;
            // Parsed as (Kind is Success or SuccessRestartRequired) && RemainingOffice has
            // entries: a reported success that still leaves Office behind is treated as
            // unresolved.
            var unresolved = result.Kind is OfficeFinishKind.Success or OfficeFinishKind.SuccessRestartRequired && result.RemainingOffice is { Count: > 0 };
            // Unresolved results, and partial runs that failed overall but still list entities,
            // return to Found so the user sees what remains and can act again.
            SetOfficeUiState(unresolved ? OfficeUiState.Found : result.Kind switch
            {
                OfficeFinishKind.Success => OfficeUiState.Success,
                OfficeFinishKind.SuccessRestartRequired => OfficeUiState.RestartRequired,
                OfficeFinishKind.Partial when result.Overall == OfficeOverallOutcome.Failed && result.Entities is { Count: > 0 } => OfficeUiState.Found,
                OfficeFinishKind.Partial => OfficeUiState.Partial,
                OfficeFinishKind.Cancelled => OfficeUiState.Cancelled,
                _ => OfficeUiState.Failed
            });
            OfficeStatusText.Text = result.Message;
            // The preserved note comes first; then an unresolved result lists entities and the
            // summary, Success shows readiness or a default line, restart-required shows its
            // notice, and any other outcome shows an optional restart note, readiness, entities
            // and summary.
            OfficeHintText.Text = OfficePreservedNote(result.Verification) + (unresolved ? OfficeEntityLines(result) + "\n" + OfficeSummary()
                : result.Kind == OfficeFinishKind.Success ? result.Readiness?.Summary ?? LocalizationService.Get("R12_Office_010") : result.Kind == OfficeFinishKind.SuccessRestartRequired ? LocalizationService.Get("R12_Office_011") : (result.RestartRequired ? LocalizationService.Get("R12_Office_012") : "") + result.Readiness?.Summary + "\n" + OfficeEntityLines(result) + OfficeSummary());
        }
        catch (Exception)
        {
            OfficeStageText.Text = LocalizationService.Get("R12_Office_013");
            SetOfficeUiState(OfficeUiState.Failed);
            OfficeHintText.Text = LocalizationService.Get("R12_Office_014");
        }
        finally
        {
            EndOfficeOperation();
        }
    }

    private async void OfficeDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        // A recovery offered by the last removal runs first; it is used once.
        if (_officeRecovery is { } recovery && !_isModuleRunning && !OfficeBusy && _officeEngine != null)
        {
            // Cleared before running so the offered recovery is used once, even if it throws.
            _officeRecovery = null;
            await RunOfficeRemovalAsync(null, recovery);
            return;
        }
        // Guided recovery is otherwise only offered when the last analysis is incomplete. This mirrors the
        // IsComplete guard in RemoveOffice_Click, so only one of the two paths is open at a time.
        if (_isModuleRunning || OfficeBusy || _officeEngine == null || _officeAnalysis == null || _officeAnalysis.IsComplete) return;
        // The plan is built from the stored analysis before the operation starts, so its
        // cancellation token does not apply to planning.
        var plan = _officeEngine.CreateDiagnosticRecoveryPlan(_officeAnalysis);
        BeginOfficeOperation(OfficeUiState.Checking);
        try
        {
            var result = await _officeEngine.DiagnoseRecoveryAsync(
                plan, new OfficeRecoveryInteraction(this), OfficeProgress(), _officeCancellation!.Token);
            _officeAnalysis = result.Analysis;
            // Readiness is re-evaluated from the new analysis so the shown summary matches the
            // recovered state.
            _officeReadiness = InstallationReadinessResult.Evaluate(result.Analysis);
            ShowOfficeAnalysis();
            OfficeHintText.Text = result.Message + "\n" + OfficeSummary();
        }
        catch (Exception) { SetOfficeUiState(OfficeUiState.Partial); OfficeHintText.Text = LocalizationService.Get("R12_Office_015"); }
        finally { EndOfficeOperation(); }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the context it was created on, so the handler updates controls on
    /// the UI thread; reports arriving after the operation ended are dropped so they cannot
    /// overwrite the ready footer.
    /// </summary>
    private IProgress<OfficeCleanupProgress> OfficeProgress() => new Progress<OfficeCleanupProgress>(p =>
    {
        if (!OfficeBusy) return;
        OfficeStageText.Text = OfficeProgressStageText(p);
        FooterLeft.Text = "Microsoft Office • " + p.Message;
    });
    /// <summary>
    /// Maps engine stage names to a localized prefix; an unknown stage shows the bare message.
    /// </summary>
    internal static string OfficeProgressStageText(OfficeCleanupProgress progress) => progress.Stage switch
    {
        "Analyze" => LocalizationService.Get("R12_Office_016") + progress.Message,
        "Tool" or "RecoveryTool" or "Fallback" => LocalizationService.Get("R12_Office_017") + progress.Message,
        "GuidedRecovery" => LocalizationService.Get("R12_Office_018") + progress.Message,
        "Waiting" or "Remove" or "DeepRemoval" or "OrphanCleanup" => LocalizationService.Get("R12_Office_019") + progress.Message,
        "Verify" => LocalizationService.Get("R12_Office_020") + progress.Message,
        _ => progress.Message
    };

    /// <summary>
    /// Example: a non-support Click-to-Run installation plus Visio gives the base text, the
    /// Click-to-Run note, the Visio/Project note followed by "Visio. ", then the closing text.
    /// </summary>
    internal static string OfficeCompleteRemovalWarning(OfficeAnalysis analysis)
    {
        var click = analysis.Installations.Any(p => !p.IsSupportComponent && p.InstallationType == OfficeInstallationType.ClickToRun);
        var visio = analysis.Installations.Any(p => p.ProductKind == "Visio");
        var project = analysis.Installations.Any(p => p.ProductKind == "Project");
        return LocalizationService.Get("R12_Office_021") + (click ? LocalizationService.Get("R12_Office_022") : "") +
               ((visio || project) ? LocalizationService.Get("R12_Office_023") + string.Join(", ", new[] { visio ? "Visio" : null, project ? "Project" : null }.Where(x => x != null)) + ". " : "") +
               LocalizationService.Get("R12_Office_024");
    }
    /// <summary>
    /// The cancellation source is created first, so OfficeBusy is already true when the new state
    /// is shown and progress reports are accepted.
    /// </summary>
    private void BeginOfficeOperation(OfficeUiState state)
    { _officeCancellation = new CancellationTokenSource(); _isModuleRunning = true; SetMainButtonsEnabled(false); SetOfficeUiState(state); }
    /// <summary>
    /// Disposing and clearing the source makes OfficeBusy false, which also unblocks window closing
    /// and mutes late progress.
    /// </summary>
    private void EndOfficeOperation()
    {
        _officeCancellation?.Dispose(); _officeCancellation = null; _isModuleRunning = false; SetMainButtonsEnabled(true);
        OfficeCancelButton.Visibility = Visibility.Collapsed;
        OfficeProgressPanel.Visibility = Visibility.Collapsed;
        FooterLeft.Text = LocalizationService.Get("Msg_Ready") + BuildLabel;
    }
    private void CancelOffice_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the running operation's catch and finally blocks do the
        // cleanup. The button is disabled so repeated clicks have no effect.
        _officeCancellation?.Cancel();
        OfficeCancelButton.IsEnabled = false;
        OfficeHintText.Text = LocalizationService.Get("R12_Office_025");
    }
}
