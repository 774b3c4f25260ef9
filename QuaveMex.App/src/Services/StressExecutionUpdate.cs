using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// What StressTestExecutionService returns from each call: the run state and texts for the screen,
/// the timing, and after the end the report path and result summary.
/// </summary>
public sealed class StressExecutionUpdate
{
    public StressTestRunState State { get; init; }

    public string StatusText { get; init; } = string.Empty;

    public string SummaryText { get; init; } = string.Empty;

    public TimeSpan Elapsed { get; init; }

    public TimeSpan PlannedDuration { get; init; }

    public double ProgressPercent { get; init; }

    /// <summary>Set when the call has something to tell the user, such as a refusal or the result.</summary>
    public string? UserMessage { get; init; }

    public string ReportPath { get; init; } = string.Empty;

    public StressTestResultSummary? ResultSummary { get; init; }
}
