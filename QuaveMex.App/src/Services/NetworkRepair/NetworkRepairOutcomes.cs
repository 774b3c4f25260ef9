/*
 * Turns execution results into repair outcomes. ForResult maps one result and prefers the attached
 * verification's outcome for Success and NoChange. Overall reduces a whole list of results to one
 * outcome by picking a single deciding entry and passing it to ForResult.
 */
namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Canonical mapping from an execution result to the requested repair outcome
/// vocabulary. UI text belongs in localized mapping code, not here.
/// </summary>
public static class NetworkRepairOutcomes
{
    /// <summary>
    /// Success and NoChange fall back to Resolved and StillPresent only when no verification is
    /// attached. Failed becomes Inconclusive only when the verification says so. Kinds with no arm
    /// here, such as PreviousOperationPending and CompletionUnknown, fall to the default arm and
    /// give CompletionUnknown.
    /// </summary>
    public static NetworkRepairOutcome ForResult(NetworkRepairExecutionResult result) => result.Result switch
    {
        NetworkRepairResultKind.Success => result.Verification?.RepairOutcome ?? NetworkRepairOutcome.Resolved,
        NetworkRepairResultKind.Improved => NetworkRepairOutcome.Improved,
        NetworkRepairResultKind.NoChange => result.Verification?.RepairOutcome ?? NetworkRepairOutcome.StillPresent,
        NetworkRepairResultKind.Failed => result.Verification?.RepairOutcome == NetworkRepairOutcome.Inconclusive
            ? NetworkRepairOutcome.Inconclusive
            : NetworkRepairOutcome.Failed,
        NetworkRepairResultKind.Worse => NetworkRepairOutcome.Worse,
        NetworkRepairResultKind.Cancelled => NetworkRepairOutcome.Cancelled,
        NetworkRepairResultKind.PreconditionChanged => NetworkRepairOutcome.PreconditionChanged,
        NetworkRepairResultKind.Unsafe => NetworkRepairOutcome.Unsafe,
        NetworkRepairResultKind.RequiresUserAction => NetworkRepairOutcome.UserActionRequired,
        NetworkRepairResultKind.PendingReboot => NetworkRepairOutcome.PendingReboot,
        _ => NetworkRepairOutcome.CompletionUnknown
    };

    public static NetworkRepairOutcome Overall(IReadOnlyList<NetworkRepairExecutionResult> results)
    {
        // A cancellation anywhere in the list wins, even over actions that ran after it.
        if (results.Any(r => r.Result == NetworkRepairResultKind.Cancelled))
            return NetworkRepairOutcome.Cancelled;
        var executed = results.Where(r => r.Executed).ToList();
        // Otherwise the last executed action in list order decides, so a later NoChange overrides
        // an earlier Success.
        if (executed.Count > 0) return ForResult(executed[^1]);
        // When nothing executed, the first kind found in this priority order decides; an empty
        // list, or one where none of these kinds appears, gives StillPresent.
        foreach (var kind in new[] { NetworkRepairResultKind.PreviousOperationPending,
            NetworkRepairResultKind.CompletionUnknown, NetworkRepairResultKind.PreconditionChanged,
            NetworkRepairResultKind.Unsafe, NetworkRepairResultKind.RequiresUserAction })
        {
            var match = results.FirstOrDefault(r => r.Result == kind);
            if (match is not null) return ForResult(match);
        }
        return NetworkRepairOutcome.StillPresent;
    }
}
