using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// The PC half of a quick check: the hardware report written, its text, and the summary read from
/// it and from the drive snapshot.
/// </summary>
internal sealed record QuickPcCheck(string ReportPath, string ReportText, PcDiagnosticsSummary Summary);

/// <summary>
/// One second of the quick stress run as the engine reports it.
/// </summary>
internal sealed record QuickStressTick(StressTestRunState State, TimeSpan Elapsed, TimeSpan Planned, string Status)
{
    /// <summary>
    /// Elapsed can run past the planned duration, so the remainder is held at zero.
    /// </summary>
    public TimeSpan Remaining => Planned > Elapsed ? Planned - Elapsed : TimeSpan.Zero;
}

/// <summary>
/// UI-free state of one quick diagnostics run: the stage states, what each finished stage gave,
/// the last stress tick and the check log.
/// </summary>
internal sealed class QuickDiagnosticsRunState
{
    private readonly Dictionary<QuickDiagStage, QuickDiagStageState> _states = new();
    private readonly List<string> _log = new();

    public QuickPcCheck? Pc { get; private set; }
    public DiagnosticsStressRunResult? Stress { get; private set; }
    public QuickStressTick? LastTick { get; private set; }
    public bool StoppedByUser { get; private set; }
    public IReadOnlyList<string> Log => _log;

    /// <summary>
    /// A stage never begun reads as Waiting.
    /// </summary>
    public QuickDiagStageState State(QuickDiagStage stage) =>
        _states.TryGetValue(stage, out var state) ? state : QuickDiagStageState.Waiting;

    public void Begin(QuickDiagStage stage) => _states[stage] = QuickDiagStageState.Active;

    public void Tick(QuickStressTick tick) => LastTick = tick;

    public void AddLog(string line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            _log.Add(line);
        }
    }

    public void PcDone(QuickPcCheck pc)
    {
        Pc = pc;
        _states[QuickDiagStage.Pc] = QuickDiagStageState.Done;
    }

    /// <summary>
    /// A stop request counts only when the run did not complete anyway: a request that arrives as
    /// the last second ends leaves a full result.
    /// </summary>
    public void StressDone(DiagnosticsStressRunResult stress, bool stopRequested)
    {
        Stress = stress;
        StoppedByUser = stopRequested && stress.State != StressTestRunState.Completed;
        _states[QuickDiagStage.Stress] = QuickDiagStageState.Done;
    }

    /// <summary>
    /// The technical report stage is done only when the report exists and the edition makes one;
    /// otherwise it is skipped.
    /// </summary>
    public void AnalysisDone(bool technicalReportCreated, bool proExtras)
    {
        _states[QuickDiagStage.Analysis] = QuickDiagStageState.Done;
        _states[QuickDiagStage.Report] = technicalReportCreated && proExtras
            ? QuickDiagStageState.Done
            : QuickDiagStageState.Skipped;
    }

    /// <summary>
    /// The stage that was running when the run broke off is marked failed; later stages keep
    /// waiting.
    /// </summary>
    public void Fail()
    {
        foreach (var stage in _states.Where(s => s.Value == QuickDiagStageState.Active).Select(s => s.Key).ToList())
        {
            _states[stage] = QuickDiagStageState.Failed;
        }
    }
}

/// <summary>
/// The verdict of a finished quick check, in the same order as the composite result's headline.
/// </summary>
internal static class QuickDiagnosticsVerdictRules
{
    /// <summary>
    /// Stopped by the user or a stress run that did not end gives Partial. Problems come next: the
    /// composite's problems (a temperature stop among them) or any recommendation of the Serious
    /// level, which the "no serious problems" banner of Recommendations would contradict. A run
    /// stopped short for another reason is Partial; then Recommendations, else Clean.
    /// </summary>
    public static QuickDiagVerdict Of(DiagnosticsCompositeResult result, DiagnosticsStressRunResult stress, bool stoppedByUser)
    {
        if (stoppedByUser || stress.State is not (StressTestRunState.Completed or StressTestRunState.Stopped))
        {
            return QuickDiagVerdict.Partial;
        }

        if (result.HasProblems
            || result.SmartRecommendations.Any(r => r.Level == QuickDiagnosticsRecommendationLevel.Serious))
        {
            return QuickDiagVerdict.Problems;
        }

        if (stress.State == StressTestRunState.Stopped)
        {
            return QuickDiagVerdict.Partial;
        }

        return result.HasRecommendations ? QuickDiagVerdict.Recommendations : QuickDiagVerdict.Clean;
    }
}
