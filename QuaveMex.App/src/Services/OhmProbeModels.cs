/*
 * Mutable data holders for one hardware probe run. A result carries a timestamp, an error, file
 * paths, notes and raw sensor rows. It also holds per-area values for CPU, GPU, RAM, power rails
 * and fans, plus backend diagnostics. Every nested object and list is created up front. A fresh
 * result can therefore be read without null checks, except on Error and the nullable readings.
 */
using System.Collections.Generic;

namespace QuaveMex.App.Services;

public sealed class OhmProbeResult
{
    public string TimestampUtc { get; set; } = string.Empty;
    /// <summary>
    /// Null until an error is set, while the other strings default to empty.
    /// </summary>
    public string? Error { get; set; }
    public string RuntimeDllPath { get; set; } = string.Empty;
    public string SensorDumpPath { get; set; } = string.Empty;
    public List<string> Notes { get; set; } = new();
    /// <summary>
    /// Each row identifies a sensor by hardware path, type and name. Value stays null when no
    /// reading was recorded, which keeps it distinct from a reading of zero.
    /// </summary>
    public List<OhmProbeSensorRow> Rows { get; set; } = new();

    public OhmProbeCpu Cpu { get; set; } = new();
    public OhmProbeGpu Gpu { get; set; } = new();
    public OhmProbeRam Ram { get; set; } = new();
    public OhmProbePower Power { get; set; } = new();
    public OhmProbeFans Fans { get; set; } = new();
    public OhmProbeDiagnostics Diagnostics { get; set; } = new();
}

public sealed class OhmProbeSensorRow
{
    public string HardwarePath { get; set; } = string.Empty;
    public string HardwareType { get; set; } = string.Empty;
    public string HardwareName { get; set; } = string.Empty;
    public string SensorType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double? Value { get; set; }
}

public sealed class OhmProbeCpu
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The readings are nullable, so an absent sensor is not mistaken for 0 °C.
    /// </summary>
    public double? TemperatureC { get; set; }
    public double? PackageTemperatureC { get; set; }
    public double? CcdTemperatureC { get; set; }
    public string TemperatureSource { get; set; } = string.Empty;
    public double? LoadPercent { get; set; }
    public double? ClockMHz { get; set; }
    public double? PackagePowerW { get; set; }
    public string PowerSource { get; set; } = string.Empty;
}

public sealed class OhmProbeGpu
{
    public string Name { get; set; } = string.Empty;
    public double? TemperatureC { get; set; }
    public string TemperatureSource { get; set; } = string.Empty;
    public double? LoadPercent { get; set; }
    public double? MemoryUsedMB { get; set; }
    public double? MemoryTotalMB { get; set; }
    public double? PowerW { get; set; }
    public string PowerSource { get; set; } = string.Empty;
    public double? FanRpm { get; set; }
    public double? FanPercent { get; set; }
}

public sealed class OhmProbeRam
{
    public double? LoadPercent { get; set; }
    public double? UsedGB { get; set; }
    public double? AvailableGB { get; set; }
    public double? TotalGB { get; set; }
}

public sealed class OhmProbePower
{
    public double? Line12V { get; set; }
    public double? Line5V { get; set; }
    public double? Line33V { get; set; }
    public double? Vcore { get; set; }
    public double? SoC { get; set; }
    public double? DRAM { get; set; }
    public double? GpuCoreVoltage { get; set; }
}

public sealed class OhmProbeFans
{
    public double? CpuFanRpm { get; set; }
    public double? SystemFan1Rpm { get; set; }
    public double? SystemFan2Rpm { get; set; }
    public double? SystemFan3Rpm { get; set; }
    public double? GpuFanRpm { get; set; }
}

public sealed class OhmProbeDiagnostics
{
    /// <summary>
    /// These defaults describe a probe that has not run: the backend name is set, the status is a
    /// not-started text and both counts are zero.
    /// </summary>
    public string BackendName { get; set; } = "OHMProbe";
    public string BackendStatus { get; set; } = "Не запускался";
    public int RawHardwareCount { get; set; }
    public int RawSensorCount { get; set; }
    /// <summary>
    /// Holds diagnostic messages apart from the result's Notes list.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}
