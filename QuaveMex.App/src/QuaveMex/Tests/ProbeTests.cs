/*
 * Runs the built probe under mono as a child process. It gives the probe a sensors text file
 * through OHM_SENSORS_FILE and output paths inside a per-test temp directory. The tests then check
 * its exit code and read back the JSON, raw dump and debug files it writes. RepoRoot, BuiltProbe,
 * SensorsFile and RunProbe are internal static so other test classes, such as SensorsTests, can
 * reuse them.
 */
using System.Diagnostics;
using System.Text.Json;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

/// <summary>The OHM probe, built with its stand-in sensor library, started under mono as the README starts it.</summary>
public sealed class ProbeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ohmprobe-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Walks up from the test output directory to the first folder holding LorvoLioCenter.sln; the
    /// tests must run from inside the solution tree, since reaching the root makes dir null.
    /// </summary>
    internal static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "LorvoLioCenter.sln")))
        {
            dir = dir.Parent;
        }

        return dir.FullName;
    }

    /// <summary>
    /// Searches every configuration under the probe's bin folder and takes the newest exe, so an
    /// older build is skipped when a fresher one exists; First throws if none was built.
    /// </summary>
    internal static string BuiltProbe() =>
        Directory.GetFiles(Path.Combine(RepoRoot(), "LorvoLio.OHMProbe", "bin"), "LorvoLio.OHMProbe.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

    /// <summary>
    /// Rows are path, hardware type, hardware name, sensor type, sensor name and value, with the
    /// first line a comment. The expected results trace from here: CPU 67 is the higher CCD reading
    /// while the 70 package reading is reported apart, the clock 4650 is the faster core, RAM total
    /// 31.75 is 9.25 used plus 22.5 available, and Vcore has no value.
    /// </summary>
    internal static readonly string SensorsFile = string.Join('\n',
        "# hardware path | hardware type | hardware name | sensor type | sensor name | value",
        "cpu | CPU | AMD Ryzen 7 5800X | Temperature | CPU CCD1 | 61",
        "cpu | CPU | AMD Ryzen 7 5800X | Temperature | CPU CCD2 | 67",
        "cpu | CPU | AMD Ryzen 7 5800X | Temperature | CPU Package | 70",
        "cpu | CPU | AMD Ryzen 7 5800X | Clock | CPU Core #1 | 3600",
        "cpu | CPU | AMD Ryzen 7 5800X | Clock | CPU Core #2 | 4650",
        "cpu | CPU | AMD Ryzen 7 5800X | Load | CPU Total | 35",
        "gpu | GpuNvidia | NVIDIA GeForce RTX 3070 | Temperature | GPU Core | 55",
        "ram | RAM | Generic Memory | Data | Used Memory | 9.25",
        "ram | RAM | Generic Memory | Data | Available Memory | 22.5",
        "mainboard | Mainboard | B550 Board | Voltage | Vcore | ",
        "mainboard/lpc | SuperIO | Nuvoton NCT6798D | Fan | Fan #1 | 0",
        "mainboard/lpc | SuperIO | Nuvoton NCT6798D | Fan | System 1 | 1200",
        "mainboard/lpc | SuperIO | Nuvoton NCT6798D | Voltage | +12V | 12.125");

    internal static int RunProbe(string sensorsFile, params string[] args)
    {
        // Both streams are redirected and read to the end before WaitForExit, which drains the
        // pipes; their text is discarded and only the exit code is returned.
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(BuiltProbe());
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // Set on this start info only, so unlike in SensorsTests the variable does not reach the
        // test process.
        start.Environment["OHM_SENSORS_FILE"] = sensorsFile;
        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    private string[] OutputArgs() =>
        ["--json-path", Path.Combine(_dir, "sensors.json"), "--dump-path", Path.Combine(_dir, "raw.txt"), "--debug-path", Path.Combine(_dir, "debug.txt")];

    [Fact]
    public void WritesSensorJsonByTheProbesRules()
    {
        var sensors = Path.Combine(_dir, "sensors.txt");
        File.WriteAllText(sensors, SensorsFile);

        Assert.Equal(0, RunProbe(sensors, OutputArgs()));

        var result = JsonSerializer.Deserialize<OhmProbeResult>(File.ReadAllText(Path.Combine(_dir, "sensors.json")))!;
        Assert.Null(result.Error);
        Assert.Equal("OK", result.Diagnostics.BackendStatus);
        Assert.Equal(67, result.Cpu.TemperatureC);
        Assert.Equal(70, result.Cpu.PackageTemperatureC);
        Assert.Equal(4650, result.Cpu.ClockMHz);
        Assert.Equal(55, result.Gpu.TemperatureC);
        Assert.Equal(31.75, result.Ram.TotalGB);
        // A fan row reads 0, yet the CPU fan stays null; the 1200 row fills system fan 1.
        Assert.Null(result.Fans.CpuFanRpm);
        Assert.Equal(1200, result.Fans.SystemFan1Rpm);
        Assert.Equal(12.125, result.Power.Line12V);
        Assert.Contains("CPU CCD2", File.ReadAllText(Path.Combine(_dir, "raw.txt")));
    }

    [Fact]
    public void MissingLibraryExitsWithOneAndRecordsTheError()
    {
        // An empty --app-dir leaves the probe without its sensor library, so it exits with 1 and
        // still writes the error into all three output files.
        var emptyAppDir = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;

        Assert.Equal(1, RunProbe(Path.Combine(_dir, "none.txt"), ["--app-dir", emptyAppDir, .. OutputArgs()]));

        var result = JsonSerializer.Deserialize<OhmProbeResult>(File.ReadAllText(Path.Combine(_dir, "sensors.json")))!;
        Assert.Contains("OpenHardwareMonitorLib.dll", result.Error);
        Assert.Equal("Ошибка", result.Diagnostics.BackendStatus);
        Assert.Contains("OpenHardwareMonitorLib.dll", File.ReadAllText(Path.Combine(_dir, "raw.txt")));
        Assert.Contains("OpenHardwareMonitorLib.dll", File.ReadAllText(Path.Combine(_dir, "debug.txt")));
    }
}
