/*
 * Defines the shapes of live sensor data. A snapshot holds CPU, GPU, RAM, fan, voltage and disk
 * metrics with backend info and per-disk entries. Timed stress samples hold plain nullable
 * numbers, and a summary holds ranges and peaks over such values. Snapshot metrics are
 * SensorMetric objects, so each carries display text, a percent and availability, whereas samples
 * and summaries keep raw doubles. Two computed properties on the snapshot report whether any fan
 * or disk temperature data exists.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services;

public sealed class SensorSnapshot
{
    public DateTime Timestamp { get; set; }
    public string CpuName { get; set; } = "CPU";
    public string GpuName { get; set; } = "GPU";

    /// <summary>
    /// Every metric starts as an Unavailable placeholder, so no property is null before filling.
    /// Only CpuTemperature gets its own detail text, saying an exact CPU sensor is not yet
    /// available.
    /// </summary>
    public SensorMetric CpuTemperature { get; set; } = SensorMetric.Unavailable("нет данных", "Точный датчик CPU пока недоступен.");
    public SensorMetric CpuLoad { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric CpuClock { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric CpuPackagePower { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");

    public SensorMetric GpuTemperature { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuLoad { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuMemory { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuPower { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");

    public SensorMetric RamUsage { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric RamFrequency { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");

    /// <summary>
    /// Fans is a separate aggregate metric that HasAnyFanData does not consult.
    /// </summary>
    public SensorMetric Fans { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric CpuFan { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric SystemFan1 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric SystemFan2 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric SystemFan3 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuFanRpm { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuFanPercent { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");

    public SensorMetric Voltage12 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric Voltage5 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric Voltage33 { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric Vcore { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric SoCVoltage { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric DramVoltage { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric GpuCoreVoltage { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");

    public SensorMetric SystemTemperature { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public string ExtraVoltageSummary { get; set; } = string.Empty;
    public string ExtraVoltageDetails { get; set; } = string.Empty;

    /// <summary>
    /// The RAM sizes are non-nullable and default to 0, so an unfilled snapshot reports 0 GB rather
    /// than no data.
    /// </summary>
    public double RamUsedGb { get; set; }
    public double RamAvailableGb { get; set; }
    public double RamTotalGb { get; set; }
    public string DiskTemperatureSummary { get; set; } = "нет данных";
    public string DiskTemperatureDetails { get; set; } = string.Empty;
    /// <summary>
    /// Null when no disk temperature is known, unlike DiskTemperatureSummary, which defaults to the
    /// no-data text.
    /// </summary>
    public double? MaxDiskTemperatureC { get; set; }
    /// <summary>
    /// Get-only lists: callers add entries to the existing instances and cannot replace them.
    /// </summary>
    public List<DiskSensorSnapshot> Disks { get; } = new();
    public List<string> Notes { get; } = new();

    public string SensorDumpPath { get; set; } = string.Empty;
    public int RawHardwareCount { get; set; }
    public int RawSensorCount { get; set; }

    /// <summary>
    /// Same default backend name as OhmProbeDiagnostics, but the default status here is a no-data
    /// text rather than not-started.
    /// </summary>
    public string BackendName { get; set; } = "OHMProbe";
    public string BackendStatus { get; set; } = "Нет данных";

    /// <summary>
    /// True when any of the six per-fan metrics is available, so a snapshot holding only
    /// placeholders gives false.
    /// </summary>
    public bool HasAnyFanData =>
        CpuFan.IsAvailable ||
        SystemFan1.IsAvailable ||
        SystemFan2.IsAvailable ||
        SystemFan3.IsAvailable ||
        GpuFanRpm.IsAvailable ||
        GpuFanPercent.IsAvailable;

    /// <summary>
    /// False for an empty Disks list; one disk with an available temperature is enough, whatever
    /// its Wear.
    /// </summary>
    public bool HasDiskTemperatures
    {
        get { return Disks.Any(d => d.Temperature.IsAvailable); }
    }
}

public sealed class DiskSensorSnapshot
{
    public string Name { get; set; } = "Накопитель";
    public string Device { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public SensorMetric Temperature { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
    public SensorMetric Wear { get; set; } = SensorMetric.Unavailable("нет данных", "Нет данных.");
}

/// <summary>
/// One timed set of raw readings, where a null value marks a reading that was not captured and
/// keeps it apart from a real zero.
/// </summary>
public sealed class StressTelemetrySample
{
    public DateTime Timestamp { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? CpuClockMHz { get; set; }
    public double? CpuPackagePowerW { get; set; }
    public double? CpuLoadPercent { get; set; }
    public double? GpuTemperatureC { get; set; }
    public double? GpuLoadPercent { get; set; }
    public double? GpuPowerW { get; set; }
    public double? RamUsedGb { get; set; }
    public double? RamLoadPercent { get; set; }
    public double? MaxDiskTemperatureC { get; set; }
    public string HottestDriveName { get; set; } = string.Empty;
    public double? HottestDriveTemperatureC { get; set; }
}

/// <summary>
/// CPU load uses MetricPeak, which has no minimum, while the other metrics use MetricRange. Disk
/// temperature is a single nullable maximum.
/// </summary>
public sealed class StressTelemetrySummary
{
    public MetricRange CpuTemperature { get; set; } = new();
    public MetricRange CpuClock { get; set; } = new();
    public MetricRange CpuPackagePower { get; set; } = new();
    public MetricPeak CpuLoad { get; set; } = new();
    public MetricRange GpuTemperature { get; set; } = new();
    public MetricRange GpuPower { get; set; } = new();
    public MetricRange RamUsed { get; set; } = new();
    public MetricRange RamLoad { get; set; } = new();
    public double? MaxDiskTemperatureC { get; set; }
}

/// <summary>
/// Each bound is nullable, so a freshly created range reads as having no values.
/// </summary>
public sealed class MetricRange
{
    public double? Min { get; set; }
    public double? Avg { get; set; }
    public double? Max { get; set; }
}

public sealed class MetricPeak
{
    public double? Avg { get; set; }
    public double? Max { get; set; }
}
