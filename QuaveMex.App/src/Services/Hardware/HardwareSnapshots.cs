namespace QuaveMex.App.Services.Hardware;

/// <summary>
/// Быстрые данные Windows о железе: процессор, память, видеодрайвер, разделы и физические диски.
/// Значения, которые Windows не отдала, остаются «нет данных».
/// </summary>
public sealed class InventorySnapshot
{
    public string CpuTopology { get; set; } = "нет данных";
    public string CpuBaseClockText { get; set; } = "нет данных";
    public string CpuMaxClockText { get; set; } = "нет данных";
    public string GpuDriver { get; set; } = "нет данных";
    public List<string> RamModules { get; } = new();
    public int RamModuleCount { get; set; }
    public List<LogicalDiskSnapshot> LogicalDisks { get; } = new();
    public List<PhysicalDiskSnapshot> PhysicalDisks { get; } = new();
    public string ActivationText { get; set; } = "нет данных";
    public bool? IsActivated { get; set; }
}

/// <summary>Физический диск по Win32_DiskDrive и Get-PhysicalDisk.</summary>
public sealed class PhysicalDiskSnapshot
{
    public string Model { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string SizeText { get; set; } = "нет данных";
    public double SizeBytes { get; set; }
    public int DiskNumber { get; set; }
    public bool IsSystemDisk { get; set; }
    public string SystemDriveLetter { get; set; } = string.Empty;
    public string InterfaceType { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public string BusType { get; set; } = string.Empty;
    public int SpindleSpeed { get; set; }
}

/// <summary>Раздел Windows с буквой; PhysicalSourceKnown — найден физический диск под ним.</summary>
public sealed class LogicalDiskSnapshot
{
    public string Letter { get; set; } = string.Empty;
    public double TotalBytes { get; set; }
    public double FreeBytes { get; set; }
    public double FreePercent => TotalBytes > 0 ? FreeBytes / TotalBytes * 100d : 0d;
    public string TotalText => HardwareHealthRules.FormatBytes(TotalBytes);
    public string FreeText => HardwareHealthRules.FormatBytes(FreeBytes);
    public string FreePercentText => TotalBytes > 0 ? FreePercent.ToString("0.#", HardwareHealthRules.Ru) + "%" : "нет данных";
    public bool IsUsbOrRemovable { get; set; }
    public bool PhysicalSourceKnown { get; set; }
}

/// <summary>Версия Windows и активация; ActivationText — «проверяем», «выполнена», «не выполнена» или «нет данных».</summary>
public sealed class WindowsStatusSnapshot
{
    public string ProductName { get; set; } = string.Empty;
    public string DisplayVersion { get; set; } = string.Empty;
    public string BuildNumber { get; set; } = string.Empty;
    public int? Ubr { get; set; }
    public string ActivationText { get; set; } = "нет данных";
    public bool? IsActivated { get; set; }
}

/// <summary>Состояние одной ключевой службы Windows.</summary>
public sealed class ServiceCheckInfo
{
    public string Name { get; init; } = string.Empty;
    public bool Exists { get; init; }
    public bool IsIssue { get; init; }
    public string RemarkText { get; init; } = string.Empty;
}
