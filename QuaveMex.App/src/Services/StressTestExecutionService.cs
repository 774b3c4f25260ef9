/*
 * Runs a timed CPU and RAM stress test, watches sensor snapshots while it runs and writes a text
 * report when it ends. StartAsync checks the mode, builds a load profile and starts
 * PrepareRunAsync in the background. That task starts the CPU worker tasks and a separate memory
 * helper process, which it talks to through a result file, a stop file and a done file. The caller
 * then passes each sensor snapshot to ProcessSnapshotAsync, which tunes the CPU duty cycle and
 * counts consecutive critical temperature readings. It also moves from preparation to the working
 * phase once the helper is ready, and ends the run on overheating or when the planned duration is
 * reached; StopByUserAsync ends it on request. StartAsync, ProcessSnapshotAsync and
 * StopByUserAsync each hold a single-slot semaphore, so their state changes never overlap, and
 * FinalizeAsync tears the run down and produces the report and result summary.
 */
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// All run state lives in mutable fields of one instance that serves successive runs. ResetState
/// clears the previous run's data only when the next run starts, so the last result text, report
/// path and summary stay readable between runs.
/// </summary>
public sealed class StressTestExecutionService : IDisposable
{
    /// <summary>
    /// CPU temperature thresholds in °C. A reading at or above the critical value advances the
    /// consecutive counter that can stop the run. A reading at or above the warning value only
    /// changes the status text and marks the result as completed with warnings.
    /// </summary>
    private const int CpuCriticalTemperatureC = 100;
    private const int CpuWarningTemperatureC = 95;
    /// <summary>
    /// GPU thresholds work the same way as the CPU ones. The GPU is only monitored, never loaded,
    /// so these thresholds react to heat from other sources.
    /// </summary>
    private const int GpuCriticalTemperatureC = 95;
    private const int GpuWarningTemperatureC = 90;
    /// <summary>
    /// Drive thresholds apply to any single drive. The report also uses a fixed lower step of 60 °C
    /// for its "elevated" drive assessment.
    /// </summary>
    private const int DriveCriticalTemperatureC = 80;
    private const int DriveWarningTemperatureC = 70;
    /// <summary>
    /// Number of consecutive snapshots at or above a critical threshold that stops the run. The
    /// count is per snapshot, so it equals seconds only when the caller delivers one snapshot per
    /// second. Example: readings 101, 102 and then 99 reset the CPU count to 0 on the third
    /// snapshot.
    /// </summary>
    private const int ConsecutiveCriticalSeconds = 7;
    /// <summary>
    /// Length of one CPU worker cycle in milliseconds. A worker spins for the active share of the
    /// cycle and sleeps for the rest, so an active value of 86 gives each worker thread roughly an
    /// 86% duty cycle.
    /// </summary>
    private const int CpuWorkerCycleMs = 100;

    /// <summary>
    /// Supplies the logs directory for reports and helper files and the runtime directory where the
    /// helper executable is looked up.
    /// </summary>
    private readonly AppPaths _paths;
    /// <summary>
    /// Serializes StartAsync, ProcessSnapshotAsync and StopByUserAsync. FinalizeAsync does not take
    /// the gate itself and relies on being called while it is already held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Times only the working phase. It is restarted when preparation succeeds and stopped in
    /// FinalizeAsync, so preparation time never counts toward the planned duration.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Tasks running CpuWorkerLoop. FinalizeAsync waits up to two seconds for them after cancelling
    /// and then clears the list.
    /// </summary>
    private readonly List<Task> _cpuWorkers = [];
    /// <summary>
    /// Warnings gathered from the profile, the helper session and preparation. The list may hold
    /// duplicates, so every place that shows it first applies an ordinal Distinct.
    /// </summary>
    private readonly List<string> _runtimeWarnings = [];
    /// <summary>
    /// One temperature accumulator per drive, keyed by the device string or, when that is blank, by
    /// the disk name. Keys compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, NumericAccumulator> _driveTemperatureByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each drive key to the disk name shown in the report. The newest snapshot's name wins.
    /// </summary>
    private readonly Dictionary<string, string> _driveDisplayNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching when reading the helper's
    /// JSON result file.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Not null exactly while a run is active, and IsRunning is derived from it. FinalizeAsync
    /// clears it before any other teardown step.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Helper session. PrepareRunAsync assigns it from the background task; FinalizeAsync disposes
    /// it and sets it back to null.
    /// </summary>
    private RamLoadSession? _ramLoad;
    /// <summary>
    /// Profile of the current run. AdjustCpuLoad returns early while this is null.
    /// </summary>
    private StressLoadProfile? _activeProfile;
    /// <summary>
    /// Mode of the current or last run. It is kept after the run so PlannedDuration and the report
    /// still work.
    /// </summary>
    private StressTestModeDefinition? _mode;
    /// <summary>
    /// Deep copy of the latest snapshot. WriteReport uses it for model names, total RAM and
    /// unavailable sensors.
    /// </summary>
    private SensorSnapshot? _lastSnapshot;
    /// <summary>
    /// Local start time. It is replaced by the working-phase start once preparation succeeds, and
    /// it is also the base for the preparation-failure duration.
    /// </summary>
    private DateTime _startedAtLocal;
    private DateTime _workingStartedAtLocal;
    /// <summary>
    /// Counts only working-phase snapshots; preparation snapshots are not counted.
    /// </summary>
    private int _sampleCount;
    /// <summary>
    /// Consecutive critical readings per device type. EvaluateWarnings sets each back to zero on
    /// any snapshot whose reading is below critical or invalid.
    /// </summary>
    private int _cpuCriticalSeconds;
    private int _gpuCriticalSeconds;
    private int _driveCriticalSeconds;
    /// <summary>
    /// Last non-empty reason a CPU or GPU temperature reading was rejected. The report shows it
    /// only when no valid reading was ever collected.
    /// </summary>
    private string _cpuTemperatureRejectReason = string.Empty;
    private string _gpuTemperatureRejectReason = string.Empty;
    /// <summary>
    /// Judged once from the snapshot passed to StartAsync. When true, a warning is added to every
    /// running summary.
    /// </summary>
    private bool _cpuTemperatureUnavailable;
    /// <summary>
    /// True from StartAsync until the preparation task finishes successfully. While true, snapshots
    /// are not collected into the metric accumulators.
    /// </summary>
    private bool _isPreparing;
    /// <summary>
    /// Once true, the run has real working-phase data. It decides whether elapsed time is kept and
    /// whether the helper gets the done signal instead of the stop signal.
    /// </summary>
    private bool _workingPhaseStarted;
    private long _ramAllocatedBytes;
    /// <summary>
    /// Active milliseconds per worker cycle, shared with the worker threads. Writers use
    /// Interlocked and readers use Volatile so workers see changes on their next cycle.
    /// </summary>
    private int _currentCpuActiveMilliseconds;
    /// <summary>
    /// Working-set figures of this process: before, peak and after release. The helper's memory is
    /// tracked separately through the helper fields below.
    /// </summary>
    private long _processMemoryBeforeBytes;
    private long _processMemoryPeakBytes;
    private long _processMemoryAfterReleaseBytes;
    /// <summary>
    /// RAM figures in GB for the report. Zero means no data or no load, and the report prints a
    /// placeholder for zero.
    /// </summary>
    private double _ramFreeBeforeGb;
    private double _ramPlannedLoadGb;
    private double _ramActualLoadGb;
    private bool _ramLoadReducedBySafety;
    /// <summary>
    /// Copied from the helper's result file by SyncRamLoadState. Zero blocks means the report says
    /// the check did not run.
    /// </summary>
    private int _ramVerificationBlocksChecked;
    private int _ramVerificationErrors;
    /// <summary>
    /// Short status and longer summary texts shown by the caller. They are reset to these same
    /// values by ResetState.
    /// </summary>
    private string _currentStatusText = "ожидание";
    private string _summaryText = "Выберите режим стресс-теста";
    private string _lastReportPath = string.Empty;
    private string _lastResultText = string.Empty;
    private string _stopReasonText = string.Empty;
    private string _ramVerificationSummary = "Проверка выделенной области RAM не выполнялась.";
    private string _memoryReleaseSummary = string.Empty;
    /// <summary>
    /// Elapsed value frozen at finalization. The Elapsed property returns it once the stopwatch is
    /// no longer running.
    /// </summary>
    private TimeSpan _lastElapsed = TimeSpan.Zero;
    /// <summary>
    /// Time from start to the end of preparation. It is taken from PreparationResult, including
    /// failed preparations.
    /// </summary>
    private TimeSpan _preparationDuration = TimeSpan.Zero;
    private StressTestResultSummary? _lastResultSummary;
    /// <summary>
    /// Final state used when recommendations are rebuilt for the result summary.
    /// </summary>
    private StressTestRunState _lastFinalState = StressTestRunState.Ready;
    /// <summary>
    /// Background preparation task. ProcessSnapshotAsync only awaits it after IsCompleted is true,
    /// so snapshot processing never blocks on it.
    /// </summary>
    private Task<PreparationResult>? _preparationTask;
    /// <summary>
    /// Helper status, peak memory, exit flags and release text, copied from the session before and
    /// after it is disposed. The copies outlive the session object.
    /// </summary>
    private string _ramWorkerStatus = string.Empty;
    private long _ramWorkerPeakBytes;
    private bool _ramWorkerExited;
    private bool _ramWorkerForceKilled;
    private string _ramWorkerReleaseSummary = string.Empty;
    /// <summary>
    /// Whether the helper reached a ready state. It is printed in the report as a yes/no line.
    /// </summary>
    private bool _ramLoadPrepared;

    /// <summary>
    /// Running min, average and max per metric over the working phase only, because CollectMetrics
    /// is not called during preparation.
    /// </summary>
    private readonly NumericAccumulator _cpuTemperature = new();
    private readonly NumericAccumulator _cpuLoad = new();
    private readonly NumericAccumulator _cpuClock = new();
    private readonly NumericAccumulator _cpuPower = new();
    private readonly NumericAccumulator _gpuTemperature = new();
    private readonly NumericAccumulator _gpuLoad = new();
    private readonly NumericAccumulator _gpuPower = new();
    private readonly NumericAccumulator _gpuVramUsed = new();
    private readonly NumericAccumulator _ramLoadPercent = new();
    private readonly NumericAccumulator _ramUsed = new();
    private readonly NumericAccumulator _ramFree = new();

    public StressTestExecutionService(AppPaths? paths = null)
    {
        // Without explicit paths a default AppPaths is created, so the service works standalone.
        _paths = paths ?? new AppPaths();
    }

    /// <summary>
    /// True from the moment StartAsync creates the token source, which covers the preparation phase
    /// as well as the working phase.
    /// </summary>
    public bool IsRunning => _runCts is not null;

    public string CurrentStatusText => _currentStatusText;

    public string SummaryText => _summaryText;

    public string LastReportPath => _lastReportPath;

    public string LastResultText => _lastResultText;

    /// <summary>
    /// Live stopwatch time while the working phase runs; afterwards the value frozen by
    /// FinalizeAsync. During preparation it is zero, because the stopwatch is not running and the
    /// frozen value was reset.
    /// </summary>
    public TimeSpan Elapsed => _stopwatch.IsRunning ? _stopwatch.Elapsed : _lastElapsed;

    public TimeSpan PlannedDuration => _mode?.Duration ?? TimeSpan.Zero;

    /// <summary>
    /// Share of the planned duration already spent in the working phase, from 0 to 100.
    /// </summary>
    public double ProgressPercent
    {
        get
        {
            // A mode without a duration reports 0, which also avoids dividing by zero.
            if (PlannedDuration <= TimeSpan.Zero)
            {
                return 0;
            }

            // Example: 90 s elapsed of 300 s planned gives 30. The clamp holds the value at 100
            // when the stopwatch passes the planned time before the next snapshot triggers
            // completion.
            return Math.Clamp((Elapsed.TotalSeconds / PlannedDuration.TotalSeconds) * 100.0, 0, 100);
        }
    }

    /// <summary>
    /// Returns as soon as preparation has been started, so a Preparing update means only that the
    /// background work began. The caller must keep sending snapshots for the run to progress.
    /// </summary>
    public async Task<StressExecutionUpdate> StartAsync(StressTestModeDefinition mode, SensorSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // The caller's token only affects waiting for the gate. If it is cancelled, the exception
        // is thrown before the try block, so the gate is not released for a slot it never took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A second start while a run is active leaves the active run untouched and only
            // returns a message.
            if (IsRunning)
            {
                return BuildUpdate("Тест уже выполняется.");
            }

            // Only the "quick" mode passes. StressLoadProfile.Create throws for any other mode, so
            // this early return keeps that exception from escaping.
            if (!string.Equals(mode.Id, "quick", StringComparison.OrdinalIgnoreCase))
            {
                return BuildUpdate("Этот режим стресс-теста недоступен в этой редакции.");
            }

            // Clears the previous run's metrics, counters and texts before the new mode and start
            // time are set.
            ResetState();
            _mode = mode;
            _startedAtLocal = DateTime.Now;
            // CPU temperature availability is judged from this single snapshot; later snapshots do
            // not change the flag.
            _cpuTemperatureUnavailable = !ReadCpuTemperature(snapshot).IsValid;
            if (_cpuTemperatureUnavailable && string.Equals(mode.Id, "maximum", StringComparison.OrdinalIgnoreCase))
            {
                _currentStatusText = "ожидание";
                _summaryText = "Максимальный режим недоступен без датчика температуры CPU";
                return BuildUpdate("Для максимального режима нужен доступный датчик температуры CPU.");
            }

            if (_cpuTemperatureUnavailable)
            {
                _runtimeWarnings.Add("Температура CPU недоступна. Автоостановка по перегреву может не сработать.");
            }

            // The profile fixes worker count, duty-cycle limits and RAM sizing for the whole run.
            // Its warnings join the runtime warnings at once.
            var profile = StressLoadProfile.Create(mode, snapshot);
            _activeProfile = profile;
            _runtimeWarnings.AddRange(profile.Warnings);
            // Baseline and starting peak for this process's working set, reported later under
            // memory release.
            _processMemoryBeforeBytes = ReadProcessMemoryBytes();
            _processMemoryPeakBytes = _processMemoryBeforeBytes;
            // A non-positive available-RAM value is stored as 0, which the report prints as "no
            // data".
            _ramFreeBeforeGb = snapshot.RamAvailableGb > 0 ? snapshot.RamAvailableGb : 0;
            _currentStatusText = "подготовка";
            _summaryText = "Подготавливаем нагрузку CPU/RAM…";
            // Creating the token source flips IsRunning to true. From here BuildUpdate reports
            // Preparing until the working phase begins.
            _runCts = new CancellationTokenSource();
            _isPreparing = true;
            _workingPhaseStarted = false;
            _lastElapsed = TimeSpan.Zero;

            // Deliberately not awaited. ProcessSnapshotAsync checks IsCompleted on each snapshot,
            // and FinalizeAsync waits for it briefly when the run stops.
            _preparationTask = PrepareRunAsync(profile, snapshot, _runCts.Token);
            return BuildUpdate(forcedState: StressTestRunState.Preparing);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called once per sensor sample. It drives the CPU load controller, the overheating counters,
    /// the move from preparation to the working phase, and completion by duration.
    /// </summary>
    public async Task<StressExecutionUpdate> ProcessSnapshotAsync(SensorSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // When no run is active, nothing changes and the caller just gets the current state,
            // including the last result.
            if (!IsRunning || _mode is null)
            {
                return BuildUpdate();
            }

            // A copy is kept so the report reflects this sample even if the caller reuses or
            // mutates its snapshot object.
            _lastSnapshot = CloneSnapshot(snapshot);
            // Samples this process's working set on every snapshot to track its peak.
            CaptureProcessMemoryPeak();
            // Pulls the helper's latest progress from its result file before the fields are
            // synced.
            _ramLoad?.RefreshState();
            SyncRamLoadState();
            // During preparation the CPU workers already run, so load is tuned and temperatures
            // are watched, but no metrics are collected and no sample is counted.
            if (_isPreparing)
            {
                AdjustCpuLoad(snapshot);
                var prepWarning = EvaluateWarnings(snapshot);
                if (prepWarning is not null)
                {
                    _currentStatusText = prepWarning;
                }
                else
                {
                    _currentStatusText = "подготовка";
                }
                _summaryText = BuildPreparationSummary();

                // Overheating during preparation stops the run with a reason containing the
                // preparation phrase. BuildFinalResultText matches that phrase before the device
                // names, so the result reads as stopped during preparation.
                if (_cpuCriticalSeconds >= ConsecutiveCriticalSeconds)
                {
                    return await FinalizeAsync(
                        StressTestRunState.Stopped,
                        "Тест остановлен: высокая температура CPU",
                        $"Стресс-тест был автоматически остановлен на этапе подготовки, потому что температура CPU держалась на уровне {CpuCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                        cancellationToken);
                }

                if (_gpuCriticalSeconds >= ConsecutiveCriticalSeconds)
                {
                    return await FinalizeAsync(
                        StressTestRunState.Stopped,
                        "Тест остановлен: высокая температура GPU",
                        $"Стресс-тест был автоматически остановлен на этапе подготовки, потому что температура GPU держалась на уровне {GpuCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                        cancellationToken);
                }

                if (_driveCriticalSeconds >= ConsecutiveCriticalSeconds)
                {
                    return await FinalizeAsync(
                        StressTestRunState.Stopped,
                        "Тест остановлен: высокая температура накопителя",
                        $"Стресс-тест был автоматически остановлен на этапе подготовки, потому что температура накопителя держалась на уровне {DriveCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                        cancellationToken);
                }

                // Awaited only when already complete, so this never blocks the gate. Any exception
                // from the task, including cancellation, is turned into a failed result.
                if (_preparationTask is not null && _preparationTask.IsCompleted)
                {
                    PreparationResult prepResult;
                    try
                    {
                        prepResult = await _preparationTask;
                    }
                    catch (Exception ex)
                    {
                        // The failure duration runs from the start time, which still holds the
                        // StartAsync time because the working phase never began.
                        prepResult = PreparationResult.Fail(
                            "Ошибка подготовки теста: " + ex.Message,
                            DateTime.Now - _startedAtLocal);
                    }
                    _preparationTask = null;
                    _preparationDuration = prepResult.PreparationDuration;

                    // A failed preparation ends the run as Stopped. When the message contains the
                    // "not started" phrase, as the 30-second timeout message does, the result text
                    // becomes "test was not started".
                    if (!prepResult.Success)
                    {
                        _currentStatusText = "ошибка";
                        _summaryText = prepResult.FailureMessage;
                        return await FinalizeAsync(
                            StressTestRunState.Stopped,
                            "Ошибка запуска теста",
                            prepResult.FailureMessage,
                            cancellationToken);
                    }

                    // Switches to the working phase. The start time is overwritten and the
                    // stopwatch restarted, so the planned duration counts from here and not from
                    // StartAsync.
                    _isPreparing = false;
                    _workingPhaseStarted = true;
                    _workingStartedAtLocal = DateTime.Now;
                    _startedAtLocal = _workingStartedAtLocal;
                    _lastElapsed = TimeSpan.Zero;
                    _stopwatch.Restart();
                    _currentStatusText = "выполняется тест";
                    // After the switch, execution falls through so this same snapshot becomes the
                    // first working-phase sample.
                    _summaryText = BuildRunningSummary(snapshot);
                }
                else
                {
                    // Preparation is still running, so the snapshot only served load control and
                    // temperature watching.
                    return BuildUpdate(forcedState: StressTestRunState.Preparing);
                }
            }

            // Only working-phase snapshots reach this point. The count is printed in the report.
            _sampleCount++;
            CollectMetrics(snapshot);
            AdjustCpuLoad(snapshot);
            // Warnings take priority over the plain running status text, and the check runs on
            // every snapshot.
            var warning = EvaluateWarnings(snapshot);
            if (warning is not null)
            {
                _currentStatusText = warning;
            }
            else
            {
                _currentStatusText = "выполняется тест";
            }

            _summaryText = BuildRunningSummary(snapshot);

            // Checked in the order CPU, GPU, drive. If several counters reach the limit on the
            // same snapshot, the CPU reason is the one reported.
            if (_cpuCriticalSeconds >= ConsecutiveCriticalSeconds)
            {
                return await FinalizeAsync(
                    StressTestRunState.Stopped,
                    "Тест остановлен: высокая температура CPU",
                    $"Стресс-тест был автоматически остановлен, потому что температура CPU держалась на уровне {CpuCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                    cancellationToken);
            }

            if (_gpuCriticalSeconds >= ConsecutiveCriticalSeconds)
            {
                return await FinalizeAsync(
                    StressTestRunState.Stopped,
                    "Тест остановлен: высокая температура GPU",
                    $"Стресс-тест был автоматически остановлен, потому что температура GPU держалась на уровне {GpuCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                    cancellationToken);
            }

            if (_driveCriticalSeconds >= ConsecutiveCriticalSeconds)
            {
                return await FinalizeAsync(
                    StressTestRunState.Stopped,
                    "Тест остановлен: высокая температура накопителя",
                    $"Стресс-тест был автоматически остановлен, потому что температура накопителя держалась на уровне {DriveCriticalTemperatureC} °C или выше более {ConsecutiveCriticalSeconds} секунд.",
                    cancellationToken);
            }

            // A mode without a duration runs until overheating or a user stop. Completion is only
            // checked on a snapshot, so the actual elapsed time can exceed the planned time by up
            // to one snapshot interval.
            if (_mode.Duration > TimeSpan.Zero && _stopwatch.Elapsed >= _mode.Duration)
            {
                return await FinalizeAsync(
                    StressTestRunState.Completed,
                    "Тест завершён",
                    string.Empty,
                    cancellationToken);
            }

            return BuildUpdate();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A user stop takes the same gate as snapshot processing, so it waits for any snapshot
    /// currently being handled.
    /// </summary>
    public async Task<StressExecutionUpdate> StopByUserAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!IsRunning)
            {
                // Stopping while idle changes nothing and only returns a message.
                return BuildUpdate("Тест сейчас не выполняется.");
            }

            // The reason contains the phrase for a user stop. FinalizeAsync rewrites it when the
            // working phase had not started yet.
            return await FinalizeAsync(
                StressTestRunState.Stopped,
                "Тест остановлен пользователем",
                "Стресс-тест был остановлен пользователем до завершения режима.",
                cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Must run with the gate held. The order is: cancel the work, wait briefly for preparation and
    /// the CPU workers, shut the helper down, measure memory, classify the result, write the report
    /// and build the summary.
    /// </summary>
    private async Task<StressExecutionUpdate> FinalizeAsync(StressTestRunState finalState, string statusText, string stopReason, CancellationToken cancellationToken)
    {
        // The token source is detached first, so IsRunning is already false even if a later step
        // throws.
        var cts = _runCts;
        _runCts = null;
        if (cts is not null)
        {
            try
            {
                // Exceptions from cancellation callbacks are ignored so teardown always continues.
                cts.Cancel();
            }
            catch
            {
            }
        }

        if (_preparationTask is not null)
        {
            try
            {
                // Waits at most two seconds for preparation. A timeout or cancellation is ignored,
                // and the field is cleared either way.
                await _preparationTask.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch
            {
            }
            finally
            {
                _preparationTask = null;
            }
        }

        try
        {
            // The CPU workers get the same two-second bound; they leave their loops on the next
            // check of the cancelled token.
            await Task.WhenAll(_cpuWorkers.ToArray()).WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch
        {
        }
        finally
        {
            _cpuWorkers.Clear();
        }

        // Runs that never reached the working phase report zero elapsed time.
        _lastElapsed = _workingPhaseStarted ? _stopwatch.Elapsed : TimeSpan.Zero;

        // Helper figures are copied before disposal and again after it, because DisposeAsync waits
        // for the helper's exit and rereads its final result file.
        if (_ramLoad is not null)
        {
            _ramAllocatedBytes = _ramLoad.AllocatedBytes;
            _ramWorkerPeakBytes = _ramLoad.PeakProcessMemoryBytes;
            _ramWorkerExited = _ramLoad.ExitedCleanly;
            _ramWorkerForceKilled = _ramLoad.WasForceKilled;
            _ramWorkerReleaseSummary = _ramLoad.ReleaseSummary;
            // Only a completed working-phase run sends the done signal; every other ending sends
            // the stop signal.
            await _ramLoad.DisposeAsync(markCompleted: finalState == StressTestRunState.Completed && _workingPhaseStarted);
            _ramWorkerPeakBytes = _ramLoad.PeakProcessMemoryBytes;
            _ramWorkerExited = _ramLoad.ExitedCleanly;
            _ramWorkerForceKilled = _ramLoad.WasForceKilled;
            _ramWorkerReleaseSummary = _ramLoad.ReleaseSummary;
            _ramWorkerStatus = _ramLoad.WorkerStatus;
            _ramLoad = null;
        }

        // Asks the OS to trim this process's working set before the after-release value is
        // measured. Failures, including on platforms without that call, are ignored.
        TryTrimCurrentProcessWorkingSet();
        _processMemoryAfterReleaseBytes = ReadProcessMemoryBytes();
        _memoryReleaseSummary = "Память нагрузки освобождена, но .NET может временно удерживать часть зарезервированной памяти.";
        if (_processMemoryAfterReleaseBytes <= _processMemoryPeakBytes)
        {
            _memoryReleaseSummary = "Память нагрузки освобождена";
        }
        // The memory release text that ends up in the report and summary depends on whether the
        // helper counted as exited after disposal.
        _memoryReleaseSummary = _ramWorkerExited
            ? "RAM-нагрузка выполнялась в отдельном процессе. Память RAM-нагрузки возвращена системе."
            : "RAM-нагрузка завершена, но состояние вспомогательного процесса требует ручной проверки.";

        // The stopwatch stops only after its value was frozen into the elapsed field, so Elapsed
        // keeps reporting the working-phase time.
        _stopwatch.Stop();
        cts?.Dispose();

        // A user stop before the working phase gets a reason containing the preparation phrase,
        // which makes BuildFinalResultText report a stop during preparation.
        if (!_workingPhaseStarted && stopReason.Contains("пользователем", StringComparison.OrdinalIgnoreCase))
        {
            stopReason = "Тест остановлен пользователем на этапе подготовки.";
            _ramVerificationSummary = "Проверка выделенной области RAM не выполнялась, потому что тест был остановлен до начала рабочей фазы.";
        }
        else if (!_workingPhaseStarted && stopReason.Contains("не был начат", StringComparison.OrdinalIgnoreCase))
        {
            _ramVerificationSummary = "Проверка выделенной области RAM не выполнялась, потому что тест не перешёл к рабочей фазе.";
        }

        // The status is classified by substrings of the status text: an error first, then
        // temperature as overheating, then completion. Everything else is reported as stopped.
        _currentStatusText = statusText.Contains("Ошибка", StringComparison.OrdinalIgnoreCase)
            ? "ошибка"
            : statusText.Contains("температура", StringComparison.OrdinalIgnoreCase)
                ? "перегрев"
                : finalState == StressTestRunState.Completed
                    ? "завершён"
                    : stopReason.Contains("пользователем", StringComparison.OrdinalIgnoreCase) ? "остановлен" : "остановлен";
        _stopReasonText = stopReason;
        _lastFinalState = finalState;
        // The result text is built before the report because the report prints it. The summary is
        // built after, because it includes the report path.
        _lastResultText = BuildFinalResultText(finalState, stopReason);
        _summaryText = _lastResultText + ". " + _memoryReleaseSummary;

        // An IO failure while writing propagates to the caller. By then the run is already torn
        // down and the result text is set, but the report path stays empty.
        _lastReportPath = WriteReport(finalState, stopReason);
        _lastResultSummary = BuildResultSummary();

        return BuildUpdate(_lastResultText, finalState, _lastReportPath);
    }

    /// <summary>
    /// Runs without the gate. It returns Ok once the helper is ready or there is no helper, returns
    /// Fail when the helper fails or the 30-second limit passes, and throws when cancelled.
    /// </summary>
    private async Task<PreparationResult> PrepareRunAsync(StressLoadProfile profile, SensorSnapshot snapshot, CancellationToken cancellationToken)
    {
        var preparationStartedAt = DateTime.UtcNow;

        // 1. Start CPU workers immediately (no RAM dependency)
        StartCpuWorkers(profile, cancellationToken);

        // 2. Start RAM helper and allocate memory
        _ramLoad = await StartRamLoadAsync(profile, snapshot, cancellationToken);
        // The session's warnings include helper start problems, such as a missing executable or a
        // helper that did not report in time.
        _runtimeWarnings.AddRange(_ramLoad.Warnings);
        SyncRamLoadState();

        // The helper can already report Failed in the first result that StartRamLoadAsync read.
        if (string.Equals(_ramLoad.WorkerStatus, RamWorkerStatuses.Failed, StringComparison.OrdinalIgnoreCase))
        {
            return PreparationResult.Fail(
                "RAM-нагрузка завершилась с ошибкой на этапе подготовки.",
                DateTime.UtcNow - preparationStartedAt);
        }

        // 3. Wait for RAM readiness (30-second timeout)
        while (DateTime.UtcNow - preparationStartedAt < TimeSpan.FromSeconds(30))
        {
            // Cancellation throws here and ends the task as cancelled. ProcessSnapshotAsync turns
            // that into a failure, and FinalizeAsync ignores it.
            cancellationToken.ThrowIfCancellationRequested();
            _ramLoad.RefreshState();
            SyncRamLoadState();

            if (string.Equals(_ramLoad.WorkerStatus, RamWorkerStatuses.Failed, StringComparison.OrdinalIgnoreCase))
            {
                return PreparationResult.Fail(
                    string.IsNullOrWhiteSpace(_ramLoad.LastError)
                        ? "RAM-нагрузка завершилась с ошибкой на этапе подготовки."
                        : "RAM-нагрузка завершилась с ошибкой: " + _ramLoad.LastError,
                    DateTime.UtcNow - preparationStartedAt);
            }

            // Sessions without a helper process count as ready, so a run without RAM load goes on
            // with CPU load only.
            if (_ramLoad.IsReadyForWorkingPhase)
            {
                // Falling short is only a warning; the run still proceeds to the working phase.
                if (RamAllocationFellShort(_ramLoad.AllocatedBytes, _ramLoad.TargetGigabytes))
                {
                    _runtimeWarnings.Add("RAM-нагрузка выделена не полностью: вспомогательный процесс получил меньше памяти, чем планировалось.");
                }

                _ramLoadPrepared = true;
                return PreparationResult.Ok(DateTime.UtcNow - preparationStartedAt);
            }

            // Polls every 250 ms. The delay also ends early on cancellation.
            await Task.Delay(250, cancellationToken);
        }

        // The 30 seconds are measured from the start of preparation, so they include the up to 10
        // seconds StartAsync spends waiting for the helper's first result.
        return PreparationResult.Fail(
            "RAM-нагрузка не подготовилась за 30 секунд. Тест не был начат.",
            DateTime.UtcNow - preparationStartedAt);
    }

    /// <summary>
    /// Chooses the headline from substrings of the stop reason, and the order matters. The "not
    /// started" and preparation phrases are checked before the device names, because preparation
    /// overheating reasons also name CPU, GPU or the drive. Example: CPU overheating during
    /// preparation yields "stopped during preparation", not "high CPU temperature".
    /// </summary>
    private string BuildFinalResultText(StressTestRunState finalState, string stopReason)
    {
        if (stopReason.Contains("не был начат", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест не был начат";
        }

        if (stopReason.Contains("этапе подготовки", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест остановлен на этапе подготовки";
        }

        if (stopReason.Contains("CPU", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест остановлен: высокая температура CPU";
        }

        if (stopReason.Contains("GPU", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест остановлен: высокая температура GPU";
        }

        if (stopReason.Contains("накопителя", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест остановлен: высокая температура накопителя";
        }

        if (stopReason.Contains("пользователем", StringComparison.OrdinalIgnoreCase))
        {
            return "Тест остановлен пользователем";
        }

        // Any recorded maximum at or above its warning level marks a normal completion as having
        // warnings. With no drive data, DefaultIfEmpty yields 0, which never reaches the drive
        // threshold.
        var hasWarning =
            (_cpuTemperature.Max is >= CpuWarningTemperatureC) ||
            (_gpuTemperature.Max is >= GpuWarningTemperatureC) ||
            _driveTemperatureByName.Values.Select(v => v.Max).Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty().Max() >= DriveWarningTemperatureC;

        if (hasWarning)
        {
            return "Тест завершён с предупреждениями";
        }

        // A completed run without a single valid CPU temperature gets a localized headline instead
        // of the no-problems one.
        if (finalState == StressTestRunState.Completed && !_cpuTemperature.HasData)
        {
            return LocalizationService.Get("St_Done_NoTemp");
        }

        return finalState == StressTestRunState.Completed
            ? "Тест завершён: критических проблем не обнаружено"
            : "Тест остановлен";
    }

    /// <summary>
    /// Seeds the shared active time and starts the workers. Each worker reads that value through a
    /// lambda, so AdjustCpuLoad's changes take effect from the next worker cycle.
    /// </summary>
    private void StartCpuWorkers(StressLoadProfile profile, CancellationToken cancellationToken)
    {
        _cpuWorkers.Clear();
        _currentCpuActiveMilliseconds = profile.InitialCpuActiveMilliseconds;

        for (var i = 0; i < profile.CpuWorkerCount; i++)
        {
            // Passing the token to Task.Run means a worker is never started if cancellation
            // already happened.
            _cpuWorkers.Add(Task.Run(() => CpuWorkerLoop(profile, () => Volatile.Read(ref _currentCpuActiveMilliseconds), cancellationToken), cancellationToken));
        }
    }

    /// <summary>
    /// Each worker alternates a vectorized floating-point spin with a sleep inside a 100 ms cycle
    /// until the token is cancelled. The active part of the cycle is read afresh every cycle.
    /// </summary>
    private static void CpuWorkerLoop(StressLoadProfile profile, Func<int> getActiveMilliseconds, CancellationToken cancellationToken)
    {
        try
        {
            // Below-normal priority lets other threads run first when the CPU is contended.
            // Platforms that refuse the change are ignored.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        }
        catch
        {
        }

        // Each worker gets its own Random with a distinct seed, so workers do not share an
        // instance across threads.
        var random = new Random(Guid.NewGuid().GetHashCode());
        double accumulator = 0;
        // The buffer holds 16 hardware vectors, so its length follows Vector<double>.Count; for
        // example, 4 lanes give 64 doubles.
        var bufferLength = Vector<double>.Count * 16;
        var values = new double[bufferLength];
        var multipliers = new double[bufferLength];
        var noise = new double[Vector<double>.Count];
        var vectorOnes = Vector<double>.One;

        // Fills the buffers with bounded starting values before the loop starts transforming them
        // in place.
        for (var i = 0; i < bufferLength; i++)
        {
            values[i] = 0.75d + (i % 11) * 0.03125d;
            multipliers[i] = 1.15d + (i % 17) * 0.015625d;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // The active time is clamped to 0..100 ms. Example: 86 gives 86 ms of spinning and 14
            // ms of sleep.
            var activeMs = Math.Clamp(getActiveMilliseconds(), 0, CpuWorkerCycleMs);
            var cycleStarted = Environment.TickCount64;

            // Time is checked only between whole batches of CpuInnerIterations, so one batch can
            // run past the active time.
            while (!cancellationToken.IsCancellationRequested && Environment.TickCount64 - cycleStarted < activeMs)
            {
                for (var inner = 0; inner < profile.CpuInnerIterations; inner++)
                {
                    // The noise mixes fresh random values with the accumulator, so each pass
                    // depends on earlier results.
                    var noiseValue = 0.0001d + random.NextDouble() * 0.003d + accumulator % 0.01d;
                    for (var i = 0; i < noise.Length; i++)
                    {
                        noise[i] = noiseValue;
                    }
                    var vectorNoise = new Vector<double>(noise);
                    for (var i = 0; i < bufferLength; i += Vector<double>.Count)
                    {
                        var vectorValues = new Vector<double>(values, i);
                        var vectorMultipliers = new Vector<double>(multipliers, i);
                        // Square root of the absolute value keeps the stored values non-negative
                        // and bounded across repeated passes.
                        var transformed = Vector.SquareRoot(Vector.Abs((vectorValues * vectorMultipliers) + vectorNoise));
                        transformed.CopyTo(values, i);
                        // A dot product with ones sums the vector lanes into the accumulator, so
                        // every transformed value feeds later noise.
                        accumulator += Vector.Dot(transformed, vectorOnes);
                    }
                    accumulator += Math.Sqrt(inner + accumulator + random.NextDouble());
                    // Halving keeps the accumulator from growing without bound.
                    if (accumulator > 1_000_000)
                    {
                        accumulator = accumulator / 2;
                    }

                    // The mask 0x3FF yields when inner is a multiple of 1024. In a 2800-iteration
                    // batch that happens at 0, 1024 and 2048, three times.
                    if (profile.UseCpuYield && (inner & 0x3FF) == 0)
                    {
                        Thread.Yield();
                    }
                }
            }

            // An active time of 100 ms leaves no sleep at all, so the worker spins continuously.
            var sleepMs = CpuWorkerCycleMs - activeMs;
            if (sleepMs > 0)
            {
                try
                {
                    // Cancellation during the sleep throws and ends the worker loop.
                    Task.Delay(sleepMs, cancellationToken).Wait(cancellationToken);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Step controller over system-wide CPU load. Example with the quick profile (60–75% band, step
    /// 6): 55% raises 86 to 92, 80% lowers 86 to 80, and any value inside the band leaves it
    /// unchanged. The result stays within 72..100. Load from other programs counts too, because the
    /// snapshot reports the whole system.
    /// </summary>
    private void AdjustCpuLoad(SensorSnapshot snapshot)
    {
        // Without a profile or a CPU load reading, the duty cycle stays unchanged.
        if (_activeProfile is null || !snapshot.CpuLoad.IsAvailable)
        {
            return;
        }

        var cpuPercent = snapshot.CpuLoad.Percent;
        // The read and the interlocked write pair with the workers' volatile read of the same
        // field.
        var currentActive = Volatile.Read(ref _currentCpuActiveMilliseconds);
        var nextActive = currentActive;

        if (cpuPercent < _activeProfile.TargetCpuLoadMin)
        {
            nextActive = Math.Min(_activeProfile.MaxCpuActiveMilliseconds, currentActive + _activeProfile.CpuActiveMillisecondsStep);
        }
        else if (cpuPercent > _activeProfile.TargetCpuLoadMax)
        {
            nextActive = Math.Max(_activeProfile.MinCpuActiveMilliseconds, currentActive - _activeProfile.CpuActiveMillisecondsStep);
        }

        if (nextActive != currentActive)
        {
            Interlocked.Exchange(ref _currentCpuActiveMilliseconds, nextActive);
        }
    }

    /// <summary>
    /// Sizes the RAM load from the available memory and starts the helper. Example: 8 GB free gives
    /// 8 × 0.12 = 0.96 GB, inside the 0.5–2.0 clamp, while the safe limit is 8 − 3 = 5 GB, so 0.96
    /// GB is used. With 3.1 GB free, the target clamps up to 0.5 but the safe limit is about 0.1,
    /// so no helper starts.
    /// </summary>
    private async Task<RamLoadSession> StartRamLoadAsync(StressLoadProfile profile, SensorSnapshot snapshot, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();
        var freeMemoryGb = snapshot.RamAvailableGb > 0 ? snapshot.RamAvailableGb : 0;
        // When available RAM is unknown (zero or less), the target is zero and the session below
        // skips the helper.
        var ramTarget = freeMemoryGb > 0
            ? Math.Clamp(freeMemoryGb * profile.RamTargetFraction, profile.RamMinGb, profile.RamMaxGb)
            : 0;
        var safeLimitGb = Math.Max(0, freeMemoryGb - profile.RamReserveGb);
        var safeTarget = Math.Min(ramTarget, safeLimitGb);
        _ramPlannedLoadGb = ramTarget;
        // The 0.01 GB tolerance keeps rounding differences from counting as a safety reduction.
        _ramLoadReducedBySafety = safeTarget + 0.01 < ramTarget;

        if (_ramLoadReducedBySafety)
        {
            warnings.Add("RAM-нагрузка была снижена, чтобы оставить системе безопасный резерв свободной памяти.");
        }

        // Small or zero targets produce a session without a process. That session is immediately
        // ready, and its verification summary says the check did not run.
        if (safeTarget <= 0.2)
        {
            warnings.Add("RAM-нагрузка не применялась, потому что свободной памяти недостаточно для безопасного резерва.");
            return new RamLoadSession(0, ramTarget, 0, warnings, 0, 0, "Проверка выделенной области RAM не выполнялась.");
        }

        // Converts GB to bytes with 1024³ and truncates. Example: 0.96 GB becomes 1,030,792,151
        // bytes.
        var bytes = (long)(safeTarget * 1024 * 1024 * 1024);
        return await RamLoadSession.StartAsync(
            _paths,
            _jsonOptions,
            bytes,
            ramTarget,
            safeTarget,
            profile.RamVerificationMaxBlocks,
            profile.UseRandomRamPattern,
            warnings,
            cancellationToken);
    }

    /// <summary>
    /// True when the helper allocated less than 90% of the target. Example: a 1.0 GB target gives a
    /// limit of about 966,367,641 bytes, so 900 MB (943,718,400 bytes) falls short. A target of
    /// zero or less never falls short.
    /// </summary>
    internal static bool RamAllocationFellShort(long allocatedBytes, double targetGigabytes)
    {
        return targetGigabytes > 0
            && allocatedBytes < targetGigabytes * 1024d * 1024d * 1024d * 0.9d;
    }

    /// <summary>
    /// Adds one working-phase snapshot to the accumulators. Missing or invalid readings are passed
    /// as null or skipped, so they do not lower averages.
    /// </summary>
    private void CollectMetrics(SensorSnapshot snapshot)
    {
        var cpuReading = ReadCpuTemperature(snapshot);
        if (cpuReading.IsValid)
        {
            _cpuTemperature.Add(cpuReading.ValueC);
        }
        else if (!string.IsNullOrEmpty(cpuReading.Reason))
        {
            // A rejection reason is stored only when one is given, and the latest one wins.
            _cpuTemperatureRejectReason = cpuReading.Reason;
        }

        _cpuLoad.Add(snapshot.CpuLoad.IsAvailable ? snapshot.CpuLoad.Percent : null);
        // Clock and power come from display strings through ParseNumeric, so unparsable text
        // becomes null.
        _cpuClock.Add(ParseNumeric(snapshot.CpuClock.Value));
        _cpuPower.Add(ParseNumeric(snapshot.CpuPackagePower.Value));

        var gpuReading = ReadGpuTemperature(snapshot);
        if (gpuReading.IsValid)
        {
            _gpuTemperature.Add(gpuReading.ValueC);
        }
        else if (!string.IsNullOrEmpty(gpuReading.Reason))
        {
            _gpuTemperatureRejectReason = gpuReading.Reason;
        }

        _gpuLoad.Add(snapshot.GpuLoad.IsAvailable ? snapshot.GpuLoad.Percent : null);
        _gpuPower.Add(ParseNumeric(snapshot.GpuPower.Value));
        // VRAM strings such as "used / total" contribute only the part before the slash.
        _gpuVramUsed.Add(ParseLeadingNumeric(snapshot.GpuMemory.Value));
        _ramLoadPercent.Add(snapshot.RamUsage.IsAvailable ? snapshot.RamUsage.Percent : null);
        // Zero or negative RAM amounts are treated as missing rather than recorded as zero.
        _ramUsed.Add(snapshot.RamUsedGb > 0 ? snapshot.RamUsedGb : null);
        _ramFree.Add(snapshot.RamAvailableGb > 0 ? snapshot.RamAvailableGb : null);

        // Only drives reporting an available temperature are considered, and each must also pass
        // the drive validator.
        foreach (var disk in snapshot.Disks.Where(d => d.Temperature.IsAvailable))
        {
            var diskReading = SensorReadingValidator.FromDisplay(
                disk.Temperature.Value,
                disk.Temperature.IsAvailable,
                value => SensorReadingValidator.Drive(value, disk.Name));
            if (!diskReading.IsValid)
            {
                continue;
            }

            var value = diskReading.ValueC;
            // The device string is preferred as the key; disks without one fall back to their
            // name.
            var displayName = !string.IsNullOrWhiteSpace(disk.Device) ? disk.Device : disk.Name;
            // The first valid reading for a drive creates its accumulator.
            if (!_driveTemperatureByName.TryGetValue(displayName, out var accumulator))
            {
                accumulator = new NumericAccumulator();
                _driveTemperatureByName[displayName] = accumulator;
            }

            accumulator.Add(value);
            _driveDisplayNames[displayName] = disk.Name;
        }
    }

    /// <summary>
    /// Updates the three consecutive-critical counters from this snapshot and returns the first
    /// warning text in the order CPU, GPU, drive, or null. An invalid reading has no value, fails
    /// the pattern test and so resets its counter.
    /// </summary>
    private string? EvaluateWarnings(SensorSnapshot snapshot)
    {
        var cpuTemp = ReadCpuTemperature(snapshot).ValueC;
        var gpuTemp = ReadGpuTemperature(snapshot).ValueC;
        var diskTemps = snapshot.Disks
            .Select(disk => SensorReadingValidator.FromDisplay(
                disk.Temperature.Value,
                disk.Temperature.IsAvailable,
                value => SensorReadingValidator.Drive(value, disk.Name)))
            .Where(reading => reading.IsValid)
            .Select(reading => reading.ValueC!.Value)
            .ToList();

        // Example: CPU at 100 °C on three snapshots in a row sets the counter to 3; one reading at
        // 99 °C or an invalid one sets it back to 0.
        _cpuCriticalSeconds = cpuTemp is >= CpuCriticalTemperatureC ? _cpuCriticalSeconds + 1 : 0;
        _gpuCriticalSeconds = gpuTemp is >= GpuCriticalTemperatureC ? _gpuCriticalSeconds + 1 : 0;
        // The drive counter advances when any drive is critical, so different drives being
        // critical on successive snapshots still add up.
        _driveCriticalSeconds = diskTemps.Any(temp => temp >= DriveCriticalTemperatureC) ? _driveCriticalSeconds + 1 : 0;

        if (cpuTemp is >= CpuWarningTemperatureC) return "высокая температура CPU";
        if (gpuTemp is >= GpuWarningTemperatureC) return "высокая температура GPU";
        if (diskTemps.Any(temp => temp >= DriveWarningTemperatureC)) return "высокая температура накопителя";

        return null;
    }

    /// <summary>
    /// The summary leads with the CPU temperature warning and the deduplicated runtime warnings,
    /// followed by fixed text about the load and GPU monitoring. It ignores the snapshot argument.
    /// </summary>
    private string BuildRunningSummary(SensorSnapshot snapshot)
    {
        var parts = new List<string>();

        if (_cpuTemperatureUnavailable)
        {
            parts.Add("Температура CPU недоступна. Защитная автоостановка по CPU может быть ограничена.");
        }

        if (_runtimeWarnings.Count > 0)
        {
            parts.AddRange(_runtimeWarnings.Distinct(StringComparer.Ordinal));
        }

        parts.Add("Идёт безопасная нагрузка CPU и RAM с контролем температуры, мощности и накопителей.");

        parts.Add("GPU в этом этапе не нагружается и используется только для мониторинга.");

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Reports the helper stage and the memory allocated so far. Both come from the fields
    /// SyncRamLoadState refreshes on each snapshot.
    /// </summary>
    private string BuildPreparationSummary()
    {
        var parts = new List<string>
        {
            "Подготавливаем нагрузку CPU/RAM…"
        };

        if (!string.IsNullOrWhiteSpace(_ramWorkerStatus))
        {
            parts.Add("Стадия RAM helper: " + MapRamWorkerStatus(_ramWorkerStatus) + ".");
        }

        if (_ramAllocatedBytes > 0)
        {
            parts.Add("Уже выделено RAM helper-процессом: " + FormatMemoryBytes(_ramAllocatedBytes) + ".");
        }

        if (_runtimeWarnings.Count > 0)
        {
            parts.AddRange(_runtimeWarnings.Distinct(StringComparer.Ordinal));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// A forced state wins. Otherwise an active run reports Preparing or Running, and an idle
    /// service reports Ready before any result and Completed once a result text exists. The report
    /// path defaults to the last one written.
    /// </summary>
    private StressExecutionUpdate BuildUpdate(
        string? userMessage = null,
        StressTestRunState? forcedState = null,
        string? reportPath = null)
    {
        return new StressExecutionUpdate
        {
            State = forcedState ?? (IsRunning
                                          ? _isPreparing ? StressTestRunState.Preparing : StressTestRunState.Running
                                          : string.IsNullOrWhiteSpace(_lastResultText)
                                              ? StressTestRunState.Ready
                                              : StressTestRunState.Completed),
            StatusText = _currentStatusText,
            SummaryText = _summaryText,
            Elapsed = Elapsed,
            PlannedDuration = PlannedDuration,
            ProgressPercent = ProgressPercent,
            UserMessage = userMessage,
            ReportPath = reportPath ?? _lastReportPath,
            ResultSummary = _lastResultSummary
        };
    }

    /// <summary>
    /// Builds the plain-text report from the accumulators and the last snapshot. The file name
    /// carries a local timestamp to the second, so a second report within the same second replaces
    /// the first.
    /// </summary>
    private string WriteReport(StressTestRunState finalState, string stopReason)
    {
        Directory.CreateDirectory(_paths.LogsDir);

        var reportPath = Path.Combine(_paths.LogsDir, $"LorvoLio_Stress_Test_Report_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
        var report = new StringBuilder();
        // A run stopped before any snapshot arrived uses an empty snapshot, so its
        // sensor-dependent lines print their placeholders.
        var snapshot = _lastSnapshot ?? new SensorSnapshot();

        report.AppendLine("LorvoLio Center — отчёт стресс-теста");
        report.AppendLine();
        report.AppendLine($"Дата и время: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        report.AppendLine($"Режим: {_mode?.Title ?? "не выбран"}");
        report.AppendLine($"Длительность (запланированная): {(PlannedDuration > TimeSpan.Zero ? PlannedDuration.ToString(@"mm\:ss") : "не задана")}");
        // Preparation time is always printed, even for runs that never left preparation.
        report.AppendLine($"Время подготовки: {_preparationDuration:mm\\:ss}");
        report.AppendLine($"Фактическая длительность рабочей фазы: {Elapsed:mm\\:ss}");
        if (_activeProfile is not null)
        {
            report.AppendLine($"Целевая CPU-нагрузка: {_activeProfile.TargetCpuLoadMin:0}-{_activeProfile.TargetCpuLoadMax:0}%");
        }
        report.AppendLine();
        report.AppendLine("Подготовка к тесту");
        // The closing-applications line depends only on the mode id.
        report.AppendLine($"Рекомендации закрыть тяжёлые приложения: {(_mode?.Id is "standard" or "maximum" ? "показаны" : "не требовались")}");
        report.AppendLine($"Свободно RAM перед тестом: {(_ramFreeBeforeGb > 0 ? FormatGb(_ramFreeBeforeGb) : "нет данных")}");
        report.AppendLine($"Запланированный объём RAM-нагрузки: {(_ramPlannedLoadGb > 0 ? FormatGb(_ramPlannedLoadGb) : "не применялся")}");
        report.AppendLine($"Фактически выделено helper-процессом: {(_ramActualLoadGb > 0 ? FormatGb(_ramActualLoadGb) : "не применялся")}");
        report.AppendLine($"RAM-нагрузка подготовлена: {(_ramLoadPrepared ? "да" : "нет")}");
        report.AppendLine($"Снижение RAM-нагрузки из-за безопасного резерва: {(_ramLoadReducedBySafety ? "да" : "нет")}");
        report.AppendLine();
        report.AppendLine($"Итог: {_lastResultText}");
        if (!string.IsNullOrWhiteSpace(stopReason))
        {
            report.AppendLine($"Причина остановки: {stopReason}");
        }

        report.AppendLine();
        report.AppendLine("CPU");
        report.AppendLine($"Модель: {FirstUseful(snapshot.CpuName, "датчик недоступен")}");
        AppendRange(report, "Температура", _cpuTemperature, "°C");
        // A rejection reason is printed only when no valid CPU temperature was ever recorded.
        if (!_cpuTemperature.HasData && !string.IsNullOrWhiteSpace(_cpuTemperatureRejectReason))
        {
            report.AppendLine($"{LocalizationService.Get("St_Rep_Reason")}{_cpuTemperatureRejectReason}");
        }
        AppendRange(report, "Загрузка", _cpuLoad, "%");
        if (_cpuLoad.HasData)
        {
            report.AppendLine($"Фактическая CPU-нагрузка: avg {FormatDouble(_cpuLoad.Average)}%, max {FormatDouble(_cpuLoad.Max)}%");
            // The low-load warning appears only when load data exists; IsCpuLoadBelowExpected
            // defines the margin.
            if (IsCpuLoadBelowExpected())
            {
                report.AppendLine("Предупреждение: Фактическая CPU-нагрузка была ниже ожидаемой.");
            }
        }
        AppendRange(report, "Частота", _cpuClock, "МГц");
        AppendRange(report, "Мощность CPU Package", _cpuPower, "Вт");
        // The explanation of clock limits is added when ShouldExplainCpuLimits detects high load
        // together with a clearly lower average clock.
        if (ShouldExplainCpuLimits())
        {
            report.AppendLine("Пояснение: Процессор был нагружен, но повышенные частоты могли быть ограничены питанием, температурой, настройками BIOS/Windows или особенностями ноутбука.");
        }

        report.AppendLine();
        report.AppendLine("GPU");
        report.AppendLine($"Модель: {FirstUseful(snapshot.GpuName, "датчик недоступен")}");
        AppendRange(report, "Температура", _gpuTemperature, "°C");
        if (!_gpuTemperature.HasData && !string.IsNullOrWhiteSpace(_gpuTemperatureRejectReason))
        {
            report.AppendLine($"{LocalizationService.Get("St_Rep_Reason")}{_gpuTemperatureRejectReason}");
        }
        AppendRange(report, "Загрузка", _gpuLoad, "%");
        AppendRange(report, "Мощность", _gpuPower, "Вт");
        AppendRange(report, "VRAM", _gpuVramUsed, "МБ");

        report.AppendLine();
        report.AppendLine("RAM");
        report.AppendLine($"Общий объём: {(snapshot.RamTotalGb > 0 ? $"{snapshot.RamTotalGb.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU"))} ГБ" : "датчик недоступен")}");
        AppendRange(report, "Загрузка", _ramLoadPercent, "%");
        AppendRange(report, "Использовано", _ramUsed, "ГБ");
        AppendRange(report, "Свободно", _ramFree, "ГБ");
        // Converts bytes to GB with 1024³ and two decimals in the Russian culture. Example:
        // 1,073,741,824 bytes prints as "1,00".
        report.AppendLine($"Объём RAM-нагрузки: {(_ramAllocatedBytes > 0 ? $"{(_ramAllocatedBytes / 1024d / 1024d / 1024d).ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"))} ГБ" : "не применялся")}");

        report.AppendLine();
        report.AppendLine("Проверка RAM");
        report.AppendLine($"Запланированный объём: {(_ramPlannedLoadGb > 0 ? FormatGb(_ramPlannedLoadGb) : "не применялся")}");
        report.AppendLine($"Фактически выделено helper-процессом: {(_ramActualLoadGb > 0 ? FormatGb(_ramActualLoadGb) : "не применялся")}");
        report.AppendLine($"Проверено RAM-блоков: {_ramVerificationBlocksChecked}");
        // The verification status comes only from the number of checked blocks, so zero blocks
        // reads as "not performed" regardless of the summary text.
        report.AppendLine($"Статус RAM-проверки: {(_ramVerificationBlocksChecked > 0 ? "выполнена" : "не выполнялась")}");
        if (_ramVerificationBlocksChecked > 0)
        {
            report.AppendLine($"Ошибки чтения/записи: {_ramVerificationErrors}");
        }
        report.AppendLine($"Итог по проверенной области RAM: {_ramVerificationSummary}");

        report.AppendLine();
        report.AppendLine("Освобождение памяти");
        report.AppendLine($"Память процесса до теста: {FormatMemoryBytes(_processMemoryBeforeBytes)}");
        report.AppendLine($"Пик памяти процесса: {FormatMemoryBytes(_processMemoryPeakBytes)}");
        report.AppendLine($"Память процесса после освобождения: {FormatMemoryBytes(_processMemoryAfterReleaseBytes)}");
        report.AppendLine($"Статус освобождения: {_memoryReleaseSummary}");
        report.AppendLine($"RAM-нагрузка выполнялась в отдельном процессе: {(_ramAllocatedBytes > 0 ? "да" : "нет")}");
        report.AppendLine($"Пик памяти helper-процесса: {FormatMemoryBytes(_ramWorkerPeakBytes)}");
        report.AppendLine($"Процесс RAM-нагрузки завершён: {(_ramWorkerExited ? "да" : "нет")}");
        report.AppendLine($"Helper был принудительно остановлен: {(_ramWorkerForceKilled ? "да" : "нет")}");
        report.AppendLine($"Статус helper-процесса: {FirstUseful(_ramWorkerReleaseSummary, _memoryReleaseSummary)}");

        report.AppendLine();
        report.AppendLine("Накопители");
        // Drives appear only if at least one valid temperature was collected during the working
        // phase.
        if (_driveTemperatureByName.Count == 0)
        {
            report.AppendLine("датчик недоступен");
        }
        else
        {
            // Sorted by display name, the same name printed as the section heading.
            foreach (var pair in _driveTemperatureByName.OrderBy(pair => _driveDisplayNames.TryGetValue(pair.Key, out var name) ? name : pair.Key))
            {
                var displayName = _driveDisplayNames.TryGetValue(pair.Key, out var name) ? name : pair.Key;
                // Assessment steps: at least 80 is critical, at least 70 high, at least 60
                // elevated, any lower value normal. Example: a maximum of 72 °C is assessed as
                // high.
                var assessment = pair.Value.Max is >= DriveCriticalTemperatureC
                    ? "критическая температура"
                    : pair.Value.Max is >= DriveWarningTemperatureC
                        ? "высокая температура"
                        : pair.Value.Max is >= 60
                            ? "повышенная температура"
                            : pair.Value.Max is not null ? "нормально" : "датчик недоступен";

                report.AppendLine(displayName);
                AppendRange(report, "Температура", pair.Value, "°C");
                report.AppendLine($"Итоговая оценка: {assessment}");
                report.AppendLine();
            }
        }

        report.AppendLine("Рекомендации");
        foreach (var recommendation in BuildRecommendations(finalState, stopReason))
        {
            report.AppendLine($"- {recommendation}");
        }

        report.AppendLine();
        report.AppendLine("Техническая информация");
        report.AppendLine($"Backend датчиков: {FirstUseful(snapshot.BackendName, "OHMProbe")}");
        report.AppendLine($"Статус backend: {FirstUseful(snapshot.BackendStatus, "нет данных")}");
        report.AppendLine($"Количество собранных snapshot: {_sampleCount}");
        report.AppendLine($"Недоступные датчики: {BuildUnavailableSensors(snapshot)}");
        if (_runtimeWarnings.Count > 0)
        {
            report.AppendLine("Предупреждения:");
            foreach (var warning in _runtimeWarnings.Distinct(StringComparer.Ordinal))
            {
                report.AppendLine($"- {warning}");
            }
        }

        // Written as UTF-8 with a byte-order mark through the shared report encoding.
        File.WriteAllText(reportPath, report.ToString(), ReportTextEncoding.Utf8WithBom);
        return reportPath;
    }

    /// <summary>
    /// Exactly one CPU recommendation is chosen, first by the stop reason and then by the maximum
    /// temperature. Drive, GPU, RAM, load and mode notes are added independently, and duplicates
    /// are removed at the end.
    /// </summary>
    private IEnumerable<string> BuildRecommendations(StressTestRunState finalState, string stopReason)
    {
        var recommendations = new List<string>();

        // Among this class's fixed stop reasons, only the CPU overheating ones mention CPU, so
        // this branch means the run was stopped for CPU heat.
        if (stopReason.Contains("100 °C", StringComparison.OrdinalIgnoreCase) || stopReason.Contains("CPU", StringComparison.OrdinalIgnoreCase))
        {
            recommendations.Add("Тест был остановлен из-за высокой температуры CPU. Рекомендуется проверить охлаждение процессора.");
        }
        else if (_cpuTemperature.Max is > CpuWarningTemperatureC)
        {
            recommendations.Add("CPU достиг высокой температуры. Рекомендуется проверить охлаждение.");
        }
        else if (_cpuTemperature.Max is > 85)
        {
            recommendations.Add("Температура CPU повышена, но остаётся ниже критического уровня.");
        }
        else if (!_cpuTemperature.HasData)
        {
            recommendations.Add(LocalizationService.Get("St_Rec_NoCpuTemp"));
        }
        else
        {
            recommendations.Add("Температуры CPU в норме.");
        }

        // A drive between the warning and critical levels and a drive at or above critical each
        // add their own line, so both lines can appear together.
        if (_driveTemperatureByName.Values.Any(acc => acc.Max is >= DriveWarningTemperatureC and < DriveCriticalTemperatureC))
        {
            recommendations.Add("Температура накопителя повышена. Проверьте обдув корпуса.");
        }

        if (_driveTemperatureByName.Values.Any(acc => acc.Max is >= DriveCriticalTemperatureC))
        {
            recommendations.Add("Накопитель достиг критической температуры. Проверьте охлаждение накопителей.");
        }

        if (_gpuTemperature.Max is > GpuWarningTemperatureC)
        {
            recommendations.Add("GPU достиг высокой температуры. Проверьте охлаждение видеокарты.");
        }

        // The "no critical problems" line is added only to a completed run whose sole
        // recommendation so far is the CPU-normal one.
        if (finalState == StressTestRunState.Completed && recommendations.Count == 1 && recommendations[0].Contains("в норме", StringComparison.OrdinalIgnoreCase))
        {
            recommendations.Add("Критических проблем по доступным данным не обнаружено.");
        }

        // Added whenever no allocated helper bytes were recorded.
        if (_ramAllocatedBytes == 0)
        {
            recommendations.Add("RAM-нагрузка была ограничена из-за малого объёма свободной памяти.");
        }

        if (IsCpuLoadBelowExpected())
        {
            recommendations.Add("Фактическая CPU-нагрузка была ниже ожидаемой. Проверьте режим электропитания Windows и ограничения производительности.");
        }

        if (_ramVerificationBlocksChecked == 0)
        {
            recommendations.Add("Проверка выделенной области RAM не выполнялась.");
        }
        else if (_ramVerificationErrors > 0)
        {
            recommendations.Add("В проверенной области RAM обнаружены ошибки. Рекомендуется повторить тест и дополнительно проверить память специализированной диагностикой.");
        }
        else
        {
            recommendations.Add("В проверенной области RAM ошибок не обнаружено.");
        }

        if (_mode?.Id is "standard" or "maximum")
        {
            recommendations.Add("Перед повторным тестом закройте тяжёлые приложения для более точного результата.");
        }

        // Ordinal Distinct keeps the first occurrence and its position.
        return recommendations.Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// True when the average load stayed more than 5 points below the target minimum. Example: a
    /// target minimum of 60 flags averages under 55.
    /// </summary>
    private bool IsCpuLoadBelowExpected()
    {
        return _activeProfile is not null
            && _cpuLoad.Average is not null
            && _cpuLoad.Average.Value < _activeProfile.TargetCpuLoadMin - 5;
    }

    /// <summary>
    /// Requires load, clock and power averages plus a clock maximum. It fires when load averaged at
    /// least 95% and the average clock stayed at or below 93% of the maximum. Example: an average
    /// of 3,700 MHz against a 4,200 MHz maximum gives a limit of 3,906, so the explanation is
    /// added.
    /// </summary>
    private bool ShouldExplainCpuLimits()
    {
        return _cpuLoad.Average is not null
            && _cpuClock.Average is not null
            && _cpuClock.Max is not null
            && _cpuPower.Average is not null
            && _cpuLoad.Average.Value >= 95
            && _cpuClock.Average.Value <= _cpuClock.Max.Value * 0.93;
    }

    /// <summary>
    /// Builds the compact result object for the caller. It reuses the recommendations logic with
    /// the stored final state and stop reason.
    /// </summary>
    private StressTestResultSummary BuildResultSummary()
    {
        var recommendations = BuildRecommendations(_lastFinalState, _stopReasonText).ToList();
        // The highest drive temperature across all drives, or 0 when there is none; 0 makes the
        // drive text read "no data".
        var driveMax = _driveTemperatureByName.Values.Select(v => v.Max).Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty().Max();
        // The drive warning uses the same critical and warning thresholds as the report; below the
        // warning level it stays empty.
        var driveWarning = driveMax switch
        {
            >= DriveCriticalTemperatureC => "Температура накопителей была высокой. Проверьте охлаждение накопителей.",
            >= DriveWarningTemperatureC => "Температура накопителей повышенная. Желательно проверить обдув корпуса.",
            _ => string.Empty
        };

        return new StressTestResultSummary
        {
            Headline = _lastResultText,
            ModeTitle = _mode?.Title ?? "не выбран",
            PlannedDurationText = PlannedDuration > TimeSpan.Zero ? PlannedDuration.ToString(@"mm\:ss") : "не задана",
            ActualDurationText = Elapsed.ToString(@"mm\:ss"),
            CpuMaxTemperatureText = FormatWithUnit(_cpuTemperature.Max, "°C"),
            CpuAverageTemperatureText = FormatWithUnit(_cpuTemperature.Average, "°C"),
            CpuMaxLoadText = FormatWithUnit(_cpuLoad.Max, "%"),
            CpuAverageLoadText = FormatWithUnit(_cpuLoad.Average, "%"),
            CpuMaxPowerText = FormatWithUnit(_cpuPower.Max, "Вт"),
            RamLoadAmountText = _ramActualLoadGb > 0 ? FormatGb(_ramActualLoadGb) : "не применялась",
            RamMaxLoadText = FormatWithUnit(_ramLoadPercent.Max, "%"),
            RamCheckText = _ramVerificationBlocksChecked == 0
                ? "не выполнялась"
                : _ramVerificationErrors > 0
                    ? "обнаружены"
                    : "не обнаружены",
            GpuMaxTemperatureText = FormatWithUnit(_gpuTemperature.Max, "°C"),
            GpuMaxLoadText = FormatWithUnit(_gpuLoad.Max, "%"),
            GpuMaxPowerText = FormatWithUnit(_gpuPower.Max, "Вт"),
            DriveMaxTemperatureText = driveMax > 0 ? FormatWithUnit(driveMax, "°C") : "нет данных",
            DriveWarningText = driveWarning,
            ReportPath = _lastReportPath,
            Recommendations = recommendations
        };
    }

    /// <summary>
    /// Prints min, average and max on one line, or a single "sensor unavailable" line when nothing
    /// was collected.
    /// </summary>
    private static void AppendRange(StringBuilder report, string title, NumericAccumulator accumulator, string unit)
    {
        if (!accumulator.HasData)
        {
            report.AppendLine($"{title}: датчик недоступен");
            return;
        }

        report.AppendLine($"{title}: min {FormatDouble(accumulator.Min)} {unit}, avg {FormatDouble(accumulator.Average)} {unit}, max {FormatDouble(accumulator.Max)} {unit}");
    }

    /// <summary>
    /// One decimal in the Russian culture, which uses a comma. Example: 42.26 prints as "42,3".
    /// </summary>
    private static string FormatDouble(double? value)
    {
        return value.HasValue ? value.Value.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) : "нет данных";
    }

    private static string FormatWithUnit(double? value, string unit)
    {
        return value.HasValue ? $"{FormatDouble(value)} {unit}" : "нет данных";
    }

    private static string FormatGb(double value)
    {
        return $"{value.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU"))} ГБ";
    }

    /// <summary>
    /// Converts bytes to MB with 1024². Zero or negative values print "no data", which also covers
    /// figures that were never measured.
    /// </summary>
    private static string FormatMemoryBytes(long value)
    {
        if (value <= 0)
        {
            return "нет данных";
        }

        return $"{(value / 1024d / 1024d).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU"))} МБ";
    }

    /// <summary>
    /// Copies the session's latest values into the service fields the report and summaries read.
    /// Before a session exists it does nothing.
    /// </summary>
    private void SyncRamLoadState()
    {
        if (_ramLoad is null)
        {
            return;
        }

        _ramAllocatedBytes = _ramLoad.AllocatedBytes;
        _ramActualLoadGb = _ramLoad.AllocatedGigabytes;
        _ramVerificationBlocksChecked = _ramLoad.VerifiedBlocks;
        _ramVerificationErrors = _ramLoad.VerificationErrors;
        _ramVerificationSummary = _ramLoad.VerificationSummary;
        _ramWorkerStatus = _ramLoad.WorkerStatus;
        _ramLoadPrepared = _ramLoad.IsReadyForWorkingPhase;
    }

    /// <summary>
    /// Translates known helper statuses to display words; any other value, including an empty one,
    /// maps to "no data".
    /// </summary>
    private static string MapRamWorkerStatus(string status)
    {
        return status switch
        {
            RamWorkerStatuses.Started => "запуск",
            RamWorkerStatuses.Allocating => "выделение памяти",
            RamWorkerStatuses.Ready => "готово",
            RamWorkerStatuses.Running => "рабочая фаза",
            RamWorkerStatuses.Completed => "завершено",
            RamWorkerStatuses.Stopped => "остановлено",
            RamWorkerStatuses.Failed => "ошибка",
            _ => "нет данных"
        };
    }

    /// <summary>
    /// The working set of this process only; the helper's memory is not included because it runs in
    /// a separate process.
    /// </summary>
    private static long ReadProcessMemoryBytes()
    {
        // The process object is disposed after each read; Refresh makes WorkingSet64 current
        // instead of a cached value.
        using var process = Process.GetCurrentProcess();
        process.Refresh();
        return process.WorkingSet64;
    }

    /// <summary>
    /// The peak only ever grows. It starts from the baseline set in StartAsync.
    /// </summary>
    private void CaptureProcessMemoryPeak()
    {
        var current = ReadProcessMemoryBytes();
        if (current > _processMemoryPeakBytes)
        {
            _processMemoryPeakBytes = current;
        }
    }

    /// <summary>
    /// Lists the snapshot metrics flagged unavailable, or "none". Drives are not part of this list.
    /// </summary>
    private static string BuildUnavailableSensors(SensorSnapshot snapshot)
    {
        var unavailable = new List<string>();
        if (!snapshot.CpuTemperature.IsAvailable) unavailable.Add("CPU температура");
        if (!snapshot.CpuLoad.IsAvailable) unavailable.Add("CPU загрузка");
        if (!snapshot.CpuClock.IsAvailable) unavailable.Add("CPU частота");
        if (!snapshot.CpuPackagePower.IsAvailable) unavailable.Add("CPU мощность");
        if (!snapshot.GpuTemperature.IsAvailable) unavailable.Add("GPU температура");
        if (!snapshot.GpuLoad.IsAvailable) unavailable.Add("GPU загрузка");
        if (!snapshot.GpuPower.IsAvailable) unavailable.Add("GPU мощность");
        if (!snapshot.RamUsage.IsAvailable) unavailable.Add("RAM загрузка");
        return unavailable.Count == 0 ? "нет" : string.Join(", ", unavailable);
    }

    /// <summary>
    /// Clears everything a run accumulates. It leaves the mode, token source, helper session and
    /// stopwatch alone: StartAsync sets the mode right after, and FinalizeAsync has already cleared
    /// or stopped the others.
    /// </summary>
    private void ResetState()
    {
        _cpuWorkers.Clear();
        _driveTemperatureByName.Clear();
        _cpuTemperatureRejectReason = string.Empty;
        _gpuTemperatureRejectReason = string.Empty;
        _driveDisplayNames.Clear();
        _runtimeWarnings.Clear();
        _cpuTemperature.Reset();
        _cpuLoad.Reset();
        _cpuClock.Reset();
        _cpuPower.Reset();
        _gpuTemperature.Reset();
        _gpuLoad.Reset();
        _gpuPower.Reset();
        _gpuVramUsed.Reset();
        _ramLoadPercent.Reset();
        _ramUsed.Reset();
        _ramFree.Reset();
        _lastSnapshot = null;
        _activeProfile = null;
        _preparationTask = null;
        _sampleCount = 0;
        _cpuCriticalSeconds = 0;
        _gpuCriticalSeconds = 0;
        _driveCriticalSeconds = 0;
        _isPreparing = false;
        _workingPhaseStarted = false;
        _currentStatusText = "ожидание";
        _summaryText = "Выберите режим стресс-теста";
        _lastReportPath = string.Empty;
        _lastResultText = string.Empty;
        _stopReasonText = string.Empty;
        _lastElapsed = TimeSpan.Zero;
        _preparationDuration = TimeSpan.Zero;
        _ramAllocatedBytes = 0;
        // The shared active time is written directly here because no CPU workers are running at
        // this point.
        _currentCpuActiveMilliseconds = 0;
        _processMemoryBeforeBytes = 0;
        _processMemoryPeakBytes = 0;
        _processMemoryAfterReleaseBytes = 0;
        _ramFreeBeforeGb = 0;
        _ramPlannedLoadGb = 0;
        _ramActualLoadGb = 0;
        _ramLoadReducedBySafety = false;
        _ramVerificationBlocksChecked = 0;
        _ramVerificationErrors = 0;
        _ramVerificationSummary = "Проверка выделенной области RAM не выполнялась.";
        _memoryReleaseSummary = string.Empty;
        _lastResultSummary = null;
        _lastFinalState = StressTestRunState.Ready;
        _ramWorkerPeakBytes = 0;
        _ramWorkerExited = false;
        _ramWorkerForceKilled = false;
        _ramWorkerReleaseSummary = string.Empty;
        _ramWorkerStatus = string.Empty;
        _ramLoadPrepared = false;
    }

    /// <summary>
    /// A metric the sensor layer already rejected becomes an unreliable reading that carries its
    /// details as the reason. Otherwise the display text is parsed and checked by the CPU
    /// validator.
    /// </summary>
    private static SensorReading ReadCpuTemperature(SensorSnapshot snapshot)
    {
        if (snapshot.CpuTemperature.IsRejected)
        {
            return new SensorReading(SensorReadingState.Unreliable, null, snapshot.CpuTemperature.Details);
        }

        return SensorReadingValidator.FromDisplay(
            snapshot.CpuTemperature.Value,
            snapshot.CpuTemperature.IsAvailable,
            value => SensorReadingValidator.Cpu(value));
    }

    /// <summary>
    /// Same handling as the CPU reading, checked with the GPU validator instead.
    /// </summary>
    private static SensorReading ReadGpuTemperature(SensorSnapshot snapshot)
    {
        if (snapshot.GpuTemperature.IsRejected)
        {
            return new SensorReading(SensorReadingState.Unreliable, null, snapshot.GpuTemperature.Details);
        }

        return SensorReadingValidator.FromDisplay(
            snapshot.GpuTemperature.Value,
            snapshot.GpuTemperature.IsAvailable,
            value => SensorReadingValidator.Gpu(value));
    }

    /// <summary>
    /// True once at least one valid CPU temperature was collected in the working phase.
    /// </summary>
    public bool CpuTemperatureChecked => _cpuTemperature.HasData;

    /// <summary>
    /// Strips the unit, turns a comma into a dot and keeps only digits, dots and minus signs.
    /// Example: "72,5 °C" parses to 72.5. Blank or unparsable text yields null.
    /// </summary>
    private static double? ParseTemperatureDisplay(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Replace("°C", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(',', '.')
            .Trim();

        var numeric = new string(normalized.Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray());
        return double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Keeps digits, separators and minus signs, then turns commas into dots. Example: "3 600 MHz"
    /// gives 3600. Text with both separators, such as "1,234.5", becomes "1.234.5" and yields null.
    /// </summary>
    private static double? ParseNumeric(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var numeric = new string(value.Where(ch => char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-').ToArray())
            .Replace(',', '.');
        return double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Parses only the part before the first slash. Example: "1024 / 8192 MB" gives 1024.
    /// </summary>
    private static double? ParseLeadingNumeric(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var firstPart = value.Split('/')[0];
        return ParseNumeric(firstPart);
    }

    /// <summary>
    /// Returns the first argument that is not blank, or an empty string when every argument is
    /// blank.
    /// </summary>
    private static string FirstUseful(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Copies scalar fields and clones each metric, disk and the notes list, so later changes to
    /// the source snapshot's metrics or collections do not reach the stored copy.
    /// </summary>
    private static SensorSnapshot CloneSnapshot(SensorSnapshot source)
    {
        var clone = new SensorSnapshot
        {
            Timestamp = source.Timestamp,
            CpuName = source.CpuName,
            GpuName = source.GpuName,
            CpuTemperature = CloneMetric(source.CpuTemperature),
            CpuLoad = CloneMetric(source.CpuLoad),
            CpuClock = CloneMetric(source.CpuClock),
            CpuPackagePower = CloneMetric(source.CpuPackagePower),
            GpuTemperature = CloneMetric(source.GpuTemperature),
            GpuLoad = CloneMetric(source.GpuLoad),
            GpuMemory = CloneMetric(source.GpuMemory),
            GpuPower = CloneMetric(source.GpuPower),
            RamUsage = CloneMetric(source.RamUsage),
            RamFrequency = CloneMetric(source.RamFrequency),
            BackendName = source.BackendName,
            BackendStatus = source.BackendStatus,
            SensorDumpPath = source.SensorDumpPath,
            RawHardwareCount = source.RawHardwareCount,
            RawSensorCount = source.RawSensorCount,
            RamUsedGb = source.RamUsedGb,
            RamAvailableGb = source.RamAvailableGb,
            RamTotalGb = source.RamTotalGb
        };

        foreach (var disk in source.Disks)
        {
            clone.Disks.Add(new DiskSensorSnapshot
            {
                Name = disk.Name,
                Device = disk.Device,
                Status = disk.Status,
                Temperature = CloneMetric(disk.Temperature),
                Wear = CloneMetric(disk.Wear)
            });
        }

        clone.Notes.AddRange(source.Notes);
        return clone;
    }

    /// <summary>
    /// Copies the five metric fields into a new object.
    /// </summary>
    private static SensorMetric CloneMetric(SensorMetric source)
    {
        return new SensorMetric
        {
            Value = source.Value,
            Percent = source.Percent,
            Details = source.Details,
            IsAvailable = source.IsAvailable,
            IsRejected = source.IsRejected
        };
    }

    /// <summary>
    /// Running sum, count, min and max; null inputs are ignored. Example: adding 70, null and 80
    /// gives count 2, average 75, min 70 and max 80.
    /// </summary>
    private sealed class NumericAccumulator
    {
        private double _sum;
        private int _count;

        public double? Min { get; private set; }

        public double? Max { get; private set; }

        public bool HasData => _count > 0;

        public double? Average => _count > 0 ? _sum / _count : null;

        public void Add(double? value)
        {
            if (value is null)
            {
                return;
            }

            _sum += value.Value;
            _count++;
            Min = Min is null ? value.Value : Math.Min(Min.Value, value.Value);
            Max = Max is null ? value.Value : Math.Max(Max.Value, value.Value);
        }

        public void Reset()
        {
            _sum = 0;
            _count = 0;
            Min = null;
            Max = null;
        }
    }

    /// <summary>
    /// Wraps the memory helper process and its file protocol. The helper writes its status as JSON
    /// to the result file; the service ends it by creating the stop file, or the done file after a
    /// completed run, then waits for it to exit. Sessions without a process stand for runs with no
    /// RAM load.
    /// </summary>
    private sealed class RamLoadSession : IAsyncDisposable
    {
        /// <summary>
        /// Null when no helper was started.
        /// </summary>
        private readonly Process? _process;
        private readonly string _resultPath;
        private readonly string _stopPath;
        private readonly string _completePath;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Last successfully parsed result. DisposeAsync prefers its release text over the fallback
        /// messages.
        /// </summary>
        private RamWorkerResult? _latestResult;

        public string ReleaseSummary { get; private set; } = string.Empty;

        public string WorkerStatus { get; private set; } = string.Empty;

        public string LastError { get; private set; } = string.Empty;

        private RamLoadSession(
            Process? process,
            string resultPath,
            string stopPath,
            string completePath,
            JsonSerializerOptions jsonOptions,
            long allocatedBytes,
            double plannedGigabytes,
            double targetGigabytes,
            List<string> warnings,
            int verifiedBlocks,
            int verificationErrors,
            string verificationSummary)
        {
            _process = process;
            _resultPath = resultPath;
            _stopPath = stopPath;
            _completePath = completePath;
            _jsonOptions = jsonOptions;
            AllocatedBytes = allocatedBytes;
            PlannedGigabytes = plannedGigabytes;
            TargetGigabytes = targetGigabytes;
            Warnings = warnings;
            VerifiedBlocks = verifiedBlocks;
            VerificationErrors = verificationErrors;
            VerificationSummary = verificationSummary;
        }

        /// <summary>
        /// Used when no RAM load is applied at all. It marks the session as exited with a "not
        /// started" release text and has no files to signal.
        /// </summary>
        public RamLoadSession(long allocatedBytes, double plannedGigabytes, double targetGigabytes, List<string> warnings, int verifiedBlocks, int verificationErrors, string verificationSummary)
            : this(null, string.Empty, string.Empty, string.Empty, new JsonSerializerOptions(JsonSerializerDefaults.Web), allocatedBytes, plannedGigabytes, targetGigabytes, warnings, verifiedBlocks, verificationErrors, verificationSummary)
        {
            ExitedCleanly = true;
            ReleaseSummary = "RAM-нагрузка не запускалась.";
        }

        public long AllocatedBytes { get; private set; }

        public double AllocatedGigabytes => AllocatedBytes / 1024d / 1024d / 1024d;

        public double PlannedGigabytes { get; }

        public double TargetGigabytes { get; }

        public List<string> Warnings { get; }

        public int VerifiedBlocks { get; private set; }

        public int VerificationErrors { get; private set; }

        public string VerificationSummary { get; private set; }

        public long PeakProcessMemoryBytes { get; private set; }

        public bool ExitedCleanly { get; private set; }

        public bool WasForceKilled { get; private set; }

        /// <summary>
        /// A session without a helper process (too little free memory, or no helper shipped) has
        /// nothing to wait for: the run goes on with CPU load only and its warnings say so.
        /// </summary>
        public bool IsReadyForWorkingPhase =>
            _process is null
            || string.Equals(WorkerStatus, RamWorkerStatuses.Ready, StringComparison.OrdinalIgnoreCase)
            || string.Equals(WorkerStatus, RamWorkerStatuses.Running, StringComparison.OrdinalIgnoreCase)
            || string.Equals(WorkerStatus, RamWorkerStatuses.Completed, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Starts the helper and waits up to 10 seconds for its first readable result. When the
        /// executable is missing or cannot start, it returns a session without a process. On
        /// timeout it returns a session whose process is killed and whose status stays empty.
        /// </summary>
        public static async Task<RamLoadSession> StartAsync(
            AppPaths paths,
            JsonSerializerOptions jsonOptions,
            long targetBytes,
            double plannedGigabytes,
            double targetGigabytes,
            int maxVerificationBlocks,
            bool useRandomPattern,
            List<string> warnings,
            CancellationToken cancellationToken)
        {
            var sessionDirectory = Path.Combine(paths.LogsDir, "stress-memory");
            Directory.CreateDirectory(sessionDirectory);
            // A millisecond timestamp keeps the file names of successive sessions apart.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            var resultPath = Path.Combine(sessionDirectory, "memory-worker-" + stamp + ".json");
            var stopPath = Path.Combine(sessionDirectory, "memory-worker-" + stamp + ".stop");
            var completePath = Path.Combine(sessionDirectory, "memory-worker-" + stamp + ".done");
            // The helper is looked up under the runtime directory's tools folder.
            var workerPath = Path.Combine(paths.RuntimeDir, "Tools", "StressMemoryWorker", "LorvoLio.StressMemoryWorker.exe");

            if (!File.Exists(workerPath))
            {
                warnings.Add("RAM-нагрузка не запущена: не найден LorvoLio.StressMemoryWorker.exe.");
                return new RamLoadSession(null, resultPath, stopPath, completePath, jsonOptions, 0, plannedGigabytes, targetGigabytes, warnings, 0, 0, "Проверка выделенной области RAM не выполнялась.");
            }

            // On Windows the helper runs as it is; elsewhere (the tests on Linux) the .NET
            // Framework exe runs under mono, as LiveSensorsService runs the probe.
            var startInfo = new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? workerPath : "mono",
                Arguments = (OperatingSystem.IsWindows() ? string.Empty : Quote(workerPath) + " ") + string.Join(" ", [
                    "--target-bytes", targetBytes.ToString(CultureInfo.InvariantCulture),
                    "--planned-gb", plannedGigabytes.ToString(CultureInfo.InvariantCulture),
                    "--target-gb", targetGigabytes.ToString(CultureInfo.InvariantCulture),
                    "--max-blocks", maxVerificationBlocks.ToString(CultureInfo.InvariantCulture),
                    "--random-pattern", useRandomPattern.ToString(),
                    "--result", Quote(resultPath),
                    "--stop", Quote(stopPath),
                    "--complete", Quote(completePath)
                ]),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(workerPath) ?? paths.RuntimeDir
            };

            // Process.Start can return null, which is treated like a helper that could not start.
            var process = Process.Start(startInfo);
            if (process is null)
            {
                warnings.Add("RAM-нагрузка не запущена: не удалось стартовать вспомогательный процесс.");
                return new RamLoadSession(null, resultPath, stopPath, completePath, jsonOptions, 0, plannedGigabytes, targetGigabytes, warnings, 0, 0, "Проверка выделенной области RAM не выполнялась.");
            }

            var startedAt = DateTime.UtcNow;
            while (DateTime.UtcNow - startedAt < TimeSpan.FromSeconds(10))
            {
                // Cancellation is checked at the top of each pass, so it takes effect after at
                // most one 200 ms delay. The helper's process tree is killed before the
                // cancellation exception is thrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    process.Dispose();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The first readable result ends the wait whatever its status; PrepareRunAsync
                // then polls for readiness or failure.
                var result = TryReadResult(resultPath, jsonOptions);
                if (result is not null)
                {
                    var session = new RamLoadSession(
                        process,
                        resultPath,
                        stopPath,
                        completePath,
                        jsonOptions,
                        result.AllocatedBytes,
                        plannedGigabytes,
                        targetGigabytes,
                        warnings,
                        result.VerifiedBlocks,
                        result.VerificationErrors,
                        FirstUseful(result.VerificationSummary, "Проверка выделенной области RAM не выполнялась."));
                    // Applying the first result sets WorkerStatus, which decides
                    // IsReadyForWorkingPhase.
                    session.ApplyResult(result);
                    if (string.Equals(result.Status, RamWorkerStatuses.Failed, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(result.Error))
                    {
                        warnings.Add($"RAM-нагрузка завершилась с ошибкой: {result.Error}");
                    }
                    return session;
                }

                // A helper that exits without ever writing a result ends the wait early.
                if (process.HasExited)
                {
                    break;
                }

                await Task.Delay(200);
            }

            // On timeout the helper is killed but kept in the session. Its status stays empty, so
            // it never becomes ready and PrepareRunAsync fails after 30 seconds.
            if (!process.HasExited)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }

            warnings.Add("RAM-нагрузка не успела подготовиться в разумный срок.");
            return new RamLoadSession(process, resultPath, stopPath, completePath, jsonOptions, 0, plannedGigabytes, targetGigabytes, warnings, 0, 0, "Проверка выделенной области RAM не выполнялась.");
        }
        /// <summary>
        /// Rereads the result file and samples the helper's working set. The recorded peak never
        /// drops, and errors from an exited process are ignored.
        /// </summary>
        public void RefreshState()
        {
            var latest = TryReadResult(_resultPath, _jsonOptions);
            ApplyResult(latest);

            if (_process is not null)
            {
                try
                {
                    _process.Refresh();
                    if (_process.WorkingSet64 > PeakProcessMemoryBytes)
                    {
                        PeakProcessMemoryBytes = _process.WorkingSet64;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The plain dispose always sends the stop signal, never the done signal.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return DisposeAsync(markCompleted: false);
        }

        /// <summary>
        /// Signals the helper by writing a file, waits up to 8 seconds for it to exit, and
        /// otherwise kills its process tree and waits up to 3 more seconds. A final refresh then
        /// picks up the helper's last result.
        /// </summary>
        public async ValueTask DisposeAsync(bool markCompleted)
        {
            try
            {
                // The done file is used only for a completed run and only when a done path exists;
                // every other case uses the stop file. Any failure while writing the signal is
                // ignored.
                var signalPath = markCompleted && !string.IsNullOrWhiteSpace(_completePath)
                    ? _completePath
                    : _stopPath;

                Directory.CreateDirectory(Path.GetDirectoryName(signalPath)!);
                File.WriteAllText(signalPath, "stop");
            }
            catch
            {
            }

            if (_process is not null)
            {
                try
                {
                    // WaitAsync throws on timeout, which moves to the kill path and marks the
                    // session as force-killed.
                    await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
                    ExitedCleanly = true;
                }
                catch
                {
                    WasForceKilled = true;
                    try
                    {
                        _process.Kill(entireProcessTree: true);
                        await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
                    }
                    catch
                    {
                    }
                }
            }

            RefreshState();
            // The helper's own release text is preferred. Otherwise the text says memory was
            // returned when the helper exited or was killed, or that manual checking is needed.
            ReleaseSummary = FirstUseful(_latestResult?.ReleaseSummary ?? string.Empty, ExitedCleanly || WasForceKilled
                ? "Процесс RAM-нагрузки завершён. Память RAM-нагрузки возвращена системе."
                : "Состояние процесса RAM-нагрузки требует ручной проверки.");
        }

        /// <summary>
        /// Counters and allocated bytes are overwritten by each result. Text fields keep their
        /// previous values when the new ones are blank, the peak never drops, and the exit and
        /// force-kill flags can only become true.
        /// </summary>
        private void ApplyResult(RamWorkerResult? result)
        {
            if (result is null)
            {
                return;
            }

            _latestResult = result;
            AllocatedBytes = result.AllocatedBytes;
            VerifiedBlocks = result.VerifiedBlocks;
            VerificationErrors = result.VerificationErrors;
            VerificationSummary = FirstUseful(result.VerificationSummary, VerificationSummary);
            PeakProcessMemoryBytes = Math.Max(PeakProcessMemoryBytes, result.PeakProcessMemoryBytes);
            WorkerStatus = FirstUseful(result.Status, WorkerStatus);
            LastError = FirstUseful(result.Error, LastError);
            if (result.IsFinal)
            {
                ExitedCleanly = true;
            }

            if (result.ForcedTermination)
            {
                WasForceKilled = true;
            }

            if (!string.IsNullOrWhiteSpace(result.ReleaseSummary))
            {
                ReleaseSummary = result.ReleaseSummary;
            }
        }

        /// <summary>
        /// Reads with shared access so the helper can keep rewriting the file. Missing, empty,
        /// partial or malformed content yields null, which callers treat as no new information.
        /// </summary>
        private static RamWorkerResult? TryReadResult(string path, JsonSerializerOptions jsonOptions)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var content = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(content))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<RamWorkerResult>(content, jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps the path in double quotes so paths with spaces reach the helper as one argument.
        /// </summary>
        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }

    /// <summary>
    /// Shape of the helper's JSON result. Property names match case-insensitively in camelCase
    /// under the web serializer defaults.
    /// </summary>
    private sealed class RamWorkerResult
    {
        public long AllocatedBytes { get; set; }

        public int VerifiedBlocks { get; set; }

        public int VerificationErrors { get; set; }

        public string VerificationSummary { get; set; } = string.Empty;

        public long PeakProcessMemoryBytes { get; set; }

        public string Status { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;

        public bool IsFinal { get; set; }

        public bool ForcedTermination { get; set; }

        public string ReleaseSummary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of PrepareRunAsync. It carries the preparation time in both the success and the
    /// failure case.
    /// </summary>
    private sealed class PreparationResult
    {
        public bool Success { get; init; }

        public string FailureMessage { get; init; } = string.Empty;

        public TimeSpan PreparationDuration { get; init; }

        public static PreparationResult Ok(TimeSpan duration) =>
            new() { Success = true, PreparationDuration = duration };

        public static PreparationResult Fail(string message, TimeSpan duration) =>
            new() { Success = false, PreparationDuration = duration, FailureMessage = message };
    }

    /// <summary>
    /// Tuning values for one run: CPU worker count, duty-cycle range and step, target load band,
    /// RAM sizing fraction and limits, the verification block limit and the worker loop settings.
    /// </summary>
    private sealed class StressLoadProfile
    {
        public int CpuWorkerCount { get; set; }

        public int InitialCpuActiveMilliseconds { get; set; }

        public int MinCpuActiveMilliseconds { get; set; }

        public int MaxCpuActiveMilliseconds { get; set; }

        public int CpuActiveMillisecondsStep { get; set; }

        public double TargetCpuLoadMin { get; set; }

        public double TargetCpuLoadMax { get; set; }

        public double RamTargetFraction { get; set; }

        public double RamMinGb { get; set; }

        public double RamMaxGb { get; set; }

        public double RamReserveGb { get; set; }

        public int RamVerificationMaxBlocks { get; set; }

        public bool UseRandomRamPattern { get; set; }

        public int CpuInnerIterations { get; set; }

        public bool UseCpuYield { get; set; }

        public List<string> Warnings { get; } = [];

        /// <summary>
        /// Only the quick mode is defined; any other id throws NotSupportedException. Example: 8
        /// logical processors give ceil(8 × 0.75) = 6 workers, and 6 give ceil(4.5) = 5.
        /// </summary>
        public static StressLoadProfile Create(StressTestModeDefinition mode, SensorSnapshot snapshot)
        {
            var cpuCount = Math.Max(1, Environment.ProcessorCount);
            var profile = new StressLoadProfile();

            if (mode.Id == "quick")
            {
                profile.CpuWorkerCount = Math.Max(1, (int)Math.Ceiling(cpuCount * 0.75));
                profile.InitialCpuActiveMilliseconds = 86;
                profile.MinCpuActiveMilliseconds = 72;
                profile.MaxCpuActiveMilliseconds = 100;
                profile.CpuActiveMillisecondsStep = 6;
                profile.TargetCpuLoadMin = 60;
                profile.TargetCpuLoadMax = 75;
                profile.RamTargetFraction = 0.12;
                profile.RamMinGb = 0.5;
                profile.RamMaxGb = 2.0;
                profile.RamReserveGb = 3.0;
                profile.RamVerificationMaxBlocks = 8;
                profile.UseRandomRamPattern = false;
                profile.CpuInnerIterations = 2800;
                profile.UseCpuYield = true;
            }
            else
            {
                throw new NotSupportedException("This stress test mode is not part of this edition.");
            }

            // The low-memory warning is added only when available RAM is known and below 3 GB;
            // StartRamLoadAsync does the actual reduction.
            if (snapshot.RamAvailableGb > 0 && snapshot.RamAvailableGb < 3.0)
            {
                profile.Warnings.Add("Свободной RAM мало. Нагрузка на память будет автоматически снижена.");
            }

            return profile;
        }
    }

    /// <summary>
    /// Status strings the helper writes into its result file. They are compared case-insensitively.
    /// </summary>
    private static class RamWorkerStatuses
    {
        public const string Started = "Started";
        public const string Allocating = "Allocating";
        public const string Ready = "Ready";
        public const string Running = "Running";
        public const string Completed = "Completed";
        public const string Stopped = "Stopped";
        public const string Failed = "Failed";
    }

    /// <summary>
    /// Windows process-memory call. On other platforms it throws when called, which
    /// TryTrimCurrentProcessWorkingSet catches.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    private static void TryTrimCurrentProcessWorkingSet()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            // The return value is discarded; trimming only affects the after-release figure
            // measured next.
            _ = EmptyWorkingSet(current.Handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops an active run synchronously by blocking on StopByUserAsync, so disposal waits for
    /// teardown and report writing. Exceptions from stopping are ignored, and the gate is disposed
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        if (IsRunning)
        {
            try
            {
                _ = StopByUserAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        _gate.Dispose();
    }
}
