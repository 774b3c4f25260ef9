/*
 * Holds one diagnostics recommendation and turns its level and navigation target into Russian
 * display text, which are combined into a single report line.
 */
namespace QuaveMex.App.Models;

public sealed class QuickDiagnosticsRecommendation
{
    public QuickDiagnosticsRecommendationKind Kind { get; init; }

    public QuickDiagnosticsRecommendationLevel Level { get; init; }

    public int Priority { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string ButtonText { get; init; } = string.Empty;

    public QuickDiagnosticsNavigationTarget Target { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string GroupKey { get; init; } = string.Empty;

    public string? Metric { get; init; }

    /// <summary>
    /// Any level not listed falls back to the same text as Recommendation.
    /// </summary>
    public string LevelDisplayText =>
        Level switch
        {
            QuickDiagnosticsRecommendationLevel.Recommendation => "Рекомендация",
            QuickDiagnosticsRecommendationLevel.Attention => "Требует внимания",
            QuickDiagnosticsRecommendationLevel.Serious => "Серьёзно",
            _ => "Рекомендация"
        };

    /// <summary>
    /// Any target not listed yields an empty string, so the report line then ends with an empty
    /// section name.
    /// </summary>
    public string TargetDisplayText =>
        Target switch
        {
            QuickDiagnosticsNavigationTarget.PcState => "Состояние ПК",
            QuickDiagnosticsNavigationTarget.StressTest => "Стресс-тест",
            QuickDiagnosticsNavigationTarget.CriticalErrors => "Критические ошибки",
            QuickDiagnosticsNavigationTarget.StartupBackground => "Фон и автозагрузку",
            _ => string.Empty
        };

    public string ReportLine
    {
        get
        {
            // A null, empty or whitespace Metric is dropped entirely; otherwise it is followed by
            // a dash separator. Example: Metric "CPU 92 °C", Level Serious, Reason "x", Target
            // StressTest gives "CPU 92 °C — серьёзно — x (раздел: Стресс-тест).".
            var metric = string.IsNullOrWhiteSpace(Metric) ? string.Empty : Metric + " — ";
            return $"{metric}{LevelDisplayText.ToLowerInvariant()} — {Reason} (раздел: {TargetDisplayText}).";
        }
    }
}
