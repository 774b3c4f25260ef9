/*
 * Drives network diagnosis, repair planning, execution, verification and rollback against an
 * in-memory Machine that serves as snapshot provider, probe, repair primitives and proxy
 * primitives at once. Because of this, every repair write changes Machine's properties and shows
 * up in the next snapshot and probe run. Flow wires one engine, planner, executor and orchestrator
 * around a shared pending-operations object, using short waits and a per-instance log folder that
 * Dispose deletes. Scenarios vary Machine's init settings: silent manual DNS, a dead manual proxy,
 * DHCP DNS that is silent too, and domain or lease conditions that block repair. Separate tests
 * parse a hosts file and pick the primary egress from hand-built snapshots.
 */
using System.Net;
using System.Net.Sockets;
using QuaveMex.App.Services.Network;
using QuaveMex.App.Services.NetworkRepair;

namespace QuaveMex.Tests;

/// <summary>
/// Network diagnostics and the standard repair, run against a machine the test builds: its
/// snapshot, probe answers and system writes are all in memory, every address is loopback.
/// </summary>
public sealed class NetworkTests : IDisposable
{
    /// <summary>
    /// Created in a field initializer, so xUnit's fresh instance per test gives each test its own
    /// folder; the orchestrator writes its logs and DNS backups here.
    /// </summary>
    private readonly string _logs = Directory.CreateTempSubdirectory("netrepair-").FullName;

    public void Dispose() => Directory.Delete(_logs, true);

    [Fact]
    public async Task ManualDnsThatDoesNotAnswerIsFoundPlannedConfirmedAndVerified()
    {
        // The gateway answers and TCP by address works; only the manually set DNS server is silent.
        var machine = new Machine { ManualDns = ["127.0.0.53"] };
        var (flow, engine) = Flow(machine);

        var report = await engine.DiagnoseAsync();
        var finding = Assert.Single(report.Problems);
        // Machine's probes here: TCP by address and gateway ARP succeed, while system DNS, HTTPS
        // and the DNS server probe fail.
        Assert.Equal(("NET_DNS_UNAVAILABLE", "Ethernet", RepairRelevance.RepairCandidate), (finding.Code, finding.AffectedInterface, finding.Relevance));
        Assert.False(finding.TechnicalOnly);
        Assert.Equal((NetworkHealth.IssueDetected, InternetAvailability.Limited), (report.Health, report.Internet));
        Assert.Contains("NET_DNS_UNAVAILABLE severity=Problem", NetworkReportFormatter.Format(report));

        var planned = flow.Plan(report);
        Assert.Equal(InternetStandardOutcome.RepairReady, planned.Outcome);
        var action = Assert.Single(planned.Plan.Actions);
        // The single action returns the interface to DHCP DNS and records the manual server it
        // replaces.
        Assert.Equal(("REPAIR_DNS_USE_DHCP", "127.0.0.53"), (action.ActionCode, Assert.Single(action.PlannedManualDnsServers)));

        var transaction = await flow.ExecutePlanAsync(planned.Plan, StandardApproval.UserConfirmedAll, null, CancellationToken.None);

        Assert.Equal(NetworkRepairResultKind.Success, transaction.Result);
        Assert.Equal(NetworkRepairOutcome.Resolved, transaction.VerificationResult!.RepairOutcome);
        // SetDnsToDhcp cleared ManualDns, which turns DnsAnswers true for the after-check, so
        // verification finds the problem resolved.
        Assert.Empty(machine.ManualDns);
        Assert.Equal(InternetAvailability.Available, transaction.AfterReport!.Internet);
        Assert.True(File.Exists(transaction.LogPath));
        // Exactly one DNS backup file is written to the log folder before the change is made.
        Assert.Single(Directory.GetFiles(_logs, "network_repair_dns_before_*.json"));
    }

    [Fact]
    public async Task ManualProxyThatDoesNotAnswerIsTurnedOffAfterALiveLoopbackCheck()
    {
        // The proxy points at a loopback port that was just freed, so a live check finds nothing
        // listening there.
        var machine = new Machine { Proxy = "127.0.0.1:" + ClosedLoopbackPort(), ProxyEnabled = true };
        var (flow, engine) = Flow(machine);

        var report = await engine.DiagnoseAsync();
        Assert.Equal("NET_PROXY_SUSPECTED", Assert.Single(report.Problems).Code);
        var planned = flow.Plan(report);
        Assert.Equal("REPAIR_PROXY_DISABLE_BROKEN_WININET", Assert.Single(planned.Plan.Actions).ActionCode);

        var transaction = await flow.ExecutePlanAsync(planned.Plan, StandardApproval.UserConfirmedAll, null, CancellationToken.None);

        Assert.Equal(NetworkRepairResultKind.Success, transaction.Result);
        Assert.False(machine.ProxyEnabled);
        // The executed action keeps the original server string as its rollback data.
        Assert.Equal(machine.Proxy, Assert.Single(transaction.ActionsExecuted).ProxyRollback.ProxyServer);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ChangeThatDoesNotHelpIsRolledBack(bool cancelWhileChecked)
    {
        // The DNS servers DHCP hands out are silent too, so returning to DHCP does not help. The
        // user may cancel while the changed configuration is being checked.
        using var cancel = new CancellationTokenSource();
        // DhcpDnsAnswers false keeps DnsAnswers false even after ManualDns is cleared. With the
        // cancel source set, the first probe run without manual DNS, which is the check after the
        // change, cancels the token.
        var machine = new Machine { ManualDns = ["127.0.0.53"], DhcpDnsAnswers = false, CancelOnCheckAfterChange = cancelWhileChecked ? cancel : null };
        var (flow, engine) = Flow(machine);
        var plan = flow.Plan(await engine.DiagnoseAsync()).Plan;

        var transaction = await flow.ExecutePlanAsync(plan, StandardApproval.UserConfirmedAll, null, cancel.Token);

        var result = Assert.Single(transaction.ActionsExecuted);
        Assert.Equal(NetworkRepairResultKind.NoChange, result.Result);
        Assert.Equal(NetworkRepairOutcome.StillPresent, result.Verification!.RepairOutcome);
        // In both cases the changed configuration is undone through RestoreDnsServers, whether the
        // check finished or was canceled.
        Assert.True(result.Rollback is { Attempted: true, Restored: true });
        Assert.Equal(["127.0.0.53"], machine.ManualDns);
    }

    [Theory]
    [InlineData("domain-joined", NetworkRepairNotPlannedReason.CorporateOrPolicyDns, NetworkRepairPlanStatus.RepairNotSafeAutomatically)]
    [InlineData("dhcp-dns-fresh-lease", NetworkRepairNotPlannedReason.DhcpAssignedDnsUnreachable, NetworkRepairPlanStatus.UserActionRequired)]
    [InlineData("proxy-domain-unknown", NetworkRepairNotPlannedReason.ConditionsNotMet, NetworkRepairPlanStatus.UserActionRequired)]
    public async Task FindingsThatAreNotSafeToRepairSayWhy(string situation, NetworkRepairNotPlannedReason reason, NetworkRepairPlanStatus status)
    {
        // Each case blocks one condition for a safe repair: manual DNS on a domain-joined machine,
        // silent DHCP DNS on a lease two minutes old, or a proxy with domain membership unknown
        // (null).
        var machine = situation switch
        {
            "domain-joined" => new Machine { ManualDns = ["127.0.0.53"], DomainJoined = true },
            "dhcp-dns-fresh-lease" => new Machine { DhcpDnsAnswers = false, LeaseAge = TimeSpan.FromMinutes(2) },
            _ => new Machine { Proxy = "127.0.0.1:3128", ProxyEnabled = true, DomainJoined = null }
        };
        var (flow, engine) = Flow(machine);

        var plan = flow.Plan(await engine.DiagnoseAsync()).Plan;

        Assert.Empty(plan.Actions);
        Assert.Contains(plan.NotPlanned, n => n.Reason == reason);
        // Nothing is planned, and the NotPlanned reasons and overall status say why.
        Assert.Equal(status, plan.Status);
    }

    [Fact]
    public void HostsEntriesAreParsedAndABlockedNameIsFound()
    {
        var path = Path.Combine(_logs, "hosts");
        File.WriteAllLines(path, ["# comment", "127.0.0.1 localhost", "0.0.0.0 blocked.test ads.test # old", "", "not-an-ip name", "10.1.2.3"]);

        var hosts = HostsFileParser.Read(path);

        Assert.True(hosts is { Exists: true, ReadFailed: false } && hosts.ContentHash.Length == 64);
        Assert.Equal([(2, "127.0.0.1"), (3, "0.0.0.0")], hosts.Entries.Select(e => (e.LineNumber, e.Address)));
        // The trailing # comment is cut off, leaving two names.
        Assert.Equal(["blocked.test", "ads.test"], hosts.Entries[1].Names);
        Assert.False(HostsFileParser.Read(Path.Combine(_logs, "missing")).Exists);
        Assert.True(HostsFileParser.IsBlockingAddress("::1") && !HostsFileParser.IsBlockingAddress("10.1.2.3"));

        // Replaces only Hosts in Machine's default snapshot.
        var snapshot = new Machine().Snapshot() with { Hosts = hosts };
        var failed = new ConnectivityProbeResult { Kind = ProbeKind.Https, Target = "https://ads.test/", Outcome = ProbeOutcome.Failed, Error = ProbeError.ConnectionRefused };
        var findings = NetworkFindingsBuilder.Build(snapshot, PrimaryEgressSelector.Select(snapshot), [failed]).Findings;

        var overridden = Assert.Single(findings, f => f.Code == "NET_HOSTS_ENDPOINT_OVERRIDDEN");
        Assert.Contains("hosts-line:3", overridden.Evidence);
        Assert.Contains("host:ads.test", overridden.Evidence);
    }

    [Fact]
    public void PrimaryEgressFollowsRouteLookupThenSplitDefaultThenMetric()
    {
        var machine = new Machine();
        var ethernet = machine.Adapter();
        // Copies the ethernet adapter via with and reclassifies it, so InterfaceMetricV4 stays 25
        // and only identity, kind and address change.
        var wifi = Classified(ethernet with { InterfaceGuid = "{00000000-0000-0000-0000-000000000014}", InterfaceIndex = 14, Name = "Wi-Fi", Kind = AdapterKind.Wireless, InterfaceTypeCode = 71, IpAddresses = [new IpAddressSnapshot { Address = "127.0.0.20", PrefixLength = 8 }] });
        var vpn = Classified(ethernet with { InterfaceGuid = "{00000000-0000-0000-0000-000000000030}", InterfaceIndex = 30, Name = "Corp VPN", Description = "WireGuard Tunnel", Kind = AdapterKind.Tunnel, InterfaceTypeCode = 131, HardwareInterface = false, PnpDeviceId = "SWD\\WireGuard" });
        RouteSnapshot Route(int index, string prefix = "0.0.0.0", int length = 0) => new() { DestinationPrefix = prefix, PrefixLength = length, InterfaceIndex = index };

        // Equal effective metrics on two physical adapters: the first listed wins, and the tie is named.
        var tie = PrimaryEgressSelector.Select(new NetworkSnapshot { Adapters = [ethernet, wifi], Routes = [Route(12), Route(14)] });
        // Both default routes sit on interfaces with metric 25, so neither wins on metric and the
        // first listed is chosen.
        Assert.Equal(("Ethernet", PrimarySelectionReason.DefaultRouteMetric, RouteClassification.PotentialMetricConflict), (tie.IPv4.Primary!.Name, tie.IPv4.Reason, tie.IPv4.Routes));

        // The source address Windows would pick outranks any metric.
        var lookup = PrimaryEgressSelector.Select(new NetworkSnapshot
        {
            Adapters = [ethernet, wifi], Routes = [Route(12), Route(14)],
            RouteLookups = [new RouteLookupSnapshot { Target = "127.0.0.1", Succeeded = true, SourceAddress = "127.0.0.20" }]
        });
        Assert.Equal(("Wi-Fi", PrimarySelectionReason.RouteLookup), (lookup.IPv4.Primary!.Name, lookup.IPv4.Reason));

        // A VPN's two /1 halves beat the plain default route.
        var split = PrimaryEgressSelector.Select(new NetworkSnapshot { Adapters = [ethernet, vpn], Routes = [Route(12), Route(30, "0.0.0.0", 1), Route(30, "128.0.0.0", 1)] });
        Assert.Equal(("Corp VPN", RouteClassification.VpnPreferred), (split.IPv4.Primary!.Name, split.IPv4.Routes));
    }

    /// <summary>
    /// Machine fills every system-facing role, and the executor and orchestrator share one
    /// pending-operations object. Two-second waits and a 10 ms poll keep runs short.
    /// </summary>
    private (InternetStandardFlow Flow, NetworkDiagnosticEngine Engine) Flow(Machine machine)
    {
        var engine = new NetworkDiagnosticEngine(machine, machine);
        var pending = new NetworkRepairPendingOperations();
        var executor = new NetworkRepairExecutor(machine, machine, dhcpWait: TimeSpan.FromSeconds(2), serviceWait: TimeSpan.FromSeconds(2),
            pollInterval: TimeSpan.FromMilliseconds(10), pending: pending, proxy: machine, liveCheck: new WindowsProxyLiveCheck());
        var planner = new NetworkRepairPlanner();
        var orchestrator = new NetworkRepairOrchestrator(engine, planner, executor, _logs, pending: pending);
        return (new InternetStandardFlow(engine, planner, orchestrator), engine);
    }

    private static NetworkAdapterSnapshot Classified(NetworkAdapterSnapshot adapter)
        => adapter with { Classification = NetworkAdapterClassifier.Classify(adapter) };

    /// <summary>A loopback port that was free a moment ago, so nothing listens on it.</summary>
    private static int ClosedLoopbackPort()
    {
        // Port 0 lets the operating system choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port again, so nothing is listening when the test
        // connects.
        listener.Stop();
        return port;
    }

    /// <summary>
    /// One wired PC with a DHCP lease, its settings, the answers its probes get and the writes the
    /// repair makes to it.
    /// </summary>
    private sealed class Machine : INetworkSnapshotProvider, INetworkProbe, INetworkRepairPrimitives, INetworkProxyPrimitives
    {
        /// <summary>
        /// Settable because SetDnsToDhcp and RestoreDnsServers write it.
        /// </summary>
        public string[] ManualDns { get; set; } = [];
        public string[] DhcpDns { get; } = ["127.0.0.1"];
        public bool DhcpDnsAnswers { get; init; } = true;
        public string? Proxy { get; init; }
        public bool ProxyEnabled { get; set; }
        /// <summary>
        /// Null stands for unknown membership, which the proxy case of the theory uses.
        /// </summary>
        public bool? DomainJoined { get; init; } = false;
        /// <summary>
        /// Sets LeaseObtainedUtc relative to the moment the snapshot is taken.
        /// </summary>
        public TimeSpan LeaseAge { get; init; } = TimeSpan.FromHours(1);
        public CancellationTokenSource? CancelOnCheckAfterChange { get; init; }
        private bool DnsAnswers => ManualDns.Length == 0 && DhcpDnsAnswers;

        /// <summary>
        /// Built anew on each call from current state, so snapshots after a repair see the written
        /// DNS and proxy values.
        /// </summary>
        public NetworkAdapterSnapshot Adapter() => Classified(new NetworkAdapterSnapshot
        {
            InterfaceGuid = "{00000000-0000-0000-0000-000000000012}",
            InterfaceIndex = 12,
            Name = "Ethernet",
            Description = "Intel(R) Ethernet Connection I219-LM",
            OperationalStatus = AdapterOperationalState.Up,
            AdminStatus = AdapterAdminState.Enabled,
            Kind = AdapterKind.Ethernet,
            InterfaceTypeCode = 6,
            HardwareInterface = true,
            VirtualFlag = false,
            PnpDeviceId = "PCI\\VEN_8086&DEV_15BB",
            MacAddress = "AA-BB-CC-00-11-22",
            IpAddresses = [new IpAddressSnapshot { Address = "127.0.0.10", PrefixLength = 8, Origin = IpAddressOrigin.Dhcp }],
            Gateways = ["127.0.0.1"],
            Dns = new DnsConfigurationSnapshot
            {
                Servers = ManualDns.Length > 0 ? ManualDns : DhcpDns,
                ManualServers = ManualDns,
                Origin = ManualDns.Length > 0 ? DnsOrigin.Manual : DnsOrigin.DhcpAssigned
            },
            DhcpV4 = new DhcpSnapshot { Enabled = true, LeaseObtainedUtc = DateTime.UtcNow - LeaseAge },
            InterfaceMetricV4 = 25
        });

        public NetworkSnapshot Snapshot() => new()
        {
            Adapters = [Adapter()],
            Routes = [new RouteSnapshot { DestinationPrefix = "0.0.0.0", PrefixLength = 0, NextHop = "127.0.0.1", InterfaceIndex = 12 }],
            Proxy = new ProxySnapshot
            {
                WinInet = new WinInetProxySnapshot { ProxyEnable = ProxyEnabled, ProxyServer = Proxy },
                WinHttp = new WinHttpProxySnapshot { Mode = WinHttpProxyMode.Direct }
            },
            Services =
            [
                new NetworkServiceSnapshot { Name = "Dhcp", Exists = true, Status = ServiceRunState.Running, StartMode = ServiceStartMode.Auto },
                new NetworkServiceSnapshot { Name = "Dnscache", Exists = true, Status = ServiceRunState.Running, StartMode = ServiceStartMode.Auto }
            ],
            DnsPolicy = new DnsPolicySnapshot { DomainJoined = DomainJoined }
        };

        /// <summary>
        /// Every capture reflects the current properties; options and token are ignored.
        /// </summary>
        public Task<NetworkSnapshot> CaptureAsync(NetworkProbeOptions options, CancellationToken cancellationToken) => Task.FromResult(Snapshot());

        public Task<IReadOnlyList<ConnectivityProbeResult>> RunAsync(NetworkSnapshot snapshot, PrimaryInterfaceSelection selection,
            NetworkProbeOptions options, CancellationToken cancellationToken)
        {
            // A run with no manual DNS fires the optional cancel first and then honours the token,
            // so the theory's cancellation lands during the check after the change.
            if (ManualDns.Length == 0)
            {
                CancelOnCheckAfterChange?.Cancel();
                cancellationToken.ThrowIfCancellationRequested();
            }

            ConnectivityProbeResult Probe(ProbeKind kind, string target, bool ok, ProbeError error) => new()
            {
                Kind = kind, Target = target, Family = AddressFamily.InterNetwork,
                Outcome = ok ? ProbeOutcome.Success : ProbeOutcome.Failed, Error = ok ? ProbeError.None : error
            };
            var probes = new List<ConnectivityProbeResult>
            {
                Probe(ProbeKind.SystemDns, "localhost", DnsAnswers, ProbeError.HostNotFound),
                Probe(ProbeKind.Tcp, "127.0.0.1:443", true, ProbeError.None),
                Probe(ProbeKind.Https, "https://localhost/", DnsAnswers, ProbeError.HostNotFound),
                Probe(ProbeKind.GatewayArp, "127.0.0.1", true, ProbeError.None)
            };
            // One DNS server probe is added for each server configured on the selected primary
            // adapter.
            probes.AddRange(selection.IPv4.Primary!.Dns.Servers.Select(s => Probe(ProbeKind.DnsServer, s, DnsAnswers, ProbeError.Timeout)));
            // With the proxy enabled, both the proxy endpoint and HTTPS through it are refused.
            if (ProxyEnabled)
            {
                probes.Add(Probe(ProbeKind.ProxyEndpoint, Proxy!, false, ProbeError.ConnectionRefused));
                probes.Add(Probe(ProbeKind.HttpsViaSystemProxy, "https://localhost/", false, ProbeError.ConnectionRefused));
            }
            return Task.FromResult<IReadOnlyList<ConnectivityProbeResult>>(probes);
        }

        private static PrimitiveResult Ok => new(true, 0, "ok");
        /// <summary>
        /// Reported by primitives a scenario should never call and by writes aimed at the wrong
        /// interface or server.
        /// </summary>
        private static PrimitiveResult Refused => new(false, PrimitiveResult.IdentityMismatch, "unexpected");

        public PrimitiveResult FlushDnsCache() => Ok;
        public PrimitiveResult RenewDhcpLease(NetworkDhcpTarget target) => Refused;
        public ServiceStateInfo? GetService(string name) => new(ServiceRunState.Running, ServiceStartMode.Auto);
        public PrimitiveResult StartService(string name) => Refused;

        public PrimitiveResult SetDnsToDhcp(NetworkDhcpTarget target)
        {
            // Only interface 12, the ethernet adapter, accepts the write.
            if (target.InterfaceIndex != 12) return Refused;
            ManualDns = [];
            return Ok;
        }

        public PrimitiveResult RestoreDnsServers(NetworkDhcpTarget target, IReadOnlyList<string> servers)
        {
            if (target.InterfaceIndex != 12) return Refused;
            // Copies the list so later changes to the caller's list cannot alter ManualDns.
            ManualDns = servers.ToArray();
            return Ok;
        }

        public PrimitiveResult DisableWinInetProxy(string expectedServer)
        {
            // Disabling succeeds only if the proxy is on and the caller names the exact server now
            // set.
            if (!ProxyEnabled || expectedServer != Proxy) return Refused;
            ProxyEnabled = false;
            return Ok;
        }

        public PrimitiveResult EnableWinInetProxy(string expectedServer) => Refused;
        public PrimitiveResult SetAsideWinInetPac(string expectedUrl) => Refused;
        public PrimitiveResult RestoreWinInetPac() => Refused;
        public PrimitiveResult SetWinHttpDirect(string expectedServer) => Refused;
        public PrimitiveResult RestoreWinHttpProxy(string server, string bypass) => Refused;
    }
}
