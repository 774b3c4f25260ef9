/*
 * Builds the on-screen model of one physical drive card from data that has already been collected,
 * without querying the drive. Build runs DriveDiagnosisBuilder.Evaluate first and takes the kind,
 * SSD flag, scorability, resource percent, verdict, issues and actions from that single diagnosis,
 * so the card and the viewer window show the same assessment. Around it, Build adds the ring color
 * from RingColorScale, the short metric tiles, the subtitle chips, an accessible name and the
 * detail rows from BuildIndicators. In both attribute-presence checks, an empty input.Attributes
 * list counts every attribute as reported. The public mappers turn SMART statuses, finding
 * severities and temperature zones into DriveLevel values and status labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Карточка физического диска: чистая модель вида диска на экране.
/// Собирается из уже готовых диагностических данных без опроса накопителя и без подключения.
/// </summary>
public sealed class PhysicalDriveCardModel
{
    /// <summary>Шапка карточки: марка и модель диска.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Строка описания диска для строк списка, где карточка сжата (тип, объём и разделы).</summary>
    public string Subtitle { get; init; } = string.Empty;

    /// <summary>Описание диска крупным плашками в окне просмотра.</summary>
    public IReadOnlyList<string> SubtitleParts { get; init; } = Array.Empty<string>();

    /// <summary>Диск является твердотельным независимо от способа подключения (SATA или NVMe).</summary>
    public bool IsSsdKind { get; init; }

    /// <summary>Итог и подпись ресурса. <c>Null</c> — данных нет или замер недоверен, шкала рисуется пустой.</summary>
    public int? RingPercent { get; init; }

    /// <summary>
    /// Text shown next to the ring; Build fills it from the diagnosis resource caption.
    /// </summary>
    public string RingCaption { get; init; } = string.Empty;

    /// <summary>
    /// Neutral gray used when there is no resource percent; Build assigns the same literal in that
    /// case, so the default and the built value agree.
    /// </summary>
    public string RingColorHex { get; init; } = "#A3ABB8";

    /// <summary>Крупная подпись карточки: каждый видимый диск сам получает итоговую подпись.</summary>
    public DriveLevel StatusLevel { get; init; } = DriveLevel.NoData;

    /// <summary>
    /// Build copies this from the diagnosis verdict text, so it always matches StatusLevel.
    /// </summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>Встроенная подпись, когда данных мало и карточка сжата вместо показателей.</summary>
    public string InfoNote { get; init; }

    /// <summary>Карточки в каждом видимом представлении — единые три показателя без числового ресурса.</summary>
    public IReadOnlyList<DriveMetric> Metrics { get; init; } = Array.Empty<DriveMetric>();

    /// <summary>Почему выставлена такая подпись: каждая обнаруженная проблема с формулировкой.</summary>
    public IReadOnlyList<DriveIssue> Issues { get; init; } = Array.Empty<DriveIssue>();

    /// <summary>Краткие причины под кругом и в быстрой карточке удалённого компьютера.</summary>
    public IReadOnlyList<DriveReason> Reasons { get; init; } = Array.Empty<DriveReason>();

    /// <summary>Конкретные шаги без угроз и пустых фраз; «Диск выглядит нормально» допустима при зелёном статусе.</summary>
    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();

    /// <summary>Показатели за пределами OE-блока: температура, наработка, для HDD — состояние секторов по атрибутам.</summary>
    public IReadOnlyList<DriveDetailRow> Indicators { get; init; } = Array.Empty<DriveDetailRow>();

    /// <summary>Те же строки показателей, что и <see cref="Indicators"/>.</summary>
    public IReadOnlyList<DriveDetailRow> DetailRows => Indicators;

    /// <summary>Полные записи атрибутов SMART — только для окна просмотра, основная панель их не показывает.</summary>
    public IReadOnlyList<DriveAttributeRow> Attributes { get; init; } = Array.Empty<DriveAttributeRow>();

    /// <summary>Самый важный из уровней диска в целом — по нему сортируются карточки.</summary>
    public DriveLevel AttentionLevel { get; init; } = DriveLevel.Good;

    /// <summary>Подтверждённый серьёзный тех признак, в том числе от надёжного SMART.</summary>
    public bool HasConfirmedSeriousProblem { get; init; }

    /// <summary>Место карточки в порядке показа: проблемные и критические первыми.</summary>
    public int PriorityRank { get; init; } = 3;

    /// <summary>Подпись доступности карточки: имя, итог и ключевые значения одной строкой.</summary>
    public string AccessibleName { get; init; } = string.Empty;

    /// <summary>Диагностика из того же сбора, что и карточка; окно просмотра берёт из неё согласованные блоки.</summary>
    public DriveDiagnosis Diagnosis { get; init; }
        = DriveDiagnosisBuilder.Evaluate(null, null, DriveKind.Unknown, false);
}

/// <summary>Собирает карточку физического диска из снимка SMART, диагностики, температуры и ресурса. Чистая логика.</summary>
public static class PhysicalDriveCardModelBuilder
{
    /// <summary>Предложение больше не выводится как самостоятельная ветка логики: итог и подписи берёт диагностика.</summary>
    public const string RecommendationAllGood = "Диск выглядит нормально.";

    /// <summary>
    /// The diagnosis is computed before anything else because the ring, status, issues, tiles and
    /// indicator rows all read from it.
    /// </summary>
    public static PhysicalDriveCardModel Build(PhysicalDriveCardInput input)
    {
        // An empty attribute list means the attribute set is unknown, so every id counts as
        // reported. Otherwise the id is matched as an invariant-culture string, so 5 matches an
        // entry whose Id is "5".
        bool Reported(int id) => input.Attributes.Count == 0
            || input.Attributes.Any(ch =>
                ch.Id == id.ToString(System.Globalization.CultureInfo.InvariantCulture));

        var health = input.Health;
        // A missing health result counts as not virtual.
        var isVirtual = health?.IsVirtualDisk == true;
        // For a virtual disk the temperature is dropped before diagnosis, so it affects neither
        // the verdict nor the tiles; power-on hours and written bytes are also shown as missing
        // below.
        var temperature = isVirtual ? null : input.Temperature;

        var diagnosis = DriveDiagnosisBuilder.Evaluate(health, temperature, input.Kind, input.ProcessingFailed);
        // Kind comes from the diagnosis rather than input.Kind, so the tiles and rows follow the
        // same classification as the verdict.
        var kind = diagnosis.Kind;
        var isSsd = diagnosis.IsSsd;
        var scorable = diagnosis.Scorable;
        var resource = diagnosis.ResourcePercent;

        string ringHex;
        // A null resource means no data or an untrusted reading; the ring then stays gray and
        // RingPercent stays null.
        if (resource is null)
        {
            ringHex = "#A3ABB8";
        }
        else
        {
            // The color follows the percentage on the shared scale; for example, 100 gives
            // #27824F.
            ringHex = RingColorScale.ColorFor(resource.Value).Hex;
        }

        var temperatureLevel = temperature is null ? DriveLevel.NoData
            : TemperatureLevelOf(temperature.Level);

        // "Нет данных" is shown when the text is blank, the assessment is missing, or its level is
        // Unknown, so a reading the assessment could not classify is never displayed.
        var temperatureText = string.IsNullOrWhiteSpace(input.TemperatureText) || temperature is null
            || temperature.Level == SmartTemperatureLevel.Unknown ? "Нет данных" : input.TemperatureText;
        // Temperature and power-on tiles are always present. The pattern "is not > 0" sends null,
        // zero and negative hours to the no-data tile.
        var metrics = new List<DriveMetric>
        {
            new("Температура", temperatureText, TemperatureHint(temperature), temperatureLevel),
            isVirtual || input.PowerOnHours is not > 0
                ? new DriveMetric("Наработка", "Нет данных", null, DriveLevel.NoData)
                : new DriveMetric("Наработка", DriveDisplayFormatter.FormatPowerOn(input.PowerOnHours!.Value),
                    DriveDisplayFormatter.FormatHours(input.PowerOnHours.Value), DriveLevel.Good),
        };
        // The third tile depends on the kind: written bytes for an SSD, sector state for an HDD,
        // and none for other kinds.
        if (isSsd)
        {
            metrics.Add(isVirtual || input.WrittenBytes is not > 0
                ? new DriveMetric("Записано", "Нет данных", null, DriveLevel.NoData)
                : new DriveMetric("Записано", DriveDisplayFormatter.FormatDecimal(input.WrittenBytes!.Value),
                    null, DriveLevel.Good));
        }
        else if (kind == DriveKind.Hdd)
        {
            // The reported flags let SurfaceMetric treat a counter the drive never listed as
            // absent instead of reading it as zero.
            metrics.Add(SurfaceMetric(health, scorable, Reported(SmartAttributeIds.ReallocatedSectorCount), Reported(SmartAttributeIds.CurrentPendingSector)));
        }
        var subtitleParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(input.TypeText))
            subtitleParts.Add(input.TypeText);
        // A capacity that is null, zero or negative falls back to CapacityFallbackText.
        var capacityPart = input.CapacityBytes is > 0
            ? DriveDisplayFormatter.FormatCapacity(input.CapacityBytes.Value)
            : input.CapacityFallbackText;
        // Blank parts are skipped, so Subtitle never contains empty separators. The order is type,
        // capacity, then system label.
        if (!string.IsNullOrWhiteSpace(capacityPart))
            subtitleParts.Add(capacityPart);
        if (!string.IsNullOrWhiteSpace(input.SystemLabel))
            subtitleParts.Add(input.SystemLabel!);

        var verdict = diagnosis.VerdictText;
        // For example, a resource of 87 gives "Name, verdict, caption 87 %, Температура: text"; a
        // null resource gives "caption: нет данных" instead.
        var accessibleName = string.Join(", ",
            input.Name,
            verdict,
            resource is null ? $"{diagnosis.ResourceCaption}: нет данных" : $"{diagnosis.ResourceCaption} {resource} %",
            $"Температура: {temperatureText}");

        // Reasons hold one entry per diagnosis issue, with its level and title. AttentionLevel
        // turns NoData into Good, so a drive without data sorts as healthy rather than by the
        // NoData value.
        return new PhysicalDriveCardModel
        {
            Name = input.Name,
            Subtitle = string.Join(" · ", subtitleParts),
            SubtitleParts = subtitleParts,
            IsSsdKind = isSsd,
            Diagnosis = diagnosis,
            RingPercent = resource,
            RingCaption = diagnosis.ResourceCaption,
            RingColorHex = ringHex,
            StatusLevel = diagnosis.VerdictLevel,
            StatusText = verdict,
            InfoNote = diagnosis.InfoNote,
            Issues = diagnosis.Issues,
            Reasons = diagnosis.Issues.Select(i => new DriveReason(i.Level, i.Title)).ToList(),
            Recommendations = diagnosis.Actions.ToList(),
            Metrics = metrics,
            Indicators = BuildIndicators(input, diagnosis, health, temperature, kind, scorable),
            Attributes = input.Attributes,
            AttentionLevel = diagnosis.VerdictLevel == DriveLevel.NoData ? DriveLevel.Good : diagnosis.VerdictLevel,
            PriorityRank = diagnosis.PriorityRank,
            HasConfirmedSeriousProblem = diagnosis.HasTechnicalFault,
            AccessibleName = accessibleName,
        };
    }

    /// <summary>
    /// Both flags default to true, which treats both counters as reported.
    /// </summary>
    private static DriveMetric SurfaceMetric(SmartHealthResult? health, bool scorable,
        bool reallocatedReported = true, bool pendingReported = true)
    {
        // Counters are not shown when the diagnosis marks the drive as not scorable or when there
        // is no health result.
        if (!scorable || health is null)
            return new DriveMetric("Состояние секторов", "Нет данных", null, DriveLevel.NoData);
        var offline = health.OfflineUncorrectable;
        // A counter that was not reported becomes null so it counts as missing, not as zero. The
        // offline-uncorrectable count is not filtered this way.
        var pending = pendingReported ? health.CurrentPendingSectors : null;
        var reallocated = reallocatedReported ? health.ReallocatedSectors : null;
        // Any positive counter produces "Есть проблемы" with details. The level is Serious only
        // when there are offline-uncorrectable sectors; otherwise it is Warning. For example,
        // pending 3 and reallocated 0 give "нестабильных: 3" at Warning.
        if (offline is > 0 || pending is > 0 || reallocated is > 0)
        {
            var parts = new List<string>();
            if (offline is > 0) parts.Add($"неисправимых: {offline}");
            if (pending is > 0) parts.Add($"нестабильных: {pending}");
            if (reallocated is > 0) parts.Add($"переназначенных: {reallocated}");
            return new DriveMetric("Состояние секторов", "Есть проблемы", string.Join(", ", parts),
                offline is > 0 ? DriveLevel.Serious : DriveLevel.Warning);
        }
        // This point is reached only when no counter is positive. If both key counters are missing
        // the tile shows no data, if one is missing it shows incomplete, and "Норма" requires both
        // to be present.
        if (pending is null && reallocated is null)
            return new DriveMetric("Состояние секторов", "Нет данных", null, DriveLevel.NoData);
        if (pending is null || reallocated is null)
            return new DriveMetric("Состояние секторов", "Данные неполные", "часть показателей недоступна",
                DriveLevel.NoData);
        return new DriveMetric("Состояние секторов", "Норма", null, DriveLevel.Good);
    }

    /// <summary>
    /// Produces the detail rows for the viewer. The rows depend on whether the drive is scorable,
    /// whether it is an SSD and whether it is NVMe, and the temperature threshold row always comes
    /// last when there is a reading.
    /// </summary>
    private static List<DriveDetailRow> BuildIndicators(PhysicalDriveCardInput input,
        DriveDiagnosis diagnosis, SmartHealthResult? health, SmartTemperatureAssessment? temperature,
        DriveKind kind, bool scorable)
    {
        // Same rule as Reported in Build: an empty list counts every attribute as present.
        bool Has(int v) => input.Attributes.Count == 0
            || input.Attributes.Any(sb =>
                sb.Id == v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var rows = new List<DriveDetailRow>();
        // Percentages and counts are formatted in the user's current culture.
        var culture = CultureInfo.CurrentCulture;

        // Without a health result or a scorable diagnosis, only the SMART self-assessment and the
        // temperature thresholds are shown.
        if (health is null || !scorable)
        {
            rows.Add(new DriveDetailRow("Самооценка SMART",
                health?.SmartPassed == true ? "Пройдена" : health?.SmartPassed == false ? "Не пройдена" : "Нет данных",
                health?.SmartPassed == false));
            AddTemperatureRow(rows, temperature);
            return rows;
        }

        // The row is flagged only when SMART explicitly failed; a null result shows "Нет данных"
        // without a flag.
        rows.Add(new DriveDetailRow("Самооценка SMART",
            health.SmartPassed == true ? "Пройдена" : health.SmartPassed == false ? "Не пройдена" : "Нет данных",
            health.SmartPassed == false));
        if (diagnosis.IsSsd)
        {
            // The label changes when the resource is unknown. The row is flagged when the wear
            // level is Notice or higher.
            rows.Add(new DriveDetailRow(diagnosis.ResourcePercent is null
                    ? "Остаток ресурса не определён" : "Остаток ресурса",
                diagnosis.ResourcePercent is null
                    ? "Нет данных" : $"{diagnosis.ResourcePercent.Value.ToString(culture)} %",
                diagnosis.WearLevel >= DriveLevel.Notice));
            if (health.WearPercentUsed is { } used)
                rows.Add(new DriveDetailRow("Износ использован", $"{used.ToString(culture)} %", false));
            if (!string.IsNullOrWhiteSpace(health.WearSource))
                rows.Add(new DriveDetailRow("Источник определения ресурса", WearSourceText(health.WearSource), false));
        }

        // The NVMe health fields are used here; every other kind, including SATA SSDs, gets the
        // attribute-based rows.
        if (kind == DriveKind.NvmeSsd)
        {
            if (health.AvailableSparePercent is { } spare)
            {
                // The spare is low only when a threshold is known and the spare is strictly below
                // it; a spare of 10 with a threshold of 10 is not flagged.
                var low = health.AvailableSpareThresholdPercent is { } threshold && spare < threshold;
                rows.Add(new DriveDetailRow("Доступный резерв",
                    $"{spare.ToString(culture)} %" + (health.AvailableSpareThresholdPercent is not null
                        ? $" (минимум {health.AvailableSpareThresholdPercent} %)" : string.Empty),
                    low));
            }

            if (health.MediaErrors is not null)
                rows.Add(new DriveDetailRow("Ошибки носителя (media errors)",
                    Count(health.MediaErrors), health.MediaErrors > 0));
            // A nonzero warning is shown as two-digit hex, so 4 becomes "0x04", and the row is
            // flagged.
            if (health.NvmeCriticalWarning is { } warning)
                rows.Add(new DriveDetailRow("Предупреждения контроллера",
                    warning == 0 ? "Нет (0x00)" : $"0x{warning.ToString("X2", culture)}", warning != 0));
        }
        else
        {
            // Each row appears only when its attribute is reported, or when the list is empty. A
            // null counter shows "Нет данных", and the row is flagged when the counter is above
            // zero.
            if (Has(SmartAttributeIds.ReallocatedSectorCount))
                rows.Add(new DriveDetailRow("Переназначенные сектора",
                    Count(health.ReallocatedSectors), health.ReallocatedSectors > 0));
            if (Has(SmartAttributeIds.CurrentPendingSector))
                rows.Add(new DriveDetailRow("Нестабильные сектора",
                    Count(health.CurrentPendingSectors), health.CurrentPendingSectors > 0));
            if (Has(SmartAttributeIds.OfflineUncorrectable))
                rows.Add(new DriveDetailRow("Неисправимые сектора",
                    Count(health.OfflineUncorrectable), health.OfflineUncorrectable > 0));
            if (Has(SmartAttributeIds.ReportedUncorrectable))
                rows.Add(new DriveDetailRow("Ошибки, о которых сообщил накопитель",
                    Count(health.ReportedUncorrectable), health.ReportedUncorrectable > 0));
            if (Has(SmartAttributeIds.CommandTimeout))
                rows.Add(new DriveDetailRow("Таймауты команд", Count(health.CommandTimeout), health.CommandTimeout > 0));
            // Spindle spin-up retries are omitted for SSDs.
            if (Has(SmartAttributeIds.SpinRetryCount) && !diagnosis.IsSsd)
                rows.Add(new DriveDetailRow("Повторы раскрутки шпинделя",
                    Count(health.SpinRetryCount), health.SpinRetryCount > 0));
            if (Has(SmartAttributeIds.EndToEndError))
                rows.Add(new DriveDetailRow("Ошибки сквозного контроля данных",
                    Count(health.EndToEndErrors), health.EndToEndErrors > 0));
            if (Has(SmartAttributeIds.ReallocatedEventCount))
                rows.Add(new DriveDetailRow("События переназначения",
                    Count(health.ReallocationEventCount), health.ReallocationEventCount > 0));
            if (Has(SmartAttributeIds.UdmaCrcErrorCount))
                rows.Add(new DriveDetailRow("Ошибки интерфейса (CRC)",
                    Count(health.UdmaCrcErrors), health.UdmaCrcErrors > 0));
        }

        // Indicators the diagnosis lists as missing become "not reported" rows; keys not in this
        // map are ignored.
        foreach (var missing in diagnosis.MissingIndicators)
        {
            var label = missing switch
            {
                "reallocated_sectors" => "Переназначенные сектора",
                "pending_sectors" => "Нестабильные сектора",
                "nvme.percentage_used" => "Износ использован",
                "nvme.media_errors" => "Ошибки носителя (media errors)",
                "nvme.critical_warning" => "Предупреждения контроллера",
                _ => string.Empty,
            };
            // Skipped when a row with the same label already exists, so a counter shown above is
            // not duplicated.
            if (label.Length > 0 && rows.All(r => r.Label != label))
                rows.Add(new DriveDetailRow(label, "Не сообщено накопителем", false));
        }

        // Interpretation findings become note rows under the indicators.
        foreach (var finding in health.Findings.Where(f => f.Category == SmartFindingCategory.Interpretation))
            rows.Add(new DriveDetailRow("Примечание", finding.Text, false));
        AddTemperatureRow(rows, temperature);
        return rows;
    }

    /// <summary>
    /// Adds a row only when there is a current temperature reading. Missing thresholds print as a
    /// dash.
    /// </summary>
    private static void AddTemperatureRow(List<DriveDetailRow> rows, SmartTemperatureAssessment? temperature)
    {
        if (temperature?.CurrentCelsius is null)
            return;
        // The text notes whether the thresholds came from the drive or are fallback values. The
        // row is flagged at High or Critical.
        rows.Add(new DriveDetailRow(
            "Пороги температуры",
            temperature.Source == SmartTemperatureSource.Drive
                ? $"предупреждение {FormatThreshold(temperature.WarningThresholdCelsius)} °C, критический {FormatThreshold(temperature.CriticalThresholdCelsius)} °C (сообщает накопитель)"
                : $"предупреждение {FormatThreshold(temperature.WarningThresholdCelsius)} °C, критический {FormatThreshold(temperature.CriticalThresholdCelsius)} °C (запасные значения: накопитель их не сообщил)",
            temperature.Level is SmartTemperatureLevel.High or SmartTemperatureLevel.Critical));
    }

    /// <summary>Источник ресурса на человеческом языке; есть и в диагностическом окне.</summary>
    public static string WearSourceText(string source)
    {
        // Expects "attr:A:B", optionally followed by two more fields. "attr:A:B" becomes "атрибут
        // SMART A (B)", and a non-empty fifth field is appended after a comma with its first
        // letter uppercased; the fourth field is not used.
        if (source.StartsWith("attr:", StringComparison.Ordinal))
        {
            var parts = source.Split(':');
            if (parts.Length >= 3)
            {
                var text = $"атрибут SMART {parts[1]} ({parts[2]})";
                // The length check guards the index and the slice on an empty fifth field.
                if (parts.Length >= 5 && parts[4].Length > 0)
                    text += ", " + char.ToUpperInvariant(parts[4][0]) + parts[4][1..];
                return text;
            }
        }

        // Sources that are not attribute strings, or that have fewer than three parts, are mapped
        // by exact key; any other value is returned unchanged.
        return source switch
        {
            "smartctl:endurance_used" => "оценка smartctl (endurance_used)",
            "nvme.percentage_used" => "NVMe: поле percentage_used",
            _ => source,
        };
    }

    /// <summary>
    /// Returns an empty string for a missing or Unknown assessment. The critical limit appears with
    /// "Норма" only when the drive reported it, and any level not listed here falls to
    /// "Критическая".
    /// </summary>
    private static string TemperatureHint(SmartTemperatureAssessment? temperature) =>
        temperature is null || temperature.Level == SmartTemperatureLevel.Unknown
            ? string.Empty
            : temperature.Level switch
            {
                SmartTemperatureLevel.Normal =>
                    temperature.Source == SmartTemperatureSource.Drive && temperature.CriticalThresholdCelsius is not null
                        ? $"Норма · предел {temperature.CriticalThresholdCelsius} °C" : "Норма",
                SmartTemperatureLevel.Elevated => "Выше обычной",
                SmartTemperatureLevel.High => "Высокая",
                _ => "Критическая",
            };

    /// <summary>
    /// Null shows "Нет данных". Otherwise the number gets group separators, for example 1234
    /// becomes "1,234" under en-US.
    /// </summary>
    private static string Count(long? value) => value is null
        ? "Нет данных" : value.Value.ToString("N0", CultureInfo.CurrentCulture);
    private static string FormatThreshold(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? "—";

    /// <summary>Уровень карточки из подписи состояния диска.</summary>
    public static DriveLevel LevelOf(SmartHealthStatus status) => status switch
    {
        SmartHealthStatus.Good => DriveLevel.Good,
        SmartHealthStatus.Attention => DriveLevel.Notice,
        SmartHealthStatus.Warning => DriveLevel.Warning,
        SmartHealthStatus.Bad => DriveLevel.Serious,
        _ => DriveLevel.Critical,
    };

    /// <summary>Уровень карточки из серьёзности находки SMART.</summary>
    public static DriveLevel LevelOf(SmartFindingSeverity severity) => severity switch
    {
        SmartFindingSeverity.Critical => DriveLevel.Critical,
        SmartFindingSeverity.Serious => DriveLevel.Serious,
        SmartFindingSeverity.Warning => DriveLevel.Warning,
        SmartFindingSeverity.Notice => DriveLevel.Notice,
        _ => DriveLevel.Good,
    };

    /// <summary>Уровень карточки из зоны температуры.</summary>
    public static DriveLevel TemperatureLevelOf(SmartTemperatureLevel level) => level switch
    {
        SmartTemperatureLevel.Normal => DriveLevel.Good,
        SmartTemperatureLevel.Elevated => DriveLevel.Notice,
        SmartTemperatureLevel.High => DriveLevel.Warning,
        SmartTemperatureLevel.Critical => DriveLevel.Serious,
        _ => DriveLevel.NoData,
    };

    /// <summary>Подпись состояния диска для заголовка карточки.</summary>
    public static string StatusTextOf(DriveLevel level) => level switch
    {
        DriveLevel.Good => "Здоров",
        DriveLevel.Notice => "Есть замечания",
        DriveLevel.Warning => "Внимание",
        DriveLevel.Serious => "Плохое состояние",
        DriveLevel.Critical => "Критическое состояние",
        _ => "Нет данных",
    };
}
