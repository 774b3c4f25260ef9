/*
 * Shows the PC-state or disks-only hardware report window, loading it in two stages. Once the
 * window loads, its size is fitted to the screen work area, the fast Windows inventory is awaited,
 * and the first screen is drawn. A one-second timer and one deferred task then fill in the rest.
 * That task reads activation, services and physical disks in parallel while it starts the live
 * sensor session, reads a sensor snapshot and reads the SMART report, then builds disk cards and
 * rewrites the detailed report. Every stage writes into shared fields (_inventory, _snapshot,
 * _smartctlReport and the loading flags) and then calls BuildRemarks and Render. Closing cancels
 * the shared token and waits briefly for the deferred task.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Smart;
using QuaveMex.App.Services.Hardware;
using static QuaveMex.App.Services.Hardware.HardwareCollectors;
using static QuaveMex.App.Services.Hardware.HardwareHealthRules;
using QuaveMex.App.Views.Controls;
using WmiAssocEntry = System.Collections.Generic.KeyValuePair<string, System.Management.ManagementBaseObject>;

namespace QuaveMex.App.Views;

public partial class HardwareVisualReportWindow : Window
{
    /// <summary>
    /// Asset paths in the site-of-origin form that LoadImage accepts; it strips the prefix and
    /// looks up the rest under the Assets folder.
    /// </summary>
    private const string PcStateCpuIcon = "pack://siteoforigin:,,,/Assets/PCState/cpu.png";
    private const string PcStateRamIcon = "pack://siteoforigin:,,,/Assets/PCState/ram.png";
    private const string PcStateGpuIcon = "pack://siteoforigin:,,,/Assets/PCState/gpu.png";
    private const string PcStateHddIcon = "pack://siteoforigin:,,,/Assets/PCState/hdd.png";
    private const string PcStateSsdIcon = "pack://siteoforigin:,,,/Assets/PCState/ssd.png";
    private const string PcStateNvmeIcon = "pack://siteoforigin:,,,/Assets/PCState/nvme.png";
    /// <summary>
    /// The first Windows disk query gets the quick limit; an empty answer is retried with the full one.
    /// </summary>
    private static readonly TimeSpan PhysicalDisksQuickTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Both disk-loading paths pass this as the retry limit, so a machine whose first query comes
    /// back empty can spend up to 8 + 25 seconds before the disk list settles.
    /// </summary>
    private static readonly TimeSpan PhysicalDisksFullTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// A SMART report read this long ago is reused by the next window instead of running smartctl again.
    /// </summary>
    private static readonly TimeSpan SmartctlCacheLifetime = TimeSpan.FromSeconds(60);

    private readonly string _reportPath;
    /// <summary>
    /// "disks" (any letter case) switches the window to disks-only mode; any other value gives the
    /// full PC-state view.
    /// </summary>
    private readonly string _initialSection;
    private readonly LiveSensorsService _liveSensors;
    /// <summary>
    /// Created in the constructor but started only after the first paint in InitializeAsync, and
    /// stopped first thing in Closing.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private readonly string _timingLogPath;
    private readonly string _encodingDebugLogPath;
    private DiagnosticStatus _overallStatus;
    private int _criticalRemarksCount;
    /// <summary>
    /// Set only by the timer handler, so a tick arriving while the previous one is still awaiting
    /// is skipped.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Set inside RefreshSnapshotAsync itself; the deferred load also calls it, and the timer
    /// checks this flag too so two sensor reads never overlap.
    /// </summary>
    private bool _isRefreshingSnapshot;
    /// <summary>
    /// After the first error, later refresh errors log only their message, without a stack trace.
    /// </summary>
    private bool _refreshSnapshotErrorLogged;
    private bool _servicesLoading;
    /// <summary>
    /// Guards the Refresh button path against re-entry; it is separate from _physicalDisksLoading,
    /// which the deferred load also sets and clears.
    /// </summary>
    private bool _physicalDisksRefreshing;
    /// <summary>
    /// Kept so Closing can wait up to one second for the background stages after cancelling them.
    /// </summary>
    private Task? _deferredLoadTask;
    /// <summary>
    /// Static, so one smartctl result is shared by every window of this type in the process;
    /// SmartctlCacheLifetime decides when it goes stale.
    /// </summary>
    private static SmartctlCacheEntry? s_smartctlCache;
    private IReadOnlyList<PhysicalDriveCardModel>? _driveCardsCache;
    private object? _driveDiagnosesInventory;
    private object? _driveDiagnosesSnapshot;
    private object? _driveDiagnosesSmart;

    private readonly AppPaths _paths = new AppPaths();
    /// <summary>
    /// Its token is passed to every background read; Closing cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _windowCts = new CancellationTokenSource();
    /// <summary>
    /// These sets record keys already logged, so each message is written once per window; keys
    /// match ignoring case.
    /// </summary>
    private readonly HashSet<string> _diskIconFallbackLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _externalDiskLogKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _diskTypeDetectionLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private InventorySnapshot _inventory = new InventorySnapshot();
    private SmartctlReport _smartctlReport = new SmartctlReport();
    private SensorSnapshot _snapshot = new SensorSnapshot { Timestamp = DateTime.Now };
    private WindowsStatusSnapshot _windowsStatus = new WindowsStatusSnapshot();
    private readonly List<ServiceCheckInfo> _serviceChecks = new List<ServiceCheckInfo>();
    private readonly List<string> _remarks = new List<string>();
    private readonly List<SmartDiskUiInfo> _uiHiddenSmartDisks = new List<SmartDiskUiInfo>();
    private readonly List<ExcludedUserDiskInfo> _excludedUserDisks = new List<ExcludedUserDiskInfo>();
    /// <summary>
    /// All three start true so the first render shows the disk, SMART and live-sensor sections as
    /// still loading; each is cleared when its stage finishes or fails.
    /// </summary>
    private bool _physicalDisksLoading = true;
    private bool _smartDataLoading = true;
    private bool _liveHardwareLoading = true;
    private PhysicalDisksProbeStats _physicalDisksStats = new PhysicalDisksProbeStats();
    private readonly HashSet<string> _expandedDriveCards = new HashSet<string>(StringComparer.Ordinal);

    public HardwareVisualReportWindow(string title, string reportPath, string initialSection = "summary")
    {
        // Must come first, because ApplyStaticTexts and the lines below write to the controls it
        // creates.
        InitializeComponent();
        ApplyStaticTexts();
        _reportPath = reportPath;
        _initialSection = initialSection;
        _liveSensors = new LiveSensorsService(_paths);
        // The tick interval is one second, but RefreshSnapshotAsync reuses a stress-session
        // snapshot younger than five seconds instead of reading sensors every tick.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshTimer.Tick += RefreshTimerOnTick;
        _timingLogPath = Path.Combine(_paths.LogsDir, "pc_state_timing.log");
        _encodingDebugLogPath = Path.Combine(_paths.LogsDir, "encoding_debug_pc_state.log");
        Title = "LorvoLio Center - " + title;
        HeaderTitleText.Text = LocalizationService.LocalizeStructured(IsDiskOnlyMode ? "Диски и SMART" : "Состояние ПК");
        HeaderSubtitleText.Text = LocalizationService.LocalizeStructured(IsDiskOnlyMode
            ? "Температуры, SMART, свободное место и базовое состояние накопителей."
            : "Быстрая оценка железа, температур, памяти, дисков и свободного места.");
        ReportPathText.Text = LocalizationService.LocalizeStructured("Подробный отчёт: " + reportPath);

        // Disks-only mode collapses the hardware cards grid and uses the disk icon; it overrides
        // the disk section titles already set by ApplyStaticTexts.
        if (IsDiskOnlyMode)
        {
            HardwareCardsGrid.Visibility = Visibility.Collapsed;
            HeaderIconImage.Source = LoadImage("LorvoLio_Icon_Diag_Disks_SMART.png");
            PhysicalDisksTitleText.Text = LocalizationService.LocalizeStructured("Физические накопители");
            PhysicalDisksSubtitleText.Text = LocalizationService.LocalizeStructured("Температуры, SMART и базовое состояние накопителей.");
        }
        else
        {
            HeaderIconImage.Source = LoadImage("LorvoLio_Icon_Diag_State.png");
        }

        CloseButton.Click += (_, _) => Close();
        OpenReportButton.Click += (_, _) => OpenReport();
        OpenReportsFolderButton.Click += (_, _) => OpenReportsFolder();
        RefreshPhysicalDisksButton.Click += RefreshPhysicalDisksButton_Click;
        ShowRemarksButton.Click += (_, _) => AttentionSectionBorder.BringIntoView();
        // Loaded starts the async two-stage initialization; Closing tears down the timer, token
        // and live sensor session.
        Loaded += HardwareVisualReportWindow_Loaded;
        Closing += HardwareVisualReportWindow_Closing;
    }

    private void ApplyStaticTexts()
    {
        ShowRemarksButton.Content = L("Показать замечания");
        SummarySectionTitleText.Text = L("Сводка");
        AttentionSectionTitleText.Text = L("Что требует внимания");
        PhysicalDisksTitleText.Text = L("Физические накопители");
        PhysicalDisksSubtitleText.Text = L("Температуры, SMART и базовое состояние накопителей.");
        RefreshPhysicalDisksButton.Content = L("Обновить");
        LogicalDisksTitleText.Text = L("Разделы и свободное место");
        LogicalDisksSubtitleText.Text = L("Свободное место на разделах Windows.");
        OpenReportButton.Content = L("Открыть отчёт");
        OpenReportsFolderButton.Content = L("Папка отчётов");
        CloseButton.Content = L("Закрыть");
    }

    /// <summary>
    /// Reads an image from the Assets folder beside the app ("pack://siteoforigin:,,,/Assets/..." or a
    /// bare file name there); a missing one gives no image and is logged once.
    /// </summary>
    private System.Windows.Media.ImageSource? LoadImage(string path)
    {
        const string siteOfOrigin = "pack://siteoforigin:,,,/Assets/";
        var relative = path.StartsWith(siteOfOrigin, StringComparison.OrdinalIgnoreCase) ? path[siteOfOrigin.Length..] : path;
        var image = OperationConfirmWindow.LoadAsset(relative);
        // HashSet.Add returns false for a name already present, so each missing file is logged
        // only once per window.
        if (image is null && _diskIconFallbackLogged.Add(relative))
        {
            LogTimingNote("Image_Missing: Assets/" + relative);
        }

        return image;
    }

    private bool IsDiskOnlyMode => _initialSection.Equals("disks", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sizing runs before initialization so the first render already uses the final window size;
    /// InitializeAsync catches its own errors, so none escape this async void handler.
    /// </summary>
    private async void HardwareVisualReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        AdjustWindowToWorkArea();
        await InitializeAsync();
    }

    private void AdjustWindowToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        LogTimingNote($"Window_WorkArea: {workArea.Width:0}x{workArea.Height:0} at {workArea.Left:0},{workArea.Top:0}");
        // Example: on a 1366x728 work area with a 1400-wide window, width = min(1400,
        // max(MinWidth, 1338)) = 1338. Height = min(920, max(MinHeight, 700)) = 700 when MinHeight
        // is below 700, so height never exceeds 920.
        var width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 28d));
        var height = Math.Min(920d, Math.Max(MinHeight, workArea.Height - 28d));
        // The maximum bounds leave 8 px of work area free, but never go below the minimum size.
        MaxWidth = Math.Max(MinWidth, workArea.Width - 8d);
        MaxHeight = Math.Max(MinHeight, workArea.Height - 8d);
        Width = width;
        Height = height;
        // The window is centered in the work area; Max(0, …) pins it to the left or top edge when
        // the minimum size is wider or taller than the screen. With the numbers above, Left =
        // (1366 - 1338) / 2 = 14.
        Left = workArea.Left + Math.Max(0d, (workArea.Width - Width) / 2d);
        Top = workArea.Top + Math.Max(0d, (workArea.Height - Height) / 2d);
        LogTimingNote($"Window_InitialSize: {Width:0}x{Height:0}");
    }

    private async Task InitializeAsync()
    {
        var totalStopwatch = Stopwatch.StartNew();
        try
        {
            // Service and activation state are reset before the inventory read so the first screen
            // shows them as still being checked, not as stale values.
            UpdateLoadingOverlay("Показываем быстрые данные Windows, памяти, процессора и дисков...");
            _servicesLoading = true;
            _serviceChecks.Clear();
            _windowsStatus.ActivationText = "проверяем";
            _physicalDisksLoading = true;
            UpdatePhysicalDisksRefreshStatus(string.Empty);

            // Only the fast inventory is awaited before the first paint; everything slower goes
            // into the deferred stage.
            _inventory = await MeasureStageAsync("WindowsInfo_Total", token => ReadInventoryAsync(token), _windowCts.Token);
            LogTiming("FastInventory_Total", totalStopwatch.ElapsedMilliseconds);

            UpdateLoadingOverlay("Формируем первый экран со сводкой и разделами...");
            BuildRemarks();
            Render();
            WriteEncodingDebugLog("fast-stage-ready");
            ApplyInitialScroll();
            HideLoadingOverlay();
            LogTiming("FirstPaint_Total", totalStopwatch.ElapsedMilliseconds);

            // Neither the timer nor the deferred load is awaited, so the method returns right
            // after the first paint. If an exception occurs before this point, neither starts.
            _refreshTimer.Start();
            _deferredLoadTask = LoadDeferredDataAsync();
            LogTiming("VisualWindow_Initialize_Total", totalStopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // On failure the remarks are replaced by a single error line and the overall status is
            // forced to Critical, so the window still shows something.
            _remarks.Clear();
            _remarks.Add("Не удалось полностью загрузить визуальный отчёт: " + ex.Message);
            _overallStatus = DiagnosticStatus.Critical;
            Render();
            HideLoadingOverlay();
            LogTiming("VisualWindow_Initialize_Total", totalStopwatch.ElapsedMilliseconds);
        }
    }

    private async void RefreshTimerOnTick(object? sender, EventArgs e)
    {
        // Skips the tick while an earlier tick or the deferred stage's snapshot read is still
        // running.
        if (_isRefreshing || _isRefreshingSnapshot)
        {
            return;
        }

        _isRefreshing = true;
        try
        {
            await RefreshSnapshotAsync();
        }
        catch (Exception ex)
        {
            // Catches errors here because an exception leaving an async void handler would reach
            // the dispatcher's unhandled-exception path.
            LogRefreshSnapshotErrorOnce(ex, "RefreshTimerOnTick");
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private async Task RefreshSnapshotAsync()
    {
        if (_isRefreshingSnapshot)
        {
            return;
        }

        _isRefreshingSnapshot = true;
        try
        {
            var snapshot = _liveSensors.GetLatestStressSnapshot();
            // A snapshot with no timestamp, or one more than 5 seconds old, triggers a direct
            // sensor read. Example: a stress snapshot taken 7 s ago is replaced by a fresh read,
            // while one from 3 s ago is reused.
            if (snapshot.Timestamp == default || (DateTime.Now - snapshot.Timestamp).TotalSeconds > 5d)
            {
                snapshot = await _liveSensors.ReadSnapshotAsync(_windowCts.Token);
            }

            _snapshot = snapshot;
            // Runs after _snapshot is assigned because it rewrites the GPU name on the current
            // snapshot object before remarks and rendering use it.
            ApplyGpuDisplaySanitization();
            BuildRemarks();
            Render();
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so callers awaiting this method see no exception
            // from the read itself.
            LogRefreshSnapshotErrorOnce(ex, "RefreshSnapshotAsync");
        }
        finally
        {
            _isRefreshingSnapshot = false;
        }
    }

    private void LogRefreshSnapshotErrorOnce(Exception ex, string stage)
    {
        // Every error gets a one-line type and message entry; the stack trace, cut to 500
        // characters, is logged only once per window.
        LogTimingNote($"{stage}_Error: {ex.GetType().Name}: {ex.Message}");
        if (_refreshSnapshotErrorLogged)
        {
            return;
        }

        _refreshSnapshotErrorLogged = true;
        LogTimingNote(stage + "_Stack: " + ShortenForLog(ex.StackTrace, 500));
    }

    private void ApplyGpuDisplaySanitization()
    {
        // Uses the GPU driver from the inventory together with the sensor name to pick the display
        // name; the raw name is logged only when the sanitizer flags it as broken.
        var gpu = DisplayTextSanitizer.SanitizeGpuName(_snapshot.GpuName, _inventory.GpuDriver);
        _snapshot.GpuName = gpu.DisplayName;
        if (!string.IsNullOrWhiteSpace(gpu.RawNameForDebug) && DisplayTextSanitizer.LooksBroken(gpu.RawNameForDebug))
        {
            LogTimingNote("GPU raw name debug: " + ShortenForLog(gpu.RawNameForDebug, 220));
        }
    }

    private void HardwareVisualReportWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Order matters here: stopping the timer prevents new ticks, and cancelling the token
        // stops background reads before the live session is stopped. The token is disposed last,
        // after the wait.
        _refreshTimer.Stop();
        _windowCts.Cancel();
        _liveSensors.StopStressLiveSession();
        try
        {
            // The wait is bounded to one second; any exception it raises, such as a cancelled or
            // faulted task surfacing from Wait, is ignored so closing goes ahead.
            _deferredLoadTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }

        _windowCts.Dispose();
    }

    private void UpdateLoadingOverlay(string stageText)
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        LoadingStageText.Text = LocalizationService.LocalizeStructured(stageText);
    }

    private void HideLoadingOverlay()
    {
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void UpdatePhysicalDisksRefreshStatus(string text)
    {
        // A null or whitespace text hides the status line instead of showing an empty box.
        PhysicalDisksRefreshStatusText.Text = LocalizationService.LocalizeStructured(text ?? string.Empty);
        PhysicalDisksRefreshStatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void RefreshPhysicalDisksButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPhysicalDisksAsync();
    }

    private async Task LoadActivationBackgroundAsync()
    {
        LogTimingNote("Activation_Background_Start");
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // On success the activation result is written to both _windowsStatus and _inventory,
            // so both stay in step.
            var (activationText, isActivated, timedOut) = await ReadActivationStatusAsync(_windowCts.Token);
            _windowsStatus.ActivationText = activationText;
            _windowsStatus.IsActivated = isActivated;
            _inventory.ActivationText = activationText;
            _inventory.IsActivated = isActivated;
            LogTimingNote("Activation_UI_Update: Активация: " + activationText);
            BuildRemarks();
            Render();
            LogTiming("Activation_Background_Result", stopwatch.ElapsedMilliseconds, timedOut);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged as a timeout; the "checking" text set in InitializeAsync
            // is left as it is.
            LogTiming("Activation_Background_Result", stopwatch.ElapsedMilliseconds, true);
        }
        catch (Exception ex)
        {
            // Any other failure shows "no data" with an unknown (null) activation state instead of
            // leaving the loading text.
            _windowsStatus.ActivationText = "нет данных";
            _windowsStatus.IsActivated = null;
            _inventory.ActivationText = "нет данных";
            _inventory.IsActivated = null;
            LogTimingNote("Activation_UI_Update: Активация: нет данных");
            BuildRemarks();
            Render();
            LogTimingNote("Activation query failed: " + ex.Message);
            LogTiming("Activation_Background_Result", stopwatch.ElapsedMilliseconds);
        }
    }

    private async Task LoadServicesBackgroundAsync()
    {
        LogTimingNote("Services_Background_Start");
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var services = await ReadWindowsServicesAsync(_windowCts.Token);
            _serviceChecks.Clear();
            _serviceChecks.AddRange(services);
            // _servicesLoading is cleared on success, on cancellation and on failure, so the
            // services section does not stay in the loading state. On cancellation the list keeps
            // whatever it held, which InitializeAsync cleared; on failure it is emptied.
            _servicesLoading = false;
            BuildRemarks();
            Render();
            LogTiming("Services_Background_Result", stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            _servicesLoading = false;
            BuildRemarks();
            Render();
            LogTiming("Services_Background_Result", stopwatch.ElapsedMilliseconds, true);
        }
        catch (Exception ex)
        {
            _servicesLoading = false;
            _serviceChecks.Clear();
            BuildRemarks();
            Render();
            LogTimingNote("Services query failed: " + ex.Message);
            LogTiming("Services_Background_Result", stopwatch.ElapsedMilliseconds);
        }
    }

    private async Task RefreshPhysicalDisksAsync()
    {
        // Re-entry guard; the button is also disabled until the finally block runs.
        if (_physicalDisksRefreshing)
        {
            return;
        }

        _physicalDisksRefreshing = true;
        _physicalDisksLoading = true;
        RefreshPhysicalDisksButton.IsEnabled = false;
        UpdatePhysicalDisksRefreshStatus("Идёт обновление списка накопителей…");
        Render();
        LogTimingNote("PhysicalDisks_Refresh_Start");
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The disk query and the SMART read start together and run at the same time; the disk
            // result is stored before the SMART result is awaited.
            var disksTask = ReadPhysicalDisksWithRetryAsync(PhysicalDisksFullTimeout, _windowCts.Token);
            var smartTask = ReadSmartctlReportAsync(_windowCts.Token, true);
            var disks = await disksTask;
            // The disk list is replaced in place only after a successful read, so a failed or
            // cancelled refresh keeps the previous list.
            _inventory.PhysicalDisks.Clear();
            _inventory.PhysicalDisks.AddRange(disks.Disks);
            _physicalDisksStats = disks.Stats;
            _smartctlReport = await smartTask;
            _smartDataLoading = false;
            _physicalDisksLoading = false;
            BuildDiskCards(true);
            BuildRemarks();
            Render();
            // The detailed report on disk is rewritten only after the screen has been updated.
            await RewriteDetailedReportAsync(_windowCts.Token);
            UpdatePhysicalDisksRefreshStatus("Список накопителей обновлён.");
            LogTiming("PhysicalDisks_Refresh_Result", stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            UpdatePhysicalDisksRefreshStatus("Обновление накопителей отменено.");
            LogTiming("PhysicalDisks_Refresh_Result", stopwatch.ElapsedMilliseconds, true);
        }
        catch (Exception ex)
        {
            UpdatePhysicalDisksRefreshStatus("Не удалось обновить список накопителей.");
            LogTimingNote("PhysicalDisks_Refresh_Error: " + ex.Message);
            LogTiming("PhysicalDisks_Refresh_Result", stopwatch.ElapsedMilliseconds);
        }
        finally
        {
            _physicalDisksRefreshing = false;
            // Both flags and the button are reset in every outcome, including failure and
            // cancellation.
            _physicalDisksLoading = false;
            RefreshPhysicalDisksButton.IsEnabled = true;
        }
    }

    private async Task LoadDeferredDataAsync()
    {
        try
        {
            _liveHardwareLoading = true;
            _smartDataLoading = true;
            Render();

            // These three tasks start at once and run alongside the sensor and SMART stages below;
            // each catches its own errors, and they are awaited together later.
            var activationTask = LoadActivationBackgroundAsync();
            var servicesTask = LoadServicesBackgroundAsync();
            var physicalDisksTask = LoadPhysicalDisksBackgroundAsync();

            LogTimingNote("Deferred_OHM_Start");
            var ohmStopwatch = Stopwatch.StartNew();
            await MeasureStageAsync("OHM_Init", async token =>
            {
                // The live session must be started and initialized before the snapshot stage, so
                // GetLatestStressSnapshot has something to return.
                _liveSensors.StartStressLiveSession();
                await _liveSensors.InitializeStressLiveSessionAsync(token);
                return true;
            }, _windowCts.Token);
            LogTiming("Deferred_OHM_Result", ohmStopwatch.ElapsedMilliseconds);

            LogTimingNote("Deferred_SensorsSnapshot_Start");
            var snapshotStopwatch = Stopwatch.StartNew();
            // RefreshSnapshotAsync swallows its own exceptions, cancellation included, so this
            // stage is logged with a plain duration.
            await MeasureStageAsync("SensorsSnapshot", async token =>
            {
                await RefreshSnapshotAsync();
                return true;
            }, _windowCts.Token);
            LogTiming("Deferred_SensorsSnapshot_Result", snapshotStopwatch.ElapsedMilliseconds);
            _liveHardwareLoading = false;
            Render();

            _smartctlReport = await MeasureStageAsync("Smartctl_Total", token => ReadSmartctlReportAsync(token, true), _windowCts.Token);
            _smartDataLoading = false;

            // Disk cards need both the physical disk list and the SMART report, so they are built
            // only after every parallel task has finished.
            await Task.WhenAll(activationTask, servicesTask, physicalDisksTask);
            _physicalDisksLoading = false;
            BuildDiskCards(true);
            BuildRemarks();
            Render();
            WriteEncodingDebugLog("deferred-stage-ready");

            await MeasureStageAsync("ReportRewrite", async token =>
            {
                await RewriteDetailedReportAsync(token);
                return true;
            }, _windowCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // On any other error all loading flags are cleared and a note is added to the
            // snapshot, so the sections stop showing "loading" and still render whatever data
            // arrived.
            _smartDataLoading = false;
            _liveHardwareLoading = false;
            _physicalDisksLoading = false;
            _snapshot.Notes.Add("Часть данных не удалось получить: " + ex.Message);
            BuildDiskCards(true);
            BuildRemarks();
            Render();
        }
    }

    /// <summary>
    /// Logs the stage duration on success. On cancellation it logs a timeout line and rethrows;
    /// other exceptions propagate without a timing line.
    /// </summary>
    private async Task<T> MeasureStageAsync<T>(string stageName, Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var result = await action(cancellationToken);
            LogTiming(stageName, stopwatch.ElapsedMilliseconds);
            return result;
        }
        catch (OperationCanceledException)
        {
            LogTiming(stageName, stopwatch.ElapsedMilliseconds, true);
            throw;
        }
    }

    private void LogTiming(string stageName, long milliseconds, bool timedOut = false)
    {
        try
        {
            Directory.CreateDirectory(_paths.LogsDir);
            // Produces lines such as "[PC_STATE_TIMING] OHM_Init: 1234 ms" or "[PC_STATE_TIMING]
            // OHM_Init: timeout after 1234 ms", appended as UTF-8 without a byte-order mark.
            var line = timedOut
                ? $"[PC_STATE_TIMING] {stageName}: timeout after {milliseconds} ms"
                : $"[PC_STATE_TIMING] {stageName}: {milliseconds} ms";
            File.AppendAllText(_timingLogPath, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    private async Task LoadPhysicalDisksBackgroundAsync()
    {
        LogTimingNote("Deferred_PhysicalDisks_Start");
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // This path does not touch _physicalDisksLoading; LoadDeferredDataAsync clears it
            // after all parallel tasks finish. A failure leaves the previous disk list in place.
            var disks = await ReadPhysicalDisksWithRetryAsync(PhysicalDisksFullTimeout, _windowCts.Token);
            _inventory.PhysicalDisks.Clear();
            _inventory.PhysicalDisks.AddRange(disks.Disks);
            _physicalDisksStats = disks.Stats;
            LogTiming("Deferred_PhysicalDisks_Result", stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            LogTiming("Deferred_PhysicalDisks_Result", stopwatch.ElapsedMilliseconds, true);
        }
        catch (Exception ex)
        {
            LogTimingNote("Deferred_PhysicalDisks_Result error: " + ex.Message);
            LogTiming("Deferred_PhysicalDisks_Result", stopwatch.ElapsedMilliseconds);
        }
    }

    private async Task<(List<PhysicalDiskSnapshot> Disks, PhysicalDisksProbeStats Stats)> ReadPhysicalDisksWithRetryAsync(TimeSpan fullTimeout, CancellationToken cancellationToken)
    {
        var stats = new PhysicalDisksProbeStats { WindowsQueryAttempted = true };
        // The first attempt always uses the quick 8-second limit; the retry limit comes from the
        // caller.
        var primary = await ReadPhysicalDisksCoreAsync("WindowsInfo_PhysicalDisks", PhysicalDisksQuickTimeout, cancellationToken);

        stats.WindowsTimedOut = primary.TimedOut;
        stats.WindowsCount = primary.Disks.Count;

        // A non-empty answer or a cancelled token returns at once; only an empty, uncancelled
        // result leads to a retry.
        if (primary.Disks.Count > 0 || cancellationToken.IsCancellationRequested)
        {
            return (primary.Disks, stats);
        }

        LogTimingNote("PhysicalDisks_Retry_Start");
        stats.RetryUsed = true;
        var retry = await ReadPhysicalDisksCoreAsync("WindowsInfo_PhysicalDisks_Retry", fullTimeout, cancellationToken);
        // The retry's results overwrite the first attempt's in the stats, and RetryUsed records
        // that it happened. Example: the quick query times out with 0 disks and the retry finds 2,
        // giving WindowsTimedOut false, WindowsCount 2 and RetryUsed true.
        stats.WindowsTimedOut = retry.TimedOut;
        stats.WindowsCount = retry.Disks.Count;
        return (retry.Disks, stats);
    }
}
