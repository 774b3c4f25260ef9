/*
 * Turns one drive's SMART health result and its already-assessed temperature into what a person
 * sees: per-area levels, a list of issues with advice, a single verdict, a priority rank and an
 * explanatory note. Evaluate works out four levels separately: SMART, wear, temperature and
 * interface. Issues are gathered along the way, and the verdict chain then combines the four
 * levels. MediaIssue, TemperatureIssue and InterfaceTitle supply the issue texts, while
 * SeverityWordOf and VerdictTextOf turn levels and verdicts into words. Every "worse than"
 * decision compares DriveLevel values by their enum order, through Max and the >= and < operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Единственный перевод доменных уровней в то, что видит человек: оценка, причины,
/// рекомендация, вердикт накопителя и общий вердикт. Любой блок интерфейса читает его
/// результат и не собирает свой собственный — иначе вердикт накопителя и его раскрытое
/// представление однажды разойдутся, и инженер получит два разных ответа.
/// </summary>
public static class DriveDiagnosisBuilder
{
    /// <summary>Порог остатка ресурса SSD, ниже которого износ считается значительным.</summary>
    public const int ConsiderableWearBelowPercent = 45;

    /// <summary>
    /// Has no closing period, so a caller can append a clause such as " и подготовьте его замену."
    /// or just "." without doubling punctuation.
    /// </summary>
    private const string SaveFirst =
        "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель";

    /// <summary>
    /// Every parameter may be missing. A null health, or processingFailed set to true, makes the
    /// drive unscorable, and only temperature can then shape the verdict.
    /// </summary>
    public static DriveDiagnosis Evaluate(
        SmartHealthResult? health,
        SmartTemperatureAssessment? temperature,
        DriveKind kindHint = DriveKind.Unknown,
        bool processingFailed = false)
    {
        // Виртуальный диск не имеет собственной температуры; градусы, привязанные к
        // физическому носителю, к нему не относятся ни при каком источнике.
        if (health?.IsVirtualDisk == true)
            temperature = null;
        // The kind reported by the health result wins unless it is Unknown; otherwise the caller's
        // hint is used. For example, health reporting Unknown with a hint of NvmeSsd gives
        // NvmeSsd, and a null health always falls back to the hint.
        var kind = health is { DriveKind: var described } && described != DriveKind.Unknown
            ? described
            : kindHint;
        // Unknown and every other non-SSD kind take the HDD path: the status level feeds the SMART
        // level, and wear is never assessed.
        var isSsd = kind is DriveKind.SataSsd or DriveKind.NvmeSsd;

        // Requires that processing did not fail, that health is present, that HasScorableData is
        // true and that SmartUnavailable is false. The later "health!" dereferences depend on
        // this, because scorable implies health is non-null.
        var scorable = !processingFailed
                       && health is { HasScorableData: true, SmartUnavailable: false };

        // An empty array when health is null lets the Where and FirstOrDefault queries below run
        // without null checks.
        var findings = health?.Findings ?? Array.Empty<SmartFinding>();

        var issues = new List<DriveIssue>();

        // === SMART ===============================================================
        int? resourcePercent = null;
        // A non-SSD keeps any percent it reports, but an SSD shows one only when ResourceKnown is
        // true. An unscorable drive never shows a percent.
        if (scorable && health!.HealthPercent is { } healthPercent)
        {
            // Для SSD процент показывается только при известном показателе ресурса.
            if (!isSsd || health.ResourceKnown)
                resourcePercent = healthPercent;
        }

        // Stays NoData for an unscorable drive; otherwise it starts at Good and can only be raised
        // through Max.
        var smartLevel = DriveLevel.NoData;
        if (scorable)
        {
            smartLevel = DriveLevel.Good;
            // The "is false" pattern means an unknown (null) self-check result does not make the
            // drive critical; only an explicit failure does.
            if (health!.SmartPassed is false)
            {
                smartLevel = DriveLevel.Critical;
                issues.Add(new DriveIssue(
                    DriveIssueKind.Smart,
                    DriveLevel.Critical,
                    "Самооценка SMART не пройдена",
                    SaveFirst + " и подготовьте его замену.",
                    "Накопитель сам сообщает, что его самодиагностика SMART завершилась неудачей."));
            }

            // The overall status level is folded in only for non-SSDs, so an SSD's SMART level
            // depends solely on the self-check and its media findings.
            if (!isSsd)
                smartLevel = Max(smartLevel, PhysicalDriveCardModelBuilder.LevelOf(health.Status));

            // Only Media findings at Notice severity or above count, and each one adds its own
            // issue in addition to raising the level.
            foreach (var finding in findings.Where(f =>
                         f.Category == SmartFindingCategory.Media && f.Severity >= SmartFindingSeverity.Notice))
            {
                // Any finding code with the ordinal prefix "nvme.cw." is forced to Critical
                // whatever its reported severity; all other codes are mapped through LevelOf.
                var raised = finding.Code.StartsWith("nvme.cw.", StringComparison.Ordinal)
                    ? DriveLevel.Critical
                    : PhysicalDriveCardModelBuilder.LevelOf(finding.Severity);
                // Max keeps the worst level seen, so a later Notice finding cannot lower a
                // Critical set earlier by the failed self-check.
                smartLevel = Max(smartLevel, raised);
                issues.Add(MediaIssue(finding, raised));
            }
        }

        // === Износ (только SSD; для HDD износа не существует) ===================
        var wearLevel = DriveLevel.Good;
        // For HDDs and unscorable drives wearLevel stays Good, so it can never push the verdict
        // up.
        if (scorable && isSsd)
        {
            foreach (var finding in findings.Where(f => f.Category == SmartFindingCategory.Wear))
            {
                // Of all the wear findings, only the exact code "wear.exhausted" has an effect,
                // and it caps wear at Warning rather than anything higher.
                if (finding.Code == "wear.exhausted")
                {
                    wearLevel = Max(wearLevel, DriveLevel.Warning);
                    issues.Add(new DriveIssue(
                        DriveIssueKind.Wear, DriveLevel.Warning,
                        "Заявленный ресурс записи исчерпан",
                        "Рассмотрите замену накопителя в ближайшее время и держите резервную копию важных данных.",
                        "Накопитель израсходовал ресурс, заявленный производителем. Он может продолжать работать, "
                        + "но запас прочности исчерпан; это не признак поломки и не прогноз даты отказа."));
                }
            }

            // The low-percent issue is skipped once exhaustion has already set Warning, so a drive
            // never gets two wear issues. For example, 44 % gives a Notice, while 45 % gives
            // nothing because the comparison is strict.
            if (resourcePercent is { } percent
                && percent < ConsiderableWearBelowPercent
                && wearLevel < DriveLevel.Warning)
            {
                wearLevel = Max(wearLevel, DriveLevel.Notice);
                issues.Add(new DriveIssue(
                    DriveIssueKind.Wear, DriveLevel.Notice,
                    $"Значительный износ: осталось {percent} % ресурса",
                    "Обеспечьте резервное копирование и рассмотрите плановую замену накопителя.",
                    "Процент ресурса показывает, какая часть заявленного ресурса записи ещё не израсходована. "
                    + "Это не признак неисправности и не прогноз даты отказа."));
            }
        }

        // === Температура (уже оценённая) =========================================
        var temperatureLevel = temperature is null
            ? DriveLevel.NoData
            : PhysicalDriveCardModelBuilder.TemperatureLevelOf(temperature.Level);

        // Elevated, High and Critical readings add an issue. Any other temperature level still
        // sets temperatureLevel above but produces no issue. This step runs even when SMART is
        // unscorable.
        if (temperature is
            {
                Level: SmartTemperatureLevel.Elevated or SmartTemperatureLevel.High or SmartTemperatureLevel.Critical
            })
            issues.Add(TemperatureIssue(temperature));

        // === Интерфейс ===========================================================
        var interfaceLevel = DriveLevel.Good;
        // Only an interface status of Notice is handled. This check needs only a non-null health,
        // but interfaceLevel affects the verdict only in the scorable branches.
        if (health is { InterfaceStatus: SmartInterfaceStatus.Notice })
        {
            interfaceLevel = DriveLevel.Notice;
            // The title comes from the first Interface finding. When there is none, the fixed CRC
            // title is used instead.
            var finding = findings.FirstOrDefault(f => f.Category == SmartFindingCategory.Interface);
            issues.Add(new DriveIssue(
                DriveIssueKind.Interface, DriveLevel.Notice,
                finding is null ? "Ошибки интерфейса (CRC)" : InterfaceTitle(finding),
                "Проверьте SATA-кабель, порт и подключение питания; при необходимости замените кабель.",
                "Это ошибки передачи данных по кабелю или порту. Они не означают повреждения поверхности носителя."));
        }

        // Serious temperature is deliberately left out here, because it is handled as a Problem in
        // the verdict chain.
        var temperatureProblem = temperatureLevel is DriveLevel.Notice or DriveLevel.Warning;

        // === Вердикт =============================================================
        DriveVerdict verdict;
        DriveLevel verdictLevel;

        // Without scorable SMART, the verdict rests on temperature alone. Serious gives Problem at
        // Serious level, Notice or Warning gives Notice at Notice level, and anything else gives
        // NoData. Any interface issue is still listed but does not change this verdict.
        if (!scorable)
        {
            verdict = temperatureLevel == DriveLevel.Serious
                ? DriveVerdict.Problem
                : temperatureProblem ? DriveVerdict.Notice : DriveVerdict.NoData;
            verdictLevel = verdict switch
            {
                DriveVerdict.Notice => DriveLevel.Notice,
                DriveVerdict.Problem => DriveLevel.Serious,
                _ => DriveLevel.NoData,
            };
        }
        else if (smartLevel == DriveLevel.Critical)
        {
            // Reached when the self-check failed, when an "nvme.cw." finding was present, or when
            // LevelOf mapped a status or finding to Critical.
            verdict = DriveVerdict.Critical;
            verdictLevel = DriveLevel.Critical;
        }
        else if (smartLevel is DriveLevel.Warning or DriveLevel.Serious || temperatureLevel == DriveLevel.Serious)
        {
            // Problem comes either from SMART at Warning or Serious, or from Serious temperature.
            // Its level is Serious when either of these is Serious, and Warning otherwise.
            verdict = DriveVerdict.Problem;
            verdictLevel = smartLevel == DriveLevel.Serious || temperatureLevel == DriveLevel.Serious
                ? DriveLevel.Serious
                : DriveLevel.Warning;
        }
        else if (smartLevel == DriveLevel.Notice || wearLevel >= DriveLevel.Notice || temperatureProblem
                 || interfaceLevel >= DriveLevel.Notice)
        {
            verdict = DriveVerdict.Notice;
            // A Notice verdict can still carry Warning level. For example, an exhausted wear
            // resource alone gives wearLevel Warning, so the verdict is Notice at Warning level.
            verdictLevel = wearLevel == DriveLevel.Warning || temperatureLevel == DriveLevel.Warning
                ? DriveLevel.Warning
                : DriveLevel.Notice;
        }
        else
        {
            // Reached only when SMART is Good, wear is Good, temperature is neither a problem nor
            // Serious, and the interface is Good.
            verdict = DriveVerdict.Ok;
            verdictLevel = DriveLevel.Good;
        }

        // Неполный набор показателей не даёт подтвердить исправность.
        var incomplete = scorable && health!.IsDataIncomplete;
        int? availableIndicators = null;
        // Only an Ok verdict is withdrawn for incomplete data, because any problem that was found
        // still stands. For example, Ok with 90 % becomes NoData, with ResourcePercent null and
        // PercentOfAvailableIndicators 90, so the figure is not shown as the drive's resource.
        if (incomplete && verdict == DriveVerdict.Ok)
        {
            availableIndicators = resourcePercent;
            resourcePercent = null;
            verdict = DriveVerdict.NoData;
            verdictLevel = DriveLevel.NoData;
        }

        // Gives 0 for SMART at Serious or worse, 1 for a Problem verdict or a level of Warning or
        // above, 2 for Notice, and 3 for Ok or NoData. Because the checks run in this order, a
        // Notice at Warning level ranks 1.
        var priorityRank = smartLevel >= DriveLevel.Serious ? 0
            : verdict == DriveVerdict.Problem || verdictLevel >= DriveLevel.Warning ? 1
            : verdict == DriveVerdict.Notice ? 2
            : 3;

        string? info = null;
        // The first matching branch wins, so order matters. For instance, an unscorable drive
        // whose health carries a message gets that message even when processingFailed is true.
        if (scorable && isSsd && !health!.ResourceKnown)
            info = "Износ SSD не определён: SMART этой модели не содержит проверенного показателя остатка ресурса.";
        else if (!scorable && health?.SmartUnavailable == true)
            info = health.InsufficientDataMessage ?? "SMART недоступен через USB-контроллер или переходник.";
        else if (!scorable && !string.IsNullOrWhiteSpace(health?.InsufficientDataMessage))
            info = health.InsufficientDataMessage;
        else if (processingFailed)
            info = "Не удалось обработать SMART-данные этого накопителя.";
        else if (!scorable)
            info = "Недостаточно данных для оценки состояния накопителя.";

        if (incomplete)
        {
            // The wording depends on whether the verdict was just downgraded from Ok to NoData, or
            // whether a real finding stands but may be incomplete.
            var note = verdict == DriveVerdict.NoData
                ? "По доступным показателям признаков неисправности не найдено, но накопитель сообщил не все показатели, на которых строится оценка. Состояние не подтверждено."
                : "Накопитель сообщил не все показатели, на которых строится оценка: возможны проблемы, которые не видны.";
            // The incompleteness note is appended after any earlier note with a space, so neither
            // text is lost.
            info = string.IsNullOrWhiteSpace(info) ? note : info + " " + note;
        }

        // Issues are sorted worst level first, with ties broken by DriveIssueKind enum order.
        // MissingIndicators is read from health only when the data are incomplete.
        return new DriveDiagnosis
        {
            Kind = kind,
            IsSsd = isSsd,
            Scorable = scorable,
            ResourcePercent = resourcePercent,
            IsIncomplete = incomplete,
            PercentOfAvailableIndicators = availableIndicators,
            MissingIndicators = incomplete ? health!.MissingIndicators : Array.Empty<string>(),
            ResourceCaption = isSsd ? "Ресурс" : "Состояние",
            SmartLevel = smartLevel,
            WearLevel = wearLevel,
            TemperatureLevel = temperatureLevel,
            InterfaceLevel = interfaceLevel,
            Verdict = verdict,
            VerdictLevel = verdictLevel,
            Issues = issues
                .OrderByDescending(i => i.Level)
                .ThenBy(i => i.Kind)
                .ToList(),
            InfoNote = info,
            SmartUnavailable = health?.SmartUnavailable ?? false,
            PriorityRank = priorityRank,
        };
    }

    /// <summary>Письменная степень серьёзности, а не только цвет: отчёт читают и те, кто не видит шкалы уровней.</summary>
    public static string SeverityWordOf(DriveLevel level)
        => level switch
        {
            DriveLevel.Critical => "Критично",
            DriveLevel.Serious => "Серьёзно",
            DriveLevel.Warning => "Предупреждение",
            _ => "Замечание",
        };

    /// <summary>Письменный вердикт накопителя, который сводка и отчёт приводят дословно.</summary>
    public static string VerdictTextOf(DriveVerdict verdict, bool smartUnavailable = false)
        => verdict switch
        {
            DriveVerdict.Ok => "Здоров",
            DriveVerdict.Notice => "Есть замечания",
            DriveVerdict.Problem => "Есть проблемы",
            DriveVerdict.Critical => "Критическое состояние",
            _ => smartUnavailable ? "SMART недоступен" : "Нет данных",
        };

    /// <summary>
    /// Compares by enum order and returns the first argument on a tie.
    /// </summary>
    private static DriveLevel Max(DriveLevel a, DriveLevel b) => a >= b ? a : b;

    /// <summary>
    /// Builds the issue for one media finding. The title is the finding's own text, and advice and
    /// explanation are chosen by its code. The kind is always Smart, so media problems sort
    /// alongside the self-check issue.
    /// </summary>
    private static DriveIssue MediaIssue(SmartFinding finding, DriveLevel level)
    {
        // An unlisted code gets generic advice picked by level: the SaveFirst text at Warning or
        // above, and a "watch the drive" text below that. Its explanation is an empty string.
        var (advice, explanation) = finding.Code switch
        {
            "media.pending" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель; при росте "
                + "числа секторов планируйте замену.",
                "Нестабильные сектора — участки поверхности, которые накопитель не смог надёжно прочитать "
                + "и ждёт, чтобы их переназначить. Их появление часто предшествует росту ошибок."),
            "media.offline_uncorrectable" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель и подготовьте замену.",
                "Неисправимые сектора — данные в них не удалось прочитать даже после повторных попыток."),
            "media.reallocated" => (
                "Сделайте резервную копию и понаблюдайте: рост числа переназначенных секторов — повод для замены.",
                "Переназначенные сектора — повреждённые участки, которые накопитель уже заменил резервными. "
                + "Небольшое неизменное число обычно не опасно."),
            "media.reallocation_events" => ("Следите за ростом числа переназначенных секторов.",
                "Накопитель переносил сектора в резервную область."),
            "media.reported_uncorrectable" or "media.end_to_end" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель.",
                "Накопитель сообщает об ошибках, которые он не смог исправить сам."),
            "media.spin_retry" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель и проверьте питание накопителя.",
                "Накопителю с трудом удаётся раскрутить диски."),
            "media.command_timeout" => (
                "Проверьте кабель, порт, питание и состояние накопителя.",
                "Накопитель не успевал отвечать на команды."),
            "media.errors" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель.",
                "Контроллер зафиксировал ошибки целостности данных на носителе (media errors)."),
            "nvme.cw.spare" or "nvme.spare_below_threshold" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель; подготовьте замену.",
                "Резервные ячейки накопителя израсходованы ниже порога, который задал производитель."),
            "nvme.cw.reliability" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель; подготовьте замену.",
                "Накопитель сообщает, что его надёжность снижена из-за значительных ошибок носителя или внутренней неисправности."),
            "nvme.cw.read_only" => (
                "Немедленно скопируйте нужные данные на другой носитель: накопитель перешёл в режим «только чтение».",
                "Контроллер защитил данные, переведя накопитель в режим только для чтения."),
            "nvme.cw.volatile_backup" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель.",
                "У накопителя сбой резервного питания энергозависимой памяти: данные в кэше могут теряться при выключении."),
            "nvme.cw.persistent_memory" => (
                "Сначала сохраните важные данные на другой носитель, затем проверьте накопитель; подготовьте замену.",
                "Область постоянной памяти накопителя недостоверна."),
            _ => (level >= DriveLevel.Warning
                ? SaveFirst + "."
                : "Следите за состоянием накопителя.",
                string.Empty),
        };

        return new DriveIssue(
            DriveIssueKind.Smart,
            level,
            finding.Text,
            advice,
            explanation);
    }

    /// <summary>Заголовок — первое предложение текста находки.</summary>
    private static string InterfaceTitle(SmartFinding finding)
    {
        var text = finding.Text;
        // Searching for ". " rather than "." avoids cutting inside a decimal number such as 1.5.
        var separator = text.IndexOf(". ", StringComparison.Ordinal);
        // The slice keeps the period itself. For example, "CRC errors: 12. Check the cable."
        // becomes "CRC errors: 12.". With no separator, or with one at index 0, the whole text is
        // returned.
        return separator > 0 ? text[..(separator + 1)] : text;
    }

    private static DriveIssue TemperatureIssue(SmartTemperatureAssessment temperature)
    {
        // The "0.#" format drops a zero fraction, so 41.0 becomes "41 °C" and 41.5 stays "41.5
        // °C". A missing reading is shown as a dash.
        var reading = temperature.CurrentCelsius is { } c ? $"{c:0.#} °C" : "—";
        // The drive's own limit is cited only when the assessment came from the drive itself and
        // reports a critical threshold. Otherwise the text says preliminary per-type values were
        // used.
        var because = temperature.Source == SmartTemperatureSource.Drive
                      && temperature.CriticalThresholdCelsius is { }
            ? $"Ориентируйтесь на предел именно этого накопителя ({temperature.CriticalThresholdCelsius} °C)."
            : "Накопитель не сообщил свои пороги, поэтому использованы предварительные значения для этого типа накопителя.";

        // High maps to Warning and Critical to Serious. Every other level, which from Evaluate can
        // only be Elevated, maps to Notice.
        return temperature.Level switch
        {
            SmartTemperatureLevel.High => new DriveIssue(
                DriveIssueKind.Temperature, DriveLevel.Warning,
                "Повышенная температура: " + reading,
                "Проверьте охлаждение и вентиляцию корпуса; при необходимости снизьте нагрузку.",
                because),
            SmartTemperatureLevel.Critical => new DriveIssue(
                DriveIssueKind.Temperature, DriveLevel.Serious,
                "Температура " + reading + " достигла критического порога",
                "Проверьте охлаждение и вентиляцию корпуса и снизьте нагрузку на накопитель.",
                because),
            _ => new DriveIssue(
                DriveIssueKind.Temperature, DriveLevel.Notice,
                "Температура выше обычной: " + reading,
                "Следите за температурой; проверьте вентиляцию корпуса, если она продолжит расти.",
                because),
        };
    }
}
