/*
 * Enables one down wired adapter and can later disable it again. EnableAdapterAsync first
 * re-checks the live adapter through CheckAdapterNowAsync. It then records an
 * AdapterRollbackState, runs the enable primitive through CallAsync under the pending registry,
 * and polls fresh snapshots until the adapter reads back as up or the wait ends. Every outcome
 * after the re-check carries the saved state. RollbackAdapterAsync uses that state to find the
 * same adapter by GUID, re-check its identity, and disable it only when AdapterStateCurable says
 * it is not already disabled. Each wait is bounded, and cancellation is mapped to a reported
 * outcome instead of an exception.
 */
using System.Net.NetworkInformation;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

// Write path for a wired link that is down: enable EXACTLY one adapter, the one the finding
// selected. Same contract as DHCP renew: re-check the target NOW, one interface only, 45 s, then
// wait up to 25 s for the adapter to read back as up, and report whether it also got a usable address.
public sealed partial class NetworkRepairExecutor
{
    /// <summary>
    /// token is the overall token, which fires on user cancellation or on the action timeout. user
    /// is the caller's own token. After the write has been made, user is checked only to tell a
    /// user cancel apart from a timeout.
    /// </summary>
    private async Task<NetworkRepairExecutionOutcome> EnableAdapterAsync(NetworkRepairAction action,
        CancellationToken token, CancellationToken user)
    {
        // All three are needed before anything is read. Without the adapter primitives there is
        // nothing to call, and the index and GUID form the identity that both the re-check and the
        // rollback match against.
        if (_adapter == null || action.TargetInterfaceIndex is not { } index
            || string.IsNullOrEmpty(action.TargetInterfaceGuid))
            return new(NetworkRepairExecutorStatus.NotSupported, "no-target-adapter");

        var planned = new NetworkDhcpTarget(index, action.TargetInterfaceGuid!, action.AffectedInterface,
                                            action.TargetInterfaceDescription, action.TargetInterfaceMac);
        // The re-check returns either an abort outcome or the live adapter. An abort is passed
        // back unchanged with nothing written; current is non-null whenever abort is null.
        var (abort, current, _) = await CheckAdapterNowAsync(planned, action.PlannedAdapterState!, token);
        if (abort != null) return abort;
        // The write uses the adapter's current name, while the index, GUID, description and MAC
        // stay as planned. This way a renamed adapter is still addressed.
        var target = planned with { Name = current!.Name };
        // Captured before the write from the live adapter, so the rollback can later find and
        // identity-check the same device.
        var saved = new AdapterRollbackState(current.InterfaceGuid, current.InterfaceIndex, current.Name,
                                             current.Description, current.MacAddress, DateTime.UtcNow);

        // 45 s, unless the constructor was given a call timeout, which replaces this per-action
        // default.
        var callTimeout = _callTimeoutOverride ?? TimeSpan.FromSeconds(45);
        var call = await CallAsync(action.TargetKey, "Adapter enable (one adapter)",
                                   () => _adapter.EnableAdapter(target), token, user, callTimeout);
        // Another operation holds this target key, so the enable was not started; the saved state
        // is still attached to the outcome.
        if (call.Blocked) return Blocked(action) with { AdapterRollback = saved };
        // No result means the call outlived its bound or was cancelled. ConfigurationChanged is
        // set because the enable may still land after this outcome is returned.
        if (call.Result is not { } result)
            return Unfinished(call, "call-timeout:" + (int)callTimeout.TotalSeconds + "s") with
                { AdapterRollback = saved, ConfigurationChanged = true };
        // The primitive reported failure, and FromPrimitive maps its code to a status; nothing was
        // verified as written.
        if (!result.Success) return FromPrimitive(result) with { AdapterRollback = saved };

        try
        {
            // With the default 25 s wait and 2 s poll, this takes roughly a dozen snapshots before
            // giving up.
            var deadline = DateTime.UtcNow + _dhcpWait;
            // Once any read shows the adapter up, not disabled and without a device error, this
            // stays true. A deadline reached while still waiting for an address then reports
            // Completed with no-address-yet instead of TimedOut.
            var adapterReadBack = false;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var snapshot = await ReadSnapshotAsync(token);
                // GUIDs are normalized on both sides before comparison. A failed snapshot read
                // gives null and simply counts as not up yet.
                var now = snapshot?.Adapters.FirstOrDefault(
                    a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)
                         == NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
                if (now != null && now.IsUp && now.AdminStatus != AdapterAdminState.Disabled
                    && (now.DeviceErrorCode is null or 0))
                {
                    adapterReadBack = true;
                    // Unlike the other checks in these files, this tests IpAddresses rather than
                    // IPv4Addresses; any address that is not link-local counts as obtained.
                    if (now.IpAddresses.Any(a => !a.IsLinkLocal))
                        return new(NetworkRepairExecutorStatus.Completed,
                                   result.Detail + ";adapter-enabled-and-up;address-obtained",
                                   ConfigurationChanged: true, AdapterRollback: saved);
                }
                // The deadline is tested after the read, so a final snapshot is taken even when
                // the previous delay crossed the deadline.
                if (DateTime.UtcNow >= deadline)
                    return adapterReadBack
                        ? new(NetworkRepairExecutorStatus.Completed,
                              result.Detail + ";adapter-enabled-and-up;no-address-yet",
                              ConfigurationChanged: true, AdapterRollback: saved)
                        : new(NetworkRepairExecutorStatus.TimedOut,
                              result.Detail + ";adapter-not-up;timeout:" + (int)_dhcpWait.TotalSeconds + "s",
                              ConfigurationChanged: true, AdapterRollback: saved);
                // The delay observes token, so a cancel during the pause lands in the catch below
                // rather than escaping.
                await Task.Delay(_poll, token);
            }
        }
        catch (OperationCanceledException)
        {
            // token is linked to user, so a cancellation here is either the user's (Cancelled) or
            // the overall action timeout (TimedOut). Both keep ConfigurationChanged and the saved
            // state, because the enable call already succeeded.
            return user.IsCancellationRequested
                ? new(NetworkRepairExecutorStatus.Cancelled, result.Detail + ";cancelled-after-change",
                      ConfigurationChanged: true, AdapterRollback: saved)
                : new(NetworkRepairExecutorStatus.TimedOut,
                      result.Detail + ";timeout:" + (int)_dhcpWait.TotalSeconds + "s",
                      ConfigurationChanged: true, AdapterRollback: saved);
        }
    }

    // Re-check the adapter NOW: identity, a physical wired adapter still in the planned state and
    // down, no other working connection, not domain-joined (or unknown) and no active VPN.
    private async Task<(NetworkRepairExecutionOutcome? Abort, NetworkAdapterSnapshot? Adapter, NetworkSnapshot? Snapshot)>
        CheckAdapterNowAsync(NetworkDhcpTarget planned, string plannedState, CancellationToken token)
    {
        // This is a fresh snapshot, not the one the plan was built from. ReadSnapshotAsync gives
        // null on any failure other than cancellation, which is reported as ambiguous identity.
        var snapshot = await ReadSnapshotAsync(token);
        if (snapshot == null)
            return (new(NetworkRepairExecutorStatus.IdentityAmbiguous, "identity:snapshot-unavailable"), null, null);

        var current = snapshot.Adapters.FirstOrDefault(
            a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)
                 == NetworkRepairIdentity.NormalizeGuid(planned.InterfaceGuid));
        if (current == null)
            return (new(NetworkRepairExecutorStatus.IdentityMismatch, "identity:guid-not-found"), null, null);

        // Only the live index, GUID, MAC and description are handed to the identity check. DHCP is
        // passed as null and not required.
        var check = NetworkRepairIdentity.Check(planned, new AdapterConfigView(
            current.InterfaceIndex, current.InterfaceGuid, null, current.MacAddress, current.Description),
            requireDhcpEnabled: false);
        if (check != IdentityCheckResult.Match)
            return (new(NetworkRepairExecutorStatus.IdentityMismatch, "identity:" + check), null, null);

        // This is stricter than the DHCP re-check, which only rejects Low confidence and also
        // allows wireless. Here confidence must be exactly High and the kind must be Ethernet.
        var cls = NetworkAdapterClassifier.Classify(current);
        if (!cls.IsPhysical || cls.IsVirtual || cls.IsTunnelOrVpnCandidate
            || cls.Confidence != NetworkConfidence.High || current.Kind != AdapterKind.Ethernet)
            return (NetworkRepairExecutor.AdapterSafetyBlock("safety:classification-changed"), null, null);
        // The planner's state string must still equal the planned one, and the adapter must still
        // be down. An adapter that came up on its own is blocked rather than written to.
        if (NetworkRepairPlanner.AdapterState(current) != plannedState || current.IsUp)
            return (NetworkRepairExecutor.AdapterSafetyBlock("safety:adapter-state-changed"), null, null);
        // Any up, non-loopback physical adapter with a non-link-local IPv4 address means another
        // connection already works. The target itself cannot match here, since it was just
        // confirmed down.
        if (snapshot.Adapters.Any(a => a.IsUp && !a.IsLoopback && NetworkAdapterClassifier.Classify(a).IsPhysical
                                       && a.IPv4Addresses.Any(ip => !ip.IsLinkLocal)))
            return (NetworkRepairExecutor.AdapterSafetyBlock("safety:another-connection-works"), null, null);
        // DomainJoined must be exactly false. True, null, or an unreadable policy all block.
        if (snapshot.DnsPolicy.ReadFailed || snapshot.DnsPolicy.DomainJoined != false)
            return (NetworkRepairExecutor.AdapterSafetyBlock("safety:domain-joined-or-unknown"), null, null);
        // An up tunnel or VPN candidate holding a usable IPv4 address blocks, whatever its
        // physical classification.
        if (snapshot.Adapters.Any(a => a.IsUp && NetworkAdapterClassifier.Classify(a).IsTunnelOrVpnCandidate
                                       && a.IPv4Addresses.Any(ip => !ip.IsLinkLocal)))
            return (NetworkRepairExecutor.AdapterSafetyBlock("safety:vpn-active"), null, null);

        // The snapshot is returned as well, but EnableAdapterAsync discards it.
        return (null, current, snapshot);
    }

    // Administratively disabled, or device error 22 (disabled in the device manager), is the
    // disabled state the adapter rollback restores.
    internal static bool AdapterStateCurable(NetworkAdapterSnapshot adapter)
        => adapter.AdminStatus == AdapterAdminState.Disabled || adapter.DeviceErrorCode == 22;

    // Read back the truth: if the adapter is already disabled NOW nothing changes; otherwise
    // disable it again to its pre-enable state.
    public async Task<NetworkRepairRollbackResult> RollbackAdapterAsync(NetworkRepairAction action,
        AdapterRollbackState saved, CancellationToken cancellationToken)
    {
        // Without adapter primitives, the rollback reports not-supported with both flags false and
        // reads nothing.
        if (_adapter == null)
            return new NetworkRepairRollbackResult(false, false, "rollback:not-supported");
        try
        {
            // A failed read gives a null snapshot, which falls through to adapter-not-found below.
            var snapshot = await ReadSnapshotAsync(cancellationToken);
            var current = snapshot?.Adapters.FirstOrDefault(
                a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)
                     == NetworkRepairIdentity.NormalizeGuid(saved.InterfaceGuid));
            if (current == null)
                return new NetworkRepairRollbackResult(true, false, "rollback:adapter-not-found");

            // Rebuilt from the saved state, so the same identity check as the forward path applies
            // to the adapter found now.
            var planned = new NetworkDhcpTarget(saved.InterfaceIndex, saved.InterfaceGuid, saved.Name,
                                                saved.Description, saved.MacAddress);
            var check = NetworkRepairIdentity.Check(planned, new AdapterConfigView(
                current.InterfaceIndex, current.InterfaceGuid, null, current.MacAddress, current.Description),
                requireDhcpEnabled: false);
            if (check != IdentityCheckResult.Match)
                return new NetworkRepairRollbackResult(true, false, "rollback:identity:" + check);

            // An adapter that is already disabled, by admin state or error 22, counts as restored
            // with nothing written. It is the only result here with the first flag false and the
            // second true.
            if (NetworkRepairExecutor.AdapterStateCurable(current))
                return new NetworkRepairRollbackResult(false, true, "rollback:already-original");

            // The '|rollback' suffix gives the undo its own pending key. CancellationToken.None as
            // the user token means a cancel is never reported as a user cancellation.
            var call = await CallAsync(action.TargetKey + "|rollback", "Adapter disable again (one adapter)",
                                       () => _adapter.DisableAdapterAgain(planned with { Name = current.Name }),
                                       cancellationToken, CancellationToken.None,
                                       _callTimeoutOverride ?? TimeSpan.FromSeconds(45));
            if (call.Blocked) return new NetworkRepairRollbackResult(true, false, "rollback:previous-operation-pending");
            if (call.Result is not { } result) return new NetworkRepairRollbackResult(true, false, "rollback:call-timeout");
            if (!result.Success) return new NetworkRepairRollbackResult(true, false, "rollback:" + result.Detail);

            // Verification waits on _serviceWait (20 s default), not the 25 s wait used after the
            // enable.
            var deadline = DateTime.UtcNow + _serviceWait;
            while (true)
            {
                var snap = await ReadSnapshotAsync(cancellationToken);
                var now = snap?.Adapters.FirstOrDefault(
                    a => NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid)
                         == NetworkRepairIdentity.NormalizeGuid(saved.InterfaceGuid));
                // Success requires reading the adapter back as disabled. The second flag is true
                // only here and in the already-original case.
                if (now != null && NetworkRepairExecutor.AdapterStateCurable(now))
                    return new NetworkRepairRollbackResult(true, true, "rollback:restored-verified;" + result.Detail);
                if (DateTime.UtcNow >= deadline)
                    return new NetworkRepairRollbackResult(true, false, "rollback:not-verified;" + result.Detail);
                await Task.Delay(_poll, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any await inside the try, including the verification loop, ends as
            // rollback:cancelled with the first flag true.
            return new NetworkRepairRollbackResult(true, false, "rollback:cancelled");
        }
    }
}
