/*
 * Runs the Open Hardware Monitor library in-process through reflection, walks every hardware node
 * and sensor it exposes, and writes a text sensor dump, a debug report and a JSON result. Main
 * resolves the paths, loads the library from the application's runtime folder, enables each
 * hardware group, calls Open, traverses the Hardware/SubHardware tree with Update on each node,
 * and finally calls Close. TraverseHardware fills the shared OhmProbeResult rows and node list and
 * the OhmProbeDebugInfo mainboard snapshots. Normalize then builds CPU, GPU, RAM, voltage and fan
 * summaries from those rows by keyword matching. An exception in that sequence becomes an error
 * dump and exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;

namespace LorvoLio.OHMProbe
{
    internal static class Program
    {
        /// <summary>
        /// Lowercase substrings looked for in member names, field type names and formatted values
        /// while a mainboard snapshot is taken. They must stay lowercase, because
        /// ContainsInterestingToken lowercases its input and then does a case-sensitive Contains.
        /// Matching is by substring, so a short token such as "ec" matches any text that holds
        /// those two letters in a row.
        /// </summary>
        private static readonly string[] InterestingMainboardFieldTokens =
        {
            "superio",
            "super i/o",
            "lpc",
            "lpcio",
            "embedded",
            "ec",
            "ring0",
            "nuvoton",
            "ite",
            "f718",
            "it86",
            "winring"
        };

        /// <summary>
        /// Returns 0 when result.Error is still blank and 1 after an exception is caught below. The
        /// debug dump and the JSON file are written on both paths.
        /// </summary>
        private static int Main(string[] args)
        {
            Dictionary<string, string> options = ParseArgs(args);
            string appDir = GetOption(options, "--app-dir");
            // GetOption returns empty for a missing option. ParseArgs stores empty for an option
            // given with no value, so a bare "--app-dir" also falls back to the inferred
            // directory.
            if (string.IsNullOrWhiteSpace(appDir))
            {
                appDir = InferAppDirectory();
            }

            string logsDir = Path.Combine(appDir, "logs");
            // The default dump, JSON and debug files go into this folder. Only WriteJson creates
            // its own target folder, so a custom --dump-path or --debug-path must point into a
            // folder that already exists.
            Directory.CreateDirectory(logsDir);

            string dumpPath = GetOption(options, "--dump-path");
            if (string.IsNullOrWhiteSpace(dumpPath))
            {
                dumpPath = Path.Combine(logsDir, "LorvoLio_OHMProbe_Raw_Dump.txt");
            }

            string jsonPath = GetOption(options, "--json-path");
            if (string.IsNullOrWhiteSpace(jsonPath))
            {
                jsonPath = Path.Combine(logsDir, "LorvoLio_OHMProbe_Sensors.json");
            }

            string debugPath = GetOption(options, "--debug-path");
            if (string.IsNullOrWhiteSpace(debugPath))
            {
                debugPath = Path.Combine(logsDir, "LorvoLio_OHMProbe_Debug.txt");
            }

            // The "O" format gives a round-trip ISO 8601 UTC timestamp that does not depend on the
            // machine's culture.
            OhmProbeResult result = new OhmProbeResult
            {
                TimestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                SensorDumpPath = dumpPath,
                DebugDumpPath = debugPath
            };

            OhmProbeDebugInfo debugInfo = new OhmProbeDebugInfo
            {
                AppDirectory = appDir,
                HelperDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                WorkingDirectory = Environment.CurrentDirectory,
                IsAdministrator = IsRunningAsAdministrator(),
                ProcessArchitecture = Environment.Is64BitProcess ? "x64" : "x86"
            };

            // These values are copied into result.Diagnostics so that they reach the JSON file.
            // debugInfo itself only feeds the debug text file.
            result.Diagnostics.WorkingDirectory = debugInfo.WorkingDirectory;
            result.Diagnostics.IsAdministrator = debugInfo.IsAdministrator;
            result.Diagnostics.ProcessArchitecture = debugInfo.ProcessArchitecture;
            result.Diagnostics.HelperDirectory = debugInfo.HelperDirectory;
            result.Diagnostics.AppDirectory = debugInfo.AppDirectory;

            try
            {
                // The helper folder is listed before the library is loaded, so the debug dump
                // still shows it when loading fails.
                debugInfo.HelperNeighborFiles = SafeEnumerateFiles(debugInfo.HelperDirectory);
                // This call records the runtime folder listing and the file-presence flags in
                // debugInfo before it can throw, so WriteDebugDump reports them even when the
                // library is missing.
                Assembly asm = LoadOpenHardwareMonitorAssembly(appDir, debugInfo);
                result.RuntimeDllPath = asm.Location;
                result.Diagnostics.RuntimeDllPath = result.RuntimeDllPath;
                result.Diagnostics.BackendName = "Open Hardware Monitor 0.9.6";
                result.Diagnostics.BackendStatus = "Запуск helper-процесса";

                // GetType with throwOnError set to true throws when the type is missing instead of
                // returning null. The null check below guards the result of CreateInstance.
                object computer = Activator.CreateInstance(asm.GetType("OpenHardwareMonitor.Hardware.Computer", true));
                if (computer == null)
                {
                    throw new InvalidOperationException("Не удалось создать OpenHardwareMonitor.Hardware.Computer.");
                }

                // SetBool tries each property name in the order given. The stored flag is the
                // value read back after the write, and it is false when no name matched a writable
                // bool property or when the write threw.
                result.Diagnostics.CpuEnabled = SetBool(computer, true, "CPUEnabled", "IsCpuEnabled");
                result.Diagnostics.GpuEnabled = SetBool(computer, true, "GPUEnabled", "IsGpuEnabled");
                result.Diagnostics.RamEnabled = SetBool(computer, true, "RAMEnabled", "IsMemoryEnabled", "MemoryEnabled");
                result.Diagnostics.MainboardEnabled = SetBool(computer, true, "MainboardEnabled", "IsMotherboardEnabled", "MotherboardEnabled");
                result.Diagnostics.FanControllerEnabled = SetBool(computer, true, "FanControllerEnabled", "IsControllerEnabled", "ControllerEnabled");
                result.Diagnostics.HddEnabled = SetBool(computer, true, "HDDEnabled", "IsStorageEnabled", "StorageEnabled");
                // Read after the Enabled flags are set and before Open, so these lines show the
                // configuration that Open receives.
                debugInfo.ComputerConfigurationLines = CaptureComputerConfiguration(computer);

                // Open runs before the inner try. If Open itself throws, Close is not called, and
                // the outer catch records the error.
                Invoke(computer, "Open");
                try
                {
                    // GetEnumerable drops null entries, so the index i in "Computer[i]" counts
                    // only the non-null hardware items.
                    List<object> hardwareList = GetEnumerable(GetProperty(computer, "Hardware")).ToList();
                    result.Diagnostics.RawHardwareCount = hardwareList.Count;

                    for (int i = 0; i < hardwareList.Count; i++)
                    {
                        TraverseHardware(hardwareList[i], result, debugInfo, "Computer[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }

                    // Taken before Normalize, this counts every sensor row, including rows whose
                    // Value is null.
                    result.Diagnostics.RawSensorCount = result.Rows.Count;
                    Normalize(result);
                    // Snapshots cover every node that IsMainboardHardware accepts, and SuperIO
                    // sub-hardware is one of them. The counts are maxima, not sums: a board with 0
                    // sensors and 1 sub-hardware plus a child with 14 sensors and none gives 14
                    // sensors and 1 sub-hardware.
                    List<MainboardDebugSnapshot> mainboards = debugInfo.MainboardSnapshots.ToList();
                    result.Diagnostics.MainboardFound = mainboards.Count > 0;
                    result.Diagnostics.MainboardSensorCount = mainboards.Count > 0 ? mainboards.Max(x => x.SensorCount) : 0;
                    result.Diagnostics.MainboardSubHardwareCount = mainboards.Count > 0 ? mainboards.Max(x => x.SubHardwareCount) : 0;
                    result.Diagnostics.SuperIoFound = mainboards.Any(x => x.SuperIoFound);
                    if (!result.Diagnostics.MainboardFound)
                    {
                        result.Diagnostics.Warnings.Add("Mainboard hardware not found by OHMProbe.");
                        result.Diagnostics.Warnings.Add("Проверены все Hardware и SubHardware после Computer.Open() и рекурсивного Update().");
                    }

                    if (result.Diagnostics.MainboardFound && !result.Diagnostics.SuperIoFound)
                    {
                        result.Diagnostics.Warnings.Add("Mainboard найден, но SuperIO не создан или не раскрыт как SubHardware.");
                    }

                    // "OK" depends only on at least one row existing, even if every row's Value is
                    // null.
                    result.Diagnostics.BackendStatus = result.Rows.Count > 0 ? "OK" : "Датчики не найдены";
                    result.Notes.Add(string.Format(CultureInfo.InvariantCulture, "OHMProbe: hardware={0}, sensors={1}, runtime={2}.",
                        result.Diagnostics.RawHardwareCount,
                        result.Diagnostics.RawSensorCount,
                        Path.GetFileName(result.RuntimeDllPath)));

                    // Written inside the try after the status and all warnings are set, so the
                    // dump shows the final state. If anything above throws, the catch writes an
                    // error dump to the same path instead.
                    WriteRawDump(result, dumpPath);
                }
                finally
                {
                    // Runs whenever Open has returned, including when traversal, normalization or
                    // dump writing throws.
                    Invoke(computer, "Close");
                }
            }
            catch (Exception ex)
            {
                // The catch covers library loading, object creation, Open, traversal,
                // normalization and the raw dump. A non-blank Error is what makes Main return 1.
                result.Error = ex.ToString();
                result.Diagnostics.BackendStatus = "Ошибка";
                result.Diagnostics.Warnings.Add("OHMProbe завершился с ошибкой: " + ex.Message);
                debugInfo.FatalException = ex.ToString();
                WriteErrorDump(result, dumpPath, ex);
            }

            // These run after the try/catch on both the success and failure paths. They are not
            // inside it, so their own exceptions are not recorded in result.Error.
            WriteDebugDump(debugPath, result, debugInfo);
            WriteJson(jsonPath, result);
            return string.IsNullOrWhiteSpace(result.Error) ? 0 : 1;
        }

        /// <summary>
        /// Each Normalize step reads the same rows list on its own and fills its own summary
        /// object. Their order only affects the order of warnings. The two temperature checks run
        /// last because they inspect what NormalizeCpu and NormalizeGpu produced.
        /// </summary>
        private static void Normalize(OhmProbeResult result)
        {
            List<OhmProbeSensorRow> rows = result.Rows;
            NormalizeCpu(result.Cpu, rows, result.Diagnostics.Warnings);
            NormalizeGpu(result.Gpu, rows, result.Diagnostics.Warnings);
            NormalizeRam(result.Ram, rows, result.Diagnostics.Warnings);
            NormalizePower(result.Power, rows);
            NormalizeFans(result.Fans, rows);

            if (!result.Cpu.TemperatureC.HasValue)
            {
                result.Diagnostics.Warnings.Add("Температура CPU не найдена в OHM raw dump.");
            }

            if (!result.Gpu.TemperatureC.HasValue)
            {
                result.Diagnostics.Warnings.Add("Температура GPU не найдена в OHM raw dump.");
            }
        }

        private static void NormalizeCpu(OhmProbeCpu cpu, List<OhmProbeSensorRow> rows, List<string> warnings)
        {
            List<OhmProbeSensorRow> cpuRows = rows.Where(IsCpuRow).ToList();
            // The CPU name is the HardwareName of the first CPU row that has a non-blank name, or
            // empty when there is none.
            cpu.Name = cpuRows.Select(r => r.HardwareName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

            // The hottest CCD temperature wins. For example, CCD1 = 55 and CCD2 = 61 gives 61,
            // which also becomes the main TemperatureC.
            OhmProbeSensorRow ccd = cpuRows
                .Where(r => IsSensorType(r, "Temperature") && r.Value.HasValue && r.Name.IndexOf("CCD", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(r => r.Value.Value)
                .FirstOrDefault();
            if (ccd != null)
            {
                cpu.CcdTemperatureC = ccd.Value;
                cpu.TemperatureC = ccd.Value;
                cpu.TemperatureSource = ccd.Name;
            }

            // This takes the first temperature row, in traversal order, whose name contains any of
            // these words, including Tdie or Tctl. It is always stored as PackageTemperatureC, but
            // it becomes TemperatureC only when no CCD row was found.
            OhmProbeSensorRow package = cpuRows.FirstOrDefault(r => IsSensorType(r, "Temperature") && r.Value.HasValue && ContainsAny(r.Name, "Package", "CPU Package", "Tdie", "Tctl"));
            if (package != null)
            {
                cpu.PackageTemperatureC = package.Value;
                if (!cpu.TemperatureC.HasValue)
                {
                    cpu.TemperatureC = package.Value;
                    cpu.TemperatureSource = package.Name;
                }
            }

            // PickSensor gives priority to keyword order over row order, so a "CPU Total" row
            // beats an earlier "Total CPU Usage" row.
            OhmProbeSensorRow load = PickSensor(cpuRows, "Load", "CPU Total", "Total CPU Usage", "CPU Total Usage");
            if (load != null)
            {
                cpu.LoadPercent = load.Value;
            }

            // Only positive clocks are kept, and the highest one is reported. For example, cores
            // at 3600 and 4450 plus an "Average" of 3900 give 4450.
            List<OhmProbeSensorRow> coreClocks = cpuRows.Where(r => IsSensorType(r, "Clock") && r.Value.HasValue && r.Value.Value > 0 && ContainsAny(r.Name, "CPU Core", "Core #", "Average")).ToList();
            if (coreClocks.Count > 0)
            {
                cpu.ClockMHz = coreClocks.Max(r => r.Value.Value);
            }

            // This prefers a Power row named "CPU Package", then any Power row containing
            // "Package".
            OhmProbeSensorRow power = PickSensor(cpuRows, "Power", "CPU Package", "Package");
            if (power != null)
            {
                cpu.PackagePowerW = power.Value;
                cpu.PowerSource = power.Name;
            }

            // Warns when the package reading is missing but a CCD reading stands in for the CPU
            // temperature.
            if (!cpu.PackageTemperatureC.HasValue && cpu.CcdTemperatureC.HasValue)
            {
                warnings.Add("CPU Package не найден, используется CPU CCD.");
            }
        }

        private static void NormalizeGpu(OhmProbeGpu gpu, List<OhmProbeSensorRow> rows, List<string> warnings)
        {
            // Rows are chosen by hardware type or vendor words, so a row can also pass IsCpuRow,
            // for example when a name contains both "Ryzen" and "Radeon".
            List<OhmProbeSensorRow> gpuRows = rows.Where(IsGpuRow).ToList();
            gpu.Name = gpuRows.Select(r => r.HardwareName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

            // "GPU Core" is tried before "GPU Temperature", whatever order the rows are in.
            OhmProbeSensorRow temp = PickSensor(gpuRows, "Temperature", "GPU Core", "GPU Temperature");
            if (temp != null)
            {
                gpu.TemperatureC = temp.Value;
                gpu.TemperatureSource = temp.Name;
            }

            // The "GPU Core" load is preferred, and a "D3D 3D" load is used only when no core load
            // exists.
            OhmProbeSensorRow load = PickSensor(gpuRows, "Load", "GPU Core", "D3D 3D");
            if (load != null)
            {
                gpu.LoadPercent = load.Value;
            }

            // Both memory values come from SmallData sensors and are stored as read, with no unit
            // conversion.
            OhmProbeSensorRow memUsed = PickSensor(gpuRows, "SmallData", "GPU Memory Used");
            OhmProbeSensorRow memTotal = PickSensor(gpuRows, "SmallData", "GPU Memory Total");
            if (memUsed != null)
            {
                gpu.MemoryUsedMB = memUsed.Value;
            }

            if (memTotal != null)
            {
                gpu.MemoryTotalMB = memTotal.Value;
            }

            OhmProbeSensorRow power = PickSensor(gpuRows, "Power", "GPU Power", "Board Power");
            if (power != null)
            {
                gpu.PowerW = power.Value;
                gpu.PowerSource = power.Name;
            }

            // The first keyword, "GPU", already matches any GPU-row fan whose name contains it. A
            // reading of 0 leaves FanRpm null.
            OhmProbeSensorRow fanRpm = PickSensor(gpuRows, "Fan", "GPU", "GPU Fan");
            if (fanRpm != null && fanRpm.Value > 0)
            {
                gpu.FanRpm = fanRpm.Value;
            }

            // The fan percentage comes from a Control sensor and, like the RPM, is kept only when
            // it is above 0.
            OhmProbeSensorRow fanPercent = PickSensor(gpuRows, "Control", "GPU Fan", "Fan");
            if (fanPercent != null && fanPercent.Value > 0)
            {
                gpu.FanPercent = fanPercent.Value;
            }

            // Warns when either the used or the total VRAM value is missing, even if the other one
            // was found.
            if (!gpu.MemoryUsedMB.HasValue || !gpu.MemoryTotalMB.HasValue)
            {
                warnings.Add("OHM не вернул полный объём VRAM.");
            }
        }

        private static void NormalizeRam(OhmProbeRam ram, List<OhmProbeSensorRow> rows, List<string> warnings)
        {
            // All three tests are case-insensitive substring checks, so any hardware type or name
            // containing "memory" or "ram" in any case counts as RAM.
            List<OhmProbeSensorRow> ramRows = rows.Where(r =>
                r.HardwareType.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.HardwareName.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.HardwareName.IndexOf("RAM", StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            OhmProbeSensorRow load = PickSensor(ramRows, "Load", "Memory", "Physical Memory Load");
            if (load != null)
            {
                ram.LoadPercent = load.Value;
            }

            // Used and available memory both come from Data sensors, and the two values are later
            // added together.
            OhmProbeSensorRow used = PickSensor(ramRows, "Data", "Used Memory");
            OhmProbeSensorRow available = PickSensor(ramRows, "Data", "Available Memory");
            if (used != null)
            {
                ram.UsedGB = used.Value;
            }

            if (available != null)
            {
                ram.AvailableGB = available.Value;
            }

            // The total is derived only when both parts exist. For example, 6.2 used plus 9.8
            // available gives a TotalGB of 16.0, and if either part is missing a warning is added
            // instead.
            if (ram.UsedGB.HasValue && ram.AvailableGB.HasValue)
            {
                ram.TotalGB = ram.UsedGB.Value + ram.AvailableGB.Value;
            }
            else
            {
                warnings.Add("OHM не вернул полные данные по использованию RAM.");
            }
        }

        private static void NormalizePower(OhmProbePower power, List<OhmProbeSensorRow> rows)
        {
            // Only positive voltage readings are considered, across all hardware, so a 0 V line is
            // never chosen.
            List<OhmProbeSensorRow> voltages = rows.Where(r => IsSensorType(r, "Voltage") && r.Value.HasValue && r.Value.Value > 0).ToList();
            // PickVoltage strips spaces, so "+12V" and "+12 V" both become "+12v". The bare "12V"
            // fallback matches any name that contains "12v" anywhere. A property stays null when
            // nothing matches.
            power.Line12V = PickVoltage(voltages, "+12V", "+12 V", "12V")?.Value;
            power.Line5V = PickVoltage(voltages, "+5V", "+5 V", "5V")?.Value;
            power.Line33V = PickVoltage(voltages, "+3.3V", "+3.3 V", "3.3V")?.Value;
            power.Vcore = PickVoltage(voltages, "Vcore", "CPU VCore", "CPU Core")?.Value;
            power.SoC = PickVoltage(voltages, "SoC")?.Value;
            power.DRAM = PickVoltage(voltages, "DRAM")?.Value;
            power.GpuCoreVoltage = PickVoltage(voltages, "GPU Core")?.Value;
        }

        private static void NormalizeFans(OhmProbeFans fans, List<OhmProbeSensorRow> rows)
        {
            // Missing or zero readings are filtered out first, so a stopped fan leaves its field
            // null rather than 0.
            List<OhmProbeSensorRow> fanRows = rows.Where(r => IsSensorType(r, "Fan") && r.Value.HasValue && r.Value.Value > 0).ToList();
            // This searches fan rows from all hardware, GPU rows included. "CPU" is tried first,
            // and "Fan #1" is used only when no name contains "CPU".
            fans.CpuFanRpm = PickSensor(fanRows, "Fan", "CPU", "CPU Fan", "Fan #1")?.Value;
            fans.SystemFan1Rpm = PickSensor(fanRows, "Fan", "System1", "System 1")?.Value;
            fans.SystemFan2Rpm = PickSensor(fanRows, "Fan", "System2", "System 2")?.Value;
            fans.SystemFan3Rpm = PickSensor(fanRows, "Fan", "System3", "System 3")?.Value;
            // The GPU fan is limited to rows that IsGpuRow accepts, so a board fan labelled "GPU"
            // is not picked.
            fans.GpuFanRpm = PickSensor(fanRows.Where(IsGpuRow).ToList(), "Fan", "GPU", "GPU Fan")?.Value;
        }

        /// <summary>
        /// Builds a case-insensitive option map. For example, [--app-dir, C:\x, --verbose,
        /// --json-path, o.json] gives app-dir=C:\x, verbose="", and json-path=o.json.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Tokens that are not option names, and not taken as a value, are skipped.
                if (!arg.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                // A following token that itself starts with "--" is treated as the next option, so
                // the current option gets an empty value and the index is not advanced past it.
                string value = i + 1 < args.Length ? args[i + 1] : string.Empty;
                if (value.StartsWith("--", StringComparison.Ordinal))
                {
                    value = string.Empty;
                }
                else
                {
                    i++;
                }

                // If an option is repeated, the later value overwrites the earlier one.
                options[arg] = value;
            }

            return options;
        }

        private static string GetOption(IDictionary<string, string> options, string name)
        {
            return options.TryGetValue(name, out string value) ? value : string.Empty;
        }

        /// <summary>
        /// When the helper runs from a "bin"-like folder inside a folder named OHMProbe, the app
        /// directory is three levels above OHMProbe. For example, base App\x\y\OHMProbe\bin gives
        /// App. In every other case the helper's own folder is used.
        /// </summary>
        private static string InferAppDirectory()
        {
            // The trailing separator is removed because Directory.GetParent on "a\b\" returns
            // "a\b" itself rather than "a".
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            DirectoryInfo di = Directory.GetParent(baseDir);
            if (di != null && string.Equals(di.Name, "OHMProbe", StringComparison.OrdinalIgnoreCase))
            {
                // If OHMProbe has fewer than three ancestors, this is null and the code falls
                // through to baseDir.
                DirectoryInfo appDir = di.Parent?.Parent?.Parent;
                if (appDir != null)
                {
                    return appDir.FullName;
                }
            }

            return baseDir;
        }

        private static Assembly LoadOpenHardwareMonitorAssembly(string appDir, OhmProbeDebugInfo debugInfo)
        {
            string runtimeDir = Path.Combine(appDir, "Runtime", "Libraries", "OpenHardwareMonitor");
            debugInfo.OhmRuntimeDirectory = runtimeDir;
            debugInfo.OhmRuntimeFiles = SafeEnumerateFiles(runtimeDir);
            debugInfo.OpenHardwareMonitorExePresent = File.Exists(Path.Combine(runtimeDir, "OpenHardwareMonitor.exe"));
            debugInfo.OpenHardwareMonitorLibPresent = File.Exists(Path.Combine(runtimeDir, "OpenHardwareMonitorLib.dll"));
            debugInfo.WinRing0x64Present = File.Exists(Path.Combine(runtimeDir, "WinRing0x64.sys"));
            debugInfo.WinRing0Present = File.Exists(Path.Combine(runtimeDir, "WinRing0.sys"));
            // Only the library file is required. The exe and driver files are recorded for the
            // debug dump but do not stop loading.
            string libPath = Path.Combine(runtimeDir, "OpenHardwareMonitorLib.dll");
            if (!File.Exists(libPath))
            {
                throw new FileNotFoundException("OpenHardwareMonitorLib.dll не найден в Runtime\\Libraries\\OpenHardwareMonitor.", libPath);
            }

            // The resolver is registered before LoadFrom, so assemblies that the library
            // references can be found next to it in the runtime folder.
            RegisterResolver(Path.GetDirectoryName(libPath));
            return Assembly.LoadFrom(libPath);
        }

        private static void RegisterResolver(string directory)
        {
            // Each call adds another handler. A handler returns null when the file is missing or
            // loading fails, which lets other resolution continue.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    string name = new AssemblyName(args.Name).Name + ".dll";
                    string candidate = Path.Combine(directory, name);
                    return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
                }
                catch
                {
                    return null;
                }
            };
        }

        private static void WriteJson(string jsonPath, OhmProbeResult result)
        {
            // GetDirectoryName returns null for a root path, and "." is used then. For a bare file
            // name it returns empty, and "." is used then as well.
            string jsonDirectory = Path.GetDirectoryName(jsonPath);
            Directory.CreateDirectory(string.IsNullOrEmpty(jsonDirectory) ? "." : jsonDirectory);
            // Serializes the whole result graph, including rows, nodes, summaries and diagnostics,
            // into one JSON object.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OhmProbeResult));
            // File.Create truncates any existing file, so each run replaces the previous JSON.
            using (FileStream fs = File.Create(jsonPath))
            {
                ser.WriteObject(fs, result);
            }
        }

        private static void WriteRawDump(OhmProbeResult result, string dumpPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LorvoLio Center - OHMProbe raw sensors dump");
            sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Helper запущен от администратора: " + (result.Diagnostics.IsAdministrator ? "да" : "нет"));
            sb.AppendLine("Рабочая папка: " + result.Diagnostics.WorkingDirectory);
            sb.AppendLine("Папка helper: " + result.Diagnostics.HelperDirectory);
            sb.AppendLine("Архитектура процесса: " + result.Diagnostics.ProcessArchitecture);
            sb.AppendLine("Путь к OpenHardwareMonitorLib.dll: " + result.RuntimeDllPath);
            sb.AppendLine("Backend: " + result.Diagnostics.BackendName);
            sb.AppendLine("Status: " + result.Diagnostics.BackendStatus);
            sb.AppendLine("CPUEnabled: " + result.Diagnostics.CpuEnabled);
            sb.AppendLine("GPUEnabled: " + result.Diagnostics.GpuEnabled);
            sb.AppendLine("RAMEnabled: " + result.Diagnostics.RamEnabled);
            sb.AppendLine("MainboardEnabled: " + result.Diagnostics.MainboardEnabled);
            sb.AppendLine("FanControllerEnabled: " + result.Diagnostics.FanControllerEnabled);
            sb.AppendLine("HDDEnabled: " + result.Diagnostics.HddEnabled);
            sb.AppendLine("Hardware count: " + result.Diagnostics.RawHardwareCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Sensor rows: " + result.Diagnostics.RawSensorCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            // Repeats the mainboard-missing note at the top of the dump, where a reader sees it
            // before the long lists.
            if (!result.Diagnostics.MainboardFound)
            {
                sb.AppendLine("Mainboard hardware not found by OHMProbe.");
                sb.AppendLine("Проверено: все Hardware и SubHardware после рекурсивного Update().");
                sb.AppendLine();
            }

            foreach (string warning in result.Diagnostics.Warnings)
            {
                sb.AppendLine("WARNING: " + warning);
            }

            if (result.Diagnostics.Warnings.Count > 0)
            {
                sb.AppendLine();
            }

            sb.AppendLine("Список всех Hardware и SubHardware:");
            // Nodes are listed in traversal order, each parent before its sub-hardware, including
            // nodes that have no sensors.
            foreach (OhmProbeHardwareNode hardware in result.HardwareNodes)
            {
                sb.AppendLine(hardware.Path);
                sb.AppendLine("  HardwareType: " + hardware.HardwareType);
                sb.AppendLine("  Name: " + hardware.HardwareName);
                sb.AppendLine("  Sensor count: " + hardware.SensorCount.ToString(CultureInfo.InvariantCulture));
            }

            sb.AppendLine();
            sb.AppendLine("Список всех найденных сенсоров:");
            // GroupBy keeps the order in which each path first appears, so groups follow the
            // traversal. Hardware without sensors does not appear in this section.
            foreach (IGrouping<string, OhmProbeSensorRow> group in result.Rows.GroupBy(r => r.HardwarePath))
            {
                OhmProbeSensorRow first = group.First();
                sb.AppendLine(first.HardwarePath);
                sb.AppendLine("  HardwareType: " + first.HardwareType);
                sb.AppendLine("  Name: " + first.HardwareName);
                foreach (OhmProbeSensorRow row in group.OrderBy(r => r.SensorType).ThenBy(r => r.Name))
                {
                    // Values print with up to three decimals in invariant culture, so 45.1234
                    // prints as "45.123" and 60 prints as "60". A missing value prints as "null".
                    string value = row.Value.HasValue ? row.Value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "null";
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - {0}: {1} = {2}", row.SensorType, row.Name, value));
                }

                sb.AppendLine();
            }

            // Overwrites the file as UTF-8. The folder must already exist.
            File.WriteAllText(dumpPath, sb.ToString(), Encoding.UTF8);
        }

        private static void WriteErrorDump(OhmProbeResult result, string dumpPath, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LorvoLio Center - OHMProbe error dump");
            sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Helper запущен от администратора: " + (result.Diagnostics.IsAdministrator ? "да" : "нет"));
            sb.AppendLine("Рабочая папка: " + result.Diagnostics.WorkingDirectory);
            // RuntimeDllPath is empty here when the failure happened before the library finished
            // loading.
            sb.AppendLine("Путь к OpenHardwareMonitorLib.dll: " + result.RuntimeDllPath);
            sb.AppendLine();
            sb.AppendLine("Open Hardware Monitor helper завершился с ошибкой.");
            sb.AppendLine("Ошибка: " + ex.GetType().FullName + ": " + ex.Message);
            sb.AppendLine();
            sb.AppendLine(ex.ToString());
            File.WriteAllText(dumpPath, sb.ToString(), Encoding.UTF8);
        }

        private static void WriteDebugDump(string debugPath, OhmProbeResult result, OhmProbeDebugInfo debugInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LorvoLio Center - OHMProbe debug");
            sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("Среда запуска");
            sb.AppendLine("Рабочая папка: " + debugInfo.WorkingDirectory);
            sb.AppendLine("Папка helper: " + debugInfo.HelperDirectory);
            sb.AppendLine("Папка приложения: " + debugInfo.AppDirectory);
            sb.AppendLine("Папка OpenHardwareMonitor runtime: " + debugInfo.OhmRuntimeDirectory);
            sb.AppendLine("Архитектура helper: " + debugInfo.ProcessArchitecture);
            sb.AppendLine("Запуск от администратора: " + (debugInfo.IsAdministrator ? "да" : "нет"));
            sb.AppendLine("Путь к OpenHardwareMonitorLib.dll: " + result.RuntimeDllPath);
            sb.AppendLine();
            sb.AppendLine("Файлы рядом с OHMProbe");
            // AppendFileList also prints a placeholder line for an empty or null list, so every
            // section has at least one line.
            AppendFileList(sb, debugInfo.HelperNeighborFiles);
            sb.AppendLine();
            sb.AppendLine("Файлы в Runtime\\Libraries\\OpenHardwareMonitor");
            AppendFileList(sb, debugInfo.OhmRuntimeFiles);
            sb.AppendLine();
            sb.AppendLine("Проверка обязательных файлов runtime");
            sb.AppendLine("OpenHardwareMonitor.exe: " + BoolToRussian(debugInfo.OpenHardwareMonitorExePresent));
            sb.AppendLine("OpenHardwareMonitorLib.dll: " + BoolToRussian(debugInfo.OpenHardwareMonitorLibPresent));
            sb.AppendLine("WinRing0x64.sys: " + BoolToRussian(debugInfo.WinRing0x64Present));
            sb.AppendLine("WinRing0.sys: " + BoolToRussian(debugInfo.WinRing0Present));
            sb.AppendLine();
            sb.AppendLine("Свойства Computer перед Open()");
            foreach (string line in debugInfo.ComputerConfigurationLines)
            {
                sb.AppendLine(line);
            }

            sb.AppendLine();
            sb.AppendLine("Список Hardware после Computer.Open()");
            // HardwareNodes is empty when the failure happened before or during Open, and the
            // section says so.
            if (result.HardwareNodes.Count == 0)
            {
                sb.AppendLine("Hardware не найдены.");
            }
            else
            {
                foreach (OhmProbeHardwareNode hardware in result.HardwareNodes)
                {
                    sb.AppendLine(hardware.Path);
                    sb.AppendLine("  HardwareType: " + hardware.HardwareType);
                    sb.AppendLine("  Name: " + hardware.HardwareName);
                    sb.AppendLine("  Sensor count: " + hardware.SensorCount.ToString(CultureInfo.InvariantCulture));
                }
            }

            sb.AppendLine();
            if (debugInfo.MainboardSnapshots.Count == 0)
            {
                sb.AppendLine("Mainboard hardware not found by OHMProbe.");
                sb.AppendLine("Проверено: все Hardware и SubHardware после Computer.Open() и рекурсивного Update().");
            }
            else
            {
                sb.AppendLine("Диагностика Mainboard");
                for (int i = 0; i < debugInfo.MainboardSnapshots.Count; i++)
                {
                    MainboardDebugSnapshot snapshot = debugInfo.MainboardSnapshots[i];
                    sb.AppendLine("Mainboard[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    sb.AppendLine("Путь: " + snapshot.Path);
                    sb.AppendLine("Имя: " + snapshot.Name);
                    sb.AppendLine("HardwareType: " + snapshot.HardwareType);
                    sb.AppendLine("CLR Type: " + snapshot.RuntimeType);
                    sb.AppendLine("Sensors.Count: " + snapshot.SensorCount.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("SubHardware.Count: " + snapshot.SubHardwareCount.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("SuperIO найден: " + BoolToRussian(snapshot.SuperIoFound));
                    // Lists every member line that matched a token, joined with "; ", or "нет"
                    // when nothing matched.
                    sb.AppendLine("Найдены похожие ссылки: " + (snapshot.InterestingFieldHits.Count > 0 ? string.Join("; ", snapshot.InterestingFieldHits) : "нет"));
                    if (!string.IsNullOrWhiteSpace(snapshot.UpdateException))
                    {
                        sb.AppendLine("Исключение при Mainboard.Update():");
                        sb.AppendLine(snapshot.UpdateException);
                    }
                    else
                    {
                        sb.AppendLine("Mainboard.Update(): без исключения");
                    }

                    sb.AppendLine("Публичные свойства Mainboard:");
                    foreach (string propertyLine in snapshot.PublicProperties)
                    {
                        sb.AppendLine("  " + propertyLine);
                    }

                    sb.AppendLine("Приватные поля Mainboard:");
                    foreach (string fieldLine in snapshot.InstanceFields)
                    {
                        sb.AppendLine("  " + fieldLine);
                    }

                    sb.AppendLine();
                }
            }

            if (!string.IsNullOrWhiteSpace(debugInfo.OpenHardwareMonitorExeProbeResult))
            {
                sb.AppendLine("Проверка OpenHardwareMonitor.exe");
                sb.AppendLine(debugInfo.OpenHardwareMonitorExeProbeResult);
                sb.AppendLine();
            }

            // Set only by Main's catch, so this section appears only for runs that failed.
            if (!string.IsNullOrWhiteSpace(debugInfo.FatalException))
            {
                sb.AppendLine("Фатальная ошибка helper");
                sb.AppendLine(debugInfo.FatalException);
                sb.AppendLine();
            }

            // The warnings section is left out completely when there are no warnings.
            if (result.Diagnostics.Warnings.Count > 0)
            {
                sb.AppendLine("Warnings");
                foreach (string warning in result.Diagnostics.Warnings)
                {
                    sb.AppendLine("- " + warning);
                }
            }

            File.WriteAllText(debugPath, sb.ToString(), Encoding.UTF8);
        }

        private static void AppendFileList(StringBuilder sb, IEnumerable<string> files)
        {
            // A null list is treated the same as an empty one.
            List<string> list = files == null ? new List<string>() : files.ToList();
            if (list.Count == 0)
            {
                sb.AppendLine("- файлов не найдено");
                return;
            }

            foreach (string file in list)
            {
                sb.AppendLine("- " + file);
            }
        }

        /// <summary>
        /// Walks one node and its sub-hardware depth first. The node is recorded before its
        /// children, and every sensor becomes a row tagged with the node's path.
        /// </summary>
        private static void TraverseHardware(object hardware, OhmProbeResult result, OhmProbeDebugInfo debugInfo, string parentPath)
        {
            string hardwareName = ReadPropertyString(hardware, "Name");
            string hardwareType = ReadPropertyString(hardware, "HardwareType");
            // The path builds up along the tree. For example, "Computer[1] -> [Mainboard] X /
            // SubHardware[0] -> [SuperIO] Y" is a child of "Computer[1] -> [Mainboard] X".
            string currentPath = parentPath + " -> [" + hardwareType + "] " + hardwareName;
            Exception updateException = null;
            try
            {
                // Update runs before the sensors are read so that the values are current. If it
                // fails, the node is still listed and its sensors are still read.
                Invoke(hardware, "Update");
            }
            catch (TargetInvocationException ex)
            {
                // Invoke goes through MethodInfo.Invoke, which wraps exceptions thrown by Update
                // in TargetInvocationException. Unwrapping it gives the real message for the
                // warning and the snapshot.
                updateException = ex.InnerException ?? ex;
            }
            catch (Exception ex)
            {
                updateException = ex;
            }

            if (updateException != null)
            {
                result.Diagnostics.Warnings.Add("Ошибка Update() для " + currentPath + ": " + updateException.Message);
            }

            // Both lists are read once and then reused for the counts, the snapshot and the
            // recursion.
            List<object> sensors = GetEnumerable(GetProperty(hardware, "Sensors")).ToList();
            List<object> subHardwareList = GetEnumerable(GetProperty(hardware, "SubHardware")).ToList();
            result.HardwareNodes.Add(new OhmProbeHardwareNode
            {
                Path = currentPath,
                HardwareType = hardwareType,
                HardwareName = hardwareName,
                SensorCount = sensors.Count
            });

            // A snapshot is taken for every matching node at any depth, so a board and its SuperIO
            // child each get one.
            if (IsMainboardHardware(hardwareType, hardwareName))
            {
                debugInfo.MainboardSnapshots.Add(CaptureMainboardSnapshot(hardware, currentPath, hardwareName, hardwareType, sensors.Count, subHardwareList.Count, updateException));
            }

            foreach (object sensor in sensors)
            {
                // Every sensor produces a row even when its Value is null or cannot be converted.
                // Those rows count in RawSensorCount but are ignored by PickSensor.
                result.Rows.Add(new OhmProbeSensorRow
                {
                    HardwarePath = currentPath,
                    HardwareType = hardwareType,
                    HardwareName = hardwareName,
                    SensorType = ReadPropertyString(sensor, "SensorType"),
                    Name = ReadPropertyString(sensor, "Name"),
                    Value = ReadNullableDouble(GetProperty(sensor, "Value"))
                });
            }

            // Each sub-hardware path is the current path plus its index among the non-null
            // SubHardware entries.
            for (int i = 0; i < subHardwareList.Count; i++)
            {
                TraverseHardware(subHardwareList[i], result, debugInfo, currentPath + " / SubHardware[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
        }

        /// <summary>
        /// Records the node's counts, its Update exception, and the formatted value of every public
        /// property and instance field. It flags members that match
        /// InterestingMainboardFieldTokens.
        /// </summary>
        private static MainboardDebugSnapshot CaptureMainboardSnapshot(object hardware, string path, string hardwareName, string hardwareType, int sensorCount, int subHardwareCount, Exception updateException)
        {
            MainboardDebugSnapshot snapshot = new MainboardDebugSnapshot
            {
                Path = path,
                Name = hardwareName,
                HardwareType = hardwareType,
                RuntimeType = hardware.GetType().FullName ?? hardware.GetType().Name,
                SensorCount = sensorCount,
                SubHardwareCount = subHardwareCount,
                UpdateException = updateException != null ? updateException.ToString() : string.Empty
            };

            PropertyInfo[] properties = hardware.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo property in properties)
            {
                // Indexers are skipped because reading them needs index arguments.
                if (property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                // SafeReadMemberValue catches getter exceptions, so one failing property becomes a
                // text line instead of stopping the snapshot.
                string value = SafeReadMemberValue(() => property.GetValue(hardware, null));
                string line = property.Name + " = " + value;
                snapshot.PublicProperties.Add(line);
                if (ContainsInterestingToken(property.Name) || ContainsInterestingToken(value))
                {
                    snapshot.InterestingFieldHits.Add("public " + line);
                }

                // LooksLikeSuperIo runs the same token test as above, so SuperIoFound is set
                // exactly when this property was also added to InterestingFieldHits.
                if (LooksLikeSuperIo(property.Name, value))
                {
                    snapshot.SuperIoFound = true;
                }
            }

            // This includes non-public fields. Reflection does not return private fields declared
            // on base classes, so those are not listed.
            FieldInfo[] fields = hardware.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (FieldInfo field in fields)
            {
                string value = SafeReadMemberValue(() => field.GetValue(hardware));

                string line = field.Name + " : " + field.FieldType.FullName + " = " + value;
                snapshot.InstanceFields.Add(line);
                if (ContainsInterestingToken(field.Name) || ContainsInterestingToken(field.FieldType.FullName) || ContainsInterestingToken(value))
                {
                    snapshot.InterestingFieldHits.Add("field " + line);
                }

                // The field's type name is also tested, so a field whose type name contains a
                // token sets the flag even when its value is null.
                if (LooksLikeSuperIo(field.Name, value) || LooksLikeSuperIo(field.FieldType.FullName, value))
                {
                    snapshot.SuperIoFound = true;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Reads only the first name that each SetBool call tries. On a library that uses the
        /// alternate names, these lines show the not-found text.
        /// </summary>
        private static List<string> CaptureComputerConfiguration(object computer)
        {
            List<string> result = new List<string>();
            string[] properties = { "CPUEnabled", "GPUEnabled", "RAMEnabled", "MainboardEnabled", "FanControllerEnabled", "HDDEnabled" };
            foreach (string propertyName in properties)
            {
                result.Add(propertyName + ": " + SafeReadComputerProperty(computer, propertyName));
            }

            return result;
        }

        private static string SafeReadComputerProperty(object computer, string name)
        {
            // Looks only for public instance properties. A missing property, a null value and a
            // read error each produce a different text.
            PropertyInfo property = computer.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null)
            {
                return "свойство не найдено";
            }

            try
            {
                object value = property.GetValue(computer, null);
                return value == null ? "<null>" : value.ToString();
            }
            catch (Exception ex)
            {
                return "ошибка чтения: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the value read back from the first public, writable, non-indexed bool property
        /// whose name matches exactly. If setting that property throws, the result is false and the
        /// remaining names are not tried.
        /// </summary>
        private static bool SetBool(object target, bool value, params string[] names)
        {
            Type type = target.GetType();
            foreach (string name in names)
            {
                PropertyInfo prop = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal) && p.GetIndexParameters().Length == 0);
                if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                {
                    try
                    {
                        prop.SetValue(target, value, null);
                        return Convert.ToBoolean(prop.GetValue(target, null), CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null target, a missing or indexed property, or a getter that throws.
        /// Callers therefore cannot tell a missing property from a null value.
        /// </summary>
        private static object GetProperty(object target, string propertyName)
        {
            if (target == null)
            {
                return null;
            }

            PropertyInfo prop = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.Ordinal) && p.GetIndexParameters().Length == 0);
            if (prop == null)
            {
                return null;
            }

            try
            {
                return prop.GetValue(target, null);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadPropertyString(object target, string propertyName)
        {
            object value = GetProperty(target, propertyName);
            // A null or missing value becomes an empty string, so the string checks on names and
            // types never receive null.
            return value == null ? string.Empty : value.ToString();
        }

        private static double? ReadNullableDouble(object value)
        {
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A lazy sequence. A value that is not IEnumerable yields nothing, and null items are
        /// skipped. Callers call ToList so that the source is enumerated only once.
        /// </summary>
        private static IEnumerable<object> GetEnumerable(object value)
        {
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Calls a public, parameterless instance method found by exact name. If no such method
        /// exists, the call silently does nothing. Exceptions from the method come back wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static void Invoke(object target, string methodName)
        {
            MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.Ordinal) && m.GetParameters().Length == 0);
            if (method == null)
            {
                return;
            }

            method.Invoke(target, new object[0]);
        }

        private static bool IsSensorType(OhmProbeSensorRow row, string type)
        {
            // The comparison ignores case but otherwise needs an exact match, so "Temperature"
            // does not match a type named "Temperatures".
            return string.Equals(row.SensorType, type, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCpuRow(OhmProbeSensorRow row)
        {
            // A row counts as CPU when its hardware type contains "Cpu" or its name contains a CPU
            // vendor or family word. All matches are substring matches.
            return row.HardwareType.IndexOf("Cpu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ContainsAny(row.HardwareName, "Ryzen", "Intel", "Core", "Threadripper");
        }

        private static bool IsGpuRow(OhmProbeSensorRow row)
        {
            return row.HardwareType.IndexOf("Gpu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ContainsAny(row.HardwareName, "NVIDIA", "GeForce", "Radeon", "AMD Radeon");
        }

        private static bool IsMainboardHardware(string hardwareType, string hardwareName)
        {
            // Accepts mainboard, motherboard and SuperIO types, or names containing these words.
            // Name matching is a case-insensitive substring test, so "ITE" matches any name that
            // holds those three letters.
            return hardwareType.IndexOf("Mainboard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   hardwareType.IndexOf("Motherboard", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   hardwareType.IndexOf("SuperIO", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ContainsAny(hardwareName, "Mainboard", "Motherboard", "Super I/O", "SuperIO", "Nuvoton", "ITE");
        }

        private static bool ContainsAny(string text, params string[] values)
        {
            // Null, empty or whitespace text never matches, whatever the keywords are.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            foreach (string value in values)
            {
                if (text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps only rows of the given type that have a value, then tries the keywords in order
        /// and returns the first row whose name contains the current keyword. For example, with
        /// keywords ("GPU Core", "GPU Temperature") a later "GPU Core" row beats an earlier "GPU
        /// Temperature" row.
        /// </summary>
        private static OhmProbeSensorRow PickSensor(IEnumerable<OhmProbeSensorRow> sensors, string sensorType, params string[] keywords)
        {
            List<OhmProbeSensorRow> rows = sensors.Where(s => IsSensorType(s, sensorType) && s.Value.HasValue).ToList();
            foreach (string keyword in keywords)
            {
                OhmProbeSensorRow found = rows.FirstOrDefault(s => s.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Works like PickSensor, but both the keyword and the sensor name are passed through
        /// NormalizeSensorName before the substring test, so spacing and separators do not matter.
        /// </summary>
        private static OhmProbeSensorRow PickVoltage(IEnumerable<OhmProbeSensorRow> sensors, params string[] keywords)
        {
            List<OhmProbeSensorRow> rows = sensors.Where(s => IsSensorType(s, "Voltage") && s.Value.HasValue).ToList();
            foreach (string keyword in keywords)
            {
                string normalized = NormalizeSensorName(keyword);
                OhmProbeSensorRow found = rows.FirstOrDefault(s => NormalizeSensorName(s.Name).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static string NormalizeSensorName(string value)
        {
            // Removes spaces, underscores and hyphens and lowercases the result. Dots and plus
            // signs stay, so "+3.3 V" becomes "+3.3v" and "CPU VCore" becomes "cpuvcore".
            return value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static bool IsRunningAsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // Checks whether the current Windows identity is in the built-in
                    // Administrators role. Any failure reports false.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        private static List<string> SafeEnumerateFiles(string directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return new List<string>();
                }

                // Returns bare file names sorted case-insensitively, without their folder.
                return Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                // The error is returned as a one-item list, so the dumps show it in the place of a
                // file name.
                return new List<string> { "ошибка чтения каталога: " + ex.Message };
            }
        }

        /// <summary>
        /// Turns any exception thrown by the getter into a bracketed text that names the exception
        /// type.
        /// </summary>
        private static string SafeReadMemberValue(Func<object> getter)
        {
            try
            {
                return FormatDiagnosticValue(getter());
            }
            catch (Exception ex)
            {
                return "<ошибка чтения: " + ex.GetType().Name + ": " + ex.Message + ">";
            }
        }

        private static string FormatDiagnosticValue(object value)
        {
            if (value == null)
            {
                return "<null>";
            }

            if (value is string text)
            {
                // Strings are quoted so that an empty string can be told apart from the "<null>"
                // marker.
                return "\"" + text + "\"";
            }

            Type type = value.GetType();
            // Simple values print in invariant culture. Enums print their name, and numbers print
            // without grouping.
            if (type.IsEnum || type.IsPrimitive || value is decimal || value is DateTime || value is TimeSpan || value is Guid)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            // Arrays show their length and the runtime types of at most three items. For example,
            // an int array of length 5 gives "<System.Int32[], Length=5, Items=System.Int32,
            // System.Int32, System.Int32>".
            if (value is Array array)
            {
                List<string> preview = new List<string>();
                for (int i = 0; i < array.Length && i < 3; i++)
                {
                    object item = array.GetValue(i);
                    preview.Add(item != null ? (item.GetType().FullName ?? item.GetType().Name) : "<null>");
                }

                string tail = preview.Count > 0 ? ", Items=" + string.Join(", ", preview) : string.Empty;
                return "<" + type.FullName + ", Length=" + array.Length.ToString(CultureInfo.InvariantCulture) + tail + ">";
            }

            // Collections show only their count. Dictionaries are excluded here and in the next
            // branch, so they fall through to the generic "<type: value>" form.
            if (value is ICollection collection && !(value is IDictionary))
            {
                return "<" + type.FullName + ", Count=" + collection.Count.ToString(CultureInfo.InvariantCulture) + ">";
            }

            // Other enumerables print only their type name, so a lazy sequence is never
            // enumerated.
            if (value is IEnumerable && !(value is IDictionary))
            {
                return "<" + type.FullName + ">";
            }

            // Anything else prints as its type name followed by its ToString text.
            return "<" + type.FullName + ": " + value + ">";
        }

        private static bool ContainsInterestingToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.ToLowerInvariant();
            // normalized.Contains is passed as a method group and tests each token in turn. It
            // stops at the first token found.
            return InterestingMainboardFieldTokens.Any(normalized.Contains);
        }

        private static bool LooksLikeSuperIo(string subject, string value)
        {
            // The same test is applied to both arguments. A hit on either the member name or the
            // formatted value counts as a SuperIO sign.
            return ContainsInterestingToken(subject) || ContainsInterestingToken(value);
        }

        private static string BoolToRussian(bool value)
        {
            // Renders flags in the Russian yes/no words used elsewhere in the dumps.
            return value ? "да" : "нет";
        }
    }
}
