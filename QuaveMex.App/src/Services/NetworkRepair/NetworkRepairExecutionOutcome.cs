using System;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Result of a network repair execution: status, bounded detail, original
/// state and optional rollback state for the changed settings.
/// </summary>
public sealed record NetworkRepairExecutionOutcome(
    NetworkRepairExecutorStatus Status,
    string Detail,
    string? OriginalState = null,
    bool CompletionUnknown = false,
    DnsRollbackState? DnsRollback = null,
    bool ConfigurationChanged = false,
    ProxyRollbackState? ProxyRollback = null,
    AdapterRollbackState? AdapterRollback = null,
    HostsRollbackState? HostsRollback = null,
    bool RebootRequired = false)
{
    /// <summary>
    /// Derived semantic transaction state.
    /// </summary>
    public ExecutionCompletionState CompletionState =>
        ExecutionCompletionStates.From(Status, CompletionUnknown);
}

/// <summary>
/// Completion that arrived after a caller already reported stop or timeout.
/// </summary>
public sealed record NetworkRepairLateCompletion(
    string OperationKey,
    string Operation,
    DateTime StartedUtc,
    DateTime CompletedUtc,
    bool Success,
    int Code,
    string Detail)
{
    /// <summary>Derived terminal late-completion state.</summary>
    public ExecutionCompletionState CompletionState =>
        ExecutionCompletionState.CompletedLate;
}

/// <summary>
/// Records whether a rollback was attempted and whether the prior state was restored.
/// </summary>
public sealed record NetworkRepairRollbackResult(bool Attempted, bool Restored, string Detail);
