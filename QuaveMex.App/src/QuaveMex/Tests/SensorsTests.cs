/*
 * Feeds SensorSnapshot values into StressTestExecutionService, which moves a run from Preparing to
 * Running and then to Completed or Stopped and writes a report. The tests advance the run by
 * calling ProcessSnapshotAsync in bounded polling loops. Snapshots come either from
 * LiveSensorsService or from the Snapshot helper with a fixed CPU temperature and load. One test
 * watches /proc to see the RAM helper process exit after a stop, and another checks
 * SensorReadingValidator's temperature ranges and display parsing.
 */
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

/// <summary>
/// Live sensors: the probe shipped in the app's Runtime folder (here the tests' output) run by
/// LiveSensorsService, and the stress test fed with its snapshots. The probe reads the sensors file
/// named by OHM_SENSORS_FILE in this process's environment, so these tests stay in one class.
/// </summary>
public sealed class SensorsTests : IDisposable
{
    /// <summary>
    /// One second long, so the run completes inside the polling loop of at most forty 250 ms steps.
    /// </summary>
    private static readonly StressTestModeDefinition ShortQuick = new() { Id = "quick", Title = "Быстрый", Duration = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Holds only the sensors file; the probe's debug dump goes under _paths.LogsDir instead.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sensors-").FullName;
    private readonly AppPaths _paths = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task LiveProbeSnapshotsDriveAShortStressRunToItsReport()
    {
        var sensorsFile = Path.Combine(_dir, "sensors.txt");
        File.WriteAllText(sensorsFile, ProbeTests.SensorsFile);
        Environment.SetEnvironmentVariable("OHM_SENSORS_FILE", sensorsFile);
        var sensors = new LiveSensorsService(_paths);

        await sensors.InitializeStressLiveSessionAsync();
        try
        {
            var snapshot = sensors.GetLatestStressSnapshot();
            // Values trace to ProbeTests.SensorsFile: 67 °C is the higher CCD reading, 31.75 GB is
            // used plus available memory, the CPU fan is unavailable, and numbers show with a
            // decimal comma.
            Assert.Equal("OK", snapshot.BackendStatus);
            Assert.Equal("AMD Ryzen 7 5800X", snapshot.CpuName);
            Assert.Equal("67 °C", snapshot.CpuTemperature.Value);
            Assert.True(snapshot.CpuLoad.IsAvailable);
            Assert.Equal(31.75, snapshot.RamTotalGb);
            Assert.False(snapshot.CpuFan.IsAvailable);
            Assert.Equal("1200 об/мин", snapshot.SystemFan1.Value);
            Assert.Equal("12,125 В", snapshot.Voltage12.Value);

            using var execution = new StressTestExecutionService(_paths);
            var update = await execution.StartAsync(ShortQuick, snapshot);
            // The is-or pattern binds tighter than &&, so the loop runs while under forty steps
            // and while the run is still Preparing or Running.
            for (var i = 0; i < 40 && update.State is StressTestRunState.Preparing or StressTestRunState.Running; i++)
            {
                await Task.Delay(250);
                update = await execution.ProcessSnapshotAsync(sensors.GetLatestStressSnapshot());
            }

            Assert.Equal(StressTestRunState.Completed, update.State);
            Assert.Equal("Тест завершён: критических проблем не обнаружено", update.ResultSummary!.Headline);
            // The peak is kept with one decimal: 67 becomes "67,0 °C".
            Assert.Equal("67,0 °C", update.ResultSummary.CpuMaxTemperatureText);
            var report = File.ReadAllText(update.ReportPath);
            Assert.Contains("Модель: AMD Ryzen 7 5800X", report);
            Assert.Contains("Статус backend: OK", report);
        }
        finally
        {
            // Runs even when an assertion throws, so the live session always ends.
            sensors.StopStressLiveSession();
        }
    }

    [Fact]
    public async Task ProbeErrorOrMissingJsonGivesUnavailableMetrics()
    {
        var sensors = new LiveSensorsService(_paths);
        Environment.SetEnvironmentVariable("OHM_SENSORS_FILE", Path.Combine(_dir, "none.txt"));

        // The sensors file does not exist, so the probe fails and the snapshot carries the error
        // status and a FileNotFoundException note.
        var failed = await sensors.ReadSnapshotAsync();

        // A folder where the probe writes its debug dump ends the probe before its JSON is written.
        var debugPath = Path.Combine(_paths.LogsDir, "LorvoLio_OHMProbe_Debug.txt");
        // File.Delete does nothing when the file is missing; the directory is removed in finally
        // so later probe runs can write the dump again.
        File.Delete(debugPath);
        Directory.CreateDirectory(debugPath);
        SensorSnapshot silent;
        try
        {
            silent = await sensors.ReadSnapshotAsync();
        }
        finally
        {
            Directory.Delete(debugPath);
        }

        Assert.Equal("Ошибка", failed.BackendStatus);
        Assert.Contains(failed.Notes, note => note.Contains("FileNotFoundException"));
        Assert.Equal("OHMProbe не записал данные", silent.BackendStatus);
        foreach (var snapshot in new[] { failed, silent })
        {
            Assert.False(snapshot.CpuTemperature.IsAvailable);
            Assert.False(snapshot.CpuLoad.IsAvailable);
            Assert.False(snapshot.RamUsage.IsAvailable);
            Assert.NotEqual(default, snapshot.Timestamp);
        }
    }

    [Fact]
    public void ValidatorRejectsImplausibleTemperatures()
    {
        Assert.True(SensorReadingValidator.Cpu(67).IsValid);
        // 0 °C is reported as Unreliable rather than valid, a negative GPU reading is invalid, and
        // a drive at 255 gets no value, with the model named in the reason.
        Assert.Equal(SensorReadingState.Unreliable, SensorReadingValidator.Cpu(0).State);
        Assert.False(SensorReadingValidator.Gpu(-12).IsValid);
        var drive = SensorReadingValidator.Drive(255, "Samsung SSD 980");
        Assert.Null(drive.ValueC);
        Assert.Contains("Samsung SSD 980", drive.Reason);

        // FromDisplay parses the comma decimal; an unavailable flag gives Missing, and a dash
        // gives ReadError.
        Assert.Equal(55.5, SensorReadingValidator.FromDisplay("55,5 °C", true, SensorReadingValidator.Cpu).ValueC);
        Assert.Equal(SensorReadingState.Missing, SensorReadingValidator.FromDisplay("55 °C", false, SensorReadingValidator.Cpu).State);
        Assert.Equal(SensorReadingState.ReadError, SensorReadingValidator.FromDisplay("—", true, SensorReadingValidator.Cpu).State);
    }

    [Fact]
    public async Task UserStopEndsTheRunWithAReport()
    {
        using var execution = new StressTestExecutionService(_paths);
        // The helper leaves the run in Running, so the stop comes mid-run.
        await StartRunningAsync(execution, Snapshot(60));

        var stopped = await execution.StopByUserAsync();

        Assert.False(execution.IsRunning);
        Assert.Equal(StressTestRunState.Stopped, stopped.State);
        Assert.Equal("Тест остановлен пользователем", stopped.ResultSummary!.Headline);
        Assert.True(File.Exists(stopped.ReportPath));
    }

    [Fact]
    public async Task QuickRunLoadsRamThroughTheHelperAndReleasesItOnStop()
    {
        // 3.5 GB free: 12 % is below the 0.5 GB floor, and 3 GB stay free for the system.
        var snapshot = Snapshot(60);
        snapshot.RamAvailableGb = 3.5;
        using var execution = new StressTestExecutionService();
        await StartRunningAsync(execution, snapshot);

        var stopped = await execution.StopByUserAsync();

        Assert.Equal("0,5 ГБ", stopped.ResultSummary!.RamLoadAmountText);
        Assert.Equal("не обнаружены", stopped.ResultSummary.RamCheckText);
        Assert.DoesNotContain(stopped.ResultSummary.Recommendations, line => line.StartsWith("RAM-нагрузка", StringComparison.Ordinal));
        var report = File.ReadAllText(stopped.ReportPath);
        Assert.Contains("Объём RAM-нагрузки: 0,50 ГБ", report);
        // Eight RAM blocks were checked before the stop, and the helper ended on its own rather
        // than being killed.
        Assert.Contains("Проверено RAM-блоков: 8", report);
        Assert.Contains("Процесс RAM-нагрузки завершён: да", report);
        Assert.Contains("Helper был принудительно остановлен: нет", report);
        Assert.Contains("Статус helper-процесса: Выделенная память (0,50 ГБ) освобождена", report);

        // A second run stopped at once, before the helper's first result: it had no working
        // phase, and its helper does not stay behind holding memory.
        await execution.StartAsync(ShortQuick, snapshot);
        await execution.StopByUserAsync();

        // Elapsed counts only the working phase, so it is zero here; the loop then waits up to 50
        // × 100 ms for every helper to exit.
        Assert.Equal(TimeSpan.Zero, execution.Elapsed);
        for (var i = 0; i < 50 && RunningHelpers().Length > 0; i++)
        {
            await Task.Delay(100);
        }

        Assert.Empty(RunningHelpers());
    }

    /// <summary>
    /// Reads every process's cmdline under /proc and keeps those naming the helper exe; a process
    /// that exits between listing and reading throws IOException and reads as empty.
    /// </summary>
    private static string[] RunningHelpers() => Directory.GetDirectories("/proc")
        .Select(dir => Path.Combine(dir, "cmdline"))
        .Where(File.Exists)
        .Select(path => { try { return File.ReadAllText(path); } catch (IOException) { return string.Empty; } })
        .Where(line => line.Contains("LorvoLio.StressMemoryWorker.exe", StringComparison.Ordinal))
        .ToArray();

    [Fact]
    public async Task SevenHotReadingsInARowStopTheRun()
    {
        using var execution = new StressTestExecutionService(_paths);
        await StartRunningAsync(execution, Snapshot(60));

        StressExecutionUpdate update = null!;
        // Trace: two hot readings come first, then 99 ends the streak, and the six readings at 101
        // after it make six in a row, so the run is still Running; the next 101 is the seventh and
        // stops it.
        foreach (var temperature in new double[] { 101, 101, 99, 101, 101, 101, 101, 101, 101 })
        {
            update = await execution.ProcessSnapshotAsync(Snapshot(temperature));
        }

        // The cool reading restarted the count, so six hot ones in a row are not yet enough.
        Assert.Equal(StressTestRunState.Running, update.State);
        update = await execution.ProcessSnapshotAsync(Snapshot(101));

        Assert.Equal(StressTestRunState.Stopped, update.State);
        Assert.Equal("Тест остановлен: высокая температура CPU", update.ResultSummary!.Headline);
        Assert.Equal("101,0 °C", update.ResultSummary.CpuMaxTemperatureText);
    }

    /// <summary>
    /// Only CPU temperature and load are set; every other metric keeps its default.
    /// </summary>
    private static SensorSnapshot Snapshot(double cpuTemperature) => new()
    {
        Timestamp = DateTime.Now,
        CpuTemperature = SensorMetric.Available($"{cpuTemperature} °C", cpuTemperature),
        CpuLoad = SensorMetric.Available("70%", 70)
    };

    private static async Task StartRunningAsync(StressTestExecutionService execution, SensorSnapshot snapshot)
    {
        // One minute long, so the run cannot complete while the test drives it; the loop feeds the
        // same snapshot every 100 ms, for up to 30 seconds, until Preparing ends.
        var oneMinute = new StressTestModeDefinition { Id = "quick", Title = "Быстрый", Duration = TimeSpan.FromMinutes(1) };
        var update = await execution.StartAsync(oneMinute, snapshot);
        for (var i = 0; i < 300 && update.State == StressTestRunState.Preparing; i++)
        {
            await Task.Delay(100);
            update = await execution.ProcessSnapshotAsync(snapshot);
        }

        Assert.Equal(StressTestRunState.Running, update.State);
    }
}
