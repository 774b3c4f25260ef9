namespace QuaveMex.App.Services.NetworkRepair;

using QuaveMex.App.Services.Network;

/// <summary>
/// Before/after picture of a network repair run. If <see cref="NewProblemCodes"/> is non-empty the action
/// introduced a NEW problem.
///
/// 中文说明：<br/>
/// NewProblemCodes 表示这次动作又引入了新的问题。
/// </summary>
public sealed record NetworkRepairVerificationResult
{
    /// <summary>
    /// Bounded repair-outcome truth.
    /// </summary>
    public NetworkRepairOutcome RepairOutcome { get; init; }

    /// <summary>
    /// Backward-compatible verified-connectivity projection.
    /// Unknown means verification could not prove connectivity after the run.
    /// </summary>
    public ConnectivityOutcome Connectivity => ConnectivityOutcomeMap.From(InternetAfter);

    /// <summary>
    /// Computed on every read from InternetBefore, so it always matches that field; set
    /// InternetBefore rather than trying to store this value.
    /// </summary>
    public ConnectivityOutcome ConnectivityBefore => ConnectivityOutcomeMap.From(InternetBefore);

    public bool TargetFindingBefore { get; init; }

    public bool TargetFindingAfter { get; init; }

    /// <summary>
    /// Defaults to an empty list, never null, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> FindingCodesBefore { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> FindingCodesAfter { get; init; } = Array.Empty<string>();

    /// <summary>
    /// An empty list means the run added no problem that was absent before.
    /// </summary>
    public IReadOnlyList<string> NewProblemCodes { get; init; } = Array.Empty<string>();

    public NetworkHealth HealthBefore { get; init; }

    public NetworkHealth HealthAfter { get; init; }

    public InternetAvailability InternetBefore { get; init; }

    public InternetAvailability InternetAfter { get; init; }

    /// <summary>
    /// Free-text remarks; like the code lists, empty rather than null when unset.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
