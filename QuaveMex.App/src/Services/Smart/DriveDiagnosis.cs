/*
 * Holds the result of a drive health assessment and derives from it the Russian texts the UI
 * shows. Levels, verdict, issues and notes are set when the object is built. VerdictText,
 * SmartStatusText, ConclusionText and Actions are computed from them on every read, and
 * VerdictText delegates to DriveDiagnosisBuilder unless the data is incomplete with a NoData
 * verdict. Actions takes each issue's action, drops empty ones and removes exact duplicates.
 */
namespace QuaveMex.App.Services.Smart;

/// <summary>Проблема диска с действием пользователя и кратким пояснением.</summary>
public sealed record DriveIssue(
    DriveIssueKind Kind,
    DriveLevel Level,
    string Title,
    string Action,
    string Explanation);

/// <summary>Полный результат диагностики накопителя.</summary>
public sealed class DriveDiagnosis
{
    public DriveKind Kind { get; init; }
    public bool IsSsd { get; init; }
    public bool Scorable { get; init; }
    public string ResourceCaption { get; init; } = string.Empty;
    public int? ResourcePercent { get; init; }
    /// <summary>
    /// Wear and interface levels default to Good when not set, while SmartLevel and
    /// TemperatureLevel take the enum's default value.
    /// </summary>
    public DriveLevel WearLevel { get; init; } = DriveLevel.Good;
    public DriveLevel InterfaceLevel { get; init; } = DriveLevel.Good;
    public DriveLevel SmartLevel { get; init; }
    public DriveLevel TemperatureLevel { get; init; }

    /// <summary>
    /// Both flags depend on DriveLevel ordering: Critical or higher is a fault and Warning or
    /// higher is a problem, so every fault is also a problem.
    /// </summary>
    public bool HasTechnicalFault => SmartLevel >= DriveLevel.Critical;
    public bool HasSmartProblem => SmartLevel >= DriveLevel.Warning;

    /// <summary>Список проблем с полями Kind/Level/Title/Action/Explanation.</summary>
    public IReadOnlyList<DriveIssue> Issues { get; init; } = Array.Empty<DriveIssue>();

    /// <summary>Итоговый вердикт (DriveVerdict).</summary>
    public DriveVerdict Verdict { get; init; }

    /// <summary>Уровень итогового состояния.</summary>
    public DriveLevel VerdictLevel { get; init; }

    /// <summary>Строка заключения на русском языке.</summary>
    public string VerdictText =>
        IsIncomplete && Verdict == DriveVerdict.NoData
            ? "Данные неполные"
            : DriveDiagnosisBuilder.VerdictTextOf(Verdict, SmartUnavailable);

    /// <summary>
    /// Any level above Warning, or any value not listed, falls to the fault text. Good reads as
    /// incomplete data when IsIncomplete is set, and NoData tells unavailable SMART apart from
    /// missing data.
    /// </summary>
    public string SmartStatusText => SmartLevel switch
    {
        DriveLevel.NoData => SmartUnavailable ? "SMART недоступен" : "Нет данных",
        DriveLevel.Good => IsIncomplete ? "Данные неполные" : "Неисправностей не обнаружено",
        DriveLevel.Notice => "Есть замечания SMART",
        DriveLevel.Warning => "Есть предупреждения SMART",
        _ => "Обнаружены признаки неисправности",
    };

    /// <summary>
    /// Becomes the conclusion text when the verdict is none of Ok, Critical, Problem or Notice;
    /// without it a generic no-data sentence is used.
    /// </summary>
    public string? InfoNote { get; init; }
    public bool SmartUnavailable { get; init; }
    public IReadOnlyList<string> MissingIndicators { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Together with a NoData verdict, replaces the verdict text with the incomplete-data message;
    /// with a Good SMART level it changes the SMART status text the same way.
    /// </summary>
    public bool IsIncomplete { get; init; }
    public int PriorityRank { get; init; } = 3;
    public int? PercentOfAvailableIndicators { get; init; }

    /// <summary>Краткое итоговое пояснение для поля «Заключение:».</summary>
    public string ConclusionText => Verdict switch
    {
        DriveVerdict.Ok => "Накопитель в хорошем состоянии. Дополнительных действий не требуется.",
        DriveVerdict.Critical => "Обнаружены признаки неисправности. Сначала сохраните важные данные на другой носитель.",
        DriveVerdict.Problem => "Есть проблемы, которые требуют внимания. Причины и действия описаны ниже.",
        DriveVerdict.Notice => SmartLevel == DriveLevel.Good
            ? "Неисправностей SMART не обнаружено, но есть замечания. Причины и рекомендации описаны ниже."
            : "Есть замечания. Причины и рекомендации описаны ниже.",
        _ => InfoNote ?? "Недостаточно данных для оценки состояния накопителя.",
    };

    /// <summary>Список действий из проблем, без дублей.</summary>
    public IEnumerable<string> Actions =>
        Issues.Select(i => i.Action).Where(a => a.Length > 0).Distinct(StringComparer.Ordinal);
}
