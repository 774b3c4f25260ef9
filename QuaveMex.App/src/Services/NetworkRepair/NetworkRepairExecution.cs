/*
 * Enumerations for a connectivity result and for how an execution step completed, including
 * timed-out, late and never-started cases.
 */
using System.Security.Cryptography;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

public enum ConnectivityOutcome
{
    Available,
    Limited,
    Unavailable,
    Unknown
}

public enum ExecutionCompletionState
{
    Completed,
    TimedOutCompletionUnknown,
    CancelledBeforeStart,
    FailedToStart,
    CompletedLate
}
