/*
 * Records one repair run: the plan, its timing, the before and after diagnostic reports and the
 * per-action results. The snapshots, outcome, connectivity and reboot flag are derived from those
 * stored fields on each read.
 */
namespace QuaveMex.App.Services.NetworkRepair;

public sealed record NetworkRepairTransaction
{
    public required NetworkRepairPlan Plan { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime CompletedUtc { get; init; }
    public Network.NetworkDiagnosticReport? BeforeReport { get; init; }
    public Network.NetworkSnapshot? BeforeSnapshot => BeforeReport?.Snapshot;
    public IReadOnlyList<NetworkRepairExecutionResult> ActionsExecuted { get; init; } = [];
    public Network.NetworkDiagnosticReport? AfterReport { get; init; }
    public Network.NetworkSnapshot? AfterSnapshot => AfterReport?.Snapshot;
    public NetworkRepairVerificationResult? VerificationResult { get; init; }
    public NetworkRepairResultKind Result { get; init; }
    /// <summary>
    /// This is recomputed from ActionsExecuted through Overall on every read, so it can disagree
    /// with the stored Result.
    /// </summary>
    public NetworkRepairOutcome RepairOutcome => NetworkRepairOutcomes.Overall(ActionsExecuted);
    public IReadOnlyList<NetworkRepairLateCompletion> LateCompletionsObserved { get; init; } = [];
    public string? LogPath { get; init; }
    /// <summary>
    /// A missing AfterReport is treated as Unknown internet availability.
    /// </summary>
    public ConnectivityOutcome Connectivity => ConnectivityOutcomeMap.From(AfterReport?.Internet ?? Network.InternetAvailability.Unknown);
    /// <summary>
    /// Only actions that actually ran can require a reboot.
    /// </summary>
    public bool RebootRequired => ActionsExecuted.Any(r => r.Executed && r.RebootRequired);
}

public sealed record NetworkRepairProgress(
    string ActionCode,
    string Stage,
    string? AffectedInterface);
