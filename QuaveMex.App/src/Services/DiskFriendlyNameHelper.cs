using System.Text.RegularExpressions;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Services;

/// <summary>Все имена одного накопителя из разных источников.</summary>
public sealed class DiskFriendlyNameContext
{
    public string? SmartModel { get; init; }
    public string? SmartModelFamily { get; init; }
    public string? SmartDevicePath { get; init; }
    public string? WindowsModel { get; init; }
    public string? WindowsFriendlyName { get; init; }
    public string? OhmSensorName { get; init; }
    public bool IsUsb { get; init; }
    public bool IsExternal { get; init; }
    public bool SmartUnavailable { get; init; }
}

/// <summary>
/// Выбирает имя накопителя для карточки и решает, какие записи без полезных данных не показывать.
/// </summary>
public static class DiskFriendlyNameHelper
{
    /// <summary>
    /// Device names smartctl gives instead of a model, e.g. /dev/sda, /dev/nvme0, /dev/csmi0,1 or
    /// a bare sdb.
    /// </summary>
    private static readonly Regex RawDeviceName = new(
        @"^(/dev/\S+|sd[a-z]{1,2}|nvme\d+(n\d+)?|csmi\d+,\d+|pd\d+|\\\\\.\\PhysicalDrive\d+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] GenericNames =
    [
        "Generic Hard Disk", "Hard Disk", "Disk drive", "Disk", "Generic Disk", "Дисковое устройство", "Дисковый накопитель",
    ];

    /// <summary>
    /// Takes the first usable name. Behind a USB bridge or without SMART the smartctl model may be
    /// the bridge's, so Windows names are tried first there; otherwise the smartctl model wins.
    /// </summary>
    public static string Resolve(DiskFriendlyNameContext context)
    {
        var preferWindows = context.IsUsb || context.IsExternal || context.SmartUnavailable;
        var candidates = preferWindows
            ? new[] { context.WindowsFriendlyName, context.WindowsModel, context.SmartModel, context.OhmSensorName, context.SmartModelFamily }
            : new[] { context.SmartModel, context.WindowsFriendlyName, context.WindowsModel, context.OhmSensorName, context.SmartModelFamily };
        var name = candidates.FirstOrDefault(IsUsableName);
        if (name is not null)
            return name.Trim();

        return context.IsUsb || context.IsExternal ? "Внешний USB-накопитель" : "Накопитель";
    }

    public static bool IsRawSmartctlDeviceName(string? value)
        => !string.IsNullOrWhiteSpace(value) && RawDeviceName.IsMatch(value.Trim());

    public static bool IsGenericHardDiskName(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && GenericNames.Any(g => value.Trim().Equals(g, StringComparison.OrdinalIgnoreCase));

    public static bool IsUsbStorageName(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && (value.Contains("USB", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Flash Drive", StringComparison.OrdinalIgnoreCase));

    /// <summary>A Windows "Generic Hard Disk" with no serial, temperature or SMART of its own.</summary>
    public static bool ShouldHideGenericDiskFromUi(
        string? windowsModel,
        string? ohmSensorName,
        string? serial,
        string? temperature,
        SmartHealthResult? smartHealth,
        bool isSmartAvailable)
        => IsGenericHardDiskName(windowsModel)
           && !IsUsableName(ohmSensorName)
           && HasNoData(serial, temperature, smartHealth, isSmartAvailable);

    /// <summary>A smartctl entry that matched no Windows disk and has no model, serial, temperature or SMART.</summary>
    public static bool ShouldHideUnmatchedSmartDiskFromUi(
        string? smartModel,
        string? smartDevicePath,
        string? serial,
        string? temperature,
        SmartHealthResult? smartHealth,
        bool isSmartAvailable)
        => !IsUsableName(smartModel)
           && (string.IsNullOrWhiteSpace(smartDevicePath) || IsRawSmartctlDeviceName(smartDevicePath))
           && HasNoData(serial, temperature, smartHealth, isSmartAvailable);

    /// <summary>
    /// A smartctl entry named only by its device path, while a USB card is already shown: it is the
    /// same external drive seen through its bridge.
    /// </summary>
    public static bool ShouldHideDuplicateRawSmartctlEntry(
        string? smartModel,
        string? smartDevicePath,
        IEnumerable<(string Name, string TypeText)> shownCards)
        => !IsUsableName(smartModel)
           && IsRawSmartctlDeviceName(smartDevicePath)
           && shownCards.Any(card => card.TypeText.Contains("USB", StringComparison.OrdinalIgnoreCase));

    /// <summary>A USB drive whose SMART cannot be scored gets the short card without resource and written data.</summary>
    public static bool IsCompactUsbCard(DriveKind driveKind, SmartHealthResult? smartHealth, bool isUsbPhysicalDisk)
        => (driveKind == DriveKind.UsbExternal || smartHealth?.DriveKind == DriveKind.UsbExternal || isUsbPhysicalDisk)
           && smartHealth?.HasScorableData != true;

    private static bool IsUsableName(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && !value.Trim().Equals("нет данных", StringComparison.OrdinalIgnoreCase)
           && !IsRawSmartctlDeviceName(value)
           && !IsGenericHardDiskName(value);

    private static bool HasNoData(string? serial, string? temperature, SmartHealthResult? smartHealth, bool isSmartAvailable)
        => string.IsNullOrWhiteSpace(serial)
           && (string.IsNullOrWhiteSpace(temperature) || temperature.Trim().Equals("нет данных", StringComparison.OrdinalIgnoreCase))
           && smartHealth?.HasScorableData != true
           && !isSmartAvailable;
}
