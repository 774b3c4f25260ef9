using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// The standard "Internet" repair: a diagnostic report becomes a plan, the user confirms it, and
/// the orchestrator runs the confirmed steps with verification and rollback.
/// </summary>
public sealed class InternetStandardFlow
{
    private readonly INetworkRepairPlanner _planner;
    private readonly INetworkRepairOrchestrator _repair;

    public sealed record PlanResult(InternetStandardOutcome Outcome, NetworkRepairPlan Plan);

    /// <summary>
    /// The engine is the one the orchestrator re-diagnoses with; planning itself only reads the
    /// report it is given.
    /// </summary>
    public InternetStandardFlow(INetworkDiagnosticEngine engine, INetworkRepairPlanner planner, INetworkRepairOrchestrator repair)
    {
        _planner = planner;
        _repair = repair;
    }

    public PlanResult Plan(NetworkDiagnosticReport report)
    {
        var plan = _planner.Plan(report);
        var outcome = plan.Status switch
        {
            NetworkRepairPlanStatus.NoProblems => InternetStandardOutcome.NothingToRepair,
            NetworkRepairPlanStatus.RepairPlanned => InternetStandardOutcome.RepairReady,
            NetworkRepairPlanStatus.RepairNotSafeAutomatically => InternetStandardOutcome.NotSafeAutomatically,
            NetworkRepairPlanStatus.UserActionRequired => InternetStandardOutcome.UserActionRequired,
            _ => InternetStandardOutcome.Unknown
        };
        return new PlanResult(outcome, plan);
    }

    /// <summary>
    /// UserConfirmedAll approves every planned action; AutomaticOnly only those that need no
    /// confirmation.
    /// </summary>
    public Task<NetworkRepairTransaction> ExecutePlanAsync(NetworkRepairPlan plan, StandardApproval approval,
        IProgress<NetworkRepairProgress>? progress, CancellationToken cancellationToken)
    {
        var approved = approval == StandardApproval.UserConfirmedAll
            ? NetworkRepairApproval.All(plan)
            : NetworkRepairApproval.WithoutConfirmationOnly(plan);
        return _repair.ExecuteAsync(plan, approved, progress, cancellationToken);
    }
}
