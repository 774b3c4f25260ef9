namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// What happened when a network repair action ran (or was not run).
/// </summary>
/// <remarks>
/// 统一记录单个动作执行状态，避免“动作失败”和“已通过总验证兜底”混成同一种口径。
/// </remarks>
public sealed record NetworkRepairExecutionResult
{
    public required NetworkRepairAction Action { get; init; }

    public NetworkRepairResultKind Result { get; init; }

    /// <summary>
    /// Single-action result only. The aggregate run outcome remains separate.
    /// </summary>
    public NetworkRepairActionDisposition Disposition { get; init; }

    /// <summary>
    /// Derived from this whole record on each read, so changing any init field can change the
    /// outcome.
    /// </summary>
    public NetworkRepairOutcome RepairOutcome => NetworkRepairOutcomes.ForResult(this);

    /// <summary>
    /// Centralized machine-stable truth for how this single action ended.
    /// </summary>
    public ExecutionCompletionState CompletionState
    {
        get
        {
            // A null ExecutorStatus means the executor never reported back, which is treated as a
            // failure to start, whatever CompletionUnknown says.
            if (ExecutorStatus is not { } executorStatus)
            {
                return ExecutionCompletionState.FailedToStart;
            }

            // CompletionUnknown is only consulted once the executor has reported a status.
            return ExecutionCompletionStates.From(executorStatus, CompletionUnknown);
        }
    }

    /// <summary>
    /// Kept separate from ExecutorStatus; CompletionState does not read this flag.
    /// </summary>
    public bool Executed { get; init; }

    /// <summary>
    /// The bounded runner status reported by the executor itself.
    /// </summary>
    public NetworkRepairExecutorStatus? ExecutorStatus { get; init; }

    public bool CompletionUnknown { get; init; }

    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Null when no prior state was captured.
    /// </summary>
    public string? OriginalState { get; init; }

    public NetworkRepairVerificationResult? Verification { get; init; }

    public DnsRollbackState DnsRollback { get; init; }

    public NetworkRepairRollbackResult? Rollback { get; init; }

    /// <summary>
    /// Each snapshot path sits beside its rollback state; null means no snapshot file was recorded
    /// for that area.
    /// </summary>
    public string? DnsSnapshotPath { get; init; }

    public ProxyRollbackState ProxyRollback { get; init; }

    public string? ProxySnapshotPath { get; init; }

    public AdapterRollbackState AdapterRollback { get; init; }

    public string? AdapterSnapshotPath { get; init; }

    public HostsRollbackState HostsRollback { get; init; }

    public string? HostsSnapshotPath { get; init; }

    public bool RebootRequired { get; init; }

    public string? PendingRebootPath { get; init; }

    public string? PreStatePath { get; init; }

    /// <summary>
    /// Both timestamps are UTC; a default value means the time was never set.
    /// </summary>
    public DateTime StartedUtc { get; init; }

    public DateTime CompletedUtc { get; init; }
}
