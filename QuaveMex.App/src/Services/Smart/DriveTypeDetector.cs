/*
 * Classifies a drive as NVMe SSD, SATA SSD, HDD, USB external or unknown from a JSON document with
 * smartctl-style keys, optionally helped by inventory hints. Detect runs its checks in a fixed
 * order where the first match wins: unavailable SMART, NVMe evidence, rotation_rate, the ATA
 * attribute table's wear and spin-retry entries, media-type hints, and finally the USB bus.
 * DriveInventoryHints matches uppercased substrings in its text fields, treating null as empty.
 * The private helpers only probe for keys and value kinds, so missing or mistyped JSON fields
 * count as absent rather than throwing.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Контекст из Storage / WMI / windows_extra, если в JSON нет rotation или атрибутов.
/// </summary>
public sealed class DriveInventoryHints
{
    public string MediaType { get; init; }

    public string BusType { get; init; }

    public string InterfaceType { get; init; }

    /// <summary>
    /// Any positive spindle speed makes IsHddMedia true even when MediaType is empty or unrelated.
    /// </summary>
    public int SpindleSpeed { get; init; }

    public static DriveInventoryHints From(
        string mediaType,
        string busType,
        string interfaceType,
        int spindleSpeed)
    {
        return new DriveInventoryHints
        {
            MediaType = mediaType,
            BusType = busType,
            InterfaceType = interfaceType,
            SpindleSpeed = spindleSpeed
        };
    }

    /// <summary>
    /// IsHddMedia and IsSsdMedia can both be true, e.g. media "SSD" with a spindle speed; Detect
    /// settles that case as SSD.
    /// </summary>
    public bool IsHddMedia()
    {
        var m = (MediaType ?? string.Empty).ToUpperInvariant();
        return m.Contains("HDD", StringComparison.Ordinal)
            || m.Contains("HARD DISK", StringComparison.Ordinal)
            || SpindleSpeed > 0;
    }

    public bool IsSsdMedia()
    {
        var m = (MediaType ?? string.Empty).ToUpperInvariant();
        return m.Contains("SSD", StringComparison.Ordinal)
            || m.Contains("SOLID STATE", StringComparison.Ordinal);
    }

    public bool IsNvmeBus()
    {
        var b = (BusType ?? string.Empty).ToUpperInvariant();
        var iface = (InterfaceType ?? string.Empty).ToUpperInvariant();
        return b.Contains("NVME", StringComparison.Ordinal)
            || iface.Contains("NVME", StringComparison.Ordinal)
            || b.Contains("NVM EXPRESS", StringComparison.Ordinal);
    }

    public bool IsUsbBus()
    {
        var b = (BusType ?? string.Empty).ToUpperInvariant();
        var iface = (InterfaceType ?? string.Empty).ToUpperInvariant();
        return b.Contains("USB", StringComparison.Ordinal)
            || iface.Contains("USB", StringComparison.Ordinal);
    }
}

/// <summary>
/// Не считает любой виртуальный диск HDD; SSD — по атрибутам износа, без USB-hardcode.
/// </summary>
public static class DriveTypeDetector
{
    /// <summary>
    /// ATA attribute ids whose presence in the parsed table counts as SSD wear evidence.
    /// </summary>
    private static readonly int[] SsdWearAttributeIds = { 177, 231, 233, 245 };

    /// <summary>
    /// Name fragments checked through SmartAttributeParser.HasAttributeMatchingName as a second
    /// source of wear evidence besides the ids.
    /// </summary>
    private static readonly string[] SsdWearNameHints =
    {
        "Wear_Leveling",
        "Wear Leveling",
        "Media Wearout",
        "Percent_Lifetime",
        "Percent Lifetime",
        "Remaining Life",
        "SSD Life",
        "Percent Used"
    };

    public static DriveKind Detect(JsonElement root, DriveInventoryHints? hints = null)
    {
        // With SMART unavailable, only a USB bus or interface yields a kind; every other hint is
        // ignored and the result is Unknown.
        if (IsSmartUnavailable(root))
        {
            // SMART недоступен — тип не угадывается по имени, только шина USB даёт внешний накопитель.
            if (hints?.IsUsbBus() == true)
            {
                return DriveKind.UsbExternal;
            }

            return DriveKind.Unknown;
        }

        // NVMe evidence is checked before rotation_rate and attributes, so an NVMe health log or
        // device type "nvme" always decides.
        if (HasNvmeSmartLog(root) || GetDeviceType(root) == "nvme")
        {
            return DriveKind.NvmeSsd;
        }

        if (hints?.IsNvmeBus() == true)
        {
            return DriveKind.NvmeSsd;
        }

        // Источник истины по носителю.
        if (TryReadInt(root, "rotation_rate", out var rpm))
        {
            if (rpm > 0)
            {
                return DriveKind.Hdd;
            }

            if (HasAtaSmartTable(root))
            {
                return DriveKind.SataSsd;
            }
        }

        var table = SmartAttributeParser.ParseTable(root);

        if (table.Count > 0)
        {
            var hasSsdWear = SmartAttributeParser.HasAnyAttribute(table, SsdWearAttributeIds)
                || SmartAttributeParser.HasAttributeMatchingName(table, SsdWearNameHints);

            var hasSpinupRetry = table.ContainsKey(SmartAttributeIds.SpinRetryCount);

            // Wear only gives SATA SSD, spin retry only gives HDD, both give SATA SSD, and neither
            // falls through to the hints.
            if (hasSsdWear && !hasSpinupRetry)
            {
                return DriveKind.SataSsd;
            }

            if (hasSpinupRetry && !hasSsdWear)
            {
                return DriveKind.Hdd;
            }

            if (hasSsdWear)
            {
                return DriveKind.SataSsd;
            }
        }

        // HDD media hints win only when the media text does not also say SSD; conflicting hints
        // end up as SATA SSD on the next check.
        if (hints?.IsHddMedia() == true && !hints.IsSsdMedia())
        {
            return DriveKind.Hdd;
        }

        if (hints?.IsSsdMedia() == true)
        {
            return DriveKind.SataSsd;
        }

        // An ATA table that settled nothing returns Unknown here, so the USB bus fallback below
        // applies only when there is no table.
        if (HasAtaSmartTable(root))
        {
            return DriveKind.Unknown;
        }

        return hints?.IsUsbBus() == true ? DriveKind.UsbExternal : DriveKind.Unknown;
    }

    public static bool IsSmartUnavailable(JsonElement root)
    {
        // An explicit available:false wins even when attribute tables are present.
        if (root.TryGetProperty("smart_support", out var support)
            && support.TryGetProperty("available", out var available)
            && available.ValueKind == JsonValueKind.False)
        {
            return true;
        }

        if (HasNvmeSmartLog(root) || HasAtaSmartTable(root))
        {
            return false;
        }

        // A boolean pass/fail status counts as SMART being available even without any attribute
        // table or NVMe log.
        if (root.TryGetProperty("smart_status", out var status)
            && status.TryGetProperty("passed", out var passed)
            && (passed.ValueKind == JsonValueKind.True || passed.ValueKind == JsonValueKind.False))
        {
            return false;
        }

        if (ContainsUsbBridgeMessage(root))
        {
            return true;
        }

        // Reaching here means the earlier table and log test failed, so a document with no tables,
        // no status and no bridge message counts as unavailable.
        return !HasAtaSmartTable(root) && !HasNvmeSmartLog(root);
    }

    private static bool ContainsUsbBridgeMessage(JsonElement root)
    {
        if (!root.TryGetProperty("smartctl", out var ct)
            || !ct.TryGetProperty("messages", out var messages)
            || messages.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Entries that are not objects or lack a string "string" field are skipped; matching
        // ignores case.
        foreach (var item in messages.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!item.TryGetProperty("string", out var s))
            {
                continue;
            }

            if (s.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var text = s.GetString() ?? string.Empty;
            if (text.Contains("USB bridge", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Unknown USB", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Unable to detect", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SMART not supported", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasNvmeSmartLog(JsonElement root)
    {
        return root.TryGetProperty("nvme_smart_health_information_log", out var nvme)
            && nvme.ValueKind == JsonValueKind.Object;
    }

    private static bool HasAtaSmartTable(JsonElement root)
    {
        if (!root.TryGetProperty("ata_smart_attributes", out var ata)
            || !ata.TryGetProperty("table", out var table)
            || table.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Returns on the first element, so the result is true only for a non-empty array; an empty
        // table counts as no table.
        foreach (var _ in table.EnumerateArray())
        {
            return true;
        }

        return false;
    }

    private static string? GetDeviceType(JsonElement root)
    {
        if (!root.TryGetProperty("device", out var device)
            || !device.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return type.GetString();
    }

    private static bool TryReadInt(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.Number)
        {
            return false;
        }

        // value stays 0 on failure; fractional numbers or numbers outside the int range make
        // TryGetInt32 fail.
        return element.TryGetInt32(out value);
    }
}
