/*
 * Holds the display-ready results of diagnostics: a stress-run result built from a
 * StressExecutionUpdate, a PC summary, and a composite that combines stress and PC data for
 * output. All three are init-only sets of text, counts and flags. Only DiagnosticsStressRunResult
 * has logic: FromUpdate flattens an update and its optional ResultSummary into non-null strings.
 */
using QuaveMex.App.Localization;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

internal sealed class DiagnosticsStressRunResult
{
    public StressTestRunState State { get; init; }
    /// <summary>
    /// The default is fetched from LocalizationService each time an instance is created, so it
    /// follows the language active at that moment.
    /// </summary>
    public string Headline { get; init; } = LocalizationService.Get("Ui_No_Data");
    public string ReportPath { get; init; } = string.Empty;
    public string PlannedDurationText { get; init; } = string.Empty;
    public string ActualDurationText { get; init; } = string.Empty;
    public string CpuMaxTemperatureText { get; init; } = string.Empty;
    public string GpuMaxTemperatureText { get; init; } = string.Empty;
    public string DriveMaxTemperatureText { get; init; } = string.Empty;
    public string DriveWarningText { get; init; } = string.Empty;
    public List<string> Recommendations { get; init; } = new();

    /// <summary>
    /// Every text property ends up non-null, because each summary field falls back to an empty
    /// string when the summary or the field is null. Headline tries three sources in order: a
    /// non-blank summary headline, then a non-blank UserMessage, then the localized no-data text.
    /// ReportPath prefers the summary's path over the update's own.
    /// </summary>
    public static DiagnosticsStressRunResult FromUpdate(StressExecutionUpdate update)
    {
        // The summary may be null, and every read below uses ?. on it, so a missing summary gives
        // empty fields instead of an exception. Recommendations are copied with ToList, so the
        // result keeps its own list, separate from the summary's collection.
        var summary = update.ResultSummary;
        return new DiagnosticsStressRunResult
        {
            State = update.State,
            Headline = string.IsNullOrWhiteSpace(summary?.Headline)
                ? (string.IsNullOrWhiteSpace(update.UserMessage) ? LocalizationService.Get("Ui_No_Data") : update.UserMessage)
                : summary.Headline,
            ReportPath = summary?.ReportPath ?? update.ReportPath ?? string.Empty,
            PlannedDurationText = summary?.PlannedDurationText ?? string.Empty,
            ActualDurationText = summary?.ActualDurationText ?? string.Empty,
            CpuMaxTemperatureText = summary?.CpuMaxTemperatureText ?? string.Empty,
            GpuMaxTemperatureText = summary?.GpuMaxTemperatureText ?? string.Empty,
            DriveMaxTemperatureText = summary?.DriveMaxTemperatureText ?? string.Empty,
            DriveWarningText = summary?.DriveWarningText ?? string.Empty,
            Recommendations = summary?.Recommendations?.ToList() ?? new List<string>()
        };
    }
}

internal sealed class PcDiagnosticsSummary
{
    /// <summary>
    /// The display texts start as the localized no-data string, while counts start at zero and
    /// HasRemarks at false, so an unfilled summary reads as having no data.
    /// </summary>
    public string WindowsDisplayText { get; init; } = LocalizationService.Get("Ui_No_Data");
    public string StorageDisplayText { get; init; } = LocalizationService.Get("Ui_No_Data");
    public string SmartDisplayText { get; init; } = LocalizationService.Get("Ui_No_Data");
    public int CriticalRemarksCount { get; init; }
    public int RecommendationCount { get; init; }
    public bool HasRemarks { get; init; }
    public List<string> Recommendations { get; init; } = new();
    public string WindowsLine { get; init; } = string.Empty;
}

internal sealed class DiagnosticsCompositeResult
{
    public string OverallHeadline { get; init; } = string.Empty;
    public string TechnicalReportPath { get; init; } = string.Empty;
    public PcDiagnosticsSummary PcSummary { get; init; } = new();
    public string StressStatusText { get; init; } = string.Empty;
    public string StressDurationText { get; init; } = string.Empty;
    public string StressConclusionText { get; init; } = string.Empty;
    public string CpuMaxTemperatureText { get; init; } = string.Empty;
    public string GpuMaxTemperatureText { get; init; } = string.Empty;
    public string DriveMaxTemperatureText { get; init; } = string.Empty;
    public string RecommendationText { get; init; } = string.Empty;
    public string FinalMessage { get; init; } = string.Empty;
    public List<string> Recommendations { get; init; } = new();
    public List<QuickDiagnosticsRecommendation> SmartRecommendations { get; init; } = new();
    public List<QuickDiagnosticsRecommendation> AllSmartRecommendations { get; init; } = new();
    /// <summary>
    /// Unlike the other flags, this one starts as true, so a result built without setting it
    /// reports the CPU temperature as checked.
    /// </summary>
    public bool CpuTemperatureChecked { get; init; } = true;
    public bool HasMoreSmartRecommendations { get; init; }
    public bool HasRemarks { get; init; }
    public bool HasProblems { get; init; }
    public bool HasRecommendations { get; init; }
}
