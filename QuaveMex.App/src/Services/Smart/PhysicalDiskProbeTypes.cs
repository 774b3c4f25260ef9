namespace QuaveMex.App.Services.Smart;

/// <summary>Физический диск так, как его отдаёт запрос Windows (Win32_DiskDrive и MSFT_PhysicalDisk) в JSON.</summary>
public sealed class PhysicalDiskRaw
{
    public string? Model { get; set; }
    public string? FriendlyName { get; set; }
    public string? Serial { get; set; }
    public int DiskNumber { get; set; }
    public bool IsSystem { get; set; }
    public string? SystemLetter { get; set; }
    public double SizeBytes { get; set; }
    public string? InterfaceType { get; set; }
    public string? MediaType { get; set; }
    public string? BusType { get; set; }
    public int SpindleSpeed { get; set; }
}

/// <summary>Сколько накопителей дал каждый источник и как прошёл запрос Windows.</summary>
public sealed class PhysicalDisksProbeStats
{
    public bool WindowsQueryAttempted { get; set; }
    public bool WindowsTimedOut { get; set; }
    public bool RetryUsed { get; set; }
    public int WindowsCount { get; set; }
    public int SmartctlCount { get; set; }
    public int OhmDiskCount { get; set; }
}
