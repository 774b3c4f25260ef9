using System.Collections.Generic;

namespace QuaveMex.App.Services;

/// <summary>What one measure run left behind, as the window will show it.</summary>
/// <param name="Mode">"snapshot" or "compare" — the run that actually happened.</param>
/// <param name="ExitCode">The tool's own exit code.</param>
/// <param name="Reason">A short English word for the log; never free text.</param>
internal sealed record MeasureOutcome(
    MeasureOutcomeKind Kind,
    string Mode,
    int ExitCode,
    string Reason,
    MeasureSnapshot? Snapshot,
    MeasureCompare? Compare,
    MeasureSnapshot? BeforeSnapshot,
    MeasureSnapshot? AfterSnapshot,
    IReadOnlyList<LightStageResult> Stages,
    IReadOnlyList<string> Notes);
