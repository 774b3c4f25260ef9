/*
 * Mutable state objects for a stress-test run: UI progress, a draft of the outcome being built,
 * graph series and snapshots, and a text-only summary for the results screen.
 */
using QuaveMex.App.Services;

namespace QuaveMex.App.Models;

public sealed class StressTestUiState
{
    public StressTestRunState State { get; set; }

    public StressTestModeDefinition? SelectedMode { get; set; }

    /// <summary>
    /// Starts at zero. No range is enforced here for Elapsed or ProgressPercent.
    /// </summary>
    public TimeSpan Elapsed { get; set; } = TimeSpan.Zero;

    public double ProgressPercent { get; set; }
}

public sealed class StressTestOutcomeDraft
{
    public StressTelemetrySummary Telemetry { get; set; } = new();

    public double? MaxDiskTemperatureC { get; set; }

    /// <summary>
    /// Starts as the Russian word for normal; StopReason and HottestDriveName stay empty until they
    /// are set.
    /// </summary>
    public string Status { get; set; } = "нормально";

    public string StopReason { get; set; } = string.Empty;

    public string HottestDriveName { get; set; } = string.Empty;

    public List<string> Recommendations { get; set; } = [];
}

public sealed class StressTestGraphSeries
{
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Get-only, so the list itself cannot be replaced, but points are added to it in place.
    /// </summary>
    public List<double> Points { get; } = [];
}

public sealed class StressTestGraphSnapshot
{
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Each reading is nullable, so a snapshot can record a missing value instead of a zero.
    /// </summary>
    public double? CpuTemperatureC { get; set; }

    public double? GpuTemperatureC { get; set; }

    public double? RamLoadPercent { get; set; }
}

/// <summary>
/// Every metric is stored as preformatted text, so formatting is done before values reach this
/// object.
/// </summary>
public sealed class StressTestResultSummary
{
    public string Headline { get; set; } = string.Empty;

    public string ModeTitle { get; set; } = string.Empty;

    public string PlannedDurationText { get; set; } = string.Empty;

    public string ActualDurationText { get; set; } = string.Empty;

    public string CpuMaxTemperatureText { get; set; } = string.Empty;

    public string CpuAverageTemperatureText { get; set; } = string.Empty;

    public string CpuMaxLoadText { get; set; } = string.Empty;

    public string CpuAverageLoadText { get; set; } = string.Empty;

    public string CpuMaxPowerText { get; set; } = string.Empty;

    public string RamLoadAmountText { get; set; } = string.Empty;

    public string RamMaxLoadText { get; set; } = string.Empty;

    public string RamCheckText { get; set; } = string.Empty;

    public string GpuMaxTemperatureText { get; set; } = string.Empty;

    public string GpuMaxLoadText { get; set; } = string.Empty;

    public string GpuMaxPowerText { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to a sentence saying the GPU was only monitored in this test.
    /// </summary>
    public string GpuModeText { get; set; } = "GPU в этом тесте только мониторился.";

    public string DriveMaxTemperatureText { get; set; } = string.Empty;

    public string DriveWarningText { get; set; } = string.Empty;

    public string ReportPath { get; set; } = string.Empty;

    public List<string> Recommendations { get; set; } = [];
}
