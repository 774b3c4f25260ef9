/*
 * Immutable records that carry Office cleanup data: an analysis holds found installations,
 * problems, running apps, a completeness flag and a plan, and the plan holds removal steps with a
 * fingerprint string.
 */
using System.Collections.Generic;

namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeAnalysis(
    IReadOnlyList<OfficeInstallation> Installations,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> RunningApps,
    bool IsComplete,
    OfficeCleanupPlan Plan);

/// <summary>
/// A step built without ScopeIds or LanguageScoped gets null and false.
/// </summary>
public sealed record OfficeRemovalStep(
    OfficeInstallation Product,
    OfficeRemovalStrategy Strategy,
    string Explanation,
    string PreviousToolVersion = "",
    IReadOnlyList<string>? ScopeIds = null,
    bool LanguageScoped = false);

public sealed record OfficeCleanupPlan(
    IReadOnlyList<OfficeRemovalStep> Steps,
    string Fingerprint,
    IReadOnlyList<string>? SelectedIds = null,
    OfficeCleanupOptions? Options = null);

/// <summary>
/// Percent may stay null when no percentage is reported.
/// </summary>
public sealed record OfficeCleanupProgress(
    string Stage,
    string Message,
    string? Product = null,
    string? TechnicalDetail = null,
    double? Percent = null);

public sealed record OfficeEntityResult(
    string Id,
    string DisplayName,
    string Language,
    OfficeEntityOutcome Outcome);
