/*
 * Turns a finished SmartHealthResult into the ordered text lines of the report's SMART block. The
 * lines run in this order: drive type and availability notes, self-assessment, the score lines
 * when the result is scorable, wear, each counter the drive reported, spare and critical warning,
 * missing indicators, then problems and recommendations as indented lists. Nothing is computed
 * here beyond formatting, so every value comes from the result or a display mapper.
 */
using System.Globalization;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Строки блока «Параметры SMART» письменного отчёта: показатели, затем «Найденные проблемы:» и
/// «Итоговые рекомендации:».
/// </summary>
public static class SmartHealthReportBuilder
{
    public static IReadOnlyList<string> BuildReportLines(SmartHealthResult health)
    {
        // The drive-type line always comes first, even for a virtual or SMART-less drive.
        var lines = new List<string> { "Тип накопителя: " + DriveKindDisplayMapper.Map(health.DriveKind).Badge };
        if (health.SmartUnavailable)
            lines.Add("SMART: недоступен");
        if (!string.IsNullOrWhiteSpace(health.InsufficientDataMessage))
            lines.Add(health.InsufficientDataMessage);

        // A SmartPassed of null prints "нет данных", so a missing self-assessment is not shown as
        // a failure.
        lines.Add("Самооценка SMART: " + (health.SmartPassed switch
        {
            true => "пройдена",
            false => "не пройдена",
            _ => "нет данных",
        }));
        // The score and status lines are printed only for a scorable result; an unscorable one
        // leaves Status at whatever the engine did not set.
        if (health.HasScorableData)
        {
            lines.Add(health.BuildPrimaryMetricLine());
            lines.Add("Состояние по SMART: " + SmartHealthStatusMapper.MapStatusToSummary(health.Status));
        }

        // The source is appended in parentheses only when WearSource is set, which the engine does
        // only for known wear.
        if (health.WearPercentUsed is { } used)
            lines.Add($"Износ использован: {used} %"
                      + (health.WearSource is null ? string.Empty : $" ({PhysicalDriveCardModelBuilder.WearSourceText(health.WearSource)})"));

        // Only counters the drive reported are listed; a missing one is not printed as zero.
        Add(lines, "Переназначенные сектора", health.ReallocatedSectors);
        Add(lines, "Нестабильные сектора", health.CurrentPendingSectors);
        Add(lines, "Неисправимые сектора", health.OfflineUncorrectable);
        Add(lines, "Ошибки, о которых сообщил накопитель", health.ReportedUncorrectable);
        Add(lines, "Таймауты команд", health.CommandTimeout);
        Add(lines, "Повторы раскрутки шпинделя", health.SpinRetryCount);
        Add(lines, "Ошибки сквозного контроля данных", health.EndToEndErrors);
        Add(lines, "События переназначения", health.ReallocationEventCount);
        Add(lines, "Ошибки интерфейса (UDMA CRC)", health.UdmaCrcErrors);
        Add(lines, "Ошибки носителя (media errors)", health.MediaErrors);
        if (health.AvailableSparePercent is { } spare)
            lines.Add($"Доступный резерв: {spare} %"
                      + (health.AvailableSpareThresholdPercent is { } threshold ? $" (минимум {threshold} %)" : string.Empty));
        // The warning byte prints as two uppercase hex digits, for example 5 as "0x05".
        if (health.NvmeCriticalWarning is { } warning)
            lines.Add($"Критическое предупреждение контроллера: 0x{warning.ToString("X2", CultureInfo.InvariantCulture)}");
        foreach (var missing in health.MissingIndicators)
            lines.Add("Не сообщено накопителем: " + missing);

        // Each heading is added only with at least one item under it, so a clean drive gets no
        // empty heading.
        if (health.Problems.Count > 0)
        {
            lines.Add("Найденные проблемы:");
            lines.AddRange(health.Problems.Select(p => "  - " + p));
        }

        if (health.Recommendations.Count > 0)
        {
            lines.Add("Итоговые рекомендации:");
            lines.AddRange(health.Recommendations.Select(r => "  - " + r));
        }

        return lines;
    }

    /// <summary>
    /// A null value adds no line, but a zero prints as "0", keeping "not reported" apart from
    /// "reported as none".
    /// </summary>
    private static void Add(List<string> lines, string label, long? value)
    {
        if (value is { } count)
            lines.Add($"{label}: {count.ToString(CultureInfo.InvariantCulture)}");
    }
}
