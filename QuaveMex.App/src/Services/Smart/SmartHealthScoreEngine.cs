/*
 * Scores one drive from the root of a parsed smartctl JSON answer. Evaluate first detects drive
 * kind, virtual disk and SMART availability, and returns early when nothing can be scored.
 * Otherwise it reads ATA counters through the attribute catalog and NVMe log fields through
 * ReadLong, then resolves SSD wear. Non-zero counters and critical warning bits become findings,
 * and capped penalties are subtracted from 100 to give a score. The status is then raised to at
 * least the worst media finding. The local functions Counter and Media share one findings list and
 * append to it in call order, so finding order follows the calls below.
 */
using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Оценивает накопитель по ответу <c>smartctl -j -a</c>: тип, счётчики ATA или журнал NVMe, износ,
/// находки, процент состояния и рекомендации. Вердикт из этого строит <see cref="DriveDiagnosisBuilder"/>.
/// </summary>
public static class SmartHealthScoreEngine
{
    /// <summary>
    /// Set as the insufficient-data message for any virtual disk, whatever else the answer holds.
    /// </summary>
    public const string VirtualDiskMessage =
        "Виртуальный диск: его SMART-показатели и температура не относятся к физическому накопителю.";

    /// <summary>
    /// Used for a physical drive with SMART available that gave no NVMe log, no attributes and no
    /// self-assessment.
    /// </summary>
    public const string NoIndicatorsMessage =
        "Накопитель не сообщил SMART-показателей, по которым можно оценить его состояние.";

    /// <summary>
    /// Bits of the NVMe critical warning byte that mark the media or controller; bit 1
    /// (temperature) is left to the temperature assessment.
    /// </summary>
    private static readonly (int Bit, string Code, string Text)[] CriticalWarningBits =
    [
        (0x01, "nvme.cw.spare", "Контроллер NVMe: резерв ячеек ниже порога"),
        (0x04, "nvme.cw.reliability", "Контроллер NVMe: надёжность накопителя снижена"),
        (0x08, "nvme.cw.read_only", "Контроллер NVMe: накопитель перешёл в режим только для чтения"),
        (0x10, "nvme.cw.volatile_backup", "Контроллер NVMe: сбой резервного питания энергозависимой памяти"),
        (0x20, "nvme.cw.persistent_memory", "Контроллер NVMe: область постоянной памяти недостоверна"),
    ];

    public static SmartHealthResult Evaluate(JsonElement root)
    {
        var kind = DriveTypeDetector.Detect(root);
        var isSsd = kind is DriveKind.SataSsd or DriveKind.NvmeSsd;
        var isVirtual = VirtualDiskDetector.IsVirtual(root);
        var unavailable = DriveTypeDetector.IsSmartUnavailable(root);
        // passed stays null unless smart_status is an object whose "passed" is a JSON boolean; a
        // string or number there counts as no data.
        bool? passed = root.TryGetProperty("smart_status", out var status) && status.ValueKind == JsonValueKind.Object
                       && status.TryGetProperty("passed", out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? p.GetBoolean()
            : null;
        var attributes = SmartAttributeParser.ParseTable(root);
        // When the log is absent or not an object, nvme is null and every ReadLong below returns
        // null.
        JsonElement? nvme = root.TryGetProperty("nvme_smart_health_information_log", out var log)
                            && log.ValueKind == JsonValueKind.Object ? log : null;

        // A virtual disk's counters are emulated, so they are never scored.
        var scorable = !unavailable && !isVirtual && (nvme is not null || attributes.Count > 0 || passed is not null);
        if (!scorable)
        {
            // A virtual disk takes precedence over unavailability for the message, and an
            // unavailable drive gets a null message. Only an unavailable physical drive gets
            // recommendations, built with all counters as zero.
            return new SmartHealthResult
            {
                DriveKind = kind,
                SmartUnavailable = unavailable,
                IsVirtualDisk = isVirtual,
                SmartPassed = passed,
                InsufficientDataMessage = isVirtual ? VirtualDiskMessage : unavailable ? null : NoIndicatorsMessage,
                Recommendations = unavailable && !isVirtual
                    ? SmartRecommendationEngine.Build(kind, 0, 0, 0, 0, 0, null, null, smartUnavailable: true)
                    : Array.Empty<string>(),
            };
        }

        var findings = new List<SmartFinding>();

        // Reads one ATA counter and, as a side effect, records the catalog's note as an Info
        // interpretation finding. Those findings never reach Problems, whose filter drops the
        // Interpretation category. It returns null when the counter is not present, even if a
        // value was read.
        long? Counter(SmartCounterKind counter)
        {
            var reading = SmartAttributeCatalog.Read(attributes, counter);
            if (!string.IsNullOrWhiteSpace(reading.Note))
                findings.Add(new SmartFinding(SmartFindingCategory.Interpretation, SmartFindingSeverity.Info,
                    "interpretation." + counter, reading.Note));
            return reading.Present ? reading.Value : null;
        }

        var reallocated = Counter(SmartCounterKind.ReallocatedSectors);
        var pending = Counter(SmartCounterKind.PendingSectors);
        var offline = Counter(SmartCounterKind.OfflineUncorrectable);
        var reported = Counter(SmartCounterKind.ReportedUncorrectable);
        var timeouts = Counter(SmartCounterKind.CommandTimeout);
        // Spin retries mean something only for a spinning disk.
        var spinRetry = isSsd ? null : Counter(SmartCounterKind.SpinRetry);
        var endToEnd = Counter(SmartCounterKind.EndToEnd);
        var events = Counter(SmartCounterKind.ReallocationEvents);
        var crc = Counter(SmartCounterKind.InterfaceCrc);
        // ReadLong turns negative NVMe values into 0, so only a missing or non-numeric field gives
        // null.
        var mediaErrors = ReadLong(nvme, "media_errors");
        var spare = (int?)ReadLong(nvme, "available_spare");
        var spareThreshold = (int?)ReadLong(nvme, "available_spare_threshold");
        var criticalWarning = (int?)ReadLong(nvme, "critical_warning");
        var percentageUsed = (int?)ReadLong(nvme, "percentage_used");

        // Wear stays Unknown for every drive that is neither an SSD type nor an NVMe drive
        // reporting percentage_used.
        var wear = kind switch
        {
            // percentage_used may exceed 100 on an over-worn drive; the scale stops at 100.
            DriveKind.NvmeSsd when percentageUsed is { } used => new SsdWearInfo(Math.Min(used, 100), "nvme.percentage_used", null),
            DriveKind.SataSsd => SsdWearResolver.Resolve(root, attributes),
            _ => SsdWearInfo.Unknown,
        };
        if (!string.IsNullOrWhiteSpace(wear.Note))
            findings.Add(new SmartFinding(SmartFindingCategory.Interpretation, SmartFindingSeverity.Info, "interpretation.wear", wear.Note));

        // A null or zero value adds nothing; a positive one adds a Media finding whose text ends
        // with the count.
        void Media(long? value, string code, string text, SmartFindingSeverity severity)
        {
            if (value is > 0)
                findings.Add(new SmartFinding(SmartFindingCategory.Media, severity, code, $"{text}: {value}"));
        }

        Media(offline, "media.offline_uncorrectable", "Неисправимые сектора", SmartFindingSeverity.Serious);
        // For example, 9 pending sectors give a Warning and 10 give a Serious finding.
        Media(pending, "media.pending", "Нестабильные сектора",
            pending >= 10 ? SmartFindingSeverity.Serious : SmartFindingSeverity.Warning);
        // For example, 5 reallocated sectors give a Notice, 10 a Warning and 100 a Serious
        // finding.
        Media(reallocated, "media.reallocated", "Переназначенные сектора",
            reallocated >= 100 ? SmartFindingSeverity.Serious
            : reallocated >= 10 ? SmartFindingSeverity.Warning
            : SmartFindingSeverity.Notice);
        Media(events, "media.reallocation_events", "События переназначения", SmartFindingSeverity.Notice);
        Media(reported, "media.reported_uncorrectable", "Ошибки, о которых сообщил накопитель", SmartFindingSeverity.Warning);
        Media(endToEnd, "media.end_to_end", "Ошибки сквозного контроля данных", SmartFindingSeverity.Warning);
        Media(spinRetry, "media.spin_retry", "Повторы раскрутки шпинделя", SmartFindingSeverity.Warning);
        Media(timeouts, "media.command_timeout", "Таймауты команд", SmartFindingSeverity.Notice);
        Media(mediaErrors, "media.errors", "Ошибки носителя (media errors)", SmartFindingSeverity.Warning);

        // A null warning byte counts as 0, so no bit findings are added; bit 1 is not in the table
        // and yields none.
        foreach (var (bit, code, text) in CriticalWarningBits)
        {
            if (((criticalWarning ?? 0) & bit) != 0)
                findings.Add(new SmartFinding(SmartFindingCategory.Media, SmartFindingSeverity.Critical, code, text));
        }

        // The drive's own spare bit already covers this; the comparison catches drives that do not
        // set it.
        var spareLow = spare < spareThreshold && ((criticalWarning ?? 0) & 0x01) == 0;
        // spareLow is false when either value is null, because a lifted comparison with null is
        // false. For example, spare 5 with threshold 10 and bit 0 clear adds a Serious finding and
        // a 40-point penalty.
        if (spareLow)
            findings.Add(new SmartFinding(SmartFindingCategory.Media, SmartFindingSeverity.Serious, "nvme.spare_below_threshold",
                $"Доступный резерв {spare} % ниже порога {spareThreshold} %"));

        // CRC errors go into the Interface category rather than Media, so they set InterfaceStatus
        // but never raise the status floor.
        if (crc is > 0)
            findings.Add(new SmartFinding(SmartFindingCategory.Interface, SmartFindingSeverity.Notice, "interface.crc",
                $"Ошибки интерфейса (CRC): {crc}. Это ошибки передачи по кабелю или порту, а не повреждение носителя."));

        // Only a known wear of 100 or more matches; the finding is in the Wear category, so it
        // does not raise the floor either.
        if (wear.PercentUsed >= 100)
            findings.Add(new SmartFinding(SmartFindingCategory.Wear, SmartFindingSeverity.Warning, "wear.exhausted",
                "Заявленный ресурс записи исчерпан"));

        // The score starts at 100 and loses points per counter; each penalty has a cap, so one
        // counter alone cannot outweigh the rest. Example: 24 reallocated and 8 pending sectors
        // cost 7 + 31, leaving 62.
        var score = 100
                    - Penalty(reallocated, 5, 0.1, 30)
                    - Penalty(pending, 15, 2, 40)
                    - Penalty(offline, 30, 2, 50)
                    - Penalty(reported, 5, 1, 20)
                    - Penalty(endToEnd, 10, 0, 10)
                    - Penalty(spinRetry, 10, 0, 10)
                    - Penalty(timeouts, 3, 0, 3)
                    - Penalty(mediaErrors, 10, 1, 30)
                    - (((criticalWarning ?? 0) & 0x3D) != 0 ? 70 : 0)
                    - (spareLow ? 40 : 0);
        // The 0x3D mask in the score covers exactly the five bits of CriticalWarningBits, so any
        // of them costs a flat 70, however many are set. A failed self-assessment then caps the
        // score at 20 whatever the counters say.
        if (passed is false)
            score = Math.Min(score, 20);
        // The penalties can sum past 100, for example 70 for a warning bit plus 40 for low spare,
        // so the score is clamped at 0.
        score = Math.Clamp(score, 0, 100);

        // The status is never better than the worst media finding or a failed self-assessment.
        var floor = findings
            .Where(f => f.Category == SmartFindingCategory.Media)
            .Select(f => StatusOf(f.Severity))
            .Append(passed is false ? SmartHealthStatus.Critical : SmartHealthStatus.Good)
            .Max();

        // The keys checked depend on the kind: NVMe drives need the three log fields, SATA SSDs
        // only the reallocated counter, and other drives also the pending counter.
        var missing = new List<string>();
        if (kind == DriveKind.NvmeSsd)
        {
            if (percentageUsed is null) missing.Add("nvme.percentage_used");
            if (mediaErrors is null) missing.Add("nvme.media_errors");
            if (criticalWarning is null) missing.Add("nvme.critical_warning");
        }
        else
        {
            if (reallocated is null) missing.Add("reallocated_sectors");
            // Many SATA SSDs have no pending-sector counter, so only other drives need it.
            if (kind != DriveKind.SataSsd && pending is null) missing.Add("pending_sectors");
        }

        // Status is the worse of the score's status and the floor. For an SSD with known wear,
        // HealthPercent is the remaining resource rather than the score: 13 % used gives 87 even
        // if counters lowered the score.
        return new SmartHealthResult
        {
            DriveKind = kind,
            HasScorableData = true,
            SmartPassed = passed,
            HealthPercent = isSsd && wear.Known ? 100 - wear.PercentUsed : score,
            Status = SmartHealthStatusMapper.MaxStatus(SmartHealthStatusMapper.MapPercentToStatus(score), floor),
            InterfaceStatus = crc is > 0 ? SmartInterfaceStatus.Notice : SmartInterfaceStatus.Ok,
            ResourceKnown = isSsd && wear.Known,
            WearPercentUsed = wear.PercentUsed,
            WearSource = wear.Known ? wear.Source : null,
            ReallocatedSectors = reallocated,
            CurrentPendingSectors = pending,
            OfflineUncorrectable = offline,
            ReportedUncorrectable = reported,
            CommandTimeout = timeouts,
            SpinRetryCount = spinRetry,
            EndToEndErrors = endToEnd,
            ReallocationEventCount = events,
            UdmaCrcErrors = crc,
            MediaErrors = mediaErrors,
            AvailableSparePercent = spare,
            AvailableSpareThresholdPercent = spareThreshold,
            NvmeCriticalWarning = criticalWarning,
            MissingIndicators = missing,
            Findings = findings,
            Problems = findings
                .Where(f => f.Category != SmartFindingCategory.Interpretation && f.Severity >= SmartFindingSeverity.Notice)
                .Select(f => f.Text)
                .ToList(),
            Recommendations = SmartRecommendationEngine.Build(kind, reallocated ?? 0, pending ?? 0, offline ?? 0,
                crc ?? 0, mediaErrors ?? 0, spare, spareThreshold, false, spinRetry ?? 0, timeouts ?? 0, criticalWarning),
        };
    }

    /// <summary>
    /// Computes first + value × each, caps it, and truncates to int; a null or zero value costs
    /// nothing. For example, 1 offline sector costs 30 + 2 = 32, and any end-to-end count costs a
    /// flat 10 because each is 0.
    /// </summary>
    private static int Penalty(long? value, int first, double each, int cap) =>
        value is > 0 ? (int)Math.Min(cap, first + value.Value * each) : 0;

    /// <summary>
    /// Info and any other unlisted severity map to Good, so they cannot raise the floor.
    /// </summary>
    private static SmartHealthStatus StatusOf(SmartFindingSeverity severity) => severity switch
    {
        SmartFindingSeverity.Critical => SmartHealthStatus.Critical,
        SmartFindingSeverity.Serious => SmartHealthStatus.Bad,
        SmartFindingSeverity.Warning => SmartHealthStatus.Warning,
        SmartFindingSeverity.Notice => SmartHealthStatus.Attention,
        _ => SmartHealthStatus.Good,
    };

    /// <summary>
    /// Returns null for a missing node or property, a non-number, or a number that does not fit in
    /// Int64; a negative value becomes 0.
    /// </summary>
    private static long? ReadLong(JsonElement? node, string property) =>
        node is { } element && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? Math.Max(0, number)
            : null;
}
