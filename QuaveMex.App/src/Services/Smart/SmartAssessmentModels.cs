/*
 * Immutable assessment results: a categorized, graded finding with a code and text, and a
 * temperature reading with its level, source and optional thresholds.
 */
namespace QuaveMex.App.Services.Smart;

public sealed record SmartFinding(SmartFindingCategory Category, SmartFindingSeverity Severity, string Code, string Text);

public sealed record SmartTemperatureAssessment(
    double? CurrentCelsius,
    SmartTemperatureLevel Level,
    SmartTemperatureSource Source,
    int? WarningThresholdCelsius,
    int? CriticalThresholdCelsius,
    string? Note);
