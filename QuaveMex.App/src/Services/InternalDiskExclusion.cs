/*
 * Decides whether a physical disk described by a DiskUserHealthContext belongs in user-facing
 * health diagnostics and, for an excluded disk, builds its display name, reason text and log tag.
 * ShouldExcludeFromUserAnalysis runs a fixed order of exclusion checks: generic placeholder disk,
 * USB kind or bus, removable media, storage-name keywords, USB-looking names, unmatched SMART-only
 * disk, and unknown kind with no useful data. IsInternalUserRelevantDisk also requires the
 * effective kind to be HDD, SATA SSD or NVMe SSD. DescribeExclusion walks a similar order to label
 * the reason, and ResolveEffectiveDriveKind is the kind fallback chain that all of them share.
 */
using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Services;

/// <summary>
/// Данные о накопителе для решения, попадает ли он в пользовательскую диагностику.
/// </summary>
public sealed class DiskUserHealthContext
{
    /// <summary>Итоговый тип диска.</summary>
    public DriveKind DriveKind { get; init; }

    /// <summary>
    /// These model strings are each tested for USB and excluded-storage keywords, and
    /// HasUsableModel tries them in the order SmartModel, WindowsFriendlyName, WindowsModel,
    /// OhmSensorName.
    /// </summary>
    public string? WindowsModel { get; init; }
    public string? WindowsFriendlyName { get; init; }
    public string? OhmSensorName { get; init; }
    public string? SmartModel { get; init; }
    public string? SmartDevicePath { get; init; }
    public string? Serial { get; init; }
    /// <summary>
    /// Kept as text; a blank value or the placeholder "нет данных" (no data) counts as no
    /// temperature in the Unknown-kind check.
    /// </summary>
    public string? Temperature { get; init; }
    /// <summary>
    /// Supplies a fallback kind when DriveKind is Unknown, HasScorableData for the Unknown-kind
    /// check, and SmartUnavailable for the friendly name.
    /// </summary>
    public SmartHealthResult? SmartHealth { get; init; }
    public bool IsSmartAvailable { get; init; }
    public bool IsFailing { get; init; }
    public string? BusType { get; init; }
    public string? InterfaceType { get; init; }
    public string? MediaType { get; init; }
    public int SpindleSpeed { get; init; }
    /// <summary>
    /// Defaults to true, so the unmatched-SMART exclusion is considered only when a caller
    /// explicitly sets false.
    /// </summary>
    public bool IsMatchedToWindows { get; init; } = true;
    public bool IsRemovable { get; init; }
}

/// <summary>
/// Result of DescribeExclusion: the resolved display name, the SMART device path, a Russian reason
/// text and one of three DiskCard_Skipped_ log tags.
/// </summary>
public sealed class ExcludedUserDiskInfo
{
    public string FriendlyName { get; init; } = string.Empty;
    public string? SmartDevicePath { get; init; }
    public string ExclusionReason { get; init; } = string.Empty;
    public string LogTag { get; init; } = string.Empty;
}

public static class DiskUserHealthAnalysisHelper
{
    /// <summary>
    /// A disk left with Unknown kind because it has a usable model, a temperature or scorable data
    /// passes the exclusion test but is still rejected here.
    /// </summary>
    public static bool IsInternalUserRelevantDisk(DiskUserHealthContext context)
    {
        if (ShouldExcludeFromUserAnalysis(context))
            return false;

        var kind = ResolveEffectiveDriveKind(context);
        return kind is DriveKind.Hdd or DriveKind.SataSsd or DriveKind.NvmeSsd;
    }

    public static bool ShouldExcludeFromUserAnalysis(DiskUserHealthContext context)
    {
        // Runs before any bus hints are built, so a disk hidden from the UI as generic is excluded
        // whatever its kind.
        if (DiskFriendlyNameHelper.ShouldHideGenericDiskFromUi(
                context.WindowsModel,
                context.OhmSensorName,
                context.Serial,
                context.Temperature,
                context.SmartHealth,
                context.IsSmartAvailable))
            return true;

        var bus = DriveInventoryHints.From(context.MediaType, context.BusType, context.InterfaceType, context.SpindleSpeed);

        // The effective kind can be UsbExternal from the context or the SMART snapshot while the
        // bus hints are not USB, and the bus hints can report USB while a known kind says
        // otherwise, so both tests are needed.
        if (ResolveEffectiveDriveKind(context) == DriveKind.UsbExternal)
            return true;
        if (bus.IsUsbBus())
            return true;
        if (context.IsRemovable || IsRemovableMedia(context.MediaType))
            return true;
        // Keyword match over four name sources; for example, the friendly name "Generic Flash
        // Disk" is excluded because its upper-case form contains "GENERIC FLASH".
        if (ContainsExcludedStorageName(context.WindowsModel)
            || ContainsExcludedStorageName(context.WindowsFriendlyName)
            || ContainsExcludedStorageName(context.SmartModel)
            || ContainsExcludedStorageName(context.OhmSensorName))
        {
            return true;
        }

        if (DiskFriendlyNameHelper.IsUsbStorageName(context.WindowsModel)
            || DiskFriendlyNameHelper.IsUsbStorageName(context.WindowsFriendlyName)
            || DiskFriendlyNameHelper.IsUsbStorageName(context.SmartModel))
        {
            return true;
        }

        if (!context.IsMatchedToWindows
            && DiskFriendlyNameHelper.ShouldHideUnmatchedSmartDiskFromUi(
                context.SmartModel,
                context.SmartDevicePath,
                context.Serial,
                context.Temperature,
                context.SmartHealth,
                context.IsSmartAvailable))
        {
            return true;
        }

        // A disk whose kind cannot be resolved is kept if it has at least one of: scorable SMART
        // data, a usable model name or a real temperature. With none of them it is excluded, and a
        // null SmartHealth counts as no scorable data.
        if (ResolveEffectiveDriveKind(context) == DriveKind.Unknown)
        {
            var hasScorableData = context.SmartHealth?.HasScorableData == true;
            var hasModel = HasUsableModel(context);
            var hasTemp = HasMeaningfulTemperature(context.Temperature);
            if (!hasScorableData && !hasModel && !hasTemp)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Always returns an info object. Any case not caught by the earlier checks, including a disk
    /// excluded only by the storage-name keyword test, ends in the final general reason with the
    /// ExternalOrUsb tag.
    /// </summary>
    public static ExcludedUserDiskInfo DescribeExclusion(DiskUserHealthContext context)
    {
        if (DiskFriendlyNameHelper.ShouldHideGenericDiskFromUi(
                context.WindowsModel,
                context.OhmSensorName,
                context.Serial,
                context.Temperature,
                context.SmartHealth,
                context.IsSmartAvailable))
        {
            return CreateInfo(context, "Generic Hard Disk без модели, SMART, температуры и serial", "DiskCard_Skipped_GenericNoData");
        }

        // USB kind, USB bus and USB-looking names share one reason. Removable media gets its own
        // reason text below but the same log tag.
        if (ResolveEffectiveDriveKind(context) == DriveKind.UsbExternal
            || DriveInventoryHints.From(context.MediaType, context.BusType, context.InterfaceType, context.SpindleSpeed).IsUsbBus()
            || DiskFriendlyNameHelper.IsUsbStorageName(context.WindowsModel)
            || DiskFriendlyNameHelper.IsUsbStorageName(context.WindowsFriendlyName)
            || DiskFriendlyNameHelper.IsUsbStorageName(context.SmartModel))
        {
            return CreateInfo(context, "USB/External", "DiskCard_Skipped_ExternalOrUsb");
        }

        if (context.IsRemovable || IsRemovableMedia(context.MediaType))
            return CreateInfo(context, "Removable", "DiskCard_Skipped_ExternalOrUsb");

        if (!context.IsMatchedToWindows
            && DiskFriendlyNameHelper.ShouldHideUnmatchedSmartDiskFromUi(
                context.SmartModel,
                context.SmartDevicePath,
                context.Serial,
                context.Temperature,
                context.SmartHealth,
                context.IsSmartAvailable))
        {
            return CreateInfo(context, "Unknown без SMART и без сопоставления с Windows", "DiskCard_Skipped_UnknownNoSmart");
        }

        if (ResolveEffectiveDriveKind(context) == DriveKind.Unknown)
            return CreateInfo(context, "Unknown без полезных SMART-данных", "DiskCard_Skipped_UnknownNoSmart");

        return CreateInfo(context, "исключён из пользовательской диагностики", "DiskCard_Skipped_ExternalOrUsb");
    }

    /// <summary>Логический том исключается только на основании признака физического USB/removable.</summary>
    public static bool ShouldExcludeLogicalVolume(bool isUsbOrRemovable, bool physicalSourceKnown)
        => physicalSourceKnown && isUsbOrRemovable;

    /// <summary>
    /// Resolution order: context.DriveKind, then the SMART snapshot's kind, then bus hints tested
    /// as USB, NVMe, HDD and SSD. Hints that report nothing give Unknown.
    /// </summary>
    public static DriveKind ResolveEffectiveDriveKind(DiskUserHealthContext context)
    {
        var kind = context.DriveKind;
        if (kind == DriveKind.Unknown && context.SmartHealth?.DriveKind is { } smartKind && smartKind != DriveKind.Unknown)
            kind = smartKind;
        if (kind != DriveKind.Unknown)
            return kind;

        var bus = DriveInventoryHints.From(context.MediaType, context.BusType, context.InterfaceType, context.SpindleSpeed);
        if (bus.IsUsbBus())
            return DriveKind.UsbExternal;
        if (bus.IsNvmeBus())
            return DriveKind.NvmeSsd;
        // HDD is chosen only when SSD media is not also indicated. For example, hints that report
        // both HDD and SSD media skip this branch and return SataSsd.
        if (bus.IsHddMedia() && !bus.IsSsdMedia())
            return DriveKind.Hdd;
        if (bus.IsSsdMedia())
            return DriveKind.SataSsd;

        return DriveKind.Unknown;
    }

    /// <summary>
    /// IsUsb is true only when the effective kind is UsbExternal, and IsExternal is copied from
    /// IsRemovable rather than from the bus hints.
    /// </summary>
    private static ExcludedUserDiskInfo CreateInfo(DiskUserHealthContext context, string reason, string logTag)
        => new()
        {
            FriendlyName = DiskFriendlyNameHelper.Resolve(new DiskFriendlyNameContext
            {
                SmartModel = context.SmartModel,
                SmartDevicePath = context.SmartDevicePath,
                WindowsModel = context.WindowsModel,
                WindowsFriendlyName = context.WindowsFriendlyName,
                OhmSensorName = context.OhmSensorName,
                IsUsb = ResolveEffectiveDriveKind(context) == DriveKind.UsbExternal,
                IsExternal = context.IsRemovable,
                SmartUnavailable = context.SmartHealth?.SmartUnavailable ?? false,
            }),
            SmartDevicePath = context.SmartDevicePath,
            ExclusionReason = reason,
            LogTag = logTag,
        };

    private static bool IsRemovableMedia(string? mediaType)
        => !string.IsNullOrWhiteSpace(mediaType)
           && mediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsExcludedStorageName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Upper-casing with the invariant culture and then comparing ordinally gives a
        // case-insensitive match that does not depend on culture, against keywords written in
        // upper case.
        var upper = value.ToUpperInvariant();
        return upper.Contains("USB DISK", StringComparison.Ordinal)
               || upper.Contains("USB DEVICE", StringComparison.Ordinal)
               || upper.Contains("GENERIC FLASH", StringComparison.Ordinal)
               || upper.Contains("CARD READER", StringComparison.Ordinal)
               || upper.Contains("MASS STORAGE", StringComparison.Ordinal);
    }

    private static bool HasUsableModel(DiskUserHealthContext context)
    {
        // The first candidate that is non-blank, is not the "нет данных" placeholder, and passes
        // neither IsRawSmartctlDeviceName nor IsGenericHardDiskName counts as usable, and later
        // candidates are not examined.
        foreach (var candidate in new[] { context.SmartModel, context.WindowsFriendlyName, context.WindowsModel, context.OhmSensorName })
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            if (candidate.Equals("нет данных", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!DiskFriendlyNameHelper.IsRawSmartctlDeviceName(candidate) && !DiskFriendlyNameHelper.IsGenericHardDiskName(candidate))
                return true;
        }

        return false;
    }

    private static bool HasMeaningfulTemperature(string? temperature)
    {
        if (string.IsNullOrWhiteSpace(temperature))
            return false;

        // Any non-blank text other than the placeholder counts, and it is not parsed as a number.
        return !temperature.Equals("нет данных", StringComparison.OrdinalIgnoreCase);
    }
}
