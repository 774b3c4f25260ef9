/*
 * Moves one adapter's DNS from a planned manual server list to automatic, and can put the list
 * back. UseDhcpDnsAsync re-checks the target with CheckTargetNowAsync, passing the planned list so
 * the live manual servers must still equal it. It then saves a DnsRollbackState, makes the write
 * through CallAsync, flushes the resolver cache, and polls the adapter until its DNS no longer
 * reads as manual. RollbackAsync restores the saved list only while the adapter's DNS is still
 * automatic, flushes again, and verifies that the exact list came back. FlushAfterChangeAsync and
 * ReadAdapterAsync report failures as values rather than exceptions, except cancellation.
 */
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

// Switch the DNS servers of EXACTLY one adapter from a known manual list back to automatic
// (DHCP), with the manual list saved so the change can be rolled back.
public sealed partial class NetworkRepairExecutor
{
    private async Task<NetworkRepairExecutionOutcome> UseDhcpDnsAsync(NetworkRepairAction action,
                                                                      CancellationToken token, CancellationToken user)
    {
        // With an empty planned list, the re-check could only pass on an empty manual list and the
        // saved state would hold nothing to restore. The action is therefore refused up front.
        if (action.TargetInterfaceIndex is not { } index || string.IsNullOrEmpty(action.TargetInterfaceGuid)
            || action.PlannedManualDnsServers.Count == 0)
            return new(NetworkRepairExecutorStatus.NotSupported, "no-target-interface");

        var planned = new NetworkDhcpTarget(index, action.TargetInterfaceGuid!, action.AffectedInterface,
                                            action.TargetInterfaceDescription, action.TargetInterfaceMac);
        // Passing the planned list switches CheckTargetNowAsync to its DNS mode, which also blocks
        // on DNS policy and on an active VPN.
        var (abort, current, _) = await CheckTargetNowAsync(planned, token, action.PlannedManualDnsServers);
        if (abort != null) return abort;

        var target = planned with { Name = current!.Name };
        // Mode is fixed to Manual, which the re-check has just confirmed. ToArray copies the live
        // servers in order, and that order is what the rollback later compares against.
        var saved = new DnsRollbackState(current.InterfaceGuid, current.InterfaceIndex, current.Name,
                                         current.Description, current.MacAddress, DnsOrigin.Manual,
                                         current.Dns.ManualServers.ToArray(), current.DhcpV4.Enabled, DateTime.UtcNow);

        // The default bound for this call is 30 s, below the 45 s used for the DHCP renew and the
        // adapter enable.
        var callTimeout = _callTimeoutOverride ?? TimeSpan.FromSeconds(30);
        var call = await CallAsync(action.TargetKey, "DNS servers -> DHCP (one interface)",
                                   () => _system.SetDnsToDhcp(target), token, user, callTimeout);
        if (call.Blocked) return Blocked(action) with { DnsRollback = saved };
        // A call with no result may still land, so ConfigurationChanged is set and the saved list
        // travels with the outcome.
        if (call.Result is not { } result)
            return Unfinished(call, "call-timeout:" + (int)callTimeout.TotalSeconds + "s") with
                { DnsRollback = saved, ConfigurationChanged = true };
        if (!result.Success) return FromPrimitive(result) with { DnsRollback = saved };

        try
        {
            // The flush runs once, right after the write and before verification. Its label, such
            // as flush:ok or flush:unfinished, is appended to the Completed and TimedOut outcomes
            // below but not to the cancel path.
            var flushed = await FlushAfterChangeAsync(action, token, user);
            var deadline = DateTime.UtcNow + _dhcpWait;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var now = await ReadAdapterAsync(action.TargetInterfaceGuid!, token);
                // Any origin other than Manual counts as done; the exact automatic origin is not
                // checked.
                if (now != null && now.Dns.Origin != DnsOrigin.Manual)
                    return new(NetworkRepairExecutorStatus.Completed, result.Detail + ";dns-now-automatic;" + flushed,
                               DnsRollback: saved, ConfigurationChanged: true);
                if (DateTime.UtcNow >= deadline)
                    return new(NetworkRepairExecutorStatus.TimedOut,
                               result.Detail + ";dns-still-manual;timeout:" + (int)_dhcpWait.TotalSeconds + "s;" + flushed,
                               DnsRollback: saved, ConfigurationChanged: true);
                await Task.Delay(_poll, token);
            }
        }
        catch (OperationCanceledException)
        {
            // As with the adapter enable, the change already succeeded. Only the reason for
            // stopping differs: user cancel or overall timeout.
            return user.IsCancellationRequested
                ? new(NetworkRepairExecutorStatus.Cancelled, result.Detail + ";cancelled-after-change",
                      DnsRollback: saved, ConfigurationChanged: true)
                : new(NetworkRepairExecutorStatus.TimedOut,
                      result.Detail + ";timeout:" + (int)_dhcpWait.TotalSeconds + "s",
                      DnsRollback: saved, ConfigurationChanged: true);
        }
    }

    // Put the saved manual DNS servers back on the same adapter, only while it still uses
    // automatic DNS; a manual list that differs from the saved one is left to the user.
    public async Task<NetworkRepairRollbackResult> RollbackAsync(NetworkRepairAction action,
        DnsRollbackState saved, CancellationToken cancellationToken)
    {
        try
        {
            // Nothing is restored if the saved mode is not Manual or the list is empty. Both flags
            // come back false without reading the adapter.
            if (saved.Mode != DnsOrigin.Manual || saved.ManualServers.Count == 0)
                return new NetworkRepairRollbackResult(false, false, "rollback:nothing-saved-to-restore");

            var planned = new NetworkDhcpTarget(saved.InterfaceIndex, saved.InterfaceGuid, saved.Name,
                                                saved.Description, saved.MacAddress);
            // null covers both a GUID that is no longer present and a snapshot read that failed.
            var current = await ReadAdapterAsync(saved.InterfaceGuid, cancellationToken);
            if (current == null)
                return new NetworkRepairRollbackResult(true, false, "rollback:interface-not-found");

            // Unlike the adapter rollback, identity here requires IPv4 DHCP to be enabled on the
            // live adapter, matching the forward re-check.
            var check = NetworkRepairIdentity.Check(planned, new AdapterConfigView(
                current.InterfaceIndex, current.InterfaceGuid, current.DhcpV4.Enabled, current.MacAddress,
                current.Description), requireDhcpEnabled: true);
            if (check != IdentityCheckResult.Match)
                return new NetworkRepairRollbackResult(true, false, "rollback:identity:" + check);

            // A manual list that is already present is never overwritten. The same list, compared
            // order-sensitively and case-insensitively, counts as already original; a different
            // list is reported as changed by someone else.
            if (current.Dns.Origin == DnsOrigin.Manual)
            {
                var same = current.Dns.ManualServers.SequenceEqual(saved.ManualServers, StringComparer.OrdinalIgnoreCase);
                return new NetworkRepairRollbackResult(false, same,
                    same ? "rollback:already-original" : "rollback:dns-changed-by-someone-else");
            }

            var target = planned with { Name = current.Name };
            // Restores the saved list in saved order. The user token is None, so cancellation
            // comes only from cancellationToken.
            var call = await CallAsync(action.TargetKey + "|rollback", "DNS servers rollback (one interface)",
                                       () => _system.RestoreDnsServers(target, saved.ManualServers),
                                       cancellationToken, CancellationToken.None,
                                       _callTimeoutOverride ?? TimeSpan.FromSeconds(30));
            if (call.Blocked) return new NetworkRepairRollbackResult(true, false, "rollback:previous-operation-pending");
            if (call.Result is not { } result) return new NetworkRepairRollbackResult(true, false, "rollback:call-timeout");
            if (!result.Success) return new NetworkRepairRollbackResult(true, false, "rollback:" + result.Detail);

            // The flush's label is discarded here, so a failed or unfinished flush does not change
            // the rollback result.
            await FlushAfterChangeAsync(action with { ActionCode = "REPAIR_DNS_USE_DHCP" }, cancellationToken,
                                        CancellationToken.None);

            var deadline = DateTime.UtcNow + _dhcpWait;
            while (true)
            {
                var now = await ReadAdapterAsync(saved.InterfaceGuid, cancellationToken);
                // Verified only when the exact saved list reads back. With saved [A, B], a live
                // [B, A] keeps polling until the deadline and ends as not-verified.
                if (now != null && now.Dns.Origin == DnsOrigin.Manual
                    && now.Dns.ManualServers.SequenceEqual(saved.ManualServers, StringComparer.OrdinalIgnoreCase))
                    return new NetworkRepairRollbackResult(true, true, "rollback:restored-verified;" + result.Detail);
                if (DateTime.UtcNow >= deadline)
                    return new NetworkRepairRollbackResult(true, false, "rollback:not-verified;" + result.Detail);
                await Task.Delay(_poll, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            return new NetworkRepairRollbackResult(true, false, "rollback:cancelled");
        }
    }

    /// <summary>
    /// Runs under its own '|flush' key, separate from the write's key. No timeout is passed, so the
    /// default _callTimeout (15 s unless overridden) applies.
    /// </summary>
    private async Task<string> FlushAfterChangeAsync(NetworkRepairAction action, CancellationToken token,
                                                     CancellationToken user)
    {
        var call = await CallAsync(action.TargetKey + "|flush", "DnsFlushResolverCache",
                                   () => _system.FlushDnsCache(), token, user);
        if (call.Blocked) return "flush:blocked";
        if (call.Result is not { } result) return "flush:unfinished";
        // Always returns a label, never an outcome. The caller decides whether it appears in the
        // detail.
        return "flush:" + (result.Success ? "ok" : "failed:" + result.Detail);
    }

    /// <summary>
    /// Returns null both when the GUID is absent from the snapshot and when the capture fails for a
    /// reason other than cancellation. Callers treat an unreadable state like a missing adapter.
    /// </summary>
    private async Task<NetworkAdapterSnapshot?> ReadAdapterAsync(string guid, CancellationToken token)
    {
        try
        {
            var snapshot = await _snapshots.CaptureAsync(new NetworkProbeOptions(), token);
            return snapshot.Adapters.FirstOrDefault(
                a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid) == NetworkRepairIdentity.NormalizeGuid(guid));
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
