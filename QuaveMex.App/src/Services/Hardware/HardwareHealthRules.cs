using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services.Hardware;

/// <summary>
/// Уровни серьёзности состояния ПК, по возрастанию: нет данных, норма, замечание, критично.
/// Числа, а не перечисление: отчёт сравнивает их с порогами напрямую.
/// </summary>
public static class DiagnosticSeverity
{
    public const int Unknown = 0;
    public const int Normal = 1;
    public const int Warning = 2;
    public const int Critical = 3;
}

/// <summary>Общий итог окна: поднимается замечаниями и не опускается обратно.</summary>
public enum DiagnosticStatus
{
    Normal,
    Warning,
    Critical
}

/// <summary>Состояние свободного места раздела: уровень, подпись и цвета полосы и текста.</summary>
public sealed record FreeSpaceState(int Severity, string Label, string BarColor, string TextColor);

/// <summary>
/// Правила и формат отчёта о состоянии ПК без WPF: разбор значений датчиков («67 °C», «45,3 Вт»),
/// пороги температур и свободного места, подписи. Отсутствующее значение показывается как «нет данных».
/// </summary>
public static class HardwareHealthRules
{
    public const string NoData = "нет данных";

    public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private const double Gib = 1024d * 1024 * 1024;
    /// <summary>Less free space than this on the system disk is a warning whatever its share.</summary>
    public const double SystemDiskLowBytes = 25d * Gib;
    private static readonly Regex NumberRegex = new(@"-?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    public static string FormatBytes(double bytes)
    {
        if (bytes <= 0d)
            return NoData;

        return bytes >= 1024d * Gib ? (bytes / (1024d * Gib)).ToString("0.##", Ru) + " ТБ"
            : bytes >= Gib ? (bytes / Gib).ToString("0.#", Ru) + " ГБ"
            : (bytes / (1024d * 1024)).ToString("0", Ru) + " МБ";
    }

    public static string FormatGb(double gigabytes) => gigabytes > 0d ? gigabytes.ToString("0.#", Ru) + " ГБ" : NoData;

    public static string FormatTemperature(double celsius) => celsius > 0d ? celsius.ToString("0.#", Ru) + " °C" : NoData;

    public static string SafeMetric(SensorMetric? metric)
        => metric is { IsAvailable: true } && !string.IsNullOrWhiteSpace(metric.Value) ? metric.Value : NoData;

    /// <summary>The first number in the text, with a comma or a dot; 0 when there is none («нет данных»).</summary>
    public static double ParseNumber(string? text)
    {
        var match = string.IsNullOrWhiteSpace(text) ? Match.Empty : NumberRegex.Match(text);
        return match.Success && double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0d;
    }

    public static double ParseTemperature(string? text) => ParseNumber(text);

    public static double ParsePercent(string? text) => ParseNumber(text);

    public static double ParseFrequencyMHz(string? text)
    {
        var value = ParseNumber(text);
        return text?.Contains("ГГц", StringComparison.OrdinalIgnoreCase) == true || text?.Contains("GHz", StringComparison.OrdinalIgnoreCase) == true
            ? value * 1000d
            : value;
    }

    public static string NormalizeText(string? text) => DisplayTextSanitizer.SanitizeDisplayText(text);

    public static string NormalizeOptionalText(string? text) => DisplayTextSanitizer.SanitizeDisplayText(text, string.Empty);

    /// <summary>Letters and digits only, upper case: "Samsung SSD 970-EVO" gives "SAMSUNGSSD970EVO".</summary>
    public static string NormalizeKey(string? text)
        => string.IsNullOrWhiteSpace(text) ? string.Empty : new string(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public static string NormalizeTemperatureText(string? text) => FormatTemperature(ParseTemperature(text));

    public static string ShortenForLog(string? text, int maxLength)
    {
        var line = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        return line.Length <= maxLength ? line : line[..maxLength] + "…";
    }

    /// <summary>Windows caption without the "Microsoft " prefix; empty when Windows gave nothing readable.</summary>
    public static string SanitizeWindowsCaption(string? caption)
    {
        var text = DisplayTextSanitizer.SanitizeDisplayText(caption, string.Empty);
        return text.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase) ? text["Microsoft ".Length..].Trim() : text;
    }

    public static string BuildWindowsBuildDisplay(string? buildNumber, int? ubr)
        => string.IsNullOrWhiteSpace(buildNumber) ? NoData : ubr is > 0 ? $"{buildNumber.Trim()}.{ubr}" : buildNumber.Trim();

    public static bool IsSystemDisk(LogicalDiskSnapshot disk)
        => string.Equals(disk.Letter.TrimEnd('\\', ':'), (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\', ':'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Below 8 % free is critical; below 15 %, or less than 25 GiB on the system disk, is a
    /// warning; a disk without a size has no data.
    /// </summary>
    public static FreeSpaceState GetFreeSpaceState(LogicalDiskSnapshot disk)
    {
        if (disk.TotalBytes <= 0d)
            return new FreeSpaceState(DiagnosticSeverity.Unknown, "Свободное место: нет данных", "#A3ABB8", "#667085");
        if (disk.FreePercent < 8d)
            return new FreeSpaceState(DiagnosticSeverity.Critical, "Критично мало свободного места", "#D92D20", "#B42318");
        if (disk.FreePercent < 15d || (IsSystemDisk(disk) && disk.FreeBytes < SystemDiskLowBytes))
            return new FreeSpaceState(DiagnosticSeverity.Warning, "Мало свободного места", "#F79009", "#B76006");
        return new FreeSpaceState(DiagnosticSeverity.Normal, "Свободного места достаточно", "#32A852", "#237A3B");
    }

    /// <summary>CPU: 85 °C and up is a warning, 95 °C and up critical; GPU: 80 and 90.</summary>
    public static int CpuTemperatureSeverity(double celsius) => TemperatureSeverity(celsius, 85d, 95d);

    public static int GpuTemperatureSeverity(double celsius) => TemperatureSeverity(celsius, 80d, 90d);

    private static int TemperatureSeverity(double celsius, double warningAt, double criticalAt)
        => celsius <= 0d ? DiagnosticSeverity.Unknown
            : celsius >= criticalAt ? DiagnosticSeverity.Critical
            : celsius >= warningAt ? DiagnosticSeverity.Warning
            : DiagnosticSeverity.Normal;

    public static string ThermalLabelOf(int severity) => severity switch
    {
        >= DiagnosticSeverity.Critical => "перегрев",
        DiagnosticSeverity.Warning => "повышенная",
        DiagnosticSeverity.Normal => "в норме",
        _ => NoData
    };

    public static string BuildTemperatureStateLabel(double celsius) => ThermalLabelOf(GpuTemperatureSeverity(celsius));

    public static string BuildLoadLabel(double percent) => percent.ToString("0.#", Ru) + "% загрузка";

    public static string MapHardwareSummaryLabel(int severity) => severity switch
    {
        >= DiagnosticSeverity.Critical => "требует внимания",
        DiagnosticSeverity.Warning => "есть замечания",
        DiagnosticSeverity.Normal => "в порядке",
        _ => NoData
    };
}
