/*
 * Turns off one broken proxy setting and can undo that change. ChangeProxyAsync re-reads the proxy
 * state through CheckProxyTargetNowAsync and uses the live check to prove that the planned PAC
 * address or proxy endpoint does not answer. It then saves a ProxyRollbackState holding only the
 * fields for that kind, runs the matching primitive through CallAsync, and polls snapshots until
 * ProxyIsChanged reports the new state. RollbackProxyAsync reads a fresh snapshot and stops if the
 * control is already original. Otherwise it writes the matching restore only if the control still
 * shows what the forward write left, and verifies with the same IsOriginal test.
 */
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

// Change exactly one proxy control to direct (WinINet proxy server off, WinINet PAC set aside,
// or WinHTTP proxy to direct) and report success only after the state reads back as changed.
// Every action is gated on a live end-to-end proof that the planned endpoint does not answer,
// so a healthy setting is never changed.
public sealed partial class NetworkRepairExecutor
{
    // Re-verify the planned value and re-prove the endpoint dead before one proxy control changes.
    private async Task<NetworkRepairExecutionOutcome> ChangeProxyAsync(NetworkRepairAction action,
                                                                       CancellationToken token, CancellationToken user)
    {
        // Without proxy primitives, or without a planned value to compare against, nothing is read
        // or written.
        if (_proxy is null || string.IsNullOrWhiteSpace(action.PlannedProxyValue))
            return new(NetworkRepairExecutorStatus.NotSupported, "proxy:no-target");

        // Fresh check: the control still holds the planned value, is not policy-managed, the
        // machine is known not to be domain-joined and no VPN is up.
        var (abort, fresh) = await CheckProxyTargetNowAsync(action, token);
        if (abort != null) return abort;

        // Re-prove dead right before the write: a stale proof must not drive state.
        if (action.ActionCode == "REPAIR_PAC_DISABLE_BROKEN")
        {
            // Only a result equal to false lets the PAC write go ahead; any other result blocks
            // it.
            if (await _live.PacAddressAnswersAsync(ProxyLiveTimeout, token) != false)
                return new(NetworkRepairExecutorStatus.SafetyChanged, "safety:pac-answers-now");
        }
        else
        {
            // The WinINet and WinHTTP proxy values must parse as one endpoint before they can be
            // probed. Otherwise the action ends as NotSupported before any write.
            if (!NetworkProxyAddress.TrySingleEndpoint(action.PlannedProxyValue, out var endpoint))
                return new(NetworkRepairExecutorStatus.NotSupported, "proxy:not-a-single-endpoint");
            // A connection accepted within the 4 s bound means the proxy works now, so the setting
            // is left alone.
            if (await _live.EndpointAcceptsConnectionAsync(endpoint!, ProxyLiveTimeout, token))
                return new(NetworkRepairExecutorStatus.SafetyChanged, "safety:proxy-endpoint-answers-now");
        }

        // fresh is non-null whenever abort was null, and it is the same snapshot the re-check just
        // approved.
        var wi = fresh!.Proxy.WinInet;
        var winhttp = fresh.Proxy.WinHttp;
        // Each kind keeps only its own fields: the WinINet proxy saves an active flag and the
        // server, the PAC saves the URL, and WinHTTP saves server and bypass. The default arm is
        // reached only by REPAIR_WINHTTP_RESET_BROKEN_PROXY, because the re-check blocks any other
        // code.
        var saved = action.ActionCode switch
        {
            "REPAIR_PROXY_DISABLE_BROKEN_WININET" => new ProxyRollbackState(ProxyRepairKind.WinInetProxy, true, wi.ProxyServer,
                                                                            null, null, null, DateTime.UtcNow),
            "REPAIR_PAC_DISABLE_BROKEN" => new ProxyRollbackState(ProxyRepairKind.WinInetPac, null, null, wi.AutoConfigUrl,
                                                                  null, null, DateTime.UtcNow),
            _ => new ProxyRollbackState(ProxyRepairKind.WinHttpProxy, null, null, null, winhttp.Server, winhttp.Bypass,
                                        DateTime.UtcNow)
        };

        // Each write is wrapped as a Func, so CallAsync runs it inside the pending registry. The
        // planned value is handed to the primitive along with the call.
        var (description, write) = action.ActionCode switch
        {
            "REPAIR_PROXY_DISABLE_BROKEN_WININET" => ("WinINet proxy off", new Func<PrimitiveResult>(() => _proxy.DisableWinInetProxy(action.PlannedProxyValue))),
            "REPAIR_PAC_DISABLE_BROKEN" => ("WinINet PAC set aside", new Func<PrimitiveResult>(() => _proxy.SetAsideWinInetPac(action.PlannedProxyValue))),
            _ => ("WinHTTP proxy to direct", new Func<PrimitiveResult>(() => _proxy.SetWinHttpDirect(action.PlannedProxyValue))),
        };

        // Proxy writes get a 20 s default per-call bound.
        var callTimeout = _callTimeoutOverride ?? TimeSpan.FromSeconds(20);
        var call = await CallAsync(action.TargetKey, description, write,
                                   token, user, callTimeout);
        if (call.Blocked) return Blocked(action) with { ProxyRollback = saved };
        // No result means the write may still land, so ConfigurationChanged is set and the saved
        // state is attached.
        if (call.Result is not { } result)
            return Unfinished(call, "call-timeout:" + (int)callTimeout.TotalSeconds + "s") with
                { ProxyRollback = saved, ConfigurationChanged = true };
        if (!result.Success) return FromPrimitive(result) with { ProxyRollback = saved };

        // Verified only when the setting reads back as changed; the saved rollback data stays
        // narrow and per-kind.
        try
        {
            // Read-back waits on _serviceWait (20 s default) rather than the DHCP wait.
            var deadline = DateTime.UtcNow + _serviceWait;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var snapshot = await ReadSnapshotAsync(token);
                // A failed snapshot read counts as not yet changed and is polled again.
                if (snapshot != null && ProxyIsChanged(action.ActionCode, snapshot))
                    return new(NetworkRepairExecutorStatus.Completed, result.Detail + ";setting-read-back",
                               ConfigurationChanged: true, ProxyRollback: saved);
                if (DateTime.UtcNow >= deadline)
                    return new(NetworkRepairExecutorStatus.TimedOut,
                               result.Detail + ";setting-not-changed;timeout:" + (int)_serviceWait.TotalSeconds + "s",
                               ConfigurationChanged: true, ProxyRollback: saved);
                await Task.Delay(_poll, token);
            }
        }
        catch (OperationCanceledException)
        {
            // The write already succeeded, so both endings keep ConfigurationChanged and the saved
            // state; user tells a user cancel from the action timeout.
            return user.IsCancellationRequested
                ? new(NetworkRepairExecutorStatus.Cancelled, result.Detail + ";cancelled-after-change",
                      ConfigurationChanged: true, ProxyRollback: saved)
                : new(NetworkRepairExecutorStatus.TimedOut,
                      result.Detail + ";timeout:" + (int)_serviceWait.TotalSeconds + "s",
                      ConfigurationChanged: true, ProxyRollback: saved);
        }
    }

    /// <summary>
    /// Returns either an abort outcome or the fresh snapshot. The forward path builds its saved
    /// rollback state from that snapshot.
    /// </summary>
    private async Task<(NetworkRepairExecutionOutcome? Abort, NetworkSnapshot? Snapshot)>
        CheckProxyTargetNowAsync(NetworkRepairAction action, CancellationToken token)
    {
        NetworkSnapshot snapshot;
        try { snapshot = await _snapshots.CaptureAsync(new NetworkProbeOptions(), token); }
        catch (OperationCanceledException) { throw; }
        catch { return (new(NetworkRepairExecutorStatus.IdentityAmbiguous, "identity:snapshot-unavailable"), null); }

        var wi = snapshot.Proxy.WinInet;
        var winhttp = snapshot.Proxy.WinHttp;
        // Comparisons are ordinal and case-sensitive, so a value that differs from the plan only
        // in case counts as changed. Any code outside the three routed ones yields false and is
        // blocked.
        var unchanged = action.ActionCode switch
        {
            "REPAIR_PROXY_DISABLE_BROKEN_WININET" => wi.ProxyActive
                && string.Equals(wi.ProxyServer, action.PlannedProxyValue, StringComparison.Ordinal),
            "REPAIR_PAC_DISABLE_BROKEN" => string.Equals(wi.AutoConfigUrl, action.PlannedProxyValue, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(wi.AutoConfigUrl),
            "REPAIR_WINHTTP_RESET_BROKEN_PROXY" => winhttp.Mode == WinHttpProxyMode.Proxy
                && string.Equals(winhttp.Server, action.PlannedProxyValue, StringComparison.Ordinal),
            _ => false
        };
        if (!unchanged)
            return (NetworkRepairExecutor.SafetyBlock("safety:proxy-changed-since-plan"), null);
        // The WinINet policy flag blocks all three kinds, including the WinHTTP reset.
        if (wi.ManagedByPolicy)
            return (NetworkRepairExecutor.SafetyBlock("safety:proxy-policy-managed"), null);
        // DomainJoined must be exactly false; true, null, or an unreadable policy block.
        if (snapshot.DnsPolicy.ReadFailed || snapshot.DnsPolicy.DomainJoined != false)
            return (NetworkRepairExecutor.SafetyBlock("safety:domain-joined-or-unknown"), null);
        if (snapshot.Adapters.Any(a => a.IsUp && NetworkAdapterClassifier.Classify(a).IsTunnelOrVpnCandidate
                                       && a.IPv4Addresses.Any(ip => !ip.IsLinkLocal)))
            return (NetworkRepairExecutor.SafetyBlock("safety:vpn-active"), null);

        return (null, snapshot);
    }

    /// <summary>
    /// Each kind checks only the one control it changed. An unknown code never reads as changed, so
    /// a loop using it would run to its deadline.
    /// </summary>
    private static bool ProxyIsChanged(string actionCode, NetworkSnapshot snapshot) => actionCode switch
    {
        "REPAIR_PROXY_DISABLE_BROKEN_WININET" => !snapshot.Proxy.WinInet.ProxyActive,
        "REPAIR_PAC_DISABLE_BROKEN" => string.IsNullOrWhiteSpace(snapshot.Proxy.WinInet.AutoConfigUrl),
        "REPAIR_WINHTTP_RESET_BROKEN_PROXY" => snapshot.Proxy.WinHttp.Mode != WinHttpProxyMode.Proxy,
        _ => false
    };

    // Narrow per-action rollback. Every rollback reads a fresh snapshot; the restore writes ONLY
    // the one control this action changed, and only while that control is still in the state
    // this action left behind - never a guess.
    public async Task<NetworkRepairRollbackResult> RollbackProxyAsync(NetworkRepairAction action,
        ProxyRollbackState saved, CancellationToken cancellationToken)
    {
        // Without proxy primitives, nothing is read and both flags are false.
        if (_proxy is null) return new NetworkRepairRollbackResult(false, false, "rollback:not-supported");
        try
        {
            var snapshot = await ReadSnapshotAsync(cancellationToken);
            // Unreadable state ends the rollback with nothing written.
            if (snapshot == null) return new NetworkRepairRollbackResult(true, false, "rollback:state-unreadable");
            var wi = snapshot.Proxy.WinInet;
            var winhttp = snapshot.Proxy.WinHttp;

            // Shared by the pre-check and the verification loop. For the PAC only the URL is
            // compared; for the WinINet proxy and WinHTTP, the control must also be active or in
            // Proxy mode.
            bool IsOriginal(NetworkSnapshot s) => saved.Kind switch
            {
                ProxyRepairKind.WinInetProxy => s.Proxy.WinInet.ProxyActive
                    && string.Equals(s.Proxy.WinInet.ProxyServer, saved.ProxyServer, StringComparison.Ordinal),
                ProxyRepairKind.WinInetPac => string.Equals(s.Proxy.WinInet.AutoConfigUrl,
                    saved.AutoConfigUrl, StringComparison.Ordinal),
                _ => s.Proxy.WinHttp.Mode == WinHttpProxyMode.Proxy
                    && string.Equals(s.Proxy.WinHttp.Server, saved.WinHttpServer, StringComparison.Ordinal)
            };
            // An already-original control returns without a write, with the first flag false and
            // the second true.
            if (IsOriginal(snapshot))
                return new NetworkRepairRollbackResult(false, true, "rollback:already-original");

            // Touch only if this control still holds exactly what this action's forward write
            // produced; otherwise the user changed it since and must decide.
            Func<PrimitiveResult> undo;
            string description;
            switch (saved.Kind)
            {
                case ProxyRepairKind.WinInetProxy:
                    // Restore only when the proxy is inactive and its server string still equals
                    // the saved one. An active proxy or a different server reports a change by
                    // someone else.
                    if (wi.ProxyActive || !string.Equals(wi.ProxyServer, saved.ProxyServer, StringComparison.Ordinal))
                        return new NetworkRepairRollbackResult(false, false, "rollback:proxy-changed-by-someone-else");
                    // A null saved server is passed as an empty string.
                    undo = () => _proxy.EnableWinInetProxy(saved.ProxyServer ?? string.Empty);
                    description = "WinINet proxy back on";
                    break;
                case ProxyRepairKind.WinInetPac:
                    // The PAC URL must still be blank. RestoreWinInetPac takes no argument, so the
                    // URL is not supplied from the saved state.
                    if (!string.IsNullOrWhiteSpace(wi.AutoConfigUrl))
                        return new NetworkRepairRollbackResult(false, false, "rollback:pac-changed-by-someone-else");
                    undo = () => _proxy.RestoreWinInetPac();
                    description = "WinINet PAC back";
                    break;
                default:
                    // Any mode other than Proxy is treated as the direct state this action left
                    // behind.
                    if (winhttp.Mode == WinHttpProxyMode.Proxy)
                        return new NetworkRepairRollbackResult(false, false, "rollback:winhttp-changed-by-someone-else");
                    undo = () => _proxy.RestoreWinHttpProxy(saved.WinHttpServer ?? string.Empty, saved.WinHttpBypass);
                    description = "WinHTTP proxy back";
                    break;
            }

            // Uses the '|rollback' key and a None user token, as in the other rollbacks, with a 20
            // s default bound.
            var call = await CallAsync(action.TargetKey + "|rollback", description, undo, cancellationToken,
                                       CancellationToken.None, _callTimeoutOverride ?? TimeSpan.FromSeconds(20));
            if (call.Blocked) return new NetworkRepairRollbackResult(true, false, "rollback:previous-operation-pending");
            if (call.Result is not { } result) return new NetworkRepairRollbackResult(true, false, "rollback:call-timeout");
            if (!result.Success) return new NetworkRepairRollbackResult(true, false, "rollback:" + result.Detail);

            var deadline = DateTime.UtcNow + _serviceWait;
            while (true)
            {
                var snap = await ReadSnapshotAsync(cancellationToken);
                // The same IsOriginal test that skipped the write now confirms it; a failed read
                // keeps polling.
                if (snap != null && IsOriginal(snap))
                    return new NetworkRepairRollbackResult(true, true, "rollback:restored-verified;" + result.Detail);
                if (DateTime.UtcNow >= deadline)
                    return new NetworkRepairRollbackResult(true, false, "rollback:not-verified;" + result.Detail);
                await Task.Delay(_poll, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere after the guard, including during the write wait, reports
            // rollback:cancelled.
            return new NetworkRepairRollbackResult(true, false, "rollback:cancelled");
        }
    }
}
