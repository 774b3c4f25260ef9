using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

// Finding-scoped write path: renew DHCP on EXACTLY one adapter the finding selected as safe,
// bounded to 45 s, then wait up to 25 s for a usable address. Manual/static addressing,
// manual DNS and any uncertainty produce a blocked outcome before the renew is ever called.
public sealed partial class NetworkRepairExecutor
{
    /// <summary>
    /// Renew has no rollback data: a DHCP renew leaves nothing to restore.
    /// </summary>
    private async Task<NetworkRepairExecutionOutcome> RenewDhcpAsync(NetworkRepairAction action,
                                                                     CancellationToken token, CancellationToken user)
    {
        // Without both index and GUID the target cannot be re-identified, so nothing is attempted.
        if (action.TargetInterfaceIndex is not { } index || string.IsNullOrEmpty(action.TargetInterfaceGuid))
            return new(NetworkRepairExecutorStatus.NotSupported, "no-target-interface");

        var planned = new NetworkDhcpTarget(index, action.TargetInterfaceGuid!, action.AffectedInterface,
                                            action.TargetInterfaceDescription, action.TargetInterfaceMac);
        // A null manual DNS list selects the renew rules, under which manual DNS blocks the renew.
        var (abort, current, _) = await CheckTargetNowAsync(planned, token, null);
        if (abort != null) return abort;

        // Confirmed target, with the name the adapter has now.
        var target = planned with { Name = current!.Name };

        var callTimeout = _callTimeoutOverride ?? TimeSpan.FromSeconds(45);
        var call = await CallAsync(action.TargetKey, "ipconfig /renew",
                                   () => _system.RenewDhcpLease(target), token, user, callTimeout);
        // A timeout or failure here reports no rollback and no ConfigurationChanged, unlike the
        // adapter, DNS and proxy paths.
        if (call.Blocked) return Blocked(action);
        if (call.Result is not { } result)
            return Unfinished(call, "call-timeout:" + (int)callTimeout.TotalSeconds + "s");
        if (!result.Success) return FromPrimitive(result);

        var deadline = DateTime.UtcNow + _dhcpWait;
        while (true)
        {
            // A cancel inside this loop is not caught here; it reaches ExecuteAsync, which reports
            // Cancelled or TimedOut.
            token.ThrowIfCancellationRequested();
            if (await HasUsableAddressAsync(action.TargetInterfaceGuid, token))
            {
                // The cache flush only runs for the DNS-unavailable finding, and only after an
                // address was obtained; its result is appended, never decisive.
                var flushed = action.ReasonFindingCode == "NET_DNS_UNAVAILABLE"
                    ? ";" + await FlushAfterChangeAsync(action, token, user) : string.Empty;
                return new(NetworkRepairExecutorStatus.Completed, result.Detail + ";address-obtained" + flushed);
            }
            if (DateTime.UtcNow >= deadline)
                return new(NetworkRepairExecutorStatus.TimedOut,
                           result.Detail + ";timeout:" + (int)_dhcpWait.TotalSeconds + "s");
            await Task.Delay(_poll, token);
        }
    }

    /// <summary>
    /// Any probe failure reads as no address yet so the poll keeps going until the deadline; only
    /// cancellation escapes.
    /// </summary>
    private async Task<bool> HasUsableAddressAsync(string guid, CancellationToken token)
    {
        try
        {
            var snapshot = await _snapshots.CaptureAsync(new NetworkProbeOptions(), token);
            var adapter = snapshot.Adapters.FirstOrDefault(
                a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid) == NetworkRepairIdentity.NormalizeGuid(guid));
            return adapter != null && adapter.IPv4Addresses.Any(a => !a.IsLinkLocal);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    // Re-check the selected target NOW, right before the write: fresh snapshot, GUID lookup,
    // identity with DHCP enabled, fresh classification, link up, no manual address.
    // plannedManualDns is null for DHCP renew, where manual DNS blocks the renew. For the DNS
    // change it is the planned server list: the live manual servers must still equal it exactly,
    // and DNS policy (or an unreadable policy) and an active VPN block as well.
    private async Task<(NetworkRepairExecutionOutcome? Abort, NetworkAdapterSnapshot? Adapter, NetworkSnapshot? Snapshot)>
        CheckTargetNowAsync(NetworkDhcpTarget planned, CancellationToken token,
                            IReadOnlyList<string>? plannedManualDns)
    {
        // Unlike ReadSnapshotAsync, a failed capture here aborts with IdentityAmbiguous instead of
        // a null snapshot.
        NetworkSnapshot snapshot;
        try { snapshot = await _snapshots.CaptureAsync(new NetworkProbeOptions(), token); }
        catch (OperationCanceledException) { throw; }
        catch { return (new(NetworkRepairExecutorStatus.IdentityAmbiguous, "identity:snapshot-unavailable"), null, null); }

        var current = snapshot.Adapters.FirstOrDefault(
            a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)
                 == NetworkRepairIdentity.NormalizeGuid(planned.InterfaceGuid));
        if (current == null)
            return (new(NetworkRepairExecutorStatus.IdentityMismatch, "identity:guid-not-found"), null, null);

        var view = new AdapterConfigView(current.InterfaceIndex, current.InterfaceGuid,
                                         current.DhcpV4.Enabled, current.MacAddress, current.Description);
        var check = NetworkRepairIdentity.Check(planned, view, requireDhcpEnabled: true);
        // DHCP switched off since the plan is a safety change, not an identity mismatch, and gets
        // its own detail.
        if (check == IdentityCheckResult.DhcpNotEnabled)
            return (new(NetworkRepairExecutorStatus.SafetyChanged, "safety:dhcp-no-longer-enabled"), null, null);
        if (check != IdentityCheckResult.Match)
            return (new(NetworkRepairExecutorStatus.IdentityMismatch, "identity:" + check), null, null);
        var cls = NetworkAdapterClassifier.Classify(current);
        // Renew and DNS accept Ethernet or Wi-Fi and any confidence except Low; the adapter enable
        // re-check demands High and Ethernet only.
        if (!cls.IsPhysical || cls.IsVirtual || cls.IsTunnelOrVpnCandidate
            || cls.Confidence == NetworkConfidence.Low
            || current.Kind is not (AdapterKind.Ethernet or AdapterKind.Wireless))
            return (NetworkRepairExecutor.SafetyBlock("safety:classification-changed"), null, null);
        if (!current.IsUp || current.AdminStatus == AdapterAdminState.Disabled)
            return (NetworkRepairExecutor.SafetyBlock("safety:interface-not-up"), null, null);
        if (current.IPv4Addresses.Any(a => a.Origin == IpAddressOrigin.Manual))
            return (NetworkRepairExecutor.SafetyBlock("safety:manual-address"), null, null);
        // The renew branch returns before the DNS policy and VPN checks, which apply only to the
        // DNS change.
        if (plannedManualDns == null)
        {
            if (current.Dns.Origin == DnsOrigin.Manual)
                return (NetworkRepairExecutor.SafetyBlock("safety:manual-dns"), null, null);
            return (null, current, snapshot);
        }
        // The live list must equal the plan in order; case is ignored, so a reordered but
        // identical set still blocks.
        if (current.Dns.Origin != DnsOrigin.Manual
            || !current.Dns.ManualServers.SequenceEqual(plannedManualDns, StringComparer.OrdinalIgnoreCase))
            return (NetworkRepairExecutor.SafetyBlock("safety:manual-dns-differs-from-plan"), null, null);
        if (snapshot.DnsPolicy.ReadFailed || snapshot.DnsPolicy.AnyPolicy)
            return (NetworkRepairExecutor.SafetyBlock("safety:dns-policy-or-unknown"), null, null);
        if (snapshot.Adapters.Any(a => a.IsUp && NetworkAdapterClassifier.Classify(a).IsTunnelOrVpnCandidate
                                       && a.IPv4Addresses.Any(ip => !ip.IsLinkLocal)))
            return (NetworkRepairExecutor.SafetyBlock("safety:vpn-active"), null, null);

        return (null, current, snapshot);
    }

    // Bound for the live end-to-end check of a proxy or PAC endpoint.
    private static readonly TimeSpan ProxyLiveTimeout = TimeSpan.FromSeconds(4);

    // A re-check found the situation changed since the plan; nothing was written.
    internal static NetworkRepairExecutionOutcome SafetyBlock(string detail)
        => new(NetworkRepairExecutorStatus.SafetyChanged, detail);

    // The same blocked outcome for the adapter enable re-check.
    internal static NetworkRepairExecutionOutcome AdapterSafetyBlock(string detail)
        => new(NetworkRepairExecutorStatus.SafetyChanged, detail);
}
