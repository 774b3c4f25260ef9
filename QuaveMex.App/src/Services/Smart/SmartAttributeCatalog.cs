namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Смысл счётчика, который читается из атрибутов SMART.
/// Members follow the first nine ids of SmartAttributeIds in the same order, but their underlying
/// values run 0–8, not the ids. For example, InterfaceCrc is 8 while UdmaCrcErrorCount is 199, so
/// map between them explicitly.
/// </summary>
public enum SmartCounterKind
{
    ReallocatedSectors,   // сектора, подменённые резервными
    SpinRetry,            // повторные попытки раскрутки шпинделя
    EndToEnd,             // ошибки сквозного контроля целостности (end-to-end)
    ReportedUncorrectable,// неисправимые ошибки, сообщённые ведущему
    CommandTimeout,       // команды, прерванные по тайм-ауту (часто упакованный счётчик)
    ReallocationEvents,   // события переназначения
    PendingSectors,       // сектора-кандидаты на переназначение
    OfflineUncorrectable, // не исправленные при автономном сканировании
    InterfaceCrc          // ошибки CRC интерфейса
}

/// <summary>
/// Каталог «смысла» атрибутов SMART: какие числовые идентификаторы и имена означают тот или иной счётчик,
/// и как его честно прочитать из действительно доступного атрибута.
/// </summary>
public static class SmartAttributeCatalog
{
    /// <summary>
    /// Правила по умолчанию: для каждого смысла — основной идентификатор атрибута и имена для поиска,
    /// если на этом накопителе идентификатор смысл не подтверждает, а имя — да.
    /// </summary>
    private static readonly Dictionary<SmartCounterKind, Rule> Rules = new()
    {
        [SmartCounterKind.ReallocatedSectors] = new Rule(
            Id: SmartAttributeIds.ReallocatedSectorCount,
            Names: new[] { "Reallocated_Sector_Ct", "Reallocated_Block_Count", "Realloc_Flash_Blocks_Ct",
                           "Reallocate_NAND_Blk_Cnt", "Retired_Block_Count" }),
        [SmartCounterKind.SpinRetry] = new Rule(
            Id: SmartAttributeIds.SpinRetryCount,
            Names: new[] { "Spin_Retry_Count" }),
        [SmartCounterKind.EndToEnd] = new Rule(
            Id: SmartAttributeIds.EndToEndError,
            Names: new[] { "End-to-End_Error", "End-to-End_Error_Count", "IO_Error_Detect_Code_Ct" }),
        [SmartCounterKind.ReportedUncorrectable] = new Rule(
            Id: SmartAttributeIds.ReportedUncorrectable,
            Names: new[] { "Reported_Uncorrect", "Reported_Uncorr_Errors", "Reported_UE_Counts",
                           "Uncorrectable_Error_Cnt", "Uncorrectable_ECC_Ct", "Total_Unc_NAND_Reads" }),
        [SmartCounterKind.CommandTimeout] = new Rule(
            Id: SmartAttributeIds.CommandTimeout,
            Names: new[] { "Command_Timeout", "Command_Timeouts" }),
        [SmartCounterKind.ReallocationEvents] = new Rule(
            Id: SmartAttributeIds.ReallocatedEventCount,
            Names: new[] { "Reallocated_Event_Count" }),
        [SmartCounterKind.PendingSectors] = new Rule(
            Id: SmartAttributeIds.CurrentPendingSector,
            Names: new[] { "Current_Pending_Sector", "Pending_Sector_Count" }),
        [SmartCounterKind.OfflineUncorrectable] = new Rule(
            Id: SmartAttributeIds.OfflineUncorrectable,
            Names: new[] { "Offline_Uncorrectable", "Uncorrectable_Sector_Ct" }),
        [SmartCounterKind.InterfaceCrc] = new Rule(
            Id: SmartAttributeIds.UdmaCrcErrorCount,
            Names: new[] { "UDMA_CRC_Error_Count", "CRC_Error_Count", "SATA_CRC_Error_Count",
                           "SATA_CRC_Error", "SATA_FIS_CRC_Errors" })
    };

    /// <summary>
    /// Прочитать счётчик данного смысла из набора атрибутов.
    /// Порядок: сначала атрибут по идентификатору правила, если его имя подтверждает смысл (или имени нет);
    /// иначе — атрибут с подходящим именем. Если ничего не нашлось — отсутствующее прочтение с пояснением.
    /// </summary>
    public static SmartCounterReading Read(IReadOnlyDictionary<int, SmartAttribute> attributes, SmartCounterKind kind)
    {
        // Throws KeyNotFoundException for a kind missing from Rules, so every SmartCounterKind
        // value needs an entry.
        var rule = Rules[kind];
        SmartAttribute? chosen = null;
        string? mismatchNote = null;

        // 1) Основной идентификатор: берём только если имя действительно подтверждает смысл.
        if (attributes.TryGetValue(rule.Id, out var byId) && byId.RawValue.HasValue)
        {
            // An attribute with a blank name is trusted by its number alone, because there is
            // nothing to contradict the rule's meaning.
            if (string.IsNullOrWhiteSpace(byId.Name) || NameMatches(byId.Name, rule.Names))
            {
                chosen = byId;
            }
            else
            {
                // The note survives only if the name search below also finds nothing, so a missing
                // reading can say why the attribute under the rule's number was rejected.
                mismatchNote = $"Атрибут {rule.Id} ({byId.Name}) не интерпретируется как {kind}: имя не соответствует стандартному смыслу.";
            }
        }

        // 2) Иначе — любой атрибут, чьё имя подтверждает смысл.
        if (chosen == null)
        {
            // Dictionary order is not specified, so if several attributes match by name, which one
            // wins is not defined.
            foreach (var candidate in attributes.Values)
            {
                if (candidate.RawValue.HasValue && NameMatches(candidate.Name, rule.Names))
                {
                    chosen = candidate;
                    // A match by name replaces the id mismatch, so the returned reading carries
                    // the decode note instead.
                    mismatchNote = null;
                    break;
                }
            }
        }

        if (chosen == null)
        {
            // Absent reading: value 0 with Present false, so callers must check Present before
            // treating 0 as a healthy count.
            return new SmartCounterReading(0, false, false, null, mismatchNote);
        }

        return Decode(kind, chosen);
    }

    /// <summary>
    /// Разобрать сырое 48-битное значение атрибута в представление счётчика.
    /// Упакованные значения разбираются только для счётчиков, у которых такой формат известен;
    /// в остальных случаях используется сырое значение как есть.
    /// </summary>
    private static SmartCounterReading Decode(SmartCounterKind kind, SmartAttribute attribute)
    {
        // Clamps a negative raw value to zero; a missing raw value never reaches here because Read
        // only picks attributes with RawValue.
        var raw = Math.Max(0, attribute.RawValue ?? 0);

        switch (kind)
        {
            // Атрибут 5: если сырое значение не помещается в 16 бит, счётчиком считаются младшие 16 бит.
            case SmartCounterKind.ReallocatedSectors
                when NameMatches(attribute.Name, "Reallocated_Sector_Ct") && raw > ushort.MaxValue:
                return new SmartCounterReading(
                    raw & 0xFFFF, true, true, attribute.Name,
                    $"{attribute.Name}: сырое значение {raw} разобрано по правилу raw16(raw16) (младшие 16 бит).");

            // Упакованный счётчик тайм-аутов: три 16-битные группы, берётся наибольшая.
            case SmartCounterKind.CommandTimeout when raw > ushort.MaxValue:
                // Example: raw 0x0000_0003_0000_0001 gives groups 1, 0 and 3, so the value is 3.
                // Values up to 65535 fall through to default and are used unchanged.
                return new SmartCounterReading(
                    Math.Max(raw & 0xFFFF, Math.Max((raw >> 16) & 0xFFFF, (raw >> 32) & 0xFFFF)), true, true, attribute.Name,
                    $"{attribute.Name}: упакованное сырое значение {raw} разобрано как три 16-битных счётчика (берётся наибольший).");

            default:
                // Reallocated sectors whose name is not Reallocated_Sector_Ct stay unpacked even
                // above 65535.
                return new SmartCounterReading(raw, true, false, attribute.Name, Note: null);
        }
    }

    /// <summary>
    /// Сравнить имя атрибута с любым из кандидатов без учёта регистра; пробелы и дефисы приравнены к подчёркиваниям.
    /// </summary>
    public static bool NameMatches(string name, params string[] candidates)
    {
        var normalized = NormalizeName(name);
        // A blank name never matches, even against a blank candidate.
        if (normalized.Length == 0)
        {
            return false;
        }

        foreach (var candidate in candidates)
        {
            if (normalized == NormalizeName(candidate))
            {
                return true;
            }
        }

        return false;
    }

    public static string NormalizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Example: " End-to-End Error " becomes "end_to_end_error", matching "End-to-End_Error".
        return name.Trim().Replace(' ', '_').Replace('-', '_').ToLowerInvariant();
    }

    private sealed record Rule(int Id, string[] Names);
}

/// <summary>
/// Честный отсчёт одного SMART-счётчика.
/// </summary>
/// <param name="Value">Значение счётчика: разобранное из упакованного формата или сырое значение.</param>
/// <param name="Present">Найден ли счётчик; ложно для отсутствующих и нераспознанных атрибутов.</param>
/// <param name="Packed">Значение разобрано из упакованного формата.</param>
/// <param name="AttributeName">Имя использованного атрибута.</param>
/// <param name="Note">Пояснение к этому прочтению или null.</param>
public sealed record SmartCounterReading(
    long Value,
    bool Present,
    bool Packed,
    string? AttributeName,
    string? Note)
{
    /// <summary>
    /// Same shape as the unfound result built in Read, but without the explanatory note.
    /// </summary>
    public static readonly SmartCounterReading Missing = new(0, false, false, null, null);
}
