/*
 * Enumerations for cleaning, light optimization, before-and-after measurement, operation events,
 * quick-diagnostics stages and verdicts, sensor reading state and SMART summary lines. All are
 * internal to the assembly except SensorReadingState and SmartLineKind, which are public.
 */
namespace QuaveMex.App.Services;

internal enum CleanOutcomeKind
{
    Success,
    NothingToClean,
    Limited,
    Partial,
    Failed,
    Unknown
}

internal enum CleanState
{
    Cleaned,
    Partial,
    Nothing,
    Empty,
    NotFound,
    Skipped,
    Failed,
    Unknown
}

internal enum LorvolioMarkerKind
{
    Stage,
    Info,
    Progress,
    LongStage,
    StepDone,
    StepSkipped,
    Warning,
    Error,
    Result
}

internal enum LightOutcomeKind
{
    Success,
    Limited,
    NothingChanged,
    Partial,
    Failed,
    Unknown
}

internal enum LightStageState
{
    Waiting,
    Active,
    Done
}

internal enum MeasureOutcomeKind
{
    Success,
    Limited,
    NoBefore,
    Failed,
    Unknown
}

internal enum MeasureUnit
{
    Count,
    Gigabytes,
    Percent
}

internal enum MeasureVerdict
{
    Better,
    Same,
    Worse,
    Changed,
    NotComparable
}

internal enum OperationEventType
{
    Stage,
    Item,
    Warn,
    Summary
}

internal enum QuickDiagStage
{
    Pc,
    Stress,
    Analysis,
    Report
}

internal enum QuickDiagStageState
{
    Waiting,
    Active,
    Done,
    Skipped,
    Failed
}

internal enum QuickDiagVerdict
{
    Clean,
    Recommendations,
    Problems,
    Partial,
    Failed
}

/// <summary>
/// Valid is the zero value, so a default reading state reads as Valid.
/// </summary>
public enum SensorReadingState
{
    Valid,
    Missing,
    ReadError,
    Unreliable
}

public enum SmartLineKind
{
    Ok,
    Partial,
    Unavailable,
    Problems
}
