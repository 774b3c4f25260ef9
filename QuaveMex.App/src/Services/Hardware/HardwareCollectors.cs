using System.Management;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace QuaveMex.App.Services.Hardware;

/// <summary>What a PowerShell run printed; a run past its time limit is killed and gives no output.</summary>
public sealed record PowerShellResult(string StandardOutput, bool TimedOut);

/// <summary>
/// Reads the PC's data from Windows: WMI through System.Management, the registry and PowerShell
/// CIM queries. A part Windows does not answer stays «нет данных»; cancellation propagates.
/// </summary>
public static class HardwareCollectors
{
    private const double Gib = 1024d * 1024 * 1024;

    /// <summary>The key services: MustRun ones must be running, the others only must not be disabled.</summary>
    private static readonly (string Name, bool MustRun)[] KeyServices =
    [
        ("RpcSs", true), ("EventLog", true), ("Winmgmt", true), ("Schedule", true), ("CryptSvc", true),
        ("Dhcp", true), ("Dnscache", true), ("NlaSvc", true), ("mpssvc", true), ("Audiosrv", true),
        ("wuauserv", false), ("BITS", false), ("TrustedInstaller", false)
    ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>Processor, memory, video driver and partitions; the Windows version goes into <paramref name="windows"/>.</summary>
    public static Task<InventorySnapshot> ReadInventoryAsync(WindowsStatusSnapshot windows, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var inventory = new InventorySnapshot();
            foreach (var part in new Action[] { () => ReadWindowsVersion(windows), () => ReadProcessor(inventory), () => ReadMemory(inventory), () => ReadVideoDriver(inventory), () => ReadLogicalDisks(inventory) })
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    part();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // this part stays «нет данных»
                }
            }

            return inventory;
        }, cancellationToken);

    public static async Task<(string ActivationText, bool? IsActivated, bool TimedOut)> ReadActivationStatusAsync(CancellationToken cancellationToken)
    {
        var result = await RunPowerShellAsync(
            "(@(Get-CimInstance SoftwareLicensingProduct -Filter \"ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL\" | ForEach-Object { [int]$_.LicenseStatus })) -join ','",
            TimeSpan.FromSeconds(30),
            cancellationToken);
        if (result.TimedOut || string.IsNullOrWhiteSpace(result.StandardOutput))
            return ("нет данных", null, result.TimedOut);

        // LicenseStatus 1 is "Licensed" for any of the Windows licences that carry a key.
        var activated = result.StandardOutput.Trim().Split(',').Any(x => x.Trim() == "1");
        return (activated ? "выполнена" : "не выполнена", activated, false);
    }

    public static Task<List<ServiceCheckInfo>> ReadWindowsServicesAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var found = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
            var filter = string.Join(" OR ", KeyServices.Select(x => $"Name = '{x.Name}'"));
            foreach (var service in Query($"SELECT Name, DisplayName, State, StartMode FROM Win32_Service WHERE {filter}"))
                found[Text(service, "Name")] = service;

            return KeyServices.Select(check =>
            {
                if (!found.TryGetValue(check.Name, out var service))
                    return new ServiceCheckInfo { Name = check.Name };

                var name = $"{Text(service, "DisplayName")} ({check.Name})";
                var disabled = Text(service, "StartMode").Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                var stopped = check.MustRun && !Text(service, "State").Equals("Running", StringComparison.OrdinalIgnoreCase);
                return new ServiceCheckInfo
                {
                    Name = name,
                    Exists = true,
                    IsIssue = disabled || stopped,
                    RemarkText = disabled ? $"Служба {name} отключена." : stopped ? $"Служба {name} не запущена." : string.Empty
                };
            }).ToList();
        }, cancellationToken);

    /// <summary>Runs a script in Windows PowerShell with UTF-8 output.</summary>
    public static async Task<PowerShellResult> RunPowerShellAsync(string script, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var command = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" + script;
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        var (output, timedOut) = await SmartctlDriveReader.RunAsync(
            "powershell.exe",
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            timeout,
            cancellationToken);
        return new PowerShellResult(output, timedOut);
    }

    /// <summary>ConvertTo-Json prints one object without brackets, so a single object is read as a list of one.</summary>
    public static List<T> DeserializeJsonList<T>(string json)
    {
        var text = json.Trim();
        if (text.StartsWith('{'))
            text = "[" + text + "]";
        try
        {
            return JsonSerializer.Deserialize<List<T>>(text, JsonOptions) ?? new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }

    private static void ReadWindowsVersion(WindowsStatusSnapshot windows)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            windows.ProductName = key?.GetValue("ProductName") as string ?? string.Empty;
            windows.DisplayVersion = key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string ?? string.Empty;
            windows.BuildNumber = key?.GetValue("CurrentBuildNumber") as string ?? string.Empty;
            windows.Ubr = key?.GetValue("UBR") is int ubr ? ubr : null;
        }

        // The registry still says "Windows 10" on Windows 11; the WMI caption is right.
        var caption = Query("SELECT Caption FROM Win32_OperatingSystem").Select(x => Text(x, "Caption")).FirstOrDefault(x => x.Length > 0);
        if (caption is not null)
            windows.ProductName = caption;
    }

    private static void ReadProcessor(InventorySnapshot inventory)
    {
        int cores = 0, threads = 0;
        var maxClock = 0d;
        foreach (var cpu in Query("SELECT NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
        {
            cores += (int)Number(cpu, "NumberOfCores");
            threads += (int)Number(cpu, "NumberOfLogicalProcessors");
            maxClock = Math.Max(maxClock, Number(cpu, "MaxClockSpeed"));
        }

        if (cores > 0)
            inventory.CpuTopology = threads > 0 ? $"{cores} / {threads}" : cores.ToString(HardwareHealthRules.Ru);
        if (maxClock > 0)
            inventory.CpuMaxClockText = $"{maxClock:0} МГц";

        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        if (key?.GetValue("~MHz") is int mhz && mhz > 0)
            inventory.CpuBaseClockText = $"{mhz} МГц";
    }

    private static void ReadMemory(InventorySnapshot inventory)
    {
        foreach (var module in Query("SELECT * FROM Win32_PhysicalMemory"))
        {
            var size = Number(module, "Capacity") / Gib;
            var type = Number(module, "SMBIOSMemoryType") switch
            {
                20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5",
                _ => string.Empty
            };
            var speed = Number(module, "Speed");
            var parts = new[] { size > 0 ? HardwareHealthRules.FormatGb(size) : string.Empty, type, speed > 0 ? $"{speed:0} МГц" : string.Empty, Text(module, "Manufacturer") };
            var text = string.Join(" ", parts.Where(x => x.Length > 0));
            inventory.RamModules.Add(text.Length > 0 ? text : "нет данных");
        }

        inventory.RamModuleCount = inventory.RamModules.Count;
    }

    private static void ReadVideoDriver(InventorySnapshot inventory)
    {
        // With several adapters the one with the most memory is taken, the discrete one as a rule.
        var adapter = Query("SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController")
            .OrderByDescending(x => Number(x, "AdapterRAM"))
            .FirstOrDefault(x => Text(x, "DriverVersion").Length > 0);
        if (adapter is not null)
            inventory.GpuDriver = Text(adapter, "DriverVersion");
    }

    private static void ReadLogicalDisks(InventorySnapshot inventory)
    {
        foreach (var disk in Query("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 2 OR DriveType = 3"))
        {
            var letter = Text(disk, "DeviceID");
            var total = Number(disk, "Size");
            // A card reader without a card shows a letter with no size.
            if (letter.Length == 0 || total <= 0)
                continue;

            var drive = Query($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{letter}'}} WHERE AssocClass = Win32_LogicalDiskToPartition")
                .SelectMany(partition => Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{Text(partition, "DeviceID")}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                .FirstOrDefault();
            inventory.LogicalDisks.Add(new LogicalDiskSnapshot
            {
                Letter = letter,
                TotalBytes = total,
                FreeBytes = Number(disk, "FreeSpace"),
                PhysicalSourceKnown = drive is not null,
                IsUsbOrRemovable = drive is not null &&
                                   (Text(drive, "InterfaceType").Contains("USB", StringComparison.OrdinalIgnoreCase) ||
                                    Text(drive, "MediaType").Contains("Removable", StringComparison.OrdinalIgnoreCase))
            });
        }
    }

    private static List<ManagementBaseObject> Query(string query)
    {
        using var searcher = new ManagementObjectSearcher(query);
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>A property the Windows version does not have reads as empty.</summary>
    private static object? Value(ManagementBaseObject item, string name)
    {
        try
        {
            return item[name];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    private static string Text(ManagementBaseObject item, string name) => (Value(item, name)?.ToString() ?? string.Empty).Trim();

    private static double Number(ManagementBaseObject item, string name)
        => Value(item, name) is { } value && double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0d;
}
