/*
 * Runs one approved network repair and maps every ending to an outcome. ExecuteAsync refuses a
 * target key that is still pending, links the caller's token with the action timeout, and
 * dispatches by action code to a write path. Most write paths re-check live state, call one
 * primitive through CallAsync, then poll with bounded waits. CallAsync registers each call in the
 * pending registry and abandons it there when it outlives its bound. FromPrimitive and Unfinished
 * turn primitive results and unfinished calls into statuses, and cancellation or timeout inside
 * ExecuteAsync is returned rather than thrown.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

// Executes one approved Network repair. The snapshot provider re-probes so the target is
// re-verified NOW; the primitive layer performs the writes; every wait is bounded and a
// timed-out wait returns a DISTINCT status (never "success", never an exception to the UI).
public sealed partial class NetworkRepairExecutor : INetworkRepairExecutor
{
    private readonly INetworkRepairPrimitives _system;
    private readonly INetworkSnapshotProvider _snapshots;
    private readonly NetworkRepairPendingOperations _pending;
    /// <summary>
    /// Null unless the constructor got a call timeout. The DHCP, adapter, DNS and proxy writes fall
    /// back to their own defaults of 45, 45, 30 and 20 s only while this is null.
    /// </summary>
    private readonly TimeSpan? _callTimeoutOverride;
    /// <summary>
    /// Bound for calls that pass no timeout, such as the DNS flush and the service start: 15 s, or
    /// the override when given.
    /// </summary>
    private readonly TimeSpan _callTimeout;
    /// <summary>
    /// Wait for an address after a DHCP renew or adapter enable, and for DNS read-back: 25 s
    /// default.
    /// </summary>
    private readonly TimeSpan _dhcpWait;
    /// <summary>
    /// Wait for a service to run, for proxy read-back and for adapter and proxy rollback
    /// verification: 20 s default.
    /// </summary>
    private readonly TimeSpan _serviceWait;
    /// <summary>
    /// Delay between polls in every wait loop: 2 s default.
    /// </summary>
    private readonly TimeSpan _poll;
    private readonly INetworkProxyPrimitives? _proxy;
    private readonly INetworkAdapterPrimitives? _adapter;
    private readonly IProxyLiveCheck _live;

    public NetworkRepairExecutor(INetworkRepairPrimitives system, INetworkSnapshotProvider snapshots,
                                 TimeSpan? dhcpWait = null, TimeSpan? serviceWait = null,
                                 TimeSpan? pollInterval = null, NetworkRepairPendingOperations? pending = null,
                                 TimeSpan? callTimeout = null, INetworkProxyPrimitives? proxy = null,
                                 IProxyLiveCheck? liveCheck = null, INetworkAdapterPrimitives? adapter = null)
    {
        _system = system;
        _snapshots = snapshots;
        _proxy = proxy;
        _adapter = adapter;
        _live = liveCheck ?? new WindowsProxyLiveCheck();
        // Defaults to the Shared registry, so executors built without one see the same pending
        // keys.
        _pending = pending ?? NetworkRepairPendingOperations.Shared;

        // Tests pass far smaller per-call bounds; the contract default is 15 s for fast calls.
        _callTimeoutOverride = callTimeout;
        _callTimeout = callTimeout ?? TimeSpan.FromSeconds(15);
        _dhcpWait = dhcpWait ?? TimeSpan.FromSeconds(25);
        _serviceWait = serviceWait ?? TimeSpan.FromSeconds(20);
        _poll = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    public NetworkRepairPendingOperations Pending => _pending;

    /// <summary>
    /// Production wiring, with every bound left at its default.
    /// </summary>
    public static NetworkRepairExecutor CreateDefault()
        => new(new WindowsNetworkRepairPrimitives(), new WindowsNetworkSnapshotProvider(), pending: NetworkRepairPendingOperations.Shared,
               proxy: new WindowsProxyPrimitives(), adapter: new WindowsAdapterPrimitives());

    public async Task<NetworkRepairExecutionOutcome> ExecuteAsync(NetworkRepairAction action,
                                                                  CancellationToken cancellationToken)
    {
        // A caller that is already cancelled gets an exception rather than an outcome, because
        // this line sits outside the try below.
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before the linked source is created, so a pending key returns
        // PreviousOperationPending at once.
        if (_pending.IsPending(action.TargetKey)) return Blocked(action);

        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // action.Timeout bounds the whole action, across the re-check, the call and the wait; each
        // call and wait also has its own bound inside it.
        overall.CancelAfter(action.Timeout);
        try
        {
            // Each path gets the overall token for its awaits, plus the user token alone, so it
            // can tell a user cancel from the action timeout.
            return action.ActionCode switch
            {
                "REPAIR_DNS_FLUSH_CACHE" => await FlushDnsAsync(action, overall.Token, cancellationToken),
                "REPAIR_DHCP_RENEW" => await RenewDhcpAsync(action, overall.Token, cancellationToken),
                "REPAIR_SERVICE_START" => await StartServiceAsync(action, overall.Token, cancellationToken),
                "REPAIR_DNS_USE_DHCP" => await UseDhcpDnsAsync(action, overall.Token, cancellationToken),
                "REPAIR_PROXY_DISABLE_BROKEN_WININET" or "REPAIR_PAC_DISABLE_BROKEN"
                    or "REPAIR_WINHTTP_RESET_BROKEN_PROXY" => await ChangeProxyAsync(action, overall.Token, cancellationToken),
                "REPAIR_ADAPTER_ENABLE" => await EnableAdapterAsync(action, overall.Token, cancellationToken),
                _ => new(NetworkRepairExecutorStatus.NotSupported, "unknown-action:" + action.ActionCode)
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // CompletionUnknown tells the UI a started call may still finish after this
            // outcome.
            return new(NetworkRepairExecutorStatus.Cancelled, "cancelled", CompletionUnknown: _pending.IsPending(action.TargetKey));
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation here is the overall action timeout. CompletionUnknown is set
            // only if the key is still pending.
            return new(NetworkRepairExecutorStatus.TimedOut, "timeout:" + (int)action.Timeout.TotalSeconds + "s",
                       CompletionUnknown: _pending.IsPending(action.TargetKey));
        }
    }

    // Another operation on the same target is still pending; nothing new is started.
    private static NetworkRepairExecutionOutcome Blocked(NetworkRepairAction action)
        => new(NetworkRepairExecutorStatus.PreviousOperationPending,
               "previous-operation-pending:" + action.TargetKey, CompletionUnknown: true);

    /// <summary>
    /// Result is null when the call was blocked or did not finish in time. StillRunning is true
    /// only for the latter, and UserCancelled records whether the caller's token had fired by then.
    /// </summary>
    private readonly record struct CallResult(PrimitiveResult? Result, bool StillRunning, bool Blocked,
                                              bool UserCancelled);

    // Runs one primitive call in the pending registry under a bound; a call that outlives the
    // bound is abandoned in the registry.
    private async Task<CallResult> CallAsync(string key, string operation, Func<PrimitiveResult> call,
                                             CancellationToken overallToken, CancellationToken userToken,
                                             TimeSpan? timeout = null)
    {
        // null means the key is already registered and nothing was started.
        var task = _pending.TryStart(key, operation, call);
        if (task == null) return new CallResult(null, false, Blocked: true, false);

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(overallToken);
        // A null timeout falls back to _callTimeout, and the overall token can end the wait
        // earlier.
        wait.CancelAfter(timeout ?? _callTimeout);
        try
        {
            // WaitAsync stops only the waiting; the primitive task keeps running after a cancel,
            // so the write may still land after an outcome is returned.
            var result = await task.WaitAsync(wait.Token);
            return new CallResult(result, false, false, false);
        }
        catch (OperationCanceledException)
        {
            // Abandon runs on both timeout and cancellation of the wait.
            _pending.Abandon(key);
            return new CallResult(null, true, false, userToken.IsCancellationRequested);
        }
    }

    /// <summary>
    /// An unfinished call always reports CompletionUnknown, since the write may still land.
    /// </summary>
    private NetworkRepairExecutionOutcome Unfinished(CallResult call, string detail)
        => call.UserCancelled
            ? new(NetworkRepairExecutorStatus.Cancelled, "cancelled;" + detail, CompletionUnknown: true)
            : new(NetworkRepairExecutorStatus.CompletionUnknown, detail + ";completion-unknown",
                  CompletionUnknown: true);

    /// <summary>
    /// The DNS flush has no re-check and no read-back; the primitive's own result becomes the
    /// outcome.
    /// </summary>
    private async Task<NetworkRepairExecutionOutcome> FlushDnsAsync(NetworkRepairAction action,
                                                                    CancellationToken token, CancellationToken user)
    {
        var call = await CallAsync(action.TargetKey, "DnsFlushResolverCache",
                                   () => _system.FlushDnsCache(), token, user);
        if (call.Blocked) return Blocked(action);
        // The detail reports _callTimeout, the bound CallAsync used because no timeout was passed.
        if (call.Result is not { } result) return Unfinished(call, "call-timeout:" + (int)_callTimeout.TotalSeconds + "s");
        return FromPrimitive(result);
    }

    // Start one allowed service, never a disabled one, and wait for it to report running.
    private async Task<NetworkRepairExecutionOutcome> StartServiceAsync(NetworkRepairAction action,
                                                                        CancellationToken token, CancellationToken user)
    {
        // The allowlist match is case-insensitive, and the allowlist's own spelling is used from
        // here on.
        var name = NetworkRepairActionCodes.StartableServices.FirstOrDefault(
            s => s.Equals(action.TargetServiceName, StringComparison.OrdinalIgnoreCase));
        if (name == null)
            return new(NetworkRepairExecutorStatus.NotSupported, "service-not-allowed:" + action.TargetServiceName);

        // GetService runs on the thread pool and the wait is cancellable; a cancel stops the
        // waiting, not the query.
        var before = await Task.Run(() => _system.GetService(name), token).WaitAsync(token);
        if (before == null)
            return new(NetworkRepairExecutorStatus.ApiFailed, "service-not-found:" + name);

        // Formatted as Status/StartMode from this first read, and attached to every later outcome
        // except the blocked one.
        var original = $"{before.Status}/{before.StartMode}";
        if (before.StartMode == ServiceStartMode.Disabled)
            return new(NetworkRepairExecutorStatus.NotSupported, "service-disabled:" + name, original);
        // A service that is already running is reported Completed without any call.
        if (before.Status == ServiceRunState.Running)
            return new(NetworkRepairExecutorStatus.Completed, "already-running", original);

        // No timeout is passed, so _callTimeout applies.
        var call = await CallAsync(action.TargetKey, "StartService", () => _system.StartService(name), token, user);
        if (call.Blocked) return Blocked(action);
        if (call.Result is not { } result)
            return Unfinished(call, "call-timeout:" + (int)_callTimeout.TotalSeconds + "s") with { OriginalState = original };
        if (!result.Success) return FromPrimitive(result) with { OriginalState = original };

        var deadline = DateTime.UtcNow + _serviceWait;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var now = await Task.Run(() => _system.GetService(name), token).WaitAsync(token);
            // A null read, where the service is no longer found, just keeps polling until the
            // deadline.
            if (now?.Status == ServiceRunState.Running)
                return new(NetworkRepairExecutorStatus.Completed, result.Detail + ";running", original);
            if (DateTime.UtcNow >= deadline)
                return new(NetworkRepairExecutorStatus.TimedOut,
                           result.Detail + ";timeout:" + (int)_serviceWait.TotalSeconds + "s", original);
            await Task.Delay(_poll, token);
        }
    }

    private async Task<NetworkSnapshot?> ReadSnapshotAsync(CancellationToken token)
    {
        // Cancellation propagates; any other failure becomes null, which callers treat as state
        // not yet readable.
        try { return await _snapshots.CaptureAsync(new NetworkProbeOptions(), token); }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// <see cref="PrimitiveResult.ProcessTimedOut"/> means the primitive could not tell whether the
    /// write finished, so the outcome keeps CompletionUnknown set.
    /// </summary>
    private static NetworkRepairExecutionOutcome FromPrimitive(PrimitiveResult result)
    {
        if (result.Success) return new(NetworkRepairExecutorStatus.Completed, result.Detail);
        if (result.Code == PrimitiveResult.ProcessTimedOut)
            return new(NetworkRepairExecutorStatus.CompletionUnknown, result.Detail, CompletionUnknown: true);

        // Codes other than the three listed, including unknown ones, become ApiFailed.
        var status = result.Code switch
        {
            PrimitiveResult.IdentityAmbiguous => NetworkRepairExecutorStatus.IdentityAmbiguous,
            PrimitiveResult.IdentityMismatch => NetworkRepairExecutorStatus.IdentityMismatch,
            PrimitiveResult.AccessDenied => NetworkRepairExecutorStatus.AccessDenied,
            _ => NetworkRepairExecutorStatus.ApiFailed
        };
        return new(status, result.Detail);
    }
}
