/*
 * Turns one network snapshot, the chosen primary and expected interfaces, and a list of probe
 * results into coded findings, an internet availability verdict and a report for each address
 * family. Build first reduces the probe list to an availability value through ProbeSummary, then
 * runs the Add…Findings modules in a fixed order, each appending to one shared list. A finding
 * carries a code, severity, confidence, an optional interface name, repair relevance and sanitized
 * evidence strings. ApplyCausality then demotes symptom findings to Info when a stronger
 * root-cause finding is present. EvaluateHealth is a separate step that collapses an already built
 * findings list into one NetworkHealth value.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Translates facts into findings. Nothing here writes: it inspects a snapshot, the
/// interface selection and the probe results that were just gathered.
///
/// Causality: when a resolution failure has a stronger local cause (IPv4 APIPA, no
/// default route, no active adapter), the symptoms are down-ranked so the report does not
/// contradict itself.
/// </summary>
public static class NetworkFindingsBuilder
{
    /// <summary>
    /// Device error codes treated as a likely driver fault. A code in this set gives
    /// NET_DRIVER_PROBLEM_SUSPECTED at Medium confidence; any other nonzero code except 22 gives
    /// NET_DEVICE_PROBLEM at High confidence.
    /// </summary>
    private static readonly int[] DriverProblemCodes = { 10, 28, 31, 37, 39, 41, 43 };

    /// <summary>
    /// Root causes that ApplyCausality looks for, in array order. FirstOrDefault picks the earliest
    /// code here that has a non-symptom, non-Info finding, whatever that finding's position in the
    /// list.
    /// </summary>
    private static readonly string[] LocalRootCauses =
    {
        "NET_IPV4_APIPA", "NET_IPV4_NO_ADDRESS", "NET_NO_DEFAULT_ROUTE", "NET_NO_ACTIVE_ADAPTER",
    };

    /// <summary>
    /// DNS root causes. ApplyCausality uses the first one present, in this order, to explain HTTPS
    /// failures that show only name-resolution errors.
    /// </summary>
    private static readonly string[] DnsRootCauses =
    {
        "NET_DNS_UNAVAILABLE", "NET_DNS_NOT_CONFIGURED", "NET_DNS_RESOLUTION_FAILED",
    };

    /// <summary>
    /// Output of Build. Internet is the same value the modules used, so the findings and the
    /// verdict cannot disagree about availability.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<NetworkFinding> Findings,
        InternetAvailability Internet,
        NetworkFamilyReport IPv4,
        NetworkFamilyReport IPv6);

    /// <summary>
    /// Loopback and transition-tunnel adapters are removed before any module runs, so an adapter
    /// count of zero means no real adapter. Modules run in order and append to one list. NET_OK is
    /// inserted at index 0 only when every finding so far is Info and the internet is Available.
    /// That test runs before ApplyCausality, so a finding demoted to Info later cannot make NET_OK
    /// appear.
    /// </summary>
    public static Result Build(
        NetworkSnapshot snapshot,
        PrimaryInterfaceSelection selection,
        IReadOnlyList<ConnectivityProbeResult> probeResults)
    {
        var probes = new ProbeSummary(probeResults);
        var findings = new List<NetworkFinding>();

        // The filtered list goes to every module. selection still holds the unfiltered interfaces.
        var adapters = snapshot.Adapters.Where(a => !a.IsLoopback && !NetworkAdapterClassifier.IsTransitionTunnel(a)).ToList();
        // Computed once and passed to each module, so all severities that depend on availability
        // share one verdict.
        var internet = probes.Internet(snapshot);
        // True when any IPv6 TCP or external ICMP probe succeeded. AddIpv4Findings uses it to
        // soften findings about missing IPv4.
        var ipv6Works = probes.Ipv6Connectivity();

        var primary = selection.IPv4.Primary;
        var expected4 = selection.IPv4.Expected;

        // With no adapters, capture errors decide the finding. If errors were recorded, the empty
        // list may come from a failed capture, so a low-confidence NET_UNKNOWN is used instead of
        // claiming there is no adapter.
        if (adapters.Count == 0)
        {
            if (snapshot.CaptureErrors.Count > 0)
            {
                findings.Add(Make("NET_UNKNOWN", NetworkSeverity.Warning, NetworkConfidence.Low, null,
                    RepairRelevance.None, snapshot.CaptureErrors.Select(e => "capture-error:" + e).ToArray()));
            }
            else
            {
                findings.Add(Make("NET_NO_ACTIVE_ADAPTER", NetworkSeverity.Problem, NetworkConfidence.High, null,
                    RepairRelevance.NeedsUserAction, "adapters:0"));
            }
        }
        else
        {
            AddAdapterFindings(findings, adapters, primary, selection, internet);
        }

        // IPv4 address findings need an expected interface to inspect. Without one this module is
        // skipped, while the route and DNS modules still run.
        if (expected4 is not null)
        {
            AddIpv4Findings(findings, expected4, adapters, ipv6Works, snapshot);
        }

        AddRouteFindings(findings, selection, expected4, probes, internet);
        AddVpnFindings(findings, adapters, selection, internet);
        AddDnsFindings(findings, adapters, selection, probes, internet);
        AddProxyFindings(findings, snapshot, probes);
        AddHttpsFindings(findings, probes, internet);
        AddNcsiFindings(findings, snapshot, probes, internet);
        AddHostsFindings(findings, snapshot, probes);
        AddWinsockFindings(findings, snapshot, probes, internet);
        AddExternalFindings(findings, selection, probes, internet);
        // The DHCP service check needs one carrier adapter and falls back to the primary when no
        // expected IPv4 interface exists.
        AddServiceFindings(findings, snapshot, adapters, expected4 ?? primary);

        // When adapters were found, capture errors add only an Info note. The adapters-empty
        // branch above has already reported them at Warning.
        if (snapshot.CaptureErrors.Count > 0 && adapters.Count > 0)
        {
            findings.Add(Make("NET_UNKNOWN", NetworkSeverity.Info, NetworkConfidence.Low, null, RepairRelevance.None,
                snapshot.CaptureErrors.Select(e => "capture-error:" + e).ToArray()));
        }

        if (!findings.Any(f => f.Severity != NetworkSeverity.Info) && internet == InternetAvailability.Available)
        {
            findings.Insert(0, Make("NET_OK", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "internet:available"));
        }

        // Runs after every module so that it sees all root causes at once.
        ApplyCausality(findings);

        // Each family report uses its own Expected adapter. For IPv4 that is the same expected4
        // the modules saw.
        return new Result(findings, internet,
            BuildFamilyReport(selection.IPv4, expected4, probes, internet, AddressFamily.InterNetwork),
            BuildFamilyReport(selection.IPv6, selection.IPv6.Expected, probes, internet, AddressFamily.InterNetworkV6));
    }

    /// <summary>
    /// Collapses findings into one simple status. The language here is deliberately
    /// non-accusatory: "issue on this side", "suspected", never a blunt verdict.
    /// </summary>
    public static NetworkHealth EvaluateHealth(
        IReadOnlyList<NetworkFinding> findings,
        InternetAvailability internet,
        bool anyProbeRan,
        bool snapshotUsable)
    {
        // Only when neither the snapshot nor any probe gave data is the result Unknown. One usable
        // source is enough to go on.
        if (!snapshotUsable && !anyProbeRan)
        {
            return NetworkHealth.Unknown;
        }

        // Only Problem severity counts as blocking. Warnings and demoted symptoms, which are Info,
        // never affect the outcome.
        var blocking = findings.Where(f => f.Severity == NetworkSeverity.Problem).ToList();
        // With no blocking findings the verdict rests on availability alone. Limited and
        // Unavailable both map to IssueDetected, even though no finding explains them.
        if (blocking.Count == 0)
        {
            return internet switch
            {
                InternetAvailability.Unknown => NetworkHealth.Unknown,
                InternetAvailability.Available => NetworkHealth.Healthy,
                _ => NetworkHealth.IssueDetected,
            };
        }

        // External codes point past the local machine. The split leaves localIssue holding every
        // other Problem finding.
        var externalOnly = blocking.Where(p =>
            p.Code is "NET_EXTERNAL_UNAVAILABLE" or "NET_ROUTER_OR_ISP_SUSPECTED" or "NET_GATEWAY_UNREACHABLE").ToList();
        var localIssue = blocking.Except(externalOnly).ToList();
        // ExternalIssueSuspected needs all blocking findings to be external and one of them to be
        // NET_ROUTER_OR_ISP_SUSPECTED. Build leaves that finding out when the egress is a tunnel,
        // so an external failure through a VPN falls through to the checks below.
        if (externalOnly.Count > 0 && localIssue.Count == 0)
        {
            if (blocking.Any(p => p.Code == "NET_ROUTER_OR_ISP_SUSPECTED"))
            {
                return NetworkHealth.ExternalIssueSuspected;
            }
        }

        // Example: blocking holds NET_EXTERNAL_UNAVAILABLE alone, with relevance NeedsUserAction.
        // The branch above fails because no router finding exists, so this returns
        // UserActionRequired.
        if (blocking.All(p => p.Relevance == RepairRelevance.NeedsUserAction))
        {
            return NetworkHealth.UserActionRequired;
        }

        return NetworkHealth.IssueDetected;
    }

    // ------------------------------------------------------------------ modules

    private static void AddAdapterFindings(
        List<NetworkFinding> findings,
        IReadOnlyList<NetworkAdapterSnapshot> adapters,
        NetworkAdapterSnapshot? primary,
        PrimaryInterfaceSelection selection,
        InternetAvailability internet)
    {
        // A virtual adapter counts as up but not as physical. A null Classification counts as
        // physical.
        var anyUp = adapters.Any(a => a.IsUp);
        var anyPhysicalUp = adapters.Any(a => a.IsUp && a.Classification?.IsVirtual != true);

        // && binds tighter than ||. This reads as: nothing is up, or no physical adapter is up
        // together with no primary, no expected IPv4 interface and no confirmed internet. A
        // virtual adapter that carries working internet therefore suppresses the finding.
        if (!anyUp || !anyPhysicalUp && primary is null && selection.IPv4.Expected is null && internet != InternetAvailability.Available)
        {
            findings.Add(Make("NET_NO_ACTIVE_ADAPTER", NetworkSeverity.Problem, NetworkConfidence.High, null,
                RepairRelevance.NeedsUserAction, "adapters:" + adapters.Count, "adapters-up:" + adapters.Count(a => a.IsUp)));
        }

        foreach (var adapter in adapters)
        {
            var isVirtualOrTunnel = adapter.Classification?.IsVirtual == true || adapter.Classification?.IsTunnelOrVpnCandidate == true;
            // Another up, non-virtual adapter. Its presence means this adapter's fault is not what
            // cuts the machine off, so severity drops.
            var elsewhere = adapters.Any(a => a != adapter && a.IsUp && a.Classification?.IsVirtual != true);

            // Code 22 is handled as disabled together with AdminStatus. Virtual and tunnel
            // adapters are left out because they are often turned off on purpose.
            if ((adapter.AdminStatus == AdapterAdminState.Disabled || adapter.DeviceErrorCode is 22) && !isVirtualOrTunnel)
            {
                var severity = elsewhere || internet == InternetAvailability.Available
                    ? NetworkSeverity.Info
                    : NetworkSeverity.Problem;
                findings.Add(Make("NET_ADAPTER_DISABLED", severity, NetworkConfidence.High, adapter.Name,
                    RepairRelevance.NeedsUserAction, "admin-status:" + adapter.AdminStatus,
                    "device-error-code:" + (adapter.DeviceErrorCode?.ToString() ?? "n/a")));
            }

            // Null, 0 and 22 skip the device check. Code 22 was already reported as disabled
            // above, so it is not reported twice.
            switch (adapter.DeviceErrorCode)
            {
                case null or 0 or 22:
                    continue;
            }

            var driverSuspected = DriverProblemCodes.Contains(adapter.DeviceErrorCode!.Value);
            // Virtual or tunnel adapters give Info. Otherwise the result is Warning when another
            // physical adapter is up or the internet works, and Problem when this adapter may be
            // the only way out.
            var severity2 = isVirtualOrTunnel ? NetworkSeverity.Info : elsewhere || internet == InternetAvailability.Available
                ? NetworkSeverity.Warning
                : NetworkSeverity.Problem;

            findings.Add(Make(
                driverSuspected ? "NET_DRIVER_PROBLEM_SUSPECTED" : "NET_DEVICE_PROBLEM",
                severity2,
                driverSuspected ? NetworkConfidence.Medium : NetworkConfidence.High,
                adapter.Name,
                RepairRelevance.NeedsUserAction,
                "device-error-code:" + adapter.DeviceErrorCode,
                "pnp:" + (adapter.PnpDeviceId ?? "n/a")));
        }
    }

    private static void AddIpv4Findings(
        List<NetworkFinding> findings,
        NetworkAdapterSnapshot expected,
        IReadOnlyList<NetworkAdapterSnapshot> adapters,
        bool ipv6Works,
        NetworkSnapshot snapshot)
    {
        // An address counts as routable when it is not link-local. Routability decides between a
        // static IP note and the APIPA, IPv6-only and no-address cases.
        var ipv4Addresses = expected.IPv4Addresses.ToList();
        var routable = ipv4Addresses.Where(a => !a.IsLinkLocal).ToList();

        if (routable.Count > 0)
        {
            // Enabled is nullable. Only an explicit false reports a static address, so an unknown
            // DHCP state says nothing. Tunnels are left out because they usually have their
            // addresses assigned.
            if (expected.DhcpV4.Enabled == false && expected.Classification?.IsTunnelOrVpnCandidate != true)
            {
                findings.Add(Make("NET_STATIC_IP_CONFIGURED", NetworkSeverity.Info, NetworkConfidence.High, expected.Name,
                    RepairRelevance.None, "dhcp:disabled", "address-count:" + routable.Count));
            }
        }
        else if (ipv4Addresses.Count > 0)
        {
            // Addresses are present but all are link-local, which is the APIPA case. Working IPv6
            // lowers it to Warning because the machine still has a path out.
            findings.Add(Make("NET_IPV4_APIPA", ipv6Works ? NetworkSeverity.Warning : NetworkSeverity.Problem,
                NetworkConfidence.High, expected.Name, RepairRelevance.RepairCandidate,
                "address:link-local", "dhcp:" + (expected.DhcpV4.Enabled?.ToString().ToLowerInvariant() ?? "unknown"),
                "dhcp-server:" + (expected.DhcpV4.ServerAddress ?? "none")));
        }
        else if (ipv6Works)
        {
            // No IPv4 address at all, but IPv6 works. This is treated as a setup that works, not a
            // repair target.
            findings.Add(Make("NET_IPV6_ONLY", NetworkSeverity.Warning, NetworkConfidence.High, expected.Name,
                RepairRelevance.None, "ipv4:none", "ipv6:connectivity"));
        }
        else
        {
            findings.Add(Make("NET_IPV4_NO_ADDRESS", NetworkSeverity.Problem, NetworkConfidence.High, expected.Name,
                RepairRelevance.RepairCandidate, "ipv4:none", "dhcp:" + (expected.DhcpV4.Enabled?.ToString().ToLowerInvariant() ?? "unknown")));
        }

        // Other adapters left in APIPA while something else connects fine.
        foreach (var other in adapters.Where(a => a.IsUp && a != expected && a.IPv4Addresses.Any() && a.IPv4Addresses.All(ip => ip.IsLinkLocal)))
        {
            // Reported only at Info. A secondary adapter in APIPA is common, for example when a
            // cable is plugged in without a DHCP server on it.
            findings.Add(Make("NET_SECONDARY_ADAPTER_APIPA", NetworkSeverity.Info, NetworkConfidence.High, other.Name,
                RepairRelevance.None, "address:link-local", "role:secondary"));
        }
    }

    private static void AddRouteFindings(
        List<NetworkFinding> findings,
        PrimaryInterfaceSelection selection,
        NetworkAdapterSnapshot? expected4,
        ProbeSummary probes,
        InternetAvailability internet)
    {
        // Route classification is read for IPv4 only. IPv6 routes reach the caller only through
        // the family report.
        var ipv4 = selection.IPv4;

        switch (ipv4.Routes)
        {
            case RouteClassification.NoDefaultRoute:
                // The finding needs a routable address. An interface that is only link-local lacks
                // a route for a reason AddIpv4Findings already reports, so no second finding is
                // added.
                if (expected4 is not null)
                {
                    if (expected4.IPv4Addresses.Any(a => !a.IsLinkLocal))
                    {
                        findings.Add(Make("NET_NO_DEFAULT_ROUTE", NetworkSeverity.Problem, NetworkConfidence.High,
                            expected4.Name, RepairRelevance.RepairCandidate, "default-routes:0", "gateways:" + expected4.Gateways.Count));
                    }
                }
                break;

            case RouteClassification.MultipleRoutes:
            {
                // A tunnel or virtual adapter next to the normal connection explains the extra default route.
                var describedByVpn = ipv4.DefaultRouteInterfaces.Any(a => a.Classification?.IsTunnelOrVpnCandidate == true || a.Classification?.IsVirtual == true);
                // Evidence lists each interface that holds a default route, so the report shows
                // where the competing routes sit.
                findings.Add(Make("NET_MULTIPLE_DEFAULT_ROUTES",
                    describedByVpn ? NetworkSeverity.Info : NetworkSeverity.Warning, NetworkConfidence.High, null, RepairRelevance.None,
                    ipv4.DefaultRouteInterfaces.Select(a => "default-route-on:" + a.Name).ToArray()));
            }
                break;

            case RouteClassification.PotentialMetricConflict:
                // Only notes that start with the equal-metric prefix are kept. DefaultIfEmpty
                // keeps at least one evidence entry when the selector left no such note.
                findings.Add(Make("NET_ROUTE_CONFLICT_SUSPECTED", NetworkSeverity.Warning, NetworkConfidence.Low, null,
                    RepairRelevance.None, ipv4.Notes.Where(n => n.StartsWith("equal-effective-metric", StringComparison.Ordinal))
                        .DefaultIfEmpty("equal-effective-metric").ToArray()));
                break;
        }

        var gatewayProbes = probes.Of(ProbeKind.GatewayArp).Concat(probes.Of(ProbeKind.GatewayIcmp)).ToList();
        // Both ARP and ICMP gateway probes must have run and failed. One success of either kind
        // means the gateway answered.
        if (gatewayProbes.Count > 0 && !gatewayProbes.Any(p => p.Succeeded))
        {
            var primary = selection.IPv4.Primary;
            if (primary is not null && primary.Gateways.Count > 0)
            {
                // ARP failing is stronger evidence than ICMP alone, because ICMP may be filtered,
                // so ARP raises confidence to Medium. Working internet lowers this to Warning,
                // since the gateway may just drop the probe.
                findings.Add(Make("NET_GATEWAY_UNREACHABLE",
                    internet == InternetAvailability.Available ? NetworkSeverity.Warning : NetworkSeverity.Problem,
                    gatewayProbes.Any(p => p.Kind == ProbeKind.GatewayArp) ? NetworkConfidence.Medium : NetworkConfidence.Low,
                    primary.Name, RepairRelevance.NeedsUserAction,
                    gatewayProbes.Select(p => p.Kind + ":" + p.Outcome).ToArray()));
            }
        }
    }

    private static void AddVpnFindings(
        List<NetworkFinding> findings,
        IReadOnlyList<NetworkAdapterSnapshot> adapters,
        PrimaryInterfaceSelection selection,
        InternetAvailability internet)
    {
        // A tunnel counts as active only when it is up and has a non-link-local address. A
        // configured but idle VPN adapter is left out.
        var tunnels = adapters.Where(a => a.IsUp && (a.Classification?.IsTunnelOrVpnCandidate ?? false) &&
                                          a.IpAddresses.Any(ip => !ip.IsLinkLocal)).ToList();
        if (tunnels.Count > 0)
        {
            // Confidence is the highest classification confidence among the tunnels, and evidence
            // gives each tunnel's name with its own confidence.
            findings.Add(Make("NET_VPN_ACTIVE", NetworkSeverity.Info, MaxConfidence(tunnels),
                string.Join(", ", tunnels.Select(t => t.Name)), RepairRelevance.None, tunnels.Select(t => "tunnel-candidate:" + t.Name + ":" + (t.Classification?.Confidence.ToString().ToLowerInvariant() ?? "n/a")).ToArray()));
        }

        // Checks whether the chosen IPv4 or IPv6 egress runs through a tunnel. DistinctBy on
        // InterfaceGuid keeps one entry when the same adapter is primary for both families.
        var egress = new[] { selection.IPv4.Primary, selection.IPv6.Primary }
            .Where(a => a?.Classification?.IsTunnelOrVpnCandidate == true)
            .Select(a => a!)
            .DistinctBy(a => a.InterfaceGuid)
            .ToList();

        if (egress.Count > 0)
        {
            findings.Add(Make("NET_VPN_ROUTE_ACTIVE",
                internet is InternetAvailability.Unavailable or InternetAvailability.Limited
                    ? NetworkSeverity.Warning : NetworkSeverity.Info,
                NetworkConfidence.Medium, string.Join(", ", egress.Select(t => t.Name)), RepairRelevance.None,
                egress.Select(t => "egress-via:" + t.Name).ToArray()));
        }

        // Both sets compare case-insensitively, so server strings that differ only in letter case
        // count as equal. Physical DNS leaves out tunnel adapters and virtual adapters.
        var tunnelDns = tunnels.SelectMany(t => t.Dns.Servers).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var physicalDns = adapters
            .Where(a => a.IsUp && !tunnels.Contains(a) && a.Classification?.IsVirtual != true)
            .SelectMany(a => a.Dns.Servers).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (tunnelDns.Count > 0 && physicalDns.Count > 0 && !tunnelDns.SetEquals(physicalDns))
        {
            findings.Add(Make("NET_SPLIT_DNS_POSSIBLE", NetworkSeverity.Info, NetworkConfidence.Low, null,
                RepairRelevance.None, "tunnel-dns:" + tunnelDns.Count, "other-dns:" + physicalDns.Count));
        }
    }

    private static void AddDnsFindings(
        List<NetworkFinding> findings,
        IReadOnlyList<NetworkAdapterSnapshot> adapters,
        PrimaryInterfaceSelection selection,
        ProbeSummary probes,
        InternetAvailability internet)
    {
        // Uses the expected interface when no primary was chosen, so manual-DNS and no-server
        // checks still have an adapter.
        var primary = selection.IPv4.Primary ?? selection.IPv4.Expected;
        var systemProbes = probes.Of(ProbeKind.SystemDns).ToList();
        var serverProbes = probes.Of(ProbeKind.DnsServer).ToList();
        var tcpOk = probes.AnyOk(ProbeKind.Tcp);
        // DNS counts as failed only when system DNS probes ran and none succeeded. No probes at
        // all is not a failure.
        var systemDnsFailed = systemProbes.Count > 0 && !systemProbes.Any(p => p.Succeeded);

        // Manual DNS is noted whether or not resolution works, so this runs before the early
        // return below.
        if (primary is not null && primary.Dns.Origin == DnsOrigin.Manual && primary.Dns.Servers.Count > 0)
        {
            findings.Add(Make("NET_MANUAL_DNS_CONFIGURED", NetworkSeverity.Info, NetworkConfidence.High, primary.Name,
                RepairRelevance.None, "dns-servers:" + primary.Dns.Servers.Count, "origin:manual"));
        }

        // Everything after this point explains a system resolver failure.
        if (!systemDnsFailed)
        {
            return;
        }

        // When nothing is reachable, DNS is a weaker symptom, so its severity drops to Warning.
        var nothingReachable = internet == InternetAvailability.Unavailable && !tcpOk;

        // Results of querying each configured server directly. They tell a dead server apart from
        // a local resolver fault.
        var serverAnyOk = serverProbes.Any(p => p.Succeeded);
        var serversFailed = serverProbes.Count > 0 && !serverAnyOk;

        var evidence = new List<string>
        {
            "system-dns:failed:" + systemProbes.Count, "tcp-by-address:" + (tcpOk ? "ok" : "failed"),
        };
        // One entry per failed system probe, each with its target and error, so the report shows
        // which names failed.
        evidence.AddRange(systemProbes.Select(p => "dns:" + p.Target + ":" + p.Error));

        // A missing server list is reported only when a default route exists. Without a route the
        // route finding is the cause.
        if (primary is not null && primary.Dns.Servers.Count == 0 && selection.IPv4.Routes != RouteClassification.NoDefaultRoute)
        {
            // Routable but nothing to resolve with.
            if (primary.IPv4Addresses.Any(a => !a.IsLinkLocal))
            {
                // Returns right away so the same failure does not also show up as unavailable or
                // resolution-failed.
                findings.Add(Make("NET_DNS_NOT_CONFIGURED", NetworkSeverity.Problem, NetworkConfidence.High, primary.Name,
                    RepairRelevance.RepairCandidate, evidence.Append("dns-servers:0").ToArray()));
                return;
            }
        }

        if (serversFailed)
        {
            // Every server probe failed. If TCP by address works, confidence is High, because the
            // link is fine and only DNS is not. Manual DNS with working TCP becomes a repair
            // candidate, since resetting the servers may fix it. When nothing is reachable there
            // is no repair target.
            findings.Add(Make("NET_DNS_UNAVAILABLE",
                nothingReachable ? NetworkSeverity.Warning : NetworkSeverity.Problem,
                tcpOk ? NetworkConfidence.High : NetworkConfidence.Medium, primary?.Name,
                nothingReachable ? RepairRelevance.None : tcpOk && primary?.Dns.Origin == DnsOrigin.Manual ? RepairRelevance.RepairCandidate : RepairRelevance.NeedsUserAction,
                evidence.Concat(serverProbes.Select(p => "dns-server:" + p.Target + ":" + p.Error)).ToArray()));
            return;
        }

        // Reached when no server probe ran or at least one server answered, so the system resolver
        // path itself failed. Example: a server answers and TCP works, which gives High confidence
        // and RepairCandidate.
        findings.Add(Make("NET_DNS_RESOLUTION_FAILED",
            nothingReachable ? NetworkSeverity.Warning : NetworkSeverity.Problem,
            serverAnyOk && tcpOk ? NetworkConfidence.High : tcpOk ? NetworkConfidence.Medium : NetworkConfidence.Low,
            primary?.Name, tcpOk ? RepairRelevance.RepairCandidate : RepairRelevance.None,
            evidence.ToArray()));
    }

    private static void AddProxyFindings(List<NetworkFinding> findings, NetworkSnapshot snapshot, ProbeSummary probes)
    {
        var winInet = snapshot.Proxy.WinInet;
        // Direct HTTPS success is the reference point. A proxy fault matters most when the network
        // itself works.
        var directHttps = probes.AnyOk(ProbeKind.Https);
        var viaSystemProxy = probes.Of(ProbeKind.HttpsViaSystemProxy).ToList();
        var viaProxyFailed = viaSystemProxy.Count > 0 && !viaSystemProxy.Any(p => p.Succeeded);
        var endpointProbes = probes.Of(ProbeKind.ProxyEndpoint).ToList();
        var endpointFailed = endpointProbes.Count > 0 && !endpointProbes.Any(p => p.Succeeded);
        var pacProbes = probes.Of(ProbeKind.PacFile).ToList();
        var pacFailed = pacProbes.Count > 0 && !pacProbes.Any(p => p.Succeeded);

        // Evidence notes whether the proxy host is loopback and whether a policy manages it, so
        // the report can show how the proxy is set up.
        if (winInet.ProxyActive)
        {
            findings.Add(Make("NET_PROXY_ENABLED", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "winhttp-ie:proxy-enabled", "server:" + (winInet.ProxyServer ?? "n/a"),
                "loopback:" + NetworkAddressRules.IsLoopback(HostOf(winInet.ProxyServer)),
                "policy:" + winInet.ManagedByPolicy));
        }

        // A server value left behind while the proxy is off. It does not act, so it is Info only.
        if (winInet.StaleValuePresent)
        {
            findings.Add(Make("NET_PROXY_STALE_VALUE", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "ProxyEnable:0", "server-value:present"));
        }

        if (!string.IsNullOrWhiteSpace(winInet.AutoConfigUrl))
        {
            findings.Add(Make("NET_PAC_CONFIGURED", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "pac:" + winInet.AutoConfigUrl, "pac-fetch:" + (pacProbes.Count == 0 ? "not-run" : pacFailed ? "failed" : "ok")));

            // Severity is Problem when direct HTTPS works, because then the failing PAC fetch is
            // the distinguishing fault. Relevance is RepairCandidate only when a policy does not
            // manage the setting.
            if (pacFailed)
            {
                findings.Add(Make("NET_PAC_UNAVAILABLE", directHttps ? NetworkSeverity.Problem : NetworkSeverity.Warning,
                    pacProbes.Count > 0 && pacProbes.All(p => !p.Succeeded) ? NetworkConfidence.High : NetworkConfidence.Medium,
                    null, directHttps && !winInet.ManagedByPolicy ? RepairRelevance.RepairCandidate : RepairRelevance.NeedsUserAction,
                    "pac:" + winInet.AutoConfigUrl, "pac-fetch:failed",
                    "pac-error:" + string.Join(",", pacProbes.Select(p => p.Error).Distinct()),
                    "direct-https:" + (directHttps ? "ok" : "failed"), "policy:" + winInet.ManagedByPolicy));
            }
        }

        var winHttp = snapshot.Proxy.WinHttp;
        // Both explicit and automatic WinHTTP modes are noted. Direct mode is not.
        if (winHttp.Mode is WinHttpProxyMode.Proxy or WinHttpProxyMode.Automatic)
        {
            findings.Add(Make("NET_WINHTTP_PROXY_CONFIGURED", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "winhttp:" + winHttp.Mode, "server:" + (winHttp.Server ?? "n/a")));
        }

        var winHttpEndpoint = probes.Of(ProbeKind.WinHttpProxyEndpoint).ToList();
        var winHttpUnreachable = winHttpEndpoint.Count > 0 && !winHttpEndpoint.Any(p => p.Succeeded);
        var viaWinHttp = probes.Of(ProbeKind.HttpsViaWinHttp).ToList();
        var viaWinHttpFailed = viaWinHttp.Count > 0 && !viaWinHttp.Any(p => p.Succeeded);

        // Broken is reported only for explicit proxy mode with an unreachable endpoint, when HTTPS
        // through WinHTTP either was not tested or failed too.
        if (winHttp.Mode == WinHttpProxyMode.Proxy && winHttpUnreachable && (viaWinHttp.Count == 0 || viaWinHttpFailed))
        {
            findings.Add(Make("NET_WINHTTP_PROXY_BROKEN", directHttps ? NetworkSeverity.Problem : NetworkSeverity.Warning,
                directHttps && viaWinHttpFailed ? NetworkConfidence.High : NetworkConfidence.Medium,
                null, directHttps ? RepairRelevance.RepairCandidate : RepairRelevance.NeedsUserAction,
                "winhttp:" + winHttp.Mode, "server:" + (winHttp.Server ?? "n/a"),
                "winhttp-endpoint:unreachable", "via-winhttp:" + (viaWinHttp.Count == 0 ? "not-run" : "failed"),
                "direct-https:" + (directHttps ? "ok" : "failed"),
                "loopback:" + NetworkAddressRules.IsLoopback(HostOf(winHttp.Server))));
        }

        // && binds before ||. This reads as: the proxy path failed while direct HTTPS works, or an
        // active WinINet proxy has an unreachable endpoint.
        if (viaProxyFailed && directHttps || winInet.ProxyActive && endpointFailed)
        {
            // High confidence only for the direct-versus-proxy contrast. An unreachable endpoint
            // alone gives Medium.
            findings.Add(Make("NET_PROXY_SUSPECTED", NetworkSeverity.Problem,
                viaProxyFailed && directHttps ? NetworkConfidence.High : NetworkConfidence.Medium, null,
                winInet.ProxyActive && endpointFailed && directHttps ? RepairRelevance.RepairCandidate : RepairRelevance.NeedsUserAction,
                "direct-https:" + (directHttps ? "ok" : "failed"),
                "via-proxy:" + (viaSystemProxy.Count == 0 ? "not-run" : "failed"),
                "proxy-endpoint:" + (endpointProbes.Count == 0 ? "not-run" : endpointFailed ? "unreachable" : "ok"),
                "loopback:" + NetworkAddressRules.IsLoopback(HostOf(winInet.ProxyServer)),
                "policy:" + winInet.ManagedByPolicy));
        }
    }

    private static void AddHttpsFindings(List<NetworkFinding> findings, ProbeSummary probes, InternetAvailability internet)
    {
        var https = probes.Of(ProbeKind.Https).ToList();

        // Runs only when every direct HTTPS probe failed and no HTTPS through the system proxy
        // succeeded. A proxy success means HTTPS still works.
        if (https.Count > 0 && !https.Any(p => p.Succeeded) && !probes.AnyOk(ProbeKind.HttpsViaSystemProxy))
        {
            // All failures being TLS errors points to certificate or interception trouble, not to
            // connectivity.
            var allTls = https.All(p => p.Error == ProbeError.TlsError);
            var lowerLayerWorks = probes.AnyOk(ProbeKind.Tcp) || probes.AnyOk(ProbeKind.SystemDns);
            var evidence = https.Select(p => "https:" + p.Target + ":" + p.Error + (p.HttpStatus is { } s ? ":" + s : "")).ToArray();

            if (allTls)
            {
                findings.Add(Make("NET_TLS_ERROR", NetworkSeverity.Problem, NetworkConfidence.Medium, null,
                    RepairRelevance.NeedsUserAction, evidence));
            }
            else if (lowerLayerWorks && !https.All(p => p.Error is ProbeError.Timeout or ProbeError.HostNotFound))
            {
                findings.Add(Make("NET_HTTPS_FAILED", NetworkSeverity.Problem, NetworkConfidence.Medium, null,
                    RepairRelevance.None, evidence));
            }
        }

        var icmp = probes.Of(ProbeKind.GatewayIcmp).Concat(probes.Of(ProbeKind.ExternalIcmp)).ToList();
        // ICMP gets no reply while the internet is Available, which points to filtering, not a
        // fault.
        if (icmp.Count > 0 && !icmp.Any(p => p.Succeeded) && internet == InternetAvailability.Available)
        {
            findings.Add(Make("NET_ICMP_BLOCKED", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "icmp:no-reply", "https:ok"));
        }
    }

    private static void AddNcsiFindings(List<NetworkFinding> findings, NetworkSnapshot snapshot, ProbeSummary probes, InternetAvailability internet)
    {
        var ncsi = snapshot.Ncsi;
        // Only the first NCSI web probe that ran is considered.
        var web = probes.Of(ProbeKind.NcsiWeb).FirstOrDefault();
        var httpsWorks = probes.AnyOk(ProbeKind.Https) || probes.AnyOk(ProbeKind.HttpsViaSystemProxy);
        var lowerBaseWorks = probes.AnyOk(ProbeKind.SystemDns) || probes.AnyOk(ProbeKind.Tcp);

        // windowsSaysOffline is true only when the connectivity state is known and shows no
        // internet flag. An unknown state is neither online nor offline.
        var windowsSaysInternet = ncsi.WindowsConnectivity is { } nlm &&
                                  (nlm.HasFlag(NlmConnectivity.Ipv4Internet) || nlm.HasFlag(NlmConnectivity.Ipv6Internet));
        var windowsSaysOffline = ncsi.WindowsConnectivity is not null && !windowsSaysInternet;

        // Policy takes priority over local settings. Because of else-if, at most one of these two
        // notes is added.
        if (ncsi.DisabledByPolicy == true)
        {
            findings.Add(Make("NET_NCSI_DISABLED_BY_POLICY", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "active-probing:" + (ncsi.ActiveProbingEnabled?.ToString().ToLowerInvariant() ?? "n/a"),
                "policy-disabled:true"));
        }
        else if (ncsi.ActiveProbingEnabled == false)
        {
            findings.Add(Make("NET_NCSI_PROBING_DISABLED", NetworkSeverity.Info, NetworkConfidence.High, null,
                RepairRelevance.None, "active-probing:false", "policy-disabled:" + (ncsi.DisabledByPolicy?.ToString().ToLowerInvariant() ?? "n/a")));
        }

        // The checks below all depend on the NCSI web probe result, so they stop when it did not
        // run.
        if (web is null || !web.WasRun)
        {
            return;
        }

        // Unexpected content while DNS or TCP works means something answered in place of the probe
        // target. If HTTPS also fails it looks like a captive portal. If HTTPS works only the
        // Windows check is wrong.
        if (web.Outcome == ProbeOutcome.UnexpectedContent && lowerBaseWorks)
        {
            if (!httpsWorks)
            {
                // A redirect, or TLS errors on HTTPS probes, is typical of a portal that
                // intercepts traffic, so confidence rises to High.
                findings.Add(Make("NET_CAPTIVE_PORTAL_SUSPECTED", NetworkSeverity.Warning,
                    web.Error == ProbeError.Redirect || probes.Of(ProbeKind.Https).Any(p => p.Error == ProbeError.TlsError) ? NetworkConfidence.High : NetworkConfidence.Medium,
                    null, RepairRelevance.NeedsUserAction,
                    "ncsi-web:" + web.Error, "ncsi-detail:" + (web.Detail ?? "n/a"), "https:failing"));
            }
            else
            {
                findings.Add(Make("NET_NCSI_FAILURE", NetworkSeverity.Warning, NetworkConfidence.Medium, null,
                    RepairRelevance.None, "ncsi-web:" + web.Error, "ncsi-detail:" + (web.Detail ?? "n/a"), "https:ok",
                    "windows-says-internet:" + windowsSaysInternet, NcsiCause(snapshot, web)));
            }
            return;
        }

        // The "is" pattern binds before &&, so this means (Failed or TimedOut) and HTTPS
        // works.
        if (web.Outcome is ProbeOutcome.Failed or ProbeOutcome.TimedOut && httpsWorks)
        {
            // The probe endpoint is blocked while HTTPS works. A second, High-confidence failure
            // finding is added only if Windows also reports being offline.
            findings.Add(Make("NET_NCSI_PROBE_BLOCKED", NetworkSeverity.Warning, NetworkConfidence.Medium, null,
                RepairRelevance.None, "ncsi-web:" + web.Error, "https:ok"));

            if (windowsSaysOffline)
            {
                findings.Add(Make("NET_NCSI_FAILURE", NetworkSeverity.Warning, NetworkConfidence.High, null,
                    RepairRelevance.None, "windows-connectivity:" + ncsi.WindowsConnectivity, "https:ok",
                    "ncsi-web:" + web.Error, NcsiCause(snapshot, web)));
            }
            return;
        }

        // The probe itself succeeded and HTTPS works, yet Windows reports offline. That points to
        // the Windows indicator, so the cause is looked up through NcsiCause.
        if (web.Succeeded && httpsWorks && windowsSaysOffline)
        {
            findings.Add(Make("NET_NCSI_FAILURE", NetworkSeverity.Warning, NetworkConfidence.Medium, null,
                RepairRelevance.None, "windows-connectivity:" + ncsi.WindowsConnectivity, "ncsi-web:ok", "https:ok",
                NcsiCause(snapshot, web)));
        }
    }

    private static void AddHostsFindings(List<NetworkFinding> findings, NetworkSnapshot snapshot, ProbeSummary probes)
    {
        var hosts = snapshot.Hosts;
        // An unreadable or empty hosts file cannot override anything.
        if (hosts.ReadFailed || hosts.Entries.Count == 0)
        {
            return;
        }

        // Only failed HTTPS, TCP and WinHTTP probes whose target has a host name are kept. IP
        // literals give a null host and drop out, because hosts entries cannot affect them.
        var failedHostProbes = probes.All.Where(p => p.WasRun && !p.Succeeded &&
                                                     p.Kind is ProbeKind.Https or ProbeKind.Tcp or ProbeKind.HttpsViaWinHttp)
            .Select(p => new { Probe = p, Host = HostOfTarget(p.Target) })
            .Where(x => x.Host is not null)
            .ToList();

        if (failedHostProbes.Count == 0)
        {
            return;
        }

        // Only entries that map names to a blocking address count. Each matching name gives its
        // own finding, citing the first failed probe for that host.
        foreach (var entry in hosts.Entries.Where(e => HostsFileParser.IsBlockingAddress(e.Address)))
        {
            foreach (var name in entry.Names)
            {
                var hit = failedHostProbes.FirstOrDefault(x => string.Equals(x.Host, name, StringComparison.OrdinalIgnoreCase));
                if (hit is null)
                {
                    continue;
                }

                // Evidence includes the hosts line number so the user can find the entry.
                findings.Add(Make("NET_HOSTS_ENDPOINT_OVERRIDDEN", NetworkSeverity.Warning, NetworkConfidence.High, null,
                    RepairRelevance.DeepCandidate, "hosts-line:" + entry.LineNumber, "host:" + name.ToLowerInvariant(),
                    "address:" + entry.Address, "probe:" + hit.Probe.Kind, "probe-error:" + hit.Probe.Error));
            }
        }
    }

    private static void AddWinsockFindings(List<NetworkFinding> findings, NetworkSnapshot snapshot, ProbeSummary probes, InternetAvailability internet)
    {
        var catalog = snapshot.Winsock;
        if (!catalog.HasProblems)
        {
            return;
        }

        // The catalog is "functional" damaged when any probe that ran failed at Winsock provider
        // setup. That is the evidence ApplyCausality needs before it demotes other findings.
        var functional = probes.All.Any(p => p.WasRun && p.Error == ProbeError.WinsockProviderFailed);
        // At most six catalog problems are listed, then the functional flag and the count of
        // third-party providers.
        var evidence = catalog.Problems.Take(6).Select(p => "winsock:" + p)
            .Concat(new[] { "functional:" + (functional ? "provider-init-failed" : "none"), "third-party-providers:" + catalog.ThirdPartyProviders.Count })
            .ToArray();

        findings.Add(Make("NET_WINSOCK_CATALOG_DAMAGED",
            internet == InternetAvailability.Available ? NetworkSeverity.Warning : NetworkSeverity.Problem,
            functional ? NetworkConfidence.High : NetworkConfidence.Medium,
            null, RepairRelevance.DeepCandidate, evidence));
    }

    private static void AddExternalFindings(
        List<NetworkFinding> findings,
        PrimaryInterfaceSelection selection,
        ProbeSummary probes,
        InternetAvailability internet)
    {
        // The IPv4 primary is preferred and the IPv6 primary is the fallback.
        var egress = selection.IPv4.Primary ?? selection.IPv6.Primary;
        // Only a fully Unavailable verdict counts. Limited means DNS or TCP worked somewhere, so
        // the fault is not external.
        if (internet != InternetAvailability.Unavailable || egress is null)
        {
            return;
        }

        // An egress with only link-local addresses has a local cause that other modules report.
        if (!egress.IpAddresses.Any(a => !a.IsLinkLocal))
        {
            return;
        }

        var gatewayProbes = probes.Of(ProbeKind.GatewayArp).Concat(probes.Of(ProbeKind.GatewayIcmp)).ToList();
        var gatewayOk = gatewayProbes.Any(p => p.Succeeded);
        var tunnel = egress.Classification?.IsTunnelOrVpnCandidate == true;

        // The fixed "failed" entries follow from Unavailable. ProbeSummary returns that verdict
        // only when HTTPS, DNS and TCP had no success.
        var evidence = new List<string>
        {
            "primary:" + egress.Name, "https:failed", "tcp:failed", "dns:failed",
            "gateway:" + (gatewayProbes.Count == 0 ? "not-checked" : gatewayOk ? "reachable" : "unreachable"),
        };

        findings.Add(Make("NET_EXTERNAL_UNAVAILABLE", NetworkSeverity.Problem, NetworkConfidence.High, egress.Name,
            RepairRelevance.NeedsUserAction, evidence.ToArray()));

        // Traffic through a tunnel may fail at the VPN server, so router or ISP is blamed only for
        // a direct egress. High confidence needs the gateway probes to have run and all failed.
        if (!tunnel)
        {
            findings.Add(Make("NET_ROUTER_OR_ISP_SUSPECTED", NetworkSeverity.Problem,
                gatewayProbes.Any() && !gatewayOk ? NetworkConfidence.High : NetworkConfidence.Medium,
                egress.Name, RepairRelevance.NeedsUserAction, evidence.ToArray()));
        }
    }

    private static void AddServiceFindings(
        List<NetworkFinding> findings,
        NetworkSnapshot snapshot,
        IReadOnlyList<NetworkAdapterSnapshot> adapters,
        NetworkAdapterSnapshot? carrier)
    {
        // Missing services, running services and services in an unknown state are skipped. A
        // stopped service matters only if it exists.
        foreach (var service in snapshot.Services.Where(s => s.Exists && s.Status != ServiceRunState.Running && s.Status != ServiceRunState.Unknown))
        {
            NetworkSeverity severity;
            NetworkConfidence confidence = NetworkConfidence.Medium;

            switch (service.Name.ToLowerInvariant())
            {
                case "dhcp":
                    // A stopped DHCP client matters only when some up adapter, or the carrier, has
                    // DHCP enabled. It then becomes a High-confidence Problem and the only repair
                    // candidate in this module.
                    if (!adapters.Any(a => a.IsUp && a.DhcpV4.Enabled == true) && carrier?.DhcpV4.Enabled != true)
                    {
                        continue;
                    }
                    severity = NetworkSeverity.Problem;
                    confidence = NetworkConfidence.High;
                    break;
                case "wlansvc":
                    // The WLAN service is reported only when a non-virtual wireless adapter exists
                    // to use it.
                    if (!adapters.Any(a => a.Kind == AdapterKind.Wireless && a.Classification?.IsVirtual != true))
                    {
                        continue;
                    }
                    severity = NetworkSeverity.Warning;
                    break;
                case "nlasvc":
                    severity = NetworkSeverity.Info;
                    confidence = NetworkConfidence.Low;
                    break;
                case "bfe" or "mpssvc":
                    severity = NetworkSeverity.Warning;
                    confidence = NetworkConfidence.Low;
                    break;
                default:
                    severity = NetworkSeverity.Warning;
                    break;
            }

            // RepairCandidate follows from Problem severity, which only the DHCP case produces.
            // The NlaSvc finding is marked technical-only.
            findings.Add(Make("NET_SERVICE_STOPPED", severity, confidence, service.Name,
                severity == NetworkSeverity.Problem ? RepairRelevance.RepairCandidate : RepairRelevance.None,
                "status:" + service.Status, "start-mode:" + service.StartMode) with
            { TechnicalOnly = service.Name.Equals("NlaSvc", StringComparison.OrdinalIgnoreCase) });
        }
    }

    // ---------------------------------------------------------------- causality

    internal static void ApplyCausality(List<NetworkFinding> findings)
    {
        // The first local root cause present, in LocalRootCauses order, that is neither Info nor
        // already a symptom. Example: both APIPA and no-default-route at Problem give APIPA as the
        // root.
        var root = LocalRootCauses.FirstOrDefault(code => findings.Any(f =>
            f.Code == code && !f.IsSymptom && f.Severity != NetworkSeverity.Info));

        for (var i = 0; i < findings.Count; i++)
        {
            var f = findings[i];
            // DNS, HTTPS and NCSI failures are treated as effects of a missing local address or
            // route. Each is demoted to Info and linked to the root.
            if (root is not null && f.Code is "NET_DNS_UNAVAILABLE" or "NET_DNS_RESOLUTION_FAILED" or "NET_HTTPS_FAILED" or "NET_NCSI_FAILURE")
            {
                findings[i] = AsSymptom(f, root);
            }
        }

        // The catalog being damaged explains why nothing else resolves.
        if (findings.Any(f => f.Code == "NET_WINSOCK_CATALOG_DAMAGED" && !f.IsSymptom && f.Severity == NetworkSeverity.Problem &&
                              f.Evidence.Contains("functional:provider-init-failed")))
        {
            for (var i = 0; i < findings.Count; i++)
            {
                var f = findings[i];
                if (f is not null && !f.IsSymptom && f.Code is "NET_DNS_UNAVAILABLE" or "NET_DNS_RESOLUTION_FAILED" or
                    "NET_HTTPS_FAILED" or "NET_NCSI_FAILURE" or "NET_NCSI_PROBE_BLOCKED" or "NET_EXTERNAL_UNAVAILABLE" or "NET_ROUTER_OR_ISP_SUSPECTED")
                {
                    findings[i] = AsSymptom(f, "NET_WINSOCK_CATALOG_DAMAGED");
                }
            }
        }

        // Chosen after the earlier demotions, so a DNS finding already marked as a symptom cannot
        // act as a root here.
        var dnsRoot = DnsRootCauses.FirstOrDefault(code => findings.Any(f => f.Code == code && !f.IsSymptom && f.Severity != NetworkSeverity.Info));

        if (dnsRoot is not null)
        {
            // An HTTPS failure whose evidence only shows name-resolution errors is explained by the DNS finding.
            for (var i = 0; i < findings.Count; i++)
            {
                var f = findings[i];
                // Every evidence entry must look like name resolution. One HTTPS failure with
                // another error keeps the finding standing on its own.
                if (f is not null && f.Code == "NET_HTTPS_FAILED" && !f.IsSymptom &&
                    f.Evidence.All(IsNameResolutionLikeEvidence))
                {
                    findings[i] = AsSymptom(f, dnsRoot);
                }
            }
        }
    }

    private static bool IsNameResolutionLikeEvidence(string evidence)
    {
        // Entries that are not HTTPS count as matching, so only the HTTPS entries decide the
        // outcome.
        if (!evidence.StartsWith("https:", StringComparison.Ordinal))
        {
            return true;
        }

        // "https:<target>:<ProbeError>" with an optional trailing ":<status>".
        var lastColon = evidence.LastIndexOf(':');
        // Strips a trailing numeric status. Example: "https:t:Timeout:503" becomes
        // "https:t:Timeout". The length check stops a trailing colon from counting as an empty,
        // all-digit status.
        if (lastColon > 0 && evidence.Substring(lastColon + 1).All(char.IsDigit) && evidence.Length > lastColon + 1)
        {
            evidence = evidence[..lastColon];
        }

        // Timeout counts together with HostNotFound and TemporaryDnsFailure, since a resolver that
        // hangs looks like a timeout.
        return evidence.EndsWith(":" + ProbeError.HostNotFound, StringComparison.Ordinal) ||
               evidence.EndsWith(":" + ProbeError.TemporaryDnsFailure, StringComparison.Ordinal) ||
               evidence.EndsWith(":" + ProbeError.Timeout, StringComparison.Ordinal);
    }

    /// <summary>
    /// Symptoms lose weight and repair relevance but keep their code and evidence, and SymptomOf
    /// records which finding explains them.
    /// </summary>
    private static NetworkFinding AsSymptom(NetworkFinding finding, string root) => finding with
    {
        SymptomOf = root,
        Severity = NetworkSeverity.Info,
        Relevance = RepairRelevance.None,
    };

    // ------------------------------------------------------------------ helpers

    private static NetworkFamilyReport BuildFamilyReport(
        FamilyEgress egress,
        NetworkAdapterSnapshot? expected,
        ProbeSummary probes,
        InternetAvailability internet,
        AddressFamily family)
    {
        // Falls back to the expected adapter for addresses, but PrimaryInterface in the result
        // stays egress.Primary.
        var primary = egress.Primary ?? expected;
        var addresses = primary?.IpAddresses.Where(a => a.Family == family).ToList() ?? new List<IpAddressSnapshot>();

        IpFamilyState state;
        // No adapter leaves the state Unknown. An adapter with no address of this family means
        // NoAddress.
        if (primary is null || addresses.Count == 0)
        {
            // No adapter gives Unknown. An adapter with no address in this family gives NoAddress.
            state = primary is null ? IpFamilyState.Unknown : IpFamilyState.NoAddress;
        }
        else if (addresses.All(a => a.IsLinkLocal))
        {
            state = IpFamilyState.LinkLocalOnly;
        }
        else if (egress.Routes == RouteClassification.NoDefaultRoute || egress.Primary is null)
        {
            // An expected adapter without a selected primary has addresses but is not the egress,
            // so it is reported as having no default route.
            state = IpFamilyState.NoDefaultRoute;
        }
        else
        {
            state = IpFamilyState.RouteAvailable;
        }

        if (state == IpFamilyState.RouteAvailable)
        {
            // Any successful TCP probe of this family proves connectivity. For IPv4, an Available
            // verdict is enough even without an IPv4 TCP success.
            var ok = probes.All.Any(p => p.Family == family && p.Succeeded && p.Kind == ProbeKind.Tcp);
            if (ok || family == AddressFamily.InterNetwork && internet == InternetAvailability.Available)
            {
                state = IpFamilyState.ConnectivityAvailable;
            }
        }

        return new NetworkFamilyReport
        {
            State = state,
            PrimaryInterface = egress.Primary,
            Routes = egress.Routes,
            Notes = egress.Notes,
        };
    }

    /// <summary>
    /// Central factory. Every evidence string passes through NetworkSanitizer.Evidence before it is
    /// stored, so modules can pass raw values.
    /// </summary>
    private static NetworkFinding Make(
        string code,
        NetworkSeverity severity,
        NetworkConfidence confidence,
        string? affected,
        RepairRelevance relevance,
        params string[] evidence) => new()
    {
        Code = code,
        Severity = severity,
        Confidence = confidence,
        AffectedInterface = affected,
        Relevance = relevance,
        Evidence = evidence.Select(NetworkSanitizer.Evidence).ToArray(),
    };

    /// <summary>
    /// The highest confidence among the adapters, by the enum's value order. Adapters without a
    /// classification count as Low, and an empty input also gives Low.
    /// </summary>
    private static NetworkConfidence MaxConfidence(IEnumerable<NetworkAdapterSnapshot> adapters) =>
        adapters.Select(a => a.Classification?.Confidence ?? NetworkConfidence.Low).DefaultIfEmpty(NetworkConfidence.Low).Max();

    /// <summary>
    /// Gets a host name from a probe target, either an absolute URI or host:port. IP literals give
    /// null because hosts files match names only. The empty-host check lets a scheme-like string
    /// such as "name:443" fall through to the port-stripping path.
    /// </summary>
    internal static string? HostOfTarget(string target)
    {
        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            return System.Net.IPAddress.TryParse(uri.Host, out _) ? null : uri.Host;
        }

        var value = target;
        var colon = value.LastIndexOf(':');
        if (colon > 0 && value[(colon + 1)..].All(char.IsDigit))
        {
            value = value[..colon];
        }

        if (value.Length == 0 || System.Net.IPAddress.TryParse(value, out _))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Returns one cause tag, checked in priority order: policy, local probing switch, custom probe
    /// configuration, an unreachable probe endpoint, then any proxy or PAC. The first match wins.
    /// </summary>
    private static string NcsiCause(NetworkSnapshot snapshot, ConnectivityProbeResult? web)
    {
        var ncsi = snapshot.Ncsi;
        if (ncsi.DisabledByPolicy == true)
        {
            return "cause:policy-disabled";
        }
        if (ncsi.ActiveProbingEnabled == false)
        {
            return "cause:probing-disabled-locally";
        }
        if (ncsi.ConfigurationOverridden)
        {
            return "cause:custom-probe-configuration";
        }
        // Unexpected content is left out, because the probe did reach something. This case means
        // the endpoint itself was not reachable.
        if (web is not null && web.WasRun && !web.Succeeded && web.Outcome != ProbeOutcome.UnexpectedContent)
        {
            return "cause:probe-address-unreachable";
        }
        if (snapshot.Proxy.AnyProxyOrPacConfigured)
        {
            return "cause:proxy-configured";
        }
        return "cause:unknown";
    }

    /// <summary>
    /// Gets the host from a proxy server string for the loopback check. Example:
    /// "http=p:8080;https=p:8443" becomes "p:8080;https=p:8443" after the first '=', then "p:8080"
    /// after the ';', and finally returns "p".
    /// </summary>
    private static string? HostOf(string? proxyServer)
    {
        if (string.IsNullOrWhiteSpace(proxyServer))
        {
            return null;
        }

        var value = proxyServer.Trim();
        var equals = value.IndexOf('=');
        if (equals >= 0)
        {
            value = value[(equals + 1)..];
        }

        var semicolon = value.IndexOf(';');
        if (semicolon >= 0)
        {
            value = value[..semicolon];
        }

        if (value.Contains("://", StringComparison.Ordinal))
        {
            value = value[(value.IndexOf("://", StringComparison.Ordinal) + 3)..];
        }

        var colon = value.LastIndexOf(':');
        // Values containing ']' skip port stripping and only have brackets trimmed from their
        // ends. Example: "[::1]" gives "::1".
        if (colon > 0 && !value.Contains(']'))
        {
            return value[..colon];
        }

        return value.Trim('[', ']');
    }

    /// <summary>
    /// Read-only view over the probe list. Of and AnyOk see only probes that ran, while All also
    /// includes skipped probes.
    /// </summary>
    private sealed class ProbeSummary
    {
        public ProbeSummary(IReadOnlyList<ConnectivityProbeResult> all)
        {
            All = all;
        }

        public IReadOnlyList<ConnectivityProbeResult> All { get; }

        public IEnumerable<ConnectivityProbeResult> Of(ProbeKind kind) => All.Where(p => p.Kind == kind && p.WasRun);

        public bool AnyOk(ProbeKind kind) => Of(kind).Any(p => p.Succeeded);

        /// <summary>
        /// Reads All directly, without the WasRun filter, and counts any successful IPv6 TCP or
        /// external ICMP probe.
        /// </summary>
        public bool Ipv6Connectivity() => All.Any(p => p.Family == AddressFamily.InterNetworkV6 && p.Succeeded &&
                                                       p.Kind is ProbeKind.Tcp or ProbeKind.ExternalIcmp);

        public InternetAvailability Internet(NetworkSnapshot snapshot)
        {
            // Unknown when none of the probe kinds that decide availability ran. Gateway or ICMP
            // results alone do not count.
            if (!All.Any(p => p.WasRun && p.Kind is ProbeKind.NcsiWeb or ProbeKind.Https or ProbeKind.HttpsViaSystemProxy or ProbeKind.Tcp or ProbeKind.SystemDns))
            {
                return InternetAvailability.Unknown;
            }

            // Any working HTTPS, direct or through the system proxy, settles it as Available.
            if (AnyOk(ProbeKind.Https) || AnyOk(ProbeKind.HttpsViaSystemProxy))
            {
                return InternetAvailability.Available;
            }

            var ncsiWeb = Of(ProbeKind.NcsiWeb).FirstOrDefault();
            var lowerBase = AnyOk(ProbeKind.SystemDns) || AnyOk(ProbeKind.Tcp);

            // Unexpected content from the NCSI probe while DNS or TCP works suggests interception,
            // which gives Limited.
            if (ncsiWeb?.Outcome == ProbeOutcome.UnexpectedContent && lowerBase)
            {
                return InternetAvailability.Limited;
            }

            // When no HTTPS probe of either kind ran, working TCP together with working DNS is
            // taken as Available. If HTTPS ran and failed, the same results give only Limited.
            if (!Of(ProbeKind.Https).Any() && !Of(ProbeKind.HttpsViaSystemProxy).Any() && AnyOk(ProbeKind.Tcp) && AnyOk(ProbeKind.SystemDns))
            {
                return InternetAvailability.Available;
            }

            // Some working DNS or TCP gives Limited. No success at any layer gives Unavailable,
            // the only verdict AddExternalFindings acts on.
            return lowerBase ? InternetAvailability.Limited : InternetAvailability.Unavailable;
        }
    }
}
