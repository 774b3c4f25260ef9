/*
 * Estimates the total bytes written to a drive from SMART JSON. When an NVMe health log is
 * present, it is the only source used. Otherwise, the parsed ATA attribute table is searched for
 * the first write counter listed in the name table. That counter's positive raw value is then
 * scaled to bytes.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Читает объём записанных данных из SMART.
/// </summary>
public static class SmartWrittenDataReader
{
    /// <summary>
    /// Gives the bytes per raw unit for each attribute; list order sets the search priority.
    /// </summary>
    private static readonly (string Name, double Bytes)[] AtaWrittenAttributes =
    [
        ("Total_LBAs_Written", 512d),
        ("Host_Writes_32MiB", 32d * 1024 * 1024),
        ("Host_Writes_MiB", 1024d * 1024),
        ("Host_Writes_GiB", 1024d * 1024 * 1024),
        ("Lifetime_Writes_GiB", 1024d * 1024 * 1024),
        ("Total_Writes_GiB", 1024d * 1024 * 1024),
    ];

    /// <summary>Байты записи по NVMe (единица — 512000) или по ATA-атрибутам записи.</summary>
    public static double? Read(JsonElement root)
    {
        if (root.TryGetProperty("nvme_smart_health_information_log", out var nvme)
            && nvme.ValueKind == JsonValueKind.Object)
        {
            if (TryDouble(nvme, "data_units_written", out var units) && units > 0)
                return units * 512_000d;
            return TryDouble(nvme, "host_writes_32mib", out var host) && host > 0
                ? host * (32d * 1024 * 1024)
                : null;
        }
        var attributes = SmartAttributeParser.ParseTable(root);
        // The outer loop runs over names, so Total_LBAs_Written wins whenever it is present,
        // whatever the attribute order in the table.
        foreach (var (name, unit) in AtaWrittenAttributes)
        foreach (var attribute in attributes.Values)
        {
            if (attribute.RawValue is > 0 and { } raw
                && SmartAttributeCatalog.NameMatches(attribute.Name, [name]))
            {
                return raw * unit;
            }
        }
        return null;
    }

    private static bool TryDouble(JsonElement element, string property, out double value)
    {
        value = 0;
        if (!element.TryGetProperty(property, out var raw))
            return false;
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDouble(out value))
            return true;
        // Numbers sent as strings are parsed with the invariant culture.
        return raw.ValueKind == JsonValueKind.String
               && double.TryParse(raw.GetString(), System.Globalization.NumberStyles.Any,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
