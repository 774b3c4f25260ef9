/*
 * Turns a parsed SMART JSON report into display rows. Build first looks for an NVMe health log
 * object; if one is found, it returns one row per property, with a Russian label from NvmeLabels.
 * Otherwise it reads the ATA attribute table and returns one row per array entry. Both paths turn
 * JSON values into text through Display, either directly or through Read for a named property.
 * When neither section is present in the expected shape, the result is an empty list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

public static class SmartAttributeTableBuilder
{
    /// <summary>
    /// Public constant used as the note for num_err_log_entries rows in place of that property's
    /// label.
    /// </summary>
    public const string ErrorLogNote = "Количество записей журнала само по себе не означает неисправность накопителя.";

    /// <summary>
    /// Keys are ordinal and must match the NVMe log property names exactly. Properties missing from
    /// this map still get a row, but with an empty label and note.
    /// </summary>
    private static readonly Dictionary<string, string> NvmeLabels = new(StringComparer.Ordinal)
    {
        ["critical_warning"] = "Критическое предупреждение контроллера",
        ["temperature"] = "Температура, °C",
        ["available_spare"] = "Доступный резерв, %",
        ["available_spare_threshold"] = "Минимальный резерв (порог), %",
        ["percentage_used"] = "Использовано ресурса, %",
        ["data_units_read"] = "Прочитано, единиц данных (1 единица = 512 000 байт)",
        ["data_units_written"] = "Записано, единиц данных (1 единица = 512 000 байт)",
        ["host_reads"] = "Команд чтения от системы",
        ["host_writes"] = "Команд записи от системы",
        ["controller_busy_time"] = "Время занятости контроллера, мин",
        ["power_cycles"] = "Включений питания",
        ["power_on_hours"] = "Наработка, ч",
        ["unsafe_shutdowns"] = "Небезопасных отключений",
        ["media_errors"] = "Ошибки носителя (media errors)",
        ["num_err_log_entries"] = "Служебных записей журнала NVMe",
        ["warning_temp_time"] = "Время при температуре выше порога предупреждения, мин",
        ["critical_comp_time"] = "Время при температуре выше критического порога, мин",
        ["temperature_sensors"] = "Датчики температуры, °C"
    };

    public static IReadOnlyList<DriveAttributeRow> Build(JsonElement root)
    {
        var rows = new List<DriveAttributeRow>();

        if (root.TryGetProperty("nvme_smart_health_information_log", out var nvmeLog) && nvmeLog.ValueKind == JsonValueKind.Object)
        {
            // Rows keep the order in which properties appear in the JSON, and unknown names are
            // kept rather than skipped.
            foreach (var property in nvmeLog.EnumerateObject())
            {
                NvmeLabels.TryGetValue(property.Name, out var label);
                // The note repeats the label, except for the error-log count, whose note says
                // that a nonzero count alone is not a fault.
                var note = property.Name == "num_err_log_entries" ? ErrorLogNote : label ?? string.Empty;
                // NVMe rows have no id, worst, raw or threshold, so those positions stay empty.
                // For example, temperature 32 becomes name "temperature", value "32", and both
                // label and note "Температура, °C".
                rows.Add(new DriveAttributeRow(
                    string.Empty,
                    property.Name,
                    Display(property.Value),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    label ?? string.Empty,
                    note));
            }

            // Returning here means an ATA table in the same report is never read.
            return rows;
        }

        if (root.TryGetProperty("ata_smart_attributes", out var ataAttributes)
            && ataAttributes.ValueKind == JsonValueKind.Object
            && ataAttributes.TryGetProperty("table", out var table)
            && table.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in table.EnumerateArray())
            {
                // Read turns a numeric id into text, so 197 gives "197"; an absent key gives an
                // empty string.
                var id = Read(entry, "id");
                // A name that is missing or not a JSON string becomes empty instead of throwing.
                var name = entry.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                    ? nameElement.GetString() ?? string.Empty
                    : string.Empty;

                var raw = string.Empty;
                if (entry.TryGetProperty("raw", out var rawElement) && rawElement.ValueKind == JsonValueKind.Object)
                {
                    // The preformatted raw.string is preferred and raw.value is the fallback. A
                    // raw that is missing or not an object leaves the cell empty.
                    raw = rawElement.TryGetProperty("string", out var rawText) && rawText.ValueKind == JsonValueKind.String
                        ? rawText.GetString() ?? string.Empty
                        : Read(rawElement, "value");
                }

                // ATA rows carry no label or note.
                rows.Add(new DriveAttributeRow(
                    id,
                    name,
                    Read(entry, "value"),
                    Read(entry, "worst"),
                    raw,
                    Read(entry, "thresh"),
                    string.Empty,
                    string.Empty));
            }
        }

        return rows;
    }

    /// <summary>
    /// A missing property yields an empty string instead of throwing, so partial table entries
    /// still produce a row.
    /// </summary>
    private static string Read(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) ? Display(value) : string.Empty;

    private static string Display(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                // Integers that fit in Int64 print exactly. Other numbers go through double with
                // at most two decimals, so 36.456 gives "36.46" and 1.5 gives "1.5".
                return value.TryGetInt64(out var whole)
                    ? whole.ToString(CultureInfo.InvariantCulture)
                    : value.GetDouble().ToString("0.##", CultureInfo.InvariantCulture);
            case JsonValueKind.String:
                return value.GetString() ?? string.Empty;
            case JsonValueKind.True:
                return "true";
            case JsonValueKind.False:
                return "false";
            case JsonValueKind.Array:
                // Arrays are flattened recursively into a comma-separated list, so a sensor array
                // [35, 41] becomes "35, 41".
                return string.Join(", ", value.EnumerateArray().Select(Display));
            // Objects and null values render as empty text, so a nested object in the NVMe log
            // shows a blank value.
            default:
                return string.Empty;
        }
    }
}
