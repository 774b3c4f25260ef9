/*
 * Turns collected PC diagnostics into a ranked list of user-facing recommendations for the quick
 * diagnostics screen. Build runs three independent generators for storage, stress-test
 * temperatures and Windows services. Each generator reads only the shared input and yields zero or
 * more items. The builder then keeps one item per group key, sorts by priority and cuts a top
 * slice for the UI. Storage decisions come from structured drive diagnoses, or from substring
 * heuristics over the hardware report text and its recommendation lines when Drives is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Services;

public static class QuickDiagnosticsRecommendationBuilder
{
    /// <summary>
    /// Number of recommendations copied into TopForUi; HasMoreThanUiLimit compares the full count
    /// against it.
    /// </summary>
    private const int UiLimit = 5;

    /// <summary>
    /// Priorities are fixed numbers set by the generators: 100 for serious storage, 90/89/88 for
    /// serious temperatures, 84/82/80/77 for attention items, 65 for low disk space and 60 for
    /// services. Example: items with keys storage_health (100), storage_low_space (65),
    /// temperature_processor (88) and services (60) come out in the order 100, 88, 65, 60.
    /// </summary>
    public static QuickDiagnosticsRecommendationBuildResult Build(QuickDiagnosticsRecommendationInput input)
    {
        // Generator order matters only for ties: OrderByDescending is stable, so among equal
        // priorities inside a group the first added item wins.
        var list = new List<QuickDiagnosticsRecommendation>();
        list.AddRange(BuildStorageRecommendations(input));
        list.AddRange(BuildTemperatureRecommendations(input));
        list.AddRange(BuildServicesRecommendations(input));

        // Group keys are compared case-insensitively, and each group keeps its highest-priority
        // item. The survivors are then ordered by priority descending and, on equal priority, by
        // the Kind enum's ascending order.
        var sorted = list
            .GroupBy(item => item.GroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.Priority).First())
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.Kind)
            .ToList();

        // TopForUi holds at most the first five sorted items while All keeps everything, so
        // HasMoreThanUiLimit is true only when All has six or more.
        return new QuickDiagnosticsRecommendationBuildResult
        {
            All = sorted,
            TopForUi = sorted.Take(UiLimit).ToList(),
            HasMoreThanUiLimit = sorted.Count > UiLimit
        };
    }

    /// <summary>
    /// Chooses between two strategies: when Drives is set, even to an empty list, only the
    /// diagnosis-based path runs; otherwise the text heuristics below decide. The report is
    /// normalized to an empty string so the substring checks never see null.
    /// </summary>
    private static IEnumerable<QuickDiagnosticsRecommendation> BuildStorageRecommendations(QuickDiagnosticsRecommendationInput input)
    {
        var report = input.HardwareReportText ?? string.Empty;
        if (input.Drives is not null)
        {
            foreach (var item in BuildStorageFromDiagnoses(input, report))
            {
                yield return item;
            }

            yield break;
        }

        // The three signals are evaluated up front because the low-space-only case must know that
        // neither health signal fired.
        var hasSmartIssue = HasSmartOrDiskHealthIssue(report, input);
        var hasDiskErrors = HasDiskErrorSignals(report, input);
        var hasLowSpace = HasLowDiskSpaceIssue(report, input);

        // Low free space alone yields the lighter storage_low_space item at priority 65 and stops.
        // If a health signal is also present, low space produces no entry of its own and only the
        // single storage_health item below is emitted. The metric is the report line with the
        // smallest free percentage, and it may be null when no such line parses.
        if (hasLowSpace && !hasSmartIssue && !hasDiskErrors)
        {
            var metric = ExtractLowestFreeSpaceMetric(report);
            yield return Create(
                QuickDiagnosticsRecommendationKind.Storage,
                QuickDiagnosticsRecommendationLevel.Attention,
                priority: 65,
                title: "Накопитель требует внимания",
                description: "На одном из дисков осталось мало свободного места. Это может мешать обновлениям Windows и работе программ.",
                target: QuickDiagnosticsNavigationTarget.PcState,
                reason: "мало свободного места на диске",
                metric: metric,
                groupKey: "storage_low_space");
            yield break;
        }
        // Weaker hints that still justify a storage item: the localized notes-found texts, any
        // nonzero critical remark count (not only storage-related ones), or storage-flavored
        // recommendation lines.
        var hasStorageConcern = IsNotesFound(input.StorageDisplayText)
                                || IsNotesFound(input.SmartDisplayText)
                                || input.PcCriticalRemarksCount > 0
                                || HasStorageRecommendationLines(input.HardwareRecommendations);
        if (!hasSmartIssue && !hasDiskErrors && !hasLowSpace && !hasStorageConcern)
        {
            yield break;
        }

        // SMART or disk-error signals make the item Serious at priority 100; any other trigger
        // gives Attention at 80. Example: a case where only PcCriticalRemarksCount = 2 fires lands
        // here as Attention at 80, and the metric falls back to StorageDisplayText.
        var level = hasSmartIssue || hasDiskErrors
            ? QuickDiagnosticsRecommendationLevel.Serious
            : QuickDiagnosticsRecommendationLevel.Attention;
        var priority = hasSmartIssue || hasDiskErrors ? 100 : 80;
        var metricLabel = hasSmartIssue
            ? "SMART: есть замечания"
            : hasDiskErrors
                ? "Диск: найдены ошибки или риск"
                : input.StorageDisplayText;
        yield return Create(
            QuickDiagnosticsRecommendationKind.Storage,
            level,
            priority: priority,
            title: "Накопитель требует внимания",
            description: "Один из накопителей может требовать проверки. Рекомендуется сохранить важные данные и открыть подробное состояние ПК.",
            target: QuickDiagnosticsNavigationTarget.PcState,
            reason: "проблема или риск по накопителю",
            metric: metricLabel,
            groupKey: "storage_health");
    }

    /// <summary>
    /// Works from per-drive issue lists flattened across all drives, producing at most one
    /// storage_health item plus an optional, independent storage_low_space item. The &gt;=
    /// comparisons treat a larger DriveLevel as more severe, so ordering by Level descending picks
    /// the worst matching issue.
    /// </summary>
    private static IEnumerable<QuickDiagnosticsRecommendation> BuildStorageFromDiagnoses(
        QuickDiagnosticsRecommendationInput input,
        string report)
    {
        var diagnoses = input.Drives!;
        var allIssues = diagnoses.SelectMany(d => d.Issues).ToList();

        // Serious here means a SMART issue at Serious or above, or an issue of any kind at
        // Critical or above.
        var seriousDrive = allIssues
            .Where(i => (i.Kind == DriveIssueKind.Smart && i.Level >= DriveLevel.Serious) || i.Level >= DriveLevel.Critical)
            .OrderByDescending(i => i.Level)
            .FirstOrDefault();

        // This also matches SMART issues at Serious, but seriousDrive already takes those. As a
        // result, this branch only acts on Warning issues and non-SMART Serious ones.
        var diskErrors = allIssues
            .Where(i => i.Level is DriveLevel.Warning or DriveLevel.Serious)
            .OrderByDescending(i => i.Level)
            .FirstOrDefault();

        if (seriousDrive is not null)
        {
            // The issue's own Action text is preferred; an empty Action falls back to a fixed
            // message, and the issue Title becomes the reason.
            yield return Create(
                QuickDiagnosticsRecommendationKind.Storage,
                QuickDiagnosticsRecommendationLevel.Serious,
                priority: 100,
                title: "Накопитель требует внимания",
                description: seriousDrive.Action.Length > 0
                    ? seriousDrive.Action
                    : "Сохраните важные данные и откройте подробное состояние накопителей.",
                target: QuickDiagnosticsNavigationTarget.PcState,
                reason: seriousDrive.Title,
                metric: "SMART: есть проблемы",
                groupKey: "storage_health");
        }
        else if (diskErrors is not null)
        {
            // An empty Action falls back to the issue's Explanation, and the metric summarizes all
            // diagnoses rather than just this issue.
            yield return Create(
                QuickDiagnosticsRecommendationKind.Storage,
                QuickDiagnosticsRecommendationLevel.Attention,
                priority: 80,
                title: "Накопитель: есть замечания",
                description: diskErrors.Action.Length > 0 ? diskErrors.Action : diskErrors.Explanation,
                target: QuickDiagnosticsNavigationTarget.PcState,
                reason: diskErrors.Title,
                metric: DrivesSummary.Build(diagnoses).TileText,
                groupKey: "storage_health");
        }

        // Checked regardless of the health branches above. A drive with SMART problems and a
        // nearly full disk therefore yields two separate items with different group keys.
        if (HasLowDiskSpaceIssue(report, input))
        {
            yield return Create(
                QuickDiagnosticsRecommendationKind.Storage,
                QuickDiagnosticsRecommendationLevel.Attention,
                priority: 65,
                title: "Накопитель требует внимания",
                description: "На одном из дисков осталось мало свободного места. Это может мешать обновлениям Windows и работе программ.",
                target: QuickDiagnosticsNavigationTarget.PcState,
                reason: "мало свободного места на диске",
                metric: ExtractLowestFreeSpaceMetric(report),
                groupKey: "storage_low_space");
        }
    }

    /// <summary>
    /// Only finished runs (Completed or Stopped) count; a missing result or any other state yields
    /// nothing. The assessment decides which concerns exist, and the branches below produce either
    /// a single RAM item or up to two items, one for the processor and one for the drive.
    /// </summary>
    private static IEnumerable<QuickDiagnosticsRecommendation> BuildTemperatureRecommendations(
        QuickDiagnosticsRecommendationInput input)
    {
        var stress = input.StressResult;
        if (stress is null)
        {
            yield break;
        }

        if (stress.State != StressTestRunState.Completed && stress.State != StressTestRunState.Stopped)
        {
            yield break;
        }

        var assessment = QuickDiagnosticsStressAssessment.Assess(stress);
        if (!assessment.HasActionableConcern)
        {
            yield break;
        }

        // RAM errors get their own item only when they are the sole concern. If CPU, GPU, drive or
        // auto-stop concerns also exist, no RAM item is produced and only the branches below
        // report.
        if (assessment.HasRamErrors
            && !assessment.HasCpuConcern
            && !assessment.HasGpuConcern
            && !assessment.HasDriveConcern
            && !assessment.IsAutoStop)
        {
            yield return Create(
                QuickDiagnosticsRecommendationKind.Temperature,
                QuickDiagnosticsRecommendationLevel.Attention,
                priority: 84,
                title: "Стресс-тест требует внимания",
                description: "В проверенной области RAM обнаружены ошибки. Рекомендуется повторить тест и дополнительно проверить память.",
                target: QuickDiagnosticsNavigationTarget.StressTest,
                reason: "ошибки в проверенной области RAM",
                metric: "RAM: обнаружены ошибки",
                groupKey: "stress_ram_errors");
            yield break;
        }

        // Auto-stop is Serious at 90; otherwise the item is Attention at 82, escalated to Serious
        // at 88 when the CPU or GPU peak reaches 90. Missing maxima count as 0, and the check
        // reads both maxima even when only one of them is flagged as a concern. Example: no
        // auto-stop, CPU max 92 and GPU null give Serious at 88.
        if (assessment.IsAutoStop || assessment.HasCpuConcern || assessment.HasGpuConcern)
        {
            var level = assessment.IsAutoStop
                ? QuickDiagnosticsRecommendationLevel.Serious
                : QuickDiagnosticsRecommendationLevel.Attention;
            var priority = assessment.IsAutoStop ? 90 : 82;
            if (!assessment.IsAutoStop && (assessment.CpuMaxC.GetValueOrDefault() >= 90
                || assessment.GpuMaxC.GetValueOrDefault() >= 90))
            {
                level = QuickDiagnosticsRecommendationLevel.Serious;
                priority = 88;
            }

            // Without auto-stop, the description lists the flagged CPU/GPU maxima and then adds
            // stronger or milder cooling advice depending on the final level. Auto-stop uses one
            // fixed text instead.
            var description = assessment.IsAutoStop
                ? "Стресс-тест был остановлен защитой по температуре. Рекомендуется проверить охлаждение, пыль, термопасту и работу вентиляторов."
                : BuildProcessorAttentionDescription(assessment) + (level == QuickDiagnosticsRecommendationLevel.Serious
                    ? " Рекомендуется обслужить систему охлаждения и не запускать длительную нагрузку до проверки."
                    : " Рекомендуется проверить охлаждение, пыль, термопасту и работу вентиляторов.");

            yield return Create(
                QuickDiagnosticsRecommendationKind.Temperature,
                level,
                priority: priority,
                title: assessment.IsAutoStop ? "Серьёзное предупреждение по температуре" : "Температуры требуют внимания",
                description: description,
                target: QuickDiagnosticsNavigationTarget.StressTest,
                reason: assessment.IsAutoStop
                    ? "стресс-тест остановлен защитой по температуре"
                    : (level == QuickDiagnosticsRecommendationLevel.Serious ? "очень высокая температура CPU/GPU" : "высокая температура CPU/GPU"),
                metric: BuildProcessorTemperatureMetric(assessment),
                groupKey: "temperature_processor");
        }

        // Independent of the processor branch, so one run can yield both temperature items. Both
        // the concern flag and a measured value are required. At 70 or more the item is Serious at
        // 89, and below that it is Attention at 77; for example, 72 gives 89.
        if (assessment.HasDriveConcern && assessment.DriveMaxC is { } driveMax)
        {
            var level = driveMax >= 70
                ? QuickDiagnosticsRecommendationLevel.Serious
                : QuickDiagnosticsRecommendationLevel.Attention;
            yield return Create(
                QuickDiagnosticsRecommendationKind.Temperature,
                level,
                priority: driveMax >= 70 ? 89 : 77,
                title: "Температуры требуют внимания",
                description: $"Накопители max: {QuickDiagnosticsStressAssessment.FormatTemperature(driveMax)}. Рекомендуется проверить обдув накопителя.",
                target: QuickDiagnosticsNavigationTarget.StressTest,
                reason: "повышенная температура накопителя",
                metric: $"Накопители max: {QuickDiagnosticsStressAssessment.FormatTemperature(driveMax)}",
                groupKey: "temperature_drive");
        }
    }

    /// <summary>
    /// Builds one sentence from the listed parts joined by semicolons with a trailing period, so
    /// two parts A and B become "A; B.". With nothing to list, it returns a generic sentence
    /// instead.
    /// </summary>
    private static string BuildProcessorAttentionDescription(QuickDiagnosticsStressAssessmentResult assessment)
    {
        var parts = new List<string>();
        if (assessment.HasCpuConcern && assessment.CpuMaxC is not null)
        {
            parts.Add($"CPU max: {QuickDiagnosticsStressAssessment.FormatTemperature(assessment.CpuMaxC.Value)}");
        }

        if (assessment.HasGpuConcern && assessment.GpuMaxC is not null)
        {
            parts.Add($"GPU max: {QuickDiagnosticsStressAssessment.FormatTemperature(assessment.GpuMaxC.Value)}");
        }

        if (assessment.IsAutoStop)
        {
            parts.Add("стресс-тест остановлен защитой");
        }

        return parts.Count == 0
            ? "Температура процессора или видеокарты требует внимания."
            : string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// Uses the same CPU/GPU parts as the description but adds no period and no auto-stop text. It
    /// returns an empty string when no flagged maximum has a value, as in an auto-stop-only run.
    /// </summary>
    private static string BuildProcessorTemperatureMetric(QuickDiagnosticsStressAssessmentResult assessment)
    {
        var parts = new List<string>();
        if (assessment.HasCpuConcern && assessment.CpuMaxC is not null)
        {
            parts.Add($"CPU max: {QuickDiagnosticsStressAssessment.FormatTemperature(assessment.CpuMaxC.Value)}");
        }

        if (assessment.HasGpuConcern && assessment.GpuMaxC is not null)
        {
            parts.Add($"GPU max: {QuickDiagnosticsStressAssessment.FormatTemperature(assessment.GpuMaxC.Value)}");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Emits a single services item at priority 60, the lowest of all generators, when the report's
    /// recommendations section mentions a problem with services.
    /// </summary>
    private static IEnumerable<QuickDiagnosticsRecommendation> BuildServicesRecommendations(QuickDiagnosticsRecommendationInput input)
    {
        if (!HasServicesIssueInReport(input.HardwareReportText))
        {
            yield break;
        }

        yield return Create(
            QuickDiagnosticsRecommendationKind.Services,
            QuickDiagnosticsRecommendationLevel.Attention,
            priority: 60,
            title: "Некоторые службы Windows требуют внимания",
            description: "Часть ключевых служб Windows может быть отключена или работать нестабильно. Откройте состояние ПК для подробностей.",
            target: QuickDiagnosticsNavigationTarget.PcState,
            reason: "проблема с ключевыми службами Windows",
            metric: "службы Windows: есть замечания",
            groupKey: "services");
    }

    /// <summary>
    /// All items are built here, so each one gets its button caption from the navigation target. A
    /// target without a dedicated caption gets a generic one.
    /// </summary>
    private static QuickDiagnosticsRecommendation Create(
        QuickDiagnosticsRecommendationKind kind,
        QuickDiagnosticsRecommendationLevel level,
        int priority,
        string title,
        string description,
        QuickDiagnosticsNavigationTarget target,
        string reason,
        string metric,
        string groupKey)
    {
        return new QuickDiagnosticsRecommendation
        {
            Kind = kind,
            Level = level,
            Priority = priority,
            Title = title,
            Description = description,
            ButtonText = target switch
            {
                QuickDiagnosticsNavigationTarget.PcState => "Открыть Состояние ПК",
                QuickDiagnosticsNavigationTarget.StressTest => "Открыть Стресс-тест",
                QuickDiagnosticsNavigationTarget.CriticalErrors => "Открыть Критические ошибки",
                QuickDiagnosticsNavigationTarget.StartupBackground => "Открыть Фон и автозагрузку",
                _ => "Открыть раздел"
            },
            Target = target,
            Reason = reason,
            Metric = metric,
            GroupKey = groupKey
        };
    }

    /// <summary>
    /// Returns true on the first matching source: the localized SMART display text, then fixed
    /// failure phrases in the report, then any HealthStatus line containing warning, bad, critical
    /// or poor as a case-insensitive substring.
    /// </summary>
    private static bool HasSmartOrDiskHealthIssue(string report, QuickDiagnosticsRecommendationInput input)
    {
        if (IsNotesFound(input.SmartDisplayText))
        {
            return true;
        }

        // These are case-insensitive substring matches over the report; the SMART-problem phrase
        // is checked per line and skipped on lines stating that nothing was found.
        if (report.Contains("SmartStatus: failed", StringComparison.OrdinalIgnoreCase)
            || report.Contains("smartctl сообщил о проблеме", StringComparison.OrdinalIgnoreCase)
            || report.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Any(line => line.Contains("SMART-проблем", StringComparison.OrdinalIgnoreCase) && !IsNegatedFinding(line)))
        {
            return true;
        }

        return report
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Where(line => line.Contains("HealthStatus:", StringComparison.OrdinalIgnoreCase))
            .Any(line => line.Contains("warning", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("bad", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("critical", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("poor", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The PC summary writes its display texts in the UI language, so "notes found" is the same
    /// resource text, not the Russian words.
    /// </summary>
    private static bool IsNotesFound(string text) =>
        text.Equals(LocalizationService.Get("Msg_Notes_Found"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null HardwareRecommendations is treated as an empty list, so in that case the decision rests
    /// on the report alone.
    /// </summary>
    private static bool HasDiskErrorSignals(string report, QuickDiagnosticsRecommendationInput input)
    {
        // Any recommendation line that mentions SMART, smartctl or «накопител» counts as a disk
        // error, except lines stating that nothing was found. In the report, all
        // three word stems must appear somewhere, not necessarily on the same line.
        return (input.HardwareRecommendations ?? Array.Empty<string>())
                   .Where(line => !IsNegatedFinding(line))
                   .Any(line => line.Contains("smartctl", StringComparison.OrdinalIgnoreCase) || line.Contains("SMART", StringComparison.OrdinalIgnoreCase) || line.Contains("накопител", StringComparison.OrdinalIgnoreCase))
               || (report.Contains("ошиб", StringComparison.OrdinalIgnoreCase) && report.Contains("диск", StringComparison.OrdinalIgnoreCase) && report.Contains("критич", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The storage checks use this to ignore lines whose wording reports that nothing was found.
    /// Matching is a case-insensitive substring test, so the phrase can appear anywhere in the
    /// line.
    /// </summary>
    internal static bool IsNegatedFinding(string line)
    {
        return line.Contains("не были найдены", StringComparison.OrdinalIgnoreCase)
               || line.Contains("не найдены текущим", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either source is enough: a recommendation line or any place in the report that mentions low
    /// free space. Null recommendations count as none.
    /// </summary>
    private static bool HasLowDiskSpaceIssue(string report, QuickDiagnosticsRecommendationInput input)
    {
        if ((input.HardwareRecommendations ?? Array.Empty<string>())
            .Any(line => line.Contains("мало свободного места", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return report.Contains("мало свободного места", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Явные строки в блоке «Рекомендации» аппаратного отчёта.
    /// </summary>
    private static bool HasStorageRecommendationLines(IReadOnlyList<string>? recommendations)
    {
        // Negated lines are dropped before any keyword test. Unlike the report check in
        // HasDiskErrorSignals, the problem and drive word stems must appear on the same line here.
        if (recommendations is null || recommendations.Count == 0)
        {
            return false;
        }

        return recommendations
            .Where(line => !IsNegatedFinding(line))
            .Any(line => line.Contains("мало свободного места", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("smartctl", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("SMART", StringComparison.OrdinalIgnoreCase)
                         || (line.Contains("проблем", StringComparison.OrdinalIgnoreCase) && line.Contains("накопител", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A blank or null report gives false before any splitting. Only lines from the recommendations
    /// section are searched, and each must mention services together with one of the problem
    /// markers.
    /// </summary>
    private static bool HasServicesIssueInReport(string report)
    {
        if (string.IsNullOrWhiteSpace(report))
        {
            return false;
        }

        return ExtractRecommendationLines(report)
            .Any(line => line.Contains("служб", StringComparison.OrdinalIgnoreCase)
                         && (line.Contains("отключ", StringComparison.OrdinalIgnoreCase)
                             || line.Contains("не запущ", StringComparison.OrdinalIgnoreCase)
                             || line.Contains("нестаб", StringComparison.OrdinalIgnoreCase)
                             || line.Contains("требует внимания", StringComparison.OrdinalIgnoreCase)
                             || line.Contains("проблем", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Walks the report as a small state machine: each line starting with ==== is a section header.
    /// A header switches collection on only if it contains the recommendations title, so collection
    /// stops at the next header. Blank lines and the no-critical-remarks line are skipped, and one
    /// leading bullet or dash is stripped, so "  - text" becomes "text".
    /// </summary>
    private static List<string> ExtractRecommendationLines(string report)
    {
        var lines = new List<string>();
        var inRecommendations = false;
        foreach (var raw in report.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (line.StartsWith("====", StringComparison.Ordinal))
            {
                inRecommendations = line.Contains("Рекомендации", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inRecommendations || string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.Contains("Критичных замечаний не найдено", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (line.StartsWith("•", StringComparison.Ordinal) || line.StartsWith("-", StringComparison.Ordinal))
            {
                line = line[1..].Trim();
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                lines.Add(line);
            }
        }

        return lines;
    }

    /// <summary>
    /// Scans lines that mention free space for a parenthesized percentage such as (12,5%), turning
    /// a comma into a dot before invariant parsing, and returns the whole trimmed line with the
    /// smallest value. Example: lines with (40%) and (8.5%) return the second. The strict &lt;
    /// keeps the first line on ties, and no parsable line gives null.
    /// </summary>
    private static string? ExtractLowestFreeSpaceMetric(string report)
    {
        double lowestPercent = double.MaxValue;
        string? metric = null;
        foreach (var raw in report.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            var line = raw.Trim();
            if (!line.Contains("свободно", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var percentMatch = System.Text.RegularExpressions.Regex.Match(line, @"\((\d+(?:[.,]\d+)?)%\)");
            if (!percentMatch.Success || !double.TryParse(percentMatch.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var percent))
            {
                continue;
            }

            if (percent < lowestPercent)
            {
                lowestPercent = percent;
                metric = line;
            }
        }

        return metric;
    }

    /// <summary>
    /// Returns the first percentage found on the first line that starts with metricPrefix. When
    /// sectionTitle is given, only that section is searched: it starts at a ==== header containing
    /// the title and ends at the next header that does not. Spaces may precede the percent sign. An
    /// empty report, no match or no number all return 0, which cannot be told apart from a real 0%.
    /// </summary>
    private static double TryParsePercentFromReport(string report, string metricPrefix, string? sectionTitle = null)
    {
        if (string.IsNullOrWhiteSpace(report))
        {
            return 0;
        }

        var lines = report.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var inTargetSection = sectionTitle is null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (!inTargetSection && sectionTitle is not null && line.StartsWith("====", StringComparison.Ordinal) && line.Contains(sectionTitle, StringComparison.OrdinalIgnoreCase))
            {
                inTargetSection = true;
                continue;
            }

            if (!inTargetSection)
            {
                continue;
            }

            if (sectionTitle is not null && line.StartsWith("====", StringComparison.Ordinal) && !line.Contains(sectionTitle, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (!line.StartsWith(metricPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var percentMatch = System.Text.RegularExpressions.Regex.Match(line, @"(\d+(?:[.,]\d+)?)\s*%");
            if (percentMatch.Success && double.TryParse(percentMatch.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return 0;
    }

}

public sealed class QuickDiagnosticsSupplementalData
{
}

/// <summary>
/// Everything the builder reads; string members default to empty and lists default to empty arrays.
/// </summary>
public sealed class QuickDiagnosticsRecommendationInput
{
    public string HardwareReportText { get; init; } = string.Empty;

    public IReadOnlyList<string> HardwareRecommendations { get; init; } = Array.Empty<string>();

    public string StorageDisplayText { get; init; } = string.Empty;

    public string SmartDisplayText { get; init; } = string.Empty;

    /// <summary>
    /// Null selects the text-heuristic storage path; any non-null list, even an empty one, selects
    /// the per-drive diagnosis path.
    /// </summary>
    public IReadOnlyList<DriveDiagnosis>? Drives { get; init; }

    /// <summary>
    /// On the text path, any value above zero is enough on its own to emit a storage item.
    /// </summary>
    public int PcCriticalRemarksCount { get; init; }

    /// <summary>
    /// Null means no temperature items are generated.
    /// </summary>
    public QuickDiagnosticsStressInput? StressResult { get; init; }

    public QuickDiagnosticsSupplementalData? Supplemental { get; init; }
}

/// <summary>
/// Stress run snapshot handed to QuickDiagnosticsStressAssessment.Assess; the builder itself checks
/// only State directly.
/// </summary>
public sealed class QuickDiagnosticsStressInput
{
    public StressTestRunState State { get; init; }

    public string Headline { get; init; } = string.Empty;

    public string StressConclusionText { get; init; } = string.Empty;

    public string CpuMaxTemperatureText { get; init; } = string.Empty;

    public string GpuMaxTemperatureText { get; init; } = string.Empty;

    public string DriveMaxTemperatureText { get; init; } = string.Empty;

    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();
}

/// <summary>
/// TopForUi is a prefix of All, so both lists share the same order.
/// </summary>
public sealed class QuickDiagnosticsRecommendationBuildResult
{
    public IReadOnlyList<QuickDiagnosticsRecommendation> All { get; init; } = Array.Empty<QuickDiagnosticsRecommendation>();

    public IReadOnlyList<QuickDiagnosticsRecommendation> TopForUi { get; init; } = Array.Empty<QuickDiagnosticsRecommendation>();

    public bool HasMoreThanUiLimit { get; init; }
}
