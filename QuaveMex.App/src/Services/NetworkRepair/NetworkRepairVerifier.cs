using System.Net.Sockets;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Decides a repair's outcome from a before/after pair of fresh diagnoses, per the action's
/// VERIFICATION CONTRACT. Pure and testable; it never runs a command and never re-diagnoses -
/// the caller supplies the two already-refreshed measurements. Evidence is consumed as READ-ONLY projections.
///
/// RESOLVED is reserved for contracts met. IMPROVED is a partial symptom change. Escalation is
/// never decided here.
/// </summary>
public static class NetworkRepairVerifier
{
    /// <summary>How a contract's post-conditions were judged, strictly distinguished so a
    /// symptom change alone (Partial) is never treated as success (Met).</summary>
    private enum Contract { NotMet, Partial, Met }

    /// <summary>
    /// Findings that represent the SAME connectivity check failing at a different LAYER than before
    /// - a transition between two manifestations of one problem rather than a new one. The verifier
    /// never treats these as newly introduced. Codes OUTSIDE this set still count as new problems,
    /// unless they are excused for the action at hand.
    /// </summary>
    private static readonly HashSet<string> ConnectivityLevel = new()
    {
        "NET_EXTERNAL_UNAVAILABLE", "NET_ROUTER_OR_ISP_SUSPECTED", "NET_GATEWAY_UNREACHABLE",
        "NET_HTTPS_FAILED", "NET_TLS_ERROR", "NET_NCSI_FAILURE", "NET_CAPTIVE_PORTAL_SUSPECTED",
        "NET_DNS_UNAVAILABLE", "NET_DNS_RESOLUTION_FAILED", "NET_PROXY_SUSPECTED",
    };

    /// <summary>
    /// Returns the distinct codes present after but not before, minus the connectivity-level set,
    /// NET_UNKNOWN and any codes excused for this action; with no action and no lease, only the
    /// fixed set is excused.
    /// </summary>
    private static List<string> NewProblems(NetworkDiagnosticReport before, NetworkDiagnosticReport after, NetworkRepairAction? action = null, bool addressObtained = false)
    {
        // Distinct (a duplicate code must not double-count a new problem), then drop the overlay
        // and the unknown code.
        var excluded = new HashSet<string>(ConnectivityLevel) { "NET_UNKNOWN" };
        // A renew that obtained a lease reached the outcome it was asked for, so a missing default
        // route straight after it must not turn a successful renew into "new problems".
        if (action?.ActionCode == "REPAIR_DHCP_RENEW" && addressObtained)
        {
            // Only the route finding is excused here; a renew that gave no valid address is still
            // judged on every other new code.
            excluded.Add("NET_NO_DEFAULT_ROUTE");
        }
        // A correctly re-enabled or restarted adapter takes a few seconds to come up and receive a
        // lease; missing address and route findings are its normal transient state, not new problems.
        string? actionCode = action?.ActionCode;
        // These two actions also excuse APIPA and no-address findings, because the adapter may be
        // between enable and lease when re-diagnosed.
        if (actionCode == "REPAIR_ADAPTER_ENABLE" || actionCode == "DEEP_ADAPTER_RESTART")
        {
            excluded.Add("NET_NO_DEFAULT_ROUTE");
            excluded.Add("NET_IPV4_APIPA");
            excluded.Add("NET_IPV4_NO_ADDRESS");
        }
        // Codes in before are removed after filtering, so a problem that was already there is
        // never new, even if it now appears twice.
        return after.Problems.Select(f => f.Code).Where(c => !excluded.Contains(c)).Distinct()
            .Except(before.Problems.Select(f => f.Code)).ToList();
    }

    public static NetworkRepairVerificationResult Verify(
        NetworkRepairAction action, NetworkDiagnosticReport before, NetworkDiagnosticReport after)
    {
        var codesBefore = Codes(before);
        var codesAfter = Codes(after);
        bool targetBefore = HasTarget(before, action);
        bool targetAfter = HasTarget(after, action);
        var notes = new List<string>();

        var contract = Evaluate(action, before, after, targetAfter, notes);
        // The "address-obtained" note is written by Evaluate, so Evaluate must run first or a
        // successful renew would report a missing route as a new problem.
        var newProblems = NewProblems(before, after, action, notes.Contains("address-obtained"));

        // An inconclusive re-diagnosis never resolves by itself.
        // FAIL CLOSED: an Unknown health is never OK, whatever else happens to be true.
        NetworkRepairOutcome outcome;
        // Checked first so that no contract result, new problem or connectivity change can turn an
        // Unknown health into another outcome.
        if (after.Health == NetworkHealth.Unknown)
        {
            outcome = NetworkRepairOutcome.Inconclusive; notes.Add("re-diagnosis-unknown");
        }
        else if (newProblems.Count > 0 || Rank(after.Internet) < Rank(before.Internet))
        {
            // A new problem outside the excused codes OR a connectivity level that got worse:
            // either one is Worse regardless of target.
            outcome = NetworkRepairOutcome.Worse;
            // Both notes can be added together when a new problem and a drop in connectivity occur
            // at once.
            if (newProblems.Count > 0) notes.Add("new-problems");
            if (Rank(after.Internet) < Rank(before.Internet)) notes.Add("internet-degraded");
        }
        else if (contract == Contract.Met)
        {
            // Resolved needs a Met contract and, from the earlier branch, no new problem and no
            // drop in connectivity.
            outcome = NetworkRepairOutcome.Resolved;
        }
        else if (contract == Contract.Partial || Rank(after.Internet) > Rank(before.Internet))
        {
            // A rise in connectivity alone counts as Improved even when the contract was NotMet,
            // e.g. Limited (2) to Available (3).
            outcome = NetworkRepairOutcome.Improved;
            if (Rank(after.Internet) > Rank(before.Internet)) notes.Add("internet-improved");
        }
        else
        {
            // No improvement: the repair demonstrably did not fix it - record that as what it is,
            // a still-present problem (never Resolved, never Worse).
            outcome = NetworkRepairOutcome.StillPresent;
            // Reached when the contract is NotMet and connectivity is unchanged.
            notes.Add("target-finding-remains");
        }

        return new NetworkRepairVerificationResult
        {
            RepairOutcome = outcome,
            TargetFindingBefore = targetBefore,
            TargetFindingAfter = targetAfter,
            FindingCodesBefore = codesBefore,
            FindingCodesAfter = codesAfter,
            NewProblemCodes = newProblems,
            HealthBefore = before.Health,
            HealthAfter = after.Health,
            InternetBefore = before.Internet,
            InternetAfter = after.Internet,
            Notes = notes,
        };
    }

    /// <summary>
    /// The whole run: the diagnosis before the first change against the one after the last. A
    /// code counts as new only when no executed action excuses it; Resolved needs every action's
    /// target finding gone.
    /// </summary>
    public static NetworkRepairVerificationResult Compare(
        NetworkDiagnosticReport before, NetworkDiagnosticReport after, IEnumerable<NetworkRepairAction> executed)
    {
        var actions = executed.ToList();
        var newProblems = actions.Count == 0
            ? NewProblems(before, after)
            : actions.Select(a => (IEnumerable<string>)Verify(a, before, after).NewProblemCodes).Aggregate((x, y) => x.Intersect(y)).ToList();
        bool targetBefore = actions.Any(a => HasTarget(before, a));
        bool targetAfter = actions.Any(a => HasTarget(after, a));
        var notes = new List<string>();

        NetworkRepairOutcome outcome;
        if (after.Health == NetworkHealth.Unknown)
        {
            outcome = NetworkRepairOutcome.Inconclusive; notes.Add("re-diagnosis-unknown");
        }
        else if (newProblems.Count > 0 || Rank(after.Internet) < Rank(before.Internet))
        {
            outcome = NetworkRepairOutcome.Worse;
            if (newProblems.Count > 0) notes.Add("new-problems");
            if (Rank(after.Internet) < Rank(before.Internet)) notes.Add("internet-degraded");
        }
        else if (actions.Count > 0 && !targetAfter)
        {
            outcome = NetworkRepairOutcome.Resolved;
        }
        else if (Rank(after.Internet) > Rank(before.Internet) || actions.Any(a => HasTarget(before, a) && !HasTarget(after, a)))
        {
            outcome = NetworkRepairOutcome.Improved;
            if (Rank(after.Internet) > Rank(before.Internet)) notes.Add("internet-improved");
        }
        else
        {
            outcome = NetworkRepairOutcome.StillPresent;
            notes.Add("target-finding-remains");
        }

        return new NetworkRepairVerificationResult
        {
            RepairOutcome = outcome,
            TargetFindingBefore = targetBefore,
            TargetFindingAfter = targetAfter,
            FindingCodesBefore = Codes(before),
            FindingCodesAfter = Codes(after),
            NewProblemCodes = newProblems,
            HealthBefore = before.Health,
            HealthAfter = after.Health,
            InternetBefore = before.Internet,
            InternetAfter = after.Internet,
            Notes = notes,
        };
    }

    private static Contract Evaluate(NetworkRepairAction action, NetworkDiagnosticReport before,
        NetworkDiagnosticReport after, bool targetAfter, List<string> notes)
    {
        // Every contract requires targetAfter to be false, so Met always means the finding that
        // triggered the action is gone.
        switch (action.ActionCode)
        {
            // ---- DNS ----------------------------------------------------------------
            case "REPAIR_DNS_FLUSH_CACHE":
            {
                bool dnsOk = SystemDnsSucceeds(after);
                // The failure note is only added when the finding cleared; a still-present finding
                // returns NotMet without a note.
                if (!targetAfter && dnsOk) { notes.Add("system-dns-resolves"); return Contract.Met; }
                if (!targetAfter) notes.Add("success-contract-not-met:system-dns-does-not-resolve");
                return Contract.NotMet;
            }
            case "REPAIR_DNS_USE_DHCP":
            {
                // GUIDs are normalized on both sides before comparing, so format differences
                // between snapshot and action do not hide the adapter.
                var adapter = after.Snapshot.Adapters.FirstOrDefault(a =>
                    NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid) == NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
                // True when the adapter is found and its DNS origin is no longer Manual; a missing
                // adapter counts as still manual.
                bool dnsNowAutomatic = adapter is not null && adapter.Dns.Origin != DnsOrigin.Manual;
                bool dnsOk = SystemDnsSucceeds(after);
                if (dnsNowAutomatic) notes.Add("dns-now-automatic");
                if (dnsOk) notes.Add("system-dns-resolves");
                if (dnsNowAutomatic && !targetAfter && dnsOk) return Contract.Met;
                notes.Add(!dnsNowAutomatic ? "success-contract-not-met:dns-still-manual"
                     : !dnsOk ? "success-contract-not-met:system-dns-does-not-resolve"
                     : "success-contract-not-met:dns-finding-remains");
                return Contract.NotMet;
            }

            // ---- DHCP ---------------------------------------------------------------
            case "REPAIR_DHCP_RENEW" when action.ReasonFindingCode == "NET_DNS_UNAVAILABLE":
            {
                // The target is the SYSTEM resolver being unavailable, so the success contract is
                // that the SYSTEM PATH now resolves.
                bool dnsOk = SystemDnsSucceeds(after);
                if (dnsOk) notes.Add("system-dns-resolves");
                if (!targetAfter && dnsOk) return Contract.Met;
                notes.Add("success-contract-not-met:dns-still-unavailable");
                return Contract.NotMet;
            }
            case "REPAIR_DHCP_RENEW":
            {
                // The GUID is normalized on both sides, as in the DNS and adapter cases.
                var adapter = after.Snapshot.Adapters.FirstOrDefault(a =>
                    NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid) == NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
                bool hasAddress = adapter is not null && adapter.IPv4Addresses.Any(a => !a.IsLinkLocal);
                // The default route must be IPv4 and on the same interface index as the target
                // adapter; a default route on another adapter does not count.
                bool hasRoute = adapter is not null && after.Snapshot.Routes.Any(r =>
                    r.IsDefault && r.Family == AddressFamily.InterNetwork && r.InterfaceIndex == adapter.InterfaceIndex);
                if (hasAddress) notes.Add("address-obtained");
                if (hasRoute) notes.Add("default-route-present");
                if (!targetAfter && hasAddress && hasRoute) return Contract.Met;
                // A valid address but still no default route: observable progress, but the named
                // end state (route) was not reached.
                if (!hasRoute && hasAddress) notes.Add("success-contract-not-met:default-route-missing");
                else if (!hasAddress) notes.Add("success-contract-not-met:no-valid-address");
                // An address without a route is Partial, so the outcome becomes Improved rather
                // than StillPresent.
                return hasAddress ? Contract.Partial : Contract.NotMet;
            }

            // ---- PROXY --------------------------------------------------------------
            case "REPAIR_PROXY_DISABLE_BROKEN_WININET":
            {
                bool proxyOff = !after.Snapshot.Proxy.WinInet.ProxyActive;
                bool httpsOk = DirectHttpsWorks(after);
                if (proxyOff) notes.Add("proxy-now-off");
                if (httpsOk) notes.Add("direct-https-works");
                if (proxyOff && !targetAfter && httpsOk) return Contract.Met;
                notes.Add(!proxyOff ? "success-contract-not-met:proxy-still-enabled"
                     : !httpsOk ? "success-contract-not-met:https-does-not-work"
                     : "success-contract-not-met:proxy-finding-remains");
                // Turning the proxy off is progress by itself, so it yields Partial even when
                // HTTPS still fails.
                return proxyOff ? Contract.Partial : Contract.NotMet;
            }
            case "REPAIR_PAC_DISABLE_BROKEN":
            {
                // A null, empty or whitespace AutoConfigUrl all count as the PAC being off.
                bool pacOff = string.IsNullOrWhiteSpace(after.Snapshot.Proxy.WinInet.AutoConfigUrl);
                bool httpsOk = DirectHttpsWorks(after);
                if (pacOff) notes.Add("pac-set-aside");
                if (httpsOk) notes.Add("direct-https-works");
                if (pacOff && !targetAfter && httpsOk) return Contract.Met;
                notes.Add(!pacOff ? "success-contract-not-met:pac-still-configured"
                     : !httpsOk ? "success-contract-not-met:https-does-not-work"
                     : "success-contract-not-met:pac-finding-remains");
                return pacOff ? Contract.Partial : Contract.NotMet;
            }

            // ---- WinHTTP ------------------------------------------------------------
            case "REPAIR_WINHTTP_RESET_BROKEN_PROXY":
            {
                bool direct = after.Snapshot.Proxy.WinHttp.Mode == WinHttpProxyMode.Direct;
                // Only probes that actually ran are considered, so an unrun WinHTTP probe cannot
                // prove the request works.
                var winHttpProbes = after.Probes.Where(p => p.Kind == ProbeKind.HttpsViaWinHttp && p.WasRun).ToList();
                bool httpWorks = winHttpProbes.Count > 0 && winHttpProbes.Any(p => p.Succeeded);
                if (direct) notes.Add("winhttp-now-direct");
                if (httpWorks) notes.Add("winhttp-request-works");
                if (direct && !targetAfter && httpWorks) return Contract.Met;
                notes.Add(!direct ? "success-contract-not-met:winhttp-still-a-proxy"
                     : !httpWorks ? "success-contract-not-met:winhttp-request-not-proven"
                     : "success-contract-not-met:winhttp-finding-remains");
                return direct ? Contract.Partial : Contract.NotMet;
            }

            // ---- ADAPTER ------------------------------------------------------------
            case "REPAIR_ADAPTER_ENABLE":
            {
                var adapter = after.Snapshot.Adapters.FirstOrDefault(a =>
                    NetworkRepairIdentity.NormalizeGuid(a.InterfaceGuid) == NetworkRepairIdentity.NormalizeGuid(action.TargetInterfaceGuid));
                // A null or zero device error code counts as enabled; any other code means it is
                // not.
                bool enabled = adapter is not null && adapter.AdminStatus != AdapterAdminState.Disabled && adapter.DeviceErrorCode is null or 0;
                bool up = adapter?.IsUp == true;
                bool addressed = adapter?.IpAddresses.Any(a => !a.IsLinkLocal) == true;
                if (enabled) notes.Add("adapter-enabled");
                if (up) notes.Add("adapter-up");
                if (addressed) notes.Add("address-obtained");
                if (enabled && up && addressed && !targetAfter) return Contract.Met;
                notes.Add(!enabled ? "success-contract-not-met:adapter-still-disabled"
                     : !up ? "success-contract-not-met:adapter-not-up"
                     : !addressed ? "success-contract-not-met:no-valid-address"
                     : "success-contract-not-met:adapter-finding-remains");
                // Enabled but not up or not addressed is Partial, since the adapter may still be
                // coming up.
                return enabled ? Contract.Partial : Contract.NotMet;
            }

            // ---- SERVICE ------------------------------------------------------------
            case "REPAIR_SERVICE_START":
            {
                // With no service name, an empty name is looked up and the contract fails as not
                // running.
                var svc = after.Snapshot.FindService(action.TargetServiceName ?? string.Empty);
                if (svc is null || !svc.Exists || svc.Status != ServiceRunState.Running)
                {
                    notes.Add("success-contract-not-met:service-not-running");
                    return Contract.NotMet;
                }
                notes.Add("service-running");
                // The chosen service's own evidence: running AND its related finding cleared.
                bool cleared = (action.TargetServiceName ?? string.Empty).ToLowerInvariant() switch
                {
                    "dhcp" => !after.Has("NET_IPV4_APIPA") && !after.Has("NET_IPV4_NO_ADDRESS"),
                    "dnscache" => !after.Has("NET_DNS_RESOLUTION_FAILED") && SystemDnsSucceeds(after),
                    "wlansvc" => after.Snapshot.Adapters.Any(a => a.Kind == AdapterKind.Wireless && a.IsUp && a.IPv4Addresses.Any(ip => !ip.IsLinkLocal)),
                    _ => false
                };
                if (cleared && !targetAfter) return Contract.Met;
                notes.Add("related-problem-remains");
                return Contract.Partial;
            }
            // Unrecognized action codes can never be Met; at best connectivity lifts the outcome
            // to Improved.
            default:
                return Contract.NotMet;
        }
    }

    private static bool DirectHttpsWorks(NetworkDiagnosticReport report) =>
        report.Probes.Any(p => p.Kind == ProbeKind.Https && p.Succeeded);

    /// <summary>
    /// True when a probe of the SYSTEM DNS path resolved a name. A WinHTTP-only HTTPS success
    /// never counts as system DNS.
    /// </summary>
    private static bool SystemDnsSucceeds(NetworkDiagnosticReport report) =>
        report.Probes.Any(p => p.Kind == ProbeKind.SystemDns && p.Succeeded);

    /// <summary>
    /// Informational findings are dropped except NET_OK, which is kept so a healthy result still
    /// shows a code.
    /// </summary>
    private static IReadOnlyList<string> Codes(NetworkDiagnosticReport report) =>
        report.Findings.Where(f => f.Severity != NetworkSeverity.Info || f.Code == "NET_OK")
            .Select(f => f.Code).Distinct().ToArray();

    private static bool HasTarget(NetworkDiagnosticReport report, NetworkRepairAction action)
    {
        // For a service start the target is the service itself being present but not running, not
        // a finding.
        if (action.ActionCode == "REPAIR_SERVICE_START")
        {
            var svc = report.Snapshot.FindService(action.TargetServiceName ?? string.Empty);
            return svc is not null && svc.Exists && svc.Status != ServiceRunState.Running;
        }
        // A null AffectedInterface on the action matches the finding on any interface.
        return report.Findings.Any(f => f.Code == action.ReasonFindingCode
            && (action.AffectedInterface is null || f.AffectedInterface == action.AffectedInterface));
    }

    /// <summary>
    /// Higher is better; any unlisted value ranks 0, below Unavailable.
    /// </summary>
    private static int Rank(InternetAvailability value) => value switch
    {
        InternetAvailability.Available => 3, InternetAvailability.Limited => 2,
        InternetAvailability.Unavailable => 1, _ => 0,
    };
}
