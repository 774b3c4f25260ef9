/*
 * Classifies a drive temperature read from SMART JSON as Normal, Elevated, High or Critical. The
 * JSON entry point reads the current value, then looks for warning and critical limits reported by
 * the drive. If either limit exists, the drive's limits decide the level; otherwise fixed bands
 * for the drive kind are used. The numeric overload runs the same choice on values that are
 * already read, such as the pair returned by ReadDriveThresholds.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

public static class SmartTemperatureAssessor
{
    public static SmartTemperatureAssessment Assess(JsonElement root, DriveKind kind)
    {
        // The temperature.current value is preferred over the NVMe health-log temperature. With
        // neither present, no threshold lookup happens and the level is Unknown.
        if (ReadCurrent(root) is not double current)
            return new SmartTemperatureAssessment(null, SmartTemperatureLevel.Unknown,
                SmartTemperatureSource.None, null, null, "Температура недоступна.");
        // Each limit takes the first positive integer found in this order, so generic temperature
        // limits override the NVMe composite thresholds.
        var warning = ReadThreshold(root, "op_limit_max") ?? ReadNvmeThreshold(root, "warning");
        var critical = ReadThreshold(root, "critical_limit_max")
                       ?? ReadThreshold(root, "limit_max")
                       ?? ReadNvmeThreshold(root, "critical");
        return warning is not null || critical is not null
            ? AssessWithDriveThresholds(current, warning, critical)
            : AssessWithFallback(current, kind);
    }

    public static (int? Warning, int? Critical) ReadDriveThresholds(JsonElement root)
    {
        var warning = ReadThreshold(root, "op_limit_max")
                      ?? ReadNvmeThreshold(root, "warning");
        var critical = ReadThreshold(root, "critical_limit_max")
                       ?? ReadThreshold(root, "limit_max")
                       ?? ReadNvmeThreshold(root, "critical");
        return (warning, critical);
    }

    public static SmartTemperatureAssessment Assess(
        double current, int? warning, int? critical, DriveKind kind) =>
        warning is null && critical is null
            ? AssessWithFallback(current, kind)
            : AssessWithDriveThresholds(current, warning, critical);

    public static SmartTemperatureAssessment AssessWithDriveThresholds(
        double current, int? warning, int? critical)
    {
        // Without a warning below critical, the high band starts 5 below critical. For example, a
        // null warning or a warning of 90 with critical 85 gives a high start of 80.
        var highStart = warning;
        if (critical is { } c && (warning is null || warning.Value >= c))
            highStart = c - 5;
        // Elevated starts 10 below the high start. For example, with warning 70 and critical 80, a
        // reading of 62 is Elevated, 75 is High and 80 is Critical. With no critical limit,
        // Critical is never reached.
        var level = critical is { } hard && current >= hard ? SmartTemperatureLevel.Critical
            : highStart is { } high && current >= high ? SmartTemperatureLevel.High
            : highStart is { } early && current >= early - 10 ? SmartTemperatureLevel.Elevated
            : SmartTemperatureLevel.Normal;
        return new SmartTemperatureAssessment(current, level, SmartTemperatureSource.Drive,
            warning, critical, "Пороги сообщает накопитель.");
    }

    public static SmartTemperatureAssessment AssessWithFallback(double current, DriveKind kind)
    {
        // Bands are listed as elevated, high and critical. Any kind other than HDD or NVMe SSD
        // uses the middle set.
        var (elevated, high, critical) = kind switch
        {
            DriveKind.Hdd => (51, 55, 60),
            DriveKind.NvmeSsd => (61, 70, 80),
            _ => (56, 60, 65),
        };
        var level = current >= critical ? SmartTemperatureLevel.Critical
            : current >= high ? SmartTemperatureLevel.High
            : current >= elevated ? SmartTemperatureLevel.Elevated
            : SmartTemperatureLevel.Normal;
        // The fallback high and critical values fill the result's warning and critical slots.
        return new SmartTemperatureAssessment(current, level, SmartTemperatureSource.Fallback,
            high, critical,
            "Накопитель не сообщил пороги: использованы предварительные запасные значения для типа диска.");
    }

    private static double? ReadCurrent(JsonElement root)
    {
        if (root.TryGetProperty("temperature", out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty("current", out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var value))
            return value;
        return root.TryGetProperty("nvme_smart_health_information_log", out var nvme)
               && nvme.ValueKind == JsonValueKind.Object
               && nvme.TryGetProperty("temperature", out var tv)
               && tv.ValueKind == JsonValueKind.Number && tv.TryGetDouble(out var t)
            ? t : null;
    }

    /// <summary>
    /// Fractional or non-positive values count as absent, so the caller's ?? chain moves on to the
    /// next source.
    /// </summary>
    private static int? ReadThreshold(JsonElement root, string property)
    {
        if (root.TryGetProperty("temperature", out var p) && p.ValueKind == JsonValueKind.Object
            && p.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var value) && value > 0)
            return value;
        return null;
    }

    private static int? ReadNvmeThreshold(JsonElement root, string property)
    {
        return root.TryGetProperty("nvme_composite_temperature_threshold", out var p)
               && p.ValueKind == JsonValueKind.Object
               && p.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt32(out var value) && value > 0
            ? value : null;
    }
}
