/*
 * Turns a SMART snapshot and a detected disk-type string into the texts of a disk card: resource
 * line, written line, detail lines and report lines. BuildDisplay first resolves the kind with
 * ResolveDriveKind, then picks one of four shapes: no SMART input, HDD, compact USB or
 * unavailable, or the SSD default. BuildSmartDetailLines fills the detail lines for the HDD and
 * SSD shapes, and BuildCompactUsbDisplay builds the compact one.
 */
using System.Globalization;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Отображение SMART только для диагностики UI.
/// </summary>
public static class DiskSmartUiDisplayHelper
{
    /// <summary>
    /// Precedence runs from the input's own kind to the snapshot kind to the detection text. "HDD",
    /// "NVMe SSD" and "SATA SSD" must match exactly, ignoring case, while any text containing "USB"
    /// maps to UsbExternal; for example, "External USB HDD" gives UsbExternal, not Hdd.
    /// </summary>
    public static DriveKind ResolveDriveKind(string? detectionDisplayType, DiskSmartDisplayInput? smartDisk)
    {
        if (smartDisk is not null && smartDisk.DriveKind != DriveKind.Unknown)
            return smartDisk.DriveKind;

        if (smartDisk?.SmartHealth?.DriveKind is { } snapshotKind && snapshotKind != DriveKind.Unknown)
            return snapshotKind;

        if (!string.IsNullOrWhiteSpace(detectionDisplayType))
        {
            if (detectionDisplayType.Equals("HDD", StringComparison.OrdinalIgnoreCase))
                return DriveKind.Hdd;
            if (detectionDisplayType.Equals("NVMe SSD", StringComparison.OrdinalIgnoreCase))
                return DriveKind.NvmeSsd;
            if (detectionDisplayType.Equals("SATA SSD", StringComparison.OrdinalIgnoreCase))
                return DriveKind.SataSsd;
            if (detectionDisplayType.Contains("USB", StringComparison.OrdinalIgnoreCase))
                return DriveKind.UsbExternal;
        }

        return DriveKind.Unknown;
    }

    public static DiskSmartDisplayResult BuildDisplay(string? detectionDisplayType, DiskSmartDisplayInput? smartDisk)
    {
        var kind = ResolveDriveKind(detectionDisplayType, smartDisk);
        var health = smartDisk?.SmartHealth;

        if (smartDisk is null)
        {
            // Without SMART input only the label differs: HDD detection text gets the health label
            // and anything else gets the SMART label, both with a no-data placeholder.
            var resource = detectionDisplayType?.Equals("HDD", StringComparison.OrdinalIgnoreCase) == true
                ? "Здоровье: нет данных"
                : "SMART: нет данных";
            return new DiskSmartDisplayResult
            {
                ResourceText = resource,
                WrittenText = string.Empty,
                ResolvedKind = kind,
            };
        }

        // Checked before the USB and unavailable branch, so a disk whose kind or snapshot says HDD
        // never gets the compact display. Its report lines are built whenever a snapshot exists,
        // even an unscorable one.
        if (kind == DriveKind.Hdd || health?.DriveKind == DriveKind.Hdd)
        {
            return new DiskSmartDisplayResult
            {
                ResourceText = health?.BuildPrimaryMetricLine() ?? "Здоровье: нет данных",
                WrittenText = string.Empty,
                DetailLines = BuildSmartDetailLines(health),
                ReportLines = health is not null ? SmartHealthReportBuilder.BuildReportLines(health).ToList() : new List<string>(),
                ResolvedKind = kind,
            };
        }

        // Remaining disks switch to the compact display when SMART is unavailable, the kind is
        // USB, or the input asks for a compact card.
        if (health?.SmartUnavailable == true || kind == DriveKind.UsbExternal || smartDisk.CompactUsbCard)
            return BuildCompactUsbDisplay(health, kind);

        var resourceText = string.IsNullOrWhiteSpace(smartDisk.ResourceText)
            ? (health?.BuildPrimaryMetricLine() ?? "Ресурс: нет данных")
            : smartDisk.ResourceText;

        var written = smartDisk.WrittenText ?? string.Empty;
        // A blank written text gets a placeholder unless the snapshot hides the written line.
        // HideWrittenLine also blanks a non-empty input text in the result below.
        if (string.IsNullOrWhiteSpace(written))
        {
            if (health?.HideWrittenLine != true)
                written = "Записано: нет данных";
        }

        return new DiskSmartDisplayResult
        {
            ResourceText = resourceText,
            WrittenText = health?.HideWrittenLine == true ? string.Empty : written,
            DetailLines = BuildSmartDetailLines(health),
            ReportLines = health?.HasScorableData == true ? SmartHealthReportBuilder.BuildReportLines(health).ToList() : new List<string>(),
            ResolvedKind = kind,
        };
    }

    public static string BuildCompactUsbSmartText()
        => "SMART: недоступен через USB-контроллер";

    public static string BuildCompactUsbRecommendation()
        => "Для проверки SMART подключите накопитель напрямую к SATA/NVMe или используйте другой USB-бокс/переходник.";

    /// <summary>
    /// Resource and written lines are empty, the only detail line is the reconnection advice, and
    /// an Unknown kind is reported as UsbExternal.
    /// </summary>
    private static DiskSmartDisplayResult BuildCompactUsbDisplay(SmartHealthResult? health, DriveKind kind)
        => new()
        {
            ResourceText = string.Empty,
            WrittenText = string.Empty,
            DetailLines = new List<string> { BuildCompactUsbRecommendation() },
            ReportLines = health is not null ? SmartHealthReportBuilder.BuildReportLines(health).ToList() : new List<string>(),
            ResolvedKind = kind == DriveKind.Unknown ? DriveKind.UsbExternal : kind,
        };

    /// <summary>Детальные SMART-строки.</summary>
    public static List<string> BuildSmartDetailLines(SmartHealthResult? health)
    {
        var lines = new List<string>();
        // A missing or unavailable snapshot gives no lines, and unscorable data gives at most the
        // insufficient-data message.
        if (health is null)
            return lines;

        if (health.SmartUnavailable)
            return lines;

        if (!health.HasScorableData)
        {
            if (!string.IsNullOrWhiteSpace(health.InsufficientDataMessage))
                lines.Add(health.InsufficientDataMessage);
            return lines;
        }

        if (health.DriveKind == DriveKind.Hdd)
        {
            // HDD counter lines always appear, and FormatHddCount prints a null counter as the
            // placeholder; the UDMA CRC line appears only when the count is positive.
            lines.Add("Переназначенные сектора: " + FormatHddCount(health.ReallocatedSectors));
            lines.Add("Нестабильные сектора: " + FormatHddCount(health.CurrentPendingSectors));
            lines.Add("Неисправимые сектора: " + FormatHddCount(health.OfflineUncorrectable));
            if (health.UdmaCrcErrors is > 0)
                lines.Add($"Ошибки интерфейса (UDMA CRC): {health.UdmaCrcErrors}");
        }
        else if (health.DriveKind == DriveKind.SataSsd)
        {
            // Sector lines appear only if any of the three counters is positive, and even then
            // only reallocated and pending are listed. For example, offline uncorrectable 2 with
            // the other two null prints both listed counters as "нет данных".
            if (health.ReallocatedSectors is > 0 || health.CurrentPendingSectors is > 0 || health.OfflineUncorrectable is > 0)
            {
                lines.Add("Переназначенные сектора: " + FormatHddCount(health.ReallocatedSectors));
                lines.Add("Нестабильные сектора: " + FormatHddCount(health.CurrentPendingSectors));
            }

            if (health.UdmaCrcErrors is > 0)
                lines.Add($"Ошибки интерфейса (UDMA CRC): {health.UdmaCrcErrors}");
        }
        else if (health.DriveKind == DriveKind.NvmeSsd)
        {
            if (health.MediaErrors is > 0)
                lines.Add($"Media errors: {health.MediaErrors}");
            if (health.AvailableSparePercent is not null)
                lines.Add($"Available spare: {health.AvailableSparePercent}%");
        }

        // Recommendations, except the "disk looks normal" sentence, are appended first and then
        // problems, skipping any string already present by exact match. A problem identical to a
        // recommendation therefore appears once.
        foreach (var rec in (health.Recommendations ?? Array.Empty<string>())
                     .Where(x => x != "Диск выглядит нормально."))
        {
            if (!lines.Contains(rec))
                lines.Add(rec);
        }

        foreach (var problem in health.Problems ?? Array.Empty<string>())
        {
            if (!lines.Contains(problem))
                lines.Add(problem);
        }

        return lines;
    }

    /// <summary>
    /// Invariant culture keeps the digits independent of the user's locale; for example, 8 prints
    /// as "8".
    /// </summary>
    private static string FormatHddCount(long? value)
        => value is null ? "нет данных" : value.Value.ToString(CultureInfo.InvariantCulture);
}
