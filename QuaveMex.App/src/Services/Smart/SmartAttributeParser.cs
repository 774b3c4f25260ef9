/*
 * Turns the smartctl JSON attribute table into a dictionary keyed by attribute id, then answers
 * lookups over that dictionary. Each entry keeps the name, a raw value and a normalized value, and
 * a missing value stays null rather than becoming zero. Raw values come from raw.value, whether a
 * number or a numeric string, or else from the first token of raw.string, and negative results
 * become 0. Lookups try the exact id first and fall back to a case-insensitive search for a hint
 * inside attribute names.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Один атрибут из таблицы <c>ata_smart_attributes.table</c> в JSON-выводе smartctl.
/// </summary>
public sealed class SmartAttribute
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>Сырое значение атрибута; null, если его не удалось прочитать ни в одной форме.</summary>
    public long? RawValue { get; init; }

    /// <summary>Нормированное значение атрибута (поле value); null, если его нет.</summary>
    public int? NormalizedValue { get; init; }

    /// <summary>Есть ли у атрибута хотя бы одно значение.</summary>
    public bool IsPresent => RawValue is not null || NormalizedValue is not null;
}

public static class SmartAttributeParser
{
    /// <summary>
    /// Все атрибуты из таблицы smartctl по номеру.
    /// </summary>
    public static IReadOnlyDictionary<int, SmartAttribute> ParseTable(JsonElement root)
    {
        var parsed = new Dictionary<int, SmartAttribute>();

        // A missing ata_smart_attributes object, a missing table or a non-array table all return
        // the empty dictionary, never null.
        if (!root.TryGetProperty("ata_smart_attributes", out var ata)
            || !ata.TryGetProperty("table", out var table)
            || table.ValueKind != JsonValueKind.Array)
        {
            return parsed;
        }

        foreach (var item in table.EnumerateArray())
        {
            // The id is the dictionary key, so entries without an int32 id are dropped.
            if (!item.TryGetProperty("id", out var idElement) || !idElement.TryGetInt32(out var id))
            {
                continue;
            }

            // Имя нужно для поиска атрибута по смыслу.
            var name = ReadString(item, "name") ?? string.Empty;
            // The indexer is used, so a repeated id replaces the earlier entry instead of throwing
            // as Add would.
            parsed[id] = new SmartAttribute
            {
                Id = id,
                Name = name,
                RawValue = ReadRawValue(item),
                NormalizedValue = ReadNormalizedValue(item),
            };
        }

        return parsed;
    }

    /// <summary>Сырое значение атрибута по номеру или по подсказкам имени; ноль, если ничего не нашлось.</summary>
    public static long GetRawOrZero(IReadOnlyDictionary<int, SmartAttribute> attributes, int id, params string[] nameHints)
        => TryGetRaw(attributes, id, nameHints) ?? 0;

    /// <summary>Сырое значение атрибута по номеру, иначе первого атрибута, имя которого содержит подсказку (без учёта регистра); null, если не найдено.</summary>
    public static long? TryGetRaw(IReadOnlyDictionary<int, SmartAttribute> attributes, int id, params string[] nameHints)
    {
        // The id match wins only when it carries a raw value; an id whose raw value is null falls
        // through to the name search.
        if (attributes.TryGetValue(id, out var attribute) && attribute.RawValue is not null)
        {
            return attribute.RawValue;
        }

        foreach (var candidate in attributes.Values)
        {
            // With no hints every candidate is skipped, so an id miss returns null.
            if (nameHints.Length == 0)
            {
                continue;
            }

            // Both sides are uppercased invariantly and compared ordinally, so the match ignores
            // case. For example, the hint "crc" matches "UDMA_CRC_Error_Count". The first match in
            // dictionary enumeration order is returned.
            var upper = candidate.Name.ToUpperInvariant();
            if (nameHints.Any(h => upper.Contains(h.ToUpperInvariant(), StringComparison.Ordinal)) && candidate.RawValue is not null)
            {
                return candidate.RawValue;
            }
        }

        return null;
    }

    /// <summary>Нормированное значение атрибута по номеру, иначе первого атрибута, имя которого содержит подсказку; null, если не найдено.</summary>
    public static int? TryGetNormalized(IReadOnlyDictionary<int, SmartAttribute> attributes, int id, params string[] nameHints)
    {
        if (attributes.TryGetValue(id, out var attribute) && attribute.NormalizedValue is not null)
        {
            return attribute.NormalizedValue;
        }

        // No empty-hints check is needed here, because Any over an empty array is false.
        foreach (var candidate in attributes.Values)
        {
            var upper = candidate.Name.ToUpperInvariant();
            if (nameHints.Any(h => upper.Contains(h.ToUpperInvariant(), StringComparison.Ordinal)) && candidate.NormalizedValue is not null)
            {
                return candidate.NormalizedValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Only key presence is checked, so an attribute with neither value still counts.
    /// </summary>
    public static bool HasAnyAttribute(IReadOnlyDictionary<int, SmartAttribute> attributes, params int[] ids)
        => ids.Any(attributes.ContainsKey);

    /// <summary>
    /// Any hint that is a case-insensitive substring of any name matches; empty hints give false.
    /// </summary>
    public static bool HasAttributeMatchingName(IReadOnlyDictionary<int, SmartAttribute> attributes, params string[] nameHints)
        => attributes.Values.Any(attribute => nameHints.Any(h =>
            attribute.Name.Contains(h, StringComparison.OrdinalIgnoreCase)));

    private static long? ReadRawValue(JsonElement item)
    {
        if (!item.TryGetProperty("raw", out var raw) || raw.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // raw.value is tried before raw.string. A number outside the Int64 range fails TryGetInt64
        // and falls through to the string form.
        if (raw.TryGetProperty("value", out var value))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var num))
            {
                return Math.Max(0, num);
            }

            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var str))
            {
                return Math.Max(0, str);
            }
        }

        if (raw.TryGetProperty("string", out var rawString) && rawString.ValueKind == JsonValueKind.String)
        {
            var text = rawString.GetString();
            // An empty or blank string gives null at once, without trying anything further.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Only the leading token is parsed, so "12 (Min/Max 0/3)" yields 12. A non-numeric
            // first token gives null.
            var first = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (first is not null && long.TryParse(first, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                return Math.Max(0, parsed);
            }
        }

        return null;
    }

    /// <summary>
    /// The normalized value is the item's top-level "value" property, accepted only when it is a
    /// number that fits in int32.
    /// </summary>
    private static int? ReadNormalizedValue(JsonElement item)
        => item.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    private static string? ReadString(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
}
