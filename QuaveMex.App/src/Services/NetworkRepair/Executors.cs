using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using QuaveMex.App.Services;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// The executor interface. ExecuteAsync returns the outcome of the action.
/// </summary>
public interface INetworkRepairExecutor
{
    /// <summary>
    /// Runs one action and returns its outcome; only the rollback members have defaults, so every
    /// executor must implement this.
    /// </summary>
    Task<NetworkRepairExecutionOutcome> ExecuteAsync(NetworkRepairAction action, CancellationToken cancellationToken);

    /// <summary>
    /// Undo an executed action from its saved state. An executor that cannot
    /// undo the action reports rollback-not-supported.
    /// </summary>
    Task<NetworkRepairRollbackResult> RollbackAsync(NetworkRepairAction action, DnsRollbackState saved, CancellationToken cancellationToken)
        => Task.FromResult(new NetworkRepairRollbackResult(false, false, "rollback-not-supported"));

    /// <summary>
    /// Default reports failure with rollback-not-supported, so an executor without proxy undo needs
    /// no override.
    /// </summary>
    Task<NetworkRepairRollbackResult> RollbackProxyAsync(NetworkRepairAction action, ProxyRollbackState saved, CancellationToken cancellationToken)
        => Task.FromResult(new NetworkRepairRollbackResult(false, false, "rollback-not-supported"));

    /// <summary>
    /// Same default as the proxy rollback; override only where the adapter change can be undone.
    /// </summary>
    Task<NetworkRepairRollbackResult> RollbackAdapterAsync(NetworkRepairAction action, AdapterRollbackState saved, CancellationToken cancellationToken)
        => Task.FromResult(new NetworkRepairRollbackResult(false, false, "rollback-not-supported"));
}

/// <summary>
/// Result of a guarded primitive. Code lets callers tell failures such as an
/// access denial apart without parsing text.
/// </summary>
public readonly record struct PrimitiveResult(bool Success, int Code, string Detail)
{
    /// <summary>
    /// Positive, matching the system code for access denied; the custom failure codes below are
    /// negative so they cannot collide with it.
    /// </summary>
    public const int AccessDenied = 5;
    public const int IdentityMismatch = -5;
    public const int IdentityAmbiguous = -6;
    public const int ProcessTimedOut = -7;
    public const int ProcessFailedToStart = -8;
}
