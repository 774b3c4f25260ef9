namespace QuaveMex.App.Services;

/// <summary>
/// Защита показа в окне от битых строк Windows и драйвера.
/// </summary>
public static class DisplayTextSanitizer
{
    /// <summary>
    /// Шаблон мусора в Windows и GPU-драйвере. Четверть и более непечатных символов = строка для показа завалена.
    /// </summary>
    public static bool LooksBroken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        // A replacement character anywhere means decoding failed, so the whole string is rejected.
        if (text.Contains('�', StringComparison.Ordinal)) return true;
        if (text.Contains("����", StringComparison.Ordinal)) return true;
        // Three or more question marks that make up at least half the text indicate characters
        // lost in code-page conversion.
        if (text.Count(c => c == '?') >= 3 && text.Count(c => c == '?') * 2 >= text.Length) return true;

        var bad = 0;
        foreach (var c in text)
        {
            if (char.IsControl(c)) { bad++; continue; }
            // Redundant with IsControl for these ranges; each character is counted at most once
            // because of the continue.
            if (c < ' ' || c is >= '\u007F' and <= '\u009F') bad++;
        }

        // For example 3 bad characters in a 12-character string: 12 >= 12, so the string is
        // treated as broken.
        return bad * 4 >= text.Length;
    }

    /// <summary>
    /// Текст для показа: чистый, иначе fallback.
    /// </summary>
    public static string SanitizeDisplayText(string? value, string fallback = "нет данных")
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Repairs two known mis-decodings of UTF-8 text before the broken-text check, so they are
        // not rejected outright.
        var clean = value.Replace("В°C", "°C").Replace("вЂў", "•").Trim();
        return LooksBroken(clean) ? fallback : clean;
    }

    /// <summary>
    /// Имя видеокарты: базовый драйвер Windows подписывается как «Базовый видеоадаптер Microsoft»,
    /// нечитаемое имя заменяется заглушкой; исходное имя сохраняется в RawNameForDebug.
    /// </summary>
    public static GpuDisplayInfo SanitizeGpuName(string? rawName, string? driverVersion = null)
    {
        var raw = rawName?.Trim() ?? string.Empty;
        // An empty name yields the default "нет данных" with no debug name.
        if (string.IsNullOrWhiteSpace(raw)) return new();

        // A garbled name that still matches the basic-adapter hints gets the standard-driver label
        // instead of the generic placeholder.
        if (LooksBroken(raw))
        {
            if (IsBasicDisplayAdapter(raw, driverVersion))
                return new()
                {
                    DisplayName = "Базовый видеоадаптер Microsoft",
                    DriverNote = "Используется стандартный драйвер Windows. Для корректных данных по видеокарте установите драйвер производителя.",
                    RawNameForDebug = raw
                };
            return new()
            {
                DisplayName = "Видеоадаптер (название недоступно)",
                DriverNote = "Windows вернула нечитаемое имя видеокарты. Установите драйвер производителя GPU.",
                RawNameForDebug = raw
            };
        }

        if (IsBasicDisplayAdapter(raw, driverVersion))
            return new()
            {
                DisplayName = "Базовый видеоадаптер Microsoft",
                DriverNote = "Используется стандартный драйвер Windows. Для корректных данных по видеокарте установите драйвер производителя.",
                RawNameForDebug = raw
            };

        return new() { DisplayName = raw, RawNameForDebug = raw };
    }

    /// <summary>
    /// Распознавание базового драйвера Windows: подстроки по локали + версия драйвера 10.0.* под Microsoft = эвристика.
    /// </summary>
    private static bool IsBasicDisplayAdapter(string rawName, string? driverVersion)
    {
        // Microsoft's standard Windows driver is an OS fallback, not proof of a broken card name.
        if (rawName.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
            || rawName.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase)
            || rawName.Contains("Standard VGA", StringComparison.OrdinalIgnoreCase)
            || rawName.Contains("Стандартный VGA", StringComparison.OrdinalIgnoreCase)
            || rawName.Contains("Базовый адаптер", StringComparison.OrdinalIgnoreCase))
            return true;

        // The version check applies only together with a Microsoft name, so a vendor driver
        // versioned 10.0.* is not mislabeled.
        return !string.IsNullOrWhiteSpace(driverVersion)
            && driverVersion.StartsWith("10.0.", StringComparison.Ordinal)
            && rawName.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class GpuDisplayInfo
    {
        public string DisplayName { get; init; } = "нет данных";
        public string? DriverNote { get; init; }
        public string? RawNameForDebug { get; init; }
    }
}
