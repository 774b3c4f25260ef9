/*
 * Defines the shapes of one sensor-probe report: a top-level result holds paths, an optional
 * error, notes, flat sensor rows, hardware nodes, and per-area summaries for CPU, GPU, RAM, power
 * rails, fans and diagnostics. The public types are data contracts with explicit member Order, so
 * serialized output lists members in a fixed order. Nullable readings marked EmitDefaultValue =
 * false are left out of the output while null, so a missing reading means no value was set. Two
 * internal classes without contract attributes carry extra debug detail, with mainboard snapshots
 * nested inside the debug info.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;

namespace LorvoLio.OHMProbe
{
    /// <summary>
    /// Root object of one probe run; every nested section and list starts non-null, so callers can
    /// add to them or set their members without null checks.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeResult
    {
        /// <summary>
        /// Kept as a string, so its text format is whatever the code that fills it writes, not a
        /// serializer date format.
        /// </summary>
        [DataMember(Order = 1)]
        public string TimestampUtc { get; set; }

        [DataMember(Order = 2)]
        public string RuntimeDllPath { get; set; }

        [DataMember(Order = 3)]
        public string SensorDumpPath { get; set; }

        /// <summary>
        /// DebugDumpPath and Error are left out of the output while null, whereas the three paths
        /// above have no initializer and are written as null when unset.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string DebugDumpPath { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string Error { get; set; }

        /// <summary>
        /// These initializers run only when the object is built with new; the data contract
        /// serializer does not run them on deserialization, so an input that lacks a list leaves it
        /// null.
        /// </summary>
        [DataMember(Order = 6)]
        public List<string> Notes { get; set; } = new List<string>();

        [DataMember(Order = 7)]
        public List<OhmProbeSensorRow> Rows { get; set; } = new List<OhmProbeSensorRow>();

        [DataMember(Order = 8)]
        public List<OhmProbeHardwareNode> HardwareNodes { get; set; } = new List<OhmProbeHardwareNode>();

        /// <summary>
        /// The summary sections below hold chosen readings, while Rows above holds the raw readings
        /// they can be picked from.
        /// </summary>
        [DataMember(Order = 9)]
        public OhmProbeCpu Cpu { get; set; } = new OhmProbeCpu();

        [DataMember(Order = 10)]
        public OhmProbeGpu Gpu { get; set; } = new OhmProbeGpu();

        [DataMember(Order = 11)]
        public OhmProbeRam Ram { get; set; } = new OhmProbeRam();

        [DataMember(Order = 12)]
        public OhmProbePower Power { get; set; } = new OhmProbePower();

        [DataMember(Order = 13)]
        public OhmProbeFans Fans { get; set; } = new OhmProbeFans();

        [DataMember(Order = 14)]
        public OhmProbeDiagnostics Diagnostics { get; set; } = new OhmProbeDiagnostics();
    }

    /// <summary>
    /// One hardware item, identified by Path, with the number of sensors counted under it.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeHardwareNode
    {
        [DataMember(Order = 1)]
        public string Path { get; set; }

        [DataMember(Order = 2)]
        public string HardwareType { get; set; }

        [DataMember(Order = 3)]
        public string HardwareName { get; set; }

        [DataMember(Order = 4)]
        public int SensorCount { get; set; }
    }

    /// <summary>
    /// One raw reading, carrying its hardware's path, type and name so each row can be read without
    /// the node list.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeSensorRow
    {
        [DataMember(Order = 1)]
        public string HardwarePath { get; set; }

        [DataMember(Order = 2)]
        public string HardwareType { get; set; }

        [DataMember(Order = 3)]
        public string HardwareName { get; set; }

        [DataMember(Order = 4)]
        public string SensorType { get; set; }

        [DataMember(Order = 5)]
        public string Name { get; set; }

        /// <summary>
        /// Unlike the summary readings, this nullable has no EmitDefaultValue = false, so a missing
        /// value is written as an explicit null instead of being dropped.
        /// </summary>
        [DataMember(Order = 6)]
        public double? Value { get; set; }
    }

    /// <summary>
    /// CPU summary; unit suffixes in the names (C, MHz, W) give the expected unit of each reading.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeCpu
    {
        [DataMember(Order = 1)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// TemperatureC is kept apart from the package and CCD readings, and TemperatureSource
        /// records, as text, where the value came from.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double? TemperatureC { get; set; }

        /// <summary>
        /// Source strings start empty rather than null, so they are written even when no reading
        /// was found.
        /// </summary>
        [DataMember(Order = 3)]
        public string TemperatureSource { get; set; } = string.Empty;

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public double? PackageTemperatureC { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public double? CcdTemperatureC { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public double? LoadPercent { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public double? ClockMHz { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public double? PackagePowerW { get; set; }

        /// <summary>
        /// Text naming where PackagePowerW came from; empty when no source was recorded.
        /// </summary>
        [DataMember(Order = 9)]
        public string PowerSource { get; set; } = string.Empty;
    }

    /// <summary>
    /// GPU summary in the same pattern as the CPU one: nullable readings that drop out when unset,
    /// plus text sources for temperature and power.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeGpu
    {
        [DataMember(Order = 1)]
        public string Name { get; set; } = string.Empty;

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double? TemperatureC { get; set; }

        [DataMember(Order = 3)]
        public string TemperatureSource { get; set; } = string.Empty;

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public double? LoadPercent { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public double? MemoryUsedMB { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public double? MemoryTotalMB { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public double? PowerW { get; set; }

        [DataMember(Order = 8)]
        public string PowerSource { get; set; } = string.Empty;

        /// <summary>
        /// The GPU fan is given as both RPM and percent, each optional on its own.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public double? FanRpm { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public double? FanPercent { get; set; }
    }

    /// <summary>
    /// RAM figures; each is optional on its own, so TotalGB is not derived here from UsedGB plus
    /// AvailableGB.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeRam
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public double? LoadPercent { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double? UsedGB { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public double? AvailableGB { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public double? TotalGB { get; set; }
    }

    /// <summary>
    /// Voltage readings; each member is omitted from output while it holds no value.
    /// </summary>
    [DataContract]
    public sealed class OhmProbePower
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public double? Line12V { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double? Line5V { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public double? Line33V { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public double? Vcore { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public double? SoC { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public double? DRAM { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public double? GpuCoreVoltage { get; set; }
    }

    /// <summary>
    /// Fan speeds in RPM for fixed slots; GpuFanRpm repeats the GPU section's field so all fans can
    /// be read in one place.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeFans
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public double? CpuFanRpm { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double? SystemFan1Rpm { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public double? SystemFan2Rpm { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public double? SystemFan3Rpm { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public double? GpuFanRpm { get; set; }
    }

    /// <summary>
    /// State of the probe run; unlike the summary sections, its counters and flags are plain values
    /// that are always written, so 0 or false shows up explicitly.
    /// </summary>
    [DataContract]
    public sealed class OhmProbeDiagnostics
    {
        [DataMember(Order = 1)]
        public string BackendName { get; set; } = "OHMProbe";

        /// <summary>
        /// Default status text that stays in place until the probing code writes another status.
        /// </summary>
        [DataMember(Order = 2)]
        public string BackendStatus { get; set; } = "Нет данных";

        /// <summary>
        /// Raw counts, taken before any filtering into the summary sections.
        /// </summary>
        [DataMember(Order = 3)]
        public int RawHardwareCount { get; set; }

        [DataMember(Order = 4)]
        public int RawSensorCount { get; set; }

        [DataMember(Order = 5)]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Tells whether the probe ran elevated; the readings that appear can depend on it.
        /// </summary>
        [DataMember(Order = 6)]
        public bool IsAdministrator { get; set; }

        [DataMember(Order = 7)]
        public string WorkingDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Flags for which hardware groups were switched on, kept next to MainboardFound so a
        /// missing board can be told apart from a disabled group.
        /// </summary>
        [DataMember(Order = 8)]
        public bool CpuEnabled { get; set; }

        [DataMember(Order = 9)]
        public bool GpuEnabled { get; set; }

        [DataMember(Order = 10)]
        public bool RamEnabled { get; set; }

        [DataMember(Order = 11)]
        public bool MainboardEnabled { get; set; }

        [DataMember(Order = 12)]
        public bool FanControllerEnabled { get; set; }

        [DataMember(Order = 13)]
        public bool HddEnabled { get; set; }

        /// <summary>
        /// SuperIoFound and the mainboard counts below say whether board-level sensors were reached
        /// at all.
        /// </summary>
        [DataMember(Order = 14)]
        public bool MainboardFound { get; set; }

        [DataMember(Order = 15)]
        public string ProcessArchitecture { get; set; } = string.Empty;

        [DataMember(Order = 16)]
        public string HelperDirectory { get; set; } = string.Empty;

        [DataMember(Order = 17)]
        public string AppDirectory { get; set; } = string.Empty;

        [DataMember(Order = 18)]
        public string RuntimeDllPath { get; set; } = string.Empty;

        [DataMember(Order = 19)]
        public int MainboardSensorCount { get; set; }

        [DataMember(Order = 20)]
        public int MainboardSubHardwareCount { get; set; }

        [DataMember(Order = 21)]
        public bool SuperIoFound { get; set; }
    }

    /// <summary>
    /// Debug data without contract attributes, so it is not part of the result contract; it holds
    /// file-presence checks, directory listings and captured exception text.
    /// </summary>
    internal sealed class OhmProbeDebugInfo
    {
        public bool IsAdministrator { get; set; }
        public string AppDirectory { get; set; } = string.Empty;
        public string HelperDirectory { get; set; } = string.Empty;
        public string WorkingDirectory { get; set; } = string.Empty;
        public string OhmRuntimeDirectory { get; set; } = string.Empty;
        public string ProcessArchitecture { get; set; } = string.Empty;
        public bool OpenHardwareMonitorExePresent { get; set; }
        public bool OpenHardwareMonitorLibPresent { get; set; }
        public bool WinRing0x64Present { get; set; }
        public bool WinRing0Present { get; set; }
        /// <summary>
        /// File names seen next to the helper and in the runtime directory, kept to show which
        /// files were in place at run time.
        /// </summary>
        public List<string> HelperNeighborFiles { get; set; } = new List<string>();
        public List<string> OhmRuntimeFiles { get; set; } = new List<string>();
        public List<string> ComputerConfigurationLines { get; set; } = new List<string>();
        /// <summary>
        /// One entry per mainboard looked at, each with its own update error and reflected member
        /// lists.
        /// </summary>
        public List<MainboardDebugSnapshot> MainboardSnapshots { get; set; } = new List<MainboardDebugSnapshot>();
        public string OpenHardwareMonitorExeProbeResult { get; set; } = string.Empty;
        public string FatalException { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-mainboard debug record combining counts, the runtime type name and lists of member names
    /// gathered for inspection.
    /// </summary>
    internal sealed class MainboardDebugSnapshot
    {
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string HardwareType { get; set; } = string.Empty;
        public string RuntimeType { get; set; } = string.Empty;
        public int SensorCount { get; set; }
        public int SubHardwareCount { get; set; }
        /// <summary>
        /// Exception text from updating this board; empty means no exception was recorded.
        /// </summary>
        public string UpdateException { get; set; } = string.Empty;
        public bool SuperIoFound { get; set; }
        /// <summary>
        /// Names of public properties, instance fields and matched field hits, stored as plain
        /// strings.
        /// </summary>
        public List<string> PublicProperties { get; set; } = new List<string>();
        public List<string> InstanceFields { get; set; } = new List<string>();
        public List<string> InterestingFieldHits { get; set; } = new List<string>();
    }
}
