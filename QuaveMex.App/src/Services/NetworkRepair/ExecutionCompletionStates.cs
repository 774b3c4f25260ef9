namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>Maps what the executor reported onto the state of the system call.</summary>
public static class ExecutionCompletionStates
{
    /// <summary>The call state an executor status maps onto.</summary>
    public static ExecutionCompletionState From(NetworkRepairExecutorStatus status, bool completionUnknown)
    {
        // An unknown completion takes precedence over the status. Even a success status maps to
        // TimedOutCompletionUnknown when this flag is set.
        if (completionUnknown)
            return ExecutionCompletionState.TimedOutCompletionUnknown;
        switch (status)
        {
            // Cancelled is treated as observed before any call was issued, so it is reported
            // separately from failures.
            case NetworkRepairExecutorStatus.Cancelled:
                // Observed before execution started: no call was made.
                return ExecutionCompletionState.CancelledBeforeStart;
            case NetworkRepairExecutorStatus.NotSupported:
            case NetworkRepairExecutorStatus.PreviousOperationPending:
            case NetworkRepairExecutorStatus.IdentityMismatch:
            case NetworkRepairExecutorStatus.IdentityAmbiguous:
            case NetworkRepairExecutorStatus.SafetyChanged:
                // No call was made for any of these.
                return ExecutionCompletionState.FailedToStart;
            case NetworkRepairExecutorStatus.CompletionUnknown:
                return ExecutionCompletionState.TimedOutCompletionUnknown;
            // Every other status, including failures reported by a call that did run, maps to
            // Completed. Completed describes the call state, not success.
            default:
                return ExecutionCompletionState.Completed;
        }
    }
}
