using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Уровень износа флэш-памяти из SMART с указанием источника. Если накопитель износ не сообщает,
/// процент остаётся неизвестным, а не подставляется нулём.
/// </summary>
/// <param name="PercentUsed">
/// Износ в процентах по шкале «0 — как новый, 100 — ресурс исчерпан».
/// null — «неизвестно»; это не то же самое, что 0.
/// </param>
/// <param name="Source">Откуда взят процент: attr:{Id}:{Name}:normalized или raw, атрибут производителя, smartctl:endurance_used или unknown.</param>
/// <param name="Note">
/// Заполняется, когда процент из атрибута расходится с оценкой smartctl более чем на пять пунктов.
/// </param>
public sealed record SsdWearInfo(int? PercentUsed, string Source, string? Note)
{
    public bool Known => PercentUsed.HasValue;

    public static readonly SsdWearInfo Unknown = new(null, "unknown", null);
}

/// <summary>
/// Читает процент износа флэш-памяти из SMART-атрибутов с учётом соглашений отдельных производителей.
/// </summary>
public static class SsdWearResolver
{
    /// <summary>
    /// Атрибуты, нормированное значение которых — оставшийся ресурс в процентах;
    /// износ получается как 100 минус это значение.
    /// </summary>
    private static readonly string[] RemainingNormalizedNames =
        { "Percent_Lifetime_Remain", "SSD_Life_Left", "SSD_Life_Left_Perc", "Lifetime_Left", "Life_Remaining_Percent", "Remaining_Lifetime_Perc" };

    /// <summary>Атрибуты, сырое значение которых — уже использованный процент, как есть.</summary>
    private static readonly string[] UsedRawNames = { "Percent_Lifetime_Used", "Perc_Rated_Life_Used" };

    public static SsdWearInfo Resolve(JsonElement root, IReadOnlyDictionary<int, SmartAttribute> attributes)
    {
        var family = ReadString(root, "model_family");
        var model = ReadString(root, "model_name");

        SsdWearInfo? fromAttribute = null;

        // 1) Атрибуты с общепринятыми именами оставшегося или использованного ресурса.
        foreach (var candidate in attributes.Values)
        {
            if (SmartAttributeCatalog.NameMatches(candidate.Name, RemainingNormalizedNames)
                && candidate.NormalizedValue is >= 0 and <= 100)
            {
                // Names are compared in normalized form, so "SSD Life Left" also matches. Example:
                // normalized 97 remaining gives 3 percent used.
                fromAttribute = new SsdWearInfo(100 - candidate.NormalizedValue!.Value, $"attr:{candidate.Id}:{candidate.Name}:normalized", null);
                break;
            }

            if (SmartAttributeCatalog.NameMatches(candidate.Name, UsedRawNames)
                && candidate.RawValue is >= 0 and <= 100)
            {
                // The range check keeps the int cast lossless; raw values above 100 are not
                // treated as a percentage.
                fromAttribute = new SsdWearInfo((int)candidate.RawValue!.Value, $"attr:{candidate.Id}:{candidate.Name}:raw", null);
                break;
            }
        }

        // 2) Samsung: нормированное значение атрибута 177 Wear_Leveling_Count — оставшийся ресурс.
        if (fromAttribute is null
            && IsSamsung(family, model)
            && TryFindByIdAndName(attributes, SmartAttributeIds.WearLevelingCount, "Wear_Leveling_Count", out var wear)
            && wear.NormalizedValue is >= 0 and <= 100)
        {
            // Vendor fallbacks run only when no generically named attribute matched, and they need
            // both the number and the name to agree, so another drive's 177 is not read as wear.
            fromAttribute = new SsdWearInfo(100 - wear.NormalizedValue!.Value, "attr:177:Wear_Leveling_Count:normalized:samsung", null);
        }

        // 3) Intel: нормированное значение атрибута 233 Media_Wearout_Indicator — оставшийся ресурс.
        if (fromAttribute is null
            && IsIntel(family, model)
            && TryFindByIdAndName(attributes, 233, "Media_Wearout_Indicator", out var intel)
            && intel.NormalizedValue is >= 0 and <= 100)
        {
            fromAttribute = new SsdWearInfo(100 - intel.NormalizedValue!.Value, "attr:233:Media_Wearout_Indicator:normalized:intel", null);
        }

        // Read even when an attribute already answered, so the two can be compared below.
        var smartctl = ReadSmartctlEnduranceUsed(root);

        if (fromAttribute is not null)
        {
            // Значение из атрибута остаётся; при заметном расхождении с оценкой smartctl добавляется пояснение.
            if (smartctl is { } smartctlPercent && Math.Abs(smartctlPercent - fromAttribute.PercentUsed!.Value) > 5)
            {
                // The attribute's percent is kept and only annotated; the threshold is strictly
                // over 5 points, so a gap of exactly 5 gives no note.
                return fromAttribute with { Note = $"Расхождение с smartctl endurance_used ({smartctl}% использовано) — проверить интерпретацию для этой модели." };
            }

            return fromAttribute;
        }

        // 4) Если подходящего атрибута нет — оценка самого smartctl.
        if (smartctl is { } toolValue)
        {
            // Used only as a last resort; its value is already capped to 0–100.
            return new SsdWearInfo(toolValue, "smartctl:endurance_used", null);
        }

        return SsdWearInfo.Unknown;
    }

    private static bool TryFindByIdAndName(IReadOnlyDictionary<int, SmartAttribute> attributes, int id, string name, out SmartAttribute attribute)
    {
        if (attributes.TryGetValue(id, out var found) && SmartAttributeCatalog.NameMatches(found.Name, name))
        {
            attribute = found;
            return true;
        }

        // Callers must not use attribute when this returns false.
        attribute = null!;
        return false;
    }

    private static bool IsSamsung(string family, string model)
        => family.Contains("Samsung", StringComparison.OrdinalIgnoreCase)
           || model.StartsWith("Samsung SSD", StringComparison.OrdinalIgnoreCase)
           || model.StartsWith("SAMSUNG MZ", StringComparison.OrdinalIgnoreCase);

    private static bool IsIntel(string family, string model)
        => family.Contains("Intel", StringComparison.OrdinalIgnoreCase)
           || model.StartsWith("INTEL SSD", StringComparison.OrdinalIgnoreCase);

    private static int? ReadSmartctlEnduranceUsed(JsonElement root)
    {
        if (root.TryGetProperty("endurance_used", out var endurance)
            && endurance.ValueKind == JsonValueKind.Object
            && endurance.TryGetProperty("current_percent", out var p)
            && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt32(out var value)
            && value is >= 0 and <= 255)
        {
            // Accepts 0–255 but reports at most 100, so an over-worn drive reads as 100 percent
            // used.
            return Math.Min(value, 100);
        }

        return null;
    }

    private static string ReadString(JsonElement root, string property)
        => root.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? string.Empty : string.Empty;
}
