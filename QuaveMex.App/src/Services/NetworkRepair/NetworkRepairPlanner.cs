/*
 * Turns a network diagnostic report into a repair plan. The plan holds repair actions, each with
 * its preconditions, risk, rollback kind and a fingerprint of the state it targets. It also holds
 * findings that got no action, each with a reason. Plan runs the planners in a fixed order, and
 * they share three collections: the actions, the not-planned entries and the set of findings
 * already dealt with. Later planners read earlier actions, so a DHCP renew or a DNS flush can
 * depend on a service start planned first. Findings that no planner claimed are explained at the
 * end, and the status is derived from what the two lists hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

public sealed class NetworkRepairPlanner : INetworkRepairPlanner
{
	/// <summary>
	/// Finding codes that point at a cause outside the local DNS cache. Any one of them with a
	/// severity other than Info rules out a flush and, through DnscacheIsRelevant, a Dnscache
	/// start. It holds the same codes as DnsServerCauseBlockers plus NET_DNS_UNAVAILABLE.
	/// </summary>
	private static readonly string[] DnsFlushBlockers =
	[
		"NET_CAPTIVE_PORTAL_SUSPECTED", "NET_EXTERNAL_UNAVAILABLE",
		"NET_ROUTER_OR_ISP_SUSPECTED", "NET_NO_DEFAULT_ROUTE",
		"NET_NO_ACTIVE_ADAPTER", "NET_IPV4_APIPA", "NET_IPV4_NO_ADDRESS",
		"NET_GATEWAY_UNREACHABLE", "NET_DNS_UNAVAILABLE",
		"NET_DNS_NOT_CONFIGURED", "NET_PROXY_SUSPECTED", "NET_TLS_ERROR"
	];

	/// <summary>
	/// Each planner adds to actions or notPlanned and puts the findings it took into handled. A
	/// finding left out of handled falls through to ExplainTheRest.
	/// </summary>
	public NetworkRepairPlan Plan(NetworkDiagnosticReport report)
	{
		var actions = new List<NetworkRepairAction>();
		var notPlanned = new List<NetworkRepairNotPlanned>();
		// Findings claimed by a planner, whether or not an action resulted, so ExplainTheRest does
		// not report them a second time.
		var handled = new HashSet<NetworkFinding>();

		// Not enough signal either way: there is nothing honest to repair.
		if (report.Health == NetworkHealth.Unknown)
		{
			// Returned before any planner runs, so no action is planned and no finding is
			// explained.
			return new NetworkRepairPlan
			{
				SourceReport = report,
				Status = NetworkRepairPlanStatus.Unknown
			};
		}

		// The order matters. PlanServices runs first because DhcpBlocker accepts a stopped DHCP
		// service only when a Dhcp start is already in actions, and PlanDnsFlush stops silently
		// when a Dnscache start is planned. ExplainTheRest must come last because it reads the
		// finished handled set.
		PlanServices(report, actions, notPlanned, handled);
		PlanProxy(report, actions, notPlanned, handled);
		PlanAdapterEnable(report, actions, notPlanned, handled);
		PlanDhcpRenew(report, actions, notPlanned, handled);
		PlanDnsServers(report, actions, notPlanned, handled);
		PlanDnsFlush(report, actions, notPlanned, handled);
		ExplainTheRest(report, notPlanned, handled);

		// The status is resolved after every planner has run, so it sees the complete actions and
		// notPlanned lists.
		return new NetworkRepairPlan
		{
			SourceReport = report,
			Actions = actions,
			NotPlanned = notPlanned,
			Status = ResolveStatus(report, actions, notPlanned)
		};
	}

	// A finding held back for safety makes the plan not safe to run
	// automatically; otherwise the person has to act.
	private static NetworkRepairPlanStatus ResolveStatus(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned)
	{
		// Any planned action wins, even on a report marked Healthy. Example: a Healthy report with
		// one flush action gives RepairPlanned, and the same report with no actions gives
		// NoProblems.
		if (actions.Count > 0)
		{
			return NetworkRepairPlanStatus.RepairPlanned;
		}
		if (report.Health == NetworkHealth.Healthy)
		{
			return NetworkRepairPlanStatus.NoProblems;
		}
		// With no actions on an unhealthy network, the reasons decide. If any entry carries one of
		// the eight listed reasons, the result is UserActionRequired. If none does, for instance
		// only ExternalCause or ConditionsNotMet entries or an empty list, the result is
		// RepairNotSafeAutomatically.
		return !notPlanned.Any(n => n.Reason is NetworkRepairNotPlannedReason.VirtualOrTunnelInterface
				or NetworkRepairNotPlannedReason.LowClassificationConfidence
				or NetworkRepairNotPlannedReason.ManualConfiguration
				or NetworkRepairNotPlannedReason.ManualDnsOnDhcp
				or NetworkRepairNotPlannedReason.ServiceDisabled
				or NetworkRepairNotPlannedReason.CorporateOrPolicyProxy
				or NetworkRepairNotPlannedReason.CorporateOrPolicyAdapter
				or NetworkRepairNotPlannedReason.CorporateOrPolicyDns)
			? NetworkRepairPlanStatus.UserActionRequired
			: NetworkRepairPlanStatus.RepairNotSafeAutomatically;
	}

	/// <summary>
	/// For each NET_SERVICE_STOPPED finding, AffectedInterface carries the service name, which is
	/// then looked up among the snapshot's services.
	/// </summary>
	private static void PlanServices(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		foreach (var finding in report.Findings.Where(f => f.Code == "NET_SERVICE_STOPPED"))
		{
			var name = finding.AffectedInterface ?? string.Empty;
			var service = report.Snapshot.FindService(name);
			// A finding whose service is missing from the snapshot or is no longer Stopped is
			// skipped and left out of handled. ExplainTheRest then reports it with
			// NoRepairInThisPhase, unless its severity is Info.
			if (service is null || service.Status != ServiceRunState.Stopped)
			{
				continue;
			}

			// From here on the finding is claimed, and each exit below adds exactly one
			// not-planned entry or one action for it.
			handled.Add(finding);
			// The match against StartableServices ignores case, but actionName takes the list's
			// own spelling. The switch below and the later checks for "Dhcp" and "Dnscache"
			// compare against that spelling case-sensitively.
			var actionName = NetworkRepairActionCodes.StartableServices.FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (actionName is null)
			{
				notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, name, NetworkRepairNotPlannedReason.NoRepairInThisPhase));
				continue;
			}
			if (service.StartMode == ServiceStartMode.Disabled)
			{
				// Enabling a disabled service is a deliberate admin decision.
				notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, name, NetworkRepairNotPlannedReason.ServiceDisabled));
				continue;
			}

			// Only Dhcp, Dnscache and WlanSvc carry extra conditions, so any other startable
			// service whose start mode is not Disabled is planned outright. Dhcp takes its reason
			// from DhcpServiceBlocker, and the other two report ConditionsNotMet when they are not
			// needed.
			var blocker = actionName switch
			{
				"Dhcp" => DhcpServiceBlocker(report),
				"Dnscache" when !DnscacheIsRelevant(report) => NetworkRepairNotPlannedReason.ConditionsNotMet,
				"WlanSvc" when !WifiIsNeeded(report) => NetworkRepairNotPlannedReason.ConditionsNotMet,
				_ => null
			};
			if (blocker is not null)
			{
				notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, name, blocker.Value));
				continue;
			}

			// The start is only recorded, never undone: CanRollback is false. The fingerprint keys
			// on svc: plus the service name and stores the run state and start mode read while
			// planning.
			actions.Add(new NetworkRepairAction
			{
				ActionCode = "REPAIR_SERVICE_START",
				DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_SERVICE_START"),
				DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_SERVICE_START"),
				NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_SERVICE_START"),
				ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_SERVICE_START"),
				ReasonFindingCode = finding.Code,
				TargetServiceName = actionName,
				Risk = NetworkRepairRisk.Low,
				RequiresConfirmation = true,
				CanRollback = false,
				RollbackKind = NetworkRepairRollbackKind.StateRecordedOnly,
				Timeout = TimeSpan.FromSeconds(30),
				Preconditions =
				[
					"service-stopped",
					"start-mode-not-disabled",
					"service-needed-for-the-found-problem"
				],
				WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_SERVICE_START", actionName),
				WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_SERVICE_START"),
				TargetFingerprint = new NetworkRepairFingerprint(
					$"svc:{actionName}",
					$"status:{service.Status}|start-mode:{service.StartMode}",
					string.Empty)
			});
		}
	}

	// An ordinary physical adapter is a classified, non-virtual, non-tunnel
	// Ethernet or Wi-Fi interface.
	internal static bool IsOrdinaryPhysical(NetworkAdapterSnapshot a)
	{
		// The classification must exist, be physical, not virtual and not a tunnel or VPN
		// candidate, with any confidence but Low, so Medium passes. A null classification fails
		// the pattern.
		var classified = a.Classification is { IsPhysical: true, IsVirtual: false, IsTunnelOrVpnCandidate: false } c
			&& c.Confidence != NetworkConfidence.Low;
		// The or pattern applies to Kind only, so this reads as classified and Kind being either
		// Ethernet or Wireless.
		return classified && a.Kind is AdapterKind.Ethernet or AdapterKind.Wireless;
	}

	/// <summary>
	/// Also requires the ordinary-physical test and an admin state other than Disabled, so a
	/// switched-off radio does not count as wireless here.
	/// </summary>
	private static bool IsWireless(NetworkAdapterSnapshot a)
		=> a.Kind == AdapterKind.Wireless && IsOrdinaryPhysical(a) && a.AdminStatus != AdapterAdminState.Disabled;

	/// <summary>
	/// Checks the adapter that the DHCP service would serve and returns the first reason that stops
	/// a Dhcp start, or null when nothing blocks.
	/// </summary>
	private static NetworkRepairNotPlannedReason? DhcpServiceBlocker(NetworkDiagnosticReport report)
	{
		var dhcpFinding = report.Findings.FirstOrDefault(f => f.Code == "NET_IPV4_APIPA")
			?? report.Findings.FirstOrDefault(f => f.Code == "NET_IPV4_NO_ADDRESS");
		// An APIPA finding is preferred over a no-address one, and without either the primary IPv4
		// interface is tested instead. A finding whose interface cannot be resolved gives a null
		// target, which is reported as VirtualOrTunnelInterface.
		var target = dhcpFinding is not null ? ResolveAdapter(report, dhcpFinding) : report.PrimaryIPv4Interface;
		if (target is null || !IsOrdinaryPhysical(target))
		{
			// The cause may be a tunnel or a VPN rewriting the address: repairing
			// DHCP over it would change the wrong thing.
			return NetworkRepairNotPlannedReason.VirtualOrTunnelInterface;
		}
		// DhcpV4.Enabled has three states. False means a static setup, and null means unknown,
		// which passes this check and falls through to ConditionsNotMet below.
		if (target.DhcpV4.Enabled == false || target.IPv4Addresses.Any(a => a.Origin == IpAddressOrigin.Manual))
		{
			return NetworkRepairNotPlannedReason.ManualConfiguration;
		}
		if (target.DhcpV4.Enabled != true)
		{
			return NetworkRepairNotPlannedReason.ConditionsNotMet;
		}
		// Reached only with a DHCP-enabled ordinary adapter. Without an address finding there is
		// nothing for DHCP to fix, so a stopped service alone is not started.
		if (!report.Has("NET_IPV4_APIPA") && !report.Has("NET_IPV4_NO_ADDRESS"))
		{
			return NetworkRepairNotPlannedReason.ConditionsNotMet;
		}
		return null;
	}

	/// <summary>
	/// Dnscache is worth starting only for a Problem-severity, High-confidence
	/// NET_DNS_RESOLUTION_FAILED with no non-Info blocker. The blocker test is the same one
	/// PlanDnsFlush applies.
	/// </summary>
	private static bool DnscacheIsRelevant(NetworkDiagnosticReport report)
	{
		var dns = report.Find("NET_DNS_RESOLUTION_FAILED");
		if (dns is null || dns.Severity != NetworkSeverity.Problem || dns.Confidence != NetworkConfidence.High)
		{
			return false;
		}
		return !report.Findings.Any(f => DnsFlushBlockers.Contains(f.Code) && f.Severity != NetworkSeverity.Info);
	}

	/// <summary>
	/// Decides whether starting WlanSvc would help: a usable wireless adapter must exist and the
	/// internet must not already be Available.
	/// </summary>
	private static bool WifiIsNeeded(NetworkDiagnosticReport report)
	{
		var adapters = report.Snapshot.Adapters;

		// A connection is working: WiFi being off is not what is wrong with it.
		if (!adapters.Any(IsWireless) || report.Internet == InternetAvailability.Available)
		{
			return false;
		}

		// When the connection in use is the radio, the WLAN service is needed.
		// Once something else already carries the connection there is nothing
		// left to do, and starting WLAN again would change a machine that is
		// working.
		var active = report.PrimaryIPv4Interface;
		if (active is not null && IsWireless(active))
		{
			return true;
		}
		return !adapters.Any(a => !IsWireless(a) && a.IsUp && a.Classification?.IsPhysical == true
			&& a.IPv4Addresses.Any(ip => !ip.IsLinkLocal));
	}

	/// <summary>
	/// The three planners each claim a different finding code: NET_PROXY_SUSPECTED,
	/// NET_PAC_UNAVAILABLE and NET_WINHTTP_PROXY_BROKEN.
	/// </summary>
	private static void PlanProxy(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		// Each mechanism reads its own proxy, and only what it actually failed.
		PlanWinInetProxy(report, actions, notPlanned, handled);
		PlanPac(report, actions, notPlanned, handled);
		PlanWinHttpProxy(report, actions, notPlanned, handled);
	}

	/// <summary>
	/// True when any HTTPS probe succeeded. Every proxy repair requires it, so that removing a
	/// proxy leaves a path that was seen to work.
	/// </summary>
	private static bool DirectHttpsWorks(NetworkDiagnosticReport report)
		=> report.Probes.Any(p => p.Kind == ProbeKind.Https && p.Succeeded);

	/// <summary>
	/// Shared by the three proxy planners. Corporate signs are checked first: a policy-managed
	/// WinInet proxy, a domain join, an up tunnel or VPN adapter with a non-link-local address, or
	/// a VPN finding. Only after that does an unreadable or unknown domain state give
	/// ConditionsNotMet.
	/// </summary>
	private static NetworkRepairNotPlannedReason? ProxyEnvironmentBlocker(NetworkDiagnosticReport report)
	{
		var wininet = report.Snapshot.Proxy.WinInet;
		var policy = report.Snapshot.DnsPolicy;
		var vpn = report.Snapshot.Adapters.Any(a =>
			a.IsUp && a.Classification?.IsTunnelOrVpnCandidate == true
			&& a.IpAddresses.Any(ip => !ip.IsLinkLocal));

		if (wininet.ManagedByPolicy || policy.DomainJoined == true || vpn
			|| report.Has("NET_VPN_ACTIVE") || report.Has("NET_VPN_ROUTE_ACTIVE"))
		{
			return NetworkRepairNotPlannedReason.CorporateOrPolicyProxy;
		}
		if (policy.ReadFailed || policy.DomainJoined is null)
		{
			return NetworkRepairNotPlannedReason.ConditionsNotMet;
		}
		return null;
	}

	/// <summary>
	/// Builds the common shape of a proxy repair: medium risk, confirmation, targeted rollback and
	/// a 60-second timeout. The value read from the snapshot is passed in as PlannedProxyValue.
	/// </summary>
	private static NetworkRepairAction ProxyAction(string code, NetworkFinding finding, string plannedValue, bool administrator, NetworkRepairFingerprint fingerprint, string[] preconditions)
	{
		return new NetworkRepairAction
		{
			ActionCode = code,
			DisplayNameKey = NetworkRepairActionCodes.NameKey(code),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey(code),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey(code),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey(code),
			ReasonFindingCode = finding.Code,
			Risk = NetworkRepairRisk.Medium,
			RequiresConfirmation = true,
			RequiresAdministrator = administrator,
			CanRollback = true,
			RollbackKind = NetworkRepairRollbackKind.Targeted,
			Timeout = TimeSpan.FromSeconds(60),
			Preconditions = preconditions,
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey(code, "PROXY"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey(code),
			SavedBeforeChangeKey = NetworkRepairActionCodes.SavedKey(code),
			PlannedProxyValue = plannedValue,
			TargetFingerprint = fingerprint
		};
	}

	private static void PlanWinInetProxy(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		// Only the first non-symptom finding is used. It is put into handled before any check, so
		// every exit path keeps it out of ExplainTheRest.
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_PROXY_SUSPECTED" && !f.IsSymptom);
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);
		var proxy = report.Snapshot.Proxy.WinInet;

		// Every proxy endpoint that was configured, and that the machine
		// tested itself.
		var endpointProbes = report.Probes.Where(p => p.Kind == ProbeKind.ProxyEndpoint && p.WasRun).ToList();
		// Example: two endpoint probes that ran and both failed give true. If one succeeded, the
		// result is false. If no probe ran, the result is false, so an untested proxy is never
		// treated as dead.
		var endpointsAllDead = endpointProbes.Count > 0 && endpointProbes.All(p => !p.Succeeded);

		if (finding.Severity != NetworkSeverity.Problem || !proxy.ProxyActive || !endpointsAllDead)
		{
			// A proxy that still answers is the user's call.
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.UserActionRequired));
			return;
		}
		// The environment check comes after the dead-proxy test, so a proxy that still answers is
		// reported as UserActionRequired even on a managed machine.
		if (ProxyEnvironmentBlocker(report) is { } blocker)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, blocker));
			return;
		}

		// Removing a proxy is only safe when HTTPS works directly and the
		// single configured endpoint is the one that was tested dead.
		if (!DirectHttpsWorks(report) || !NetworkProxyAddress.TrySingleEndpoint(proxy.ProxyServer, out _) ||
			!string.Equals(endpointProbes[0].Target, NetworkProxyAddress.Endpoints(proxy.ProxyServer)[0], StringComparison.OrdinalIgnoreCase))
		{
			// Reached when direct HTTPS failed, when the server string is not a single endpoint,
			// or when the first run probe tested a different endpoint than the configured one.
			// endpointProbes[0] exists here because an empty list already returned above.
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// Runs without administrator rights. The fingerprint records the enable flag, the server
		// and the policy flag as read, so the change can be matched to this state.
		actions.Add(ProxyAction(
			"REPAIR_PROXY_DISABLE_BROKEN_WININET",
			finding,
			proxy.ProxyServer,
			administrator: false,
			new NetworkRepairFingerprint(
				"proxy:wininet",
				$"enable:true|server:{proxy.ProxyServer}|policy:{proxy.ManagedByPolicy}",
				string.Empty),
			[
				"proxy-enabled",
				"proxy-endpoint-dead",
				"direct-https-works",
				"single-endpoint",
				"not-policy-managed",
				"not-domain-joined",
				"no-vpn",
				"state-saved-before-change"
			]));
	}

	private static void PlanPac(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_PAC_UNAVAILABLE" && !f.IsSymptom);
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);
		var proxy = report.Snapshot.Proxy.WinInet;
		// These are the PAC probes that ran. At least one must exist and all must have failed, in
		// the same way as the endpoint probes in PlanWinInetProxy.
		var pacProbes = report.Probes.Where(p => p.Kind == ProbeKind.PacFile && p.WasRun).ToList();

		if (finding.Severity != NetworkSeverity.Problem || string.IsNullOrWhiteSpace(proxy.AutoConfigUrl) || pacProbes.Count == 0 || pacProbes.Any(p => p.Succeeded))
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.UserActionRequired));
			return;
		}
		if (ProxyEnvironmentBlocker(report) is { } blocker)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, blocker));
			return;
		}
		// Uri.Scheme is lowercase, so "HTTP" and "http" both pass. A relative URL or any other
		// scheme gives ConditionsNotMet.
		if (!DirectHttpsWorks(report) || !Uri.TryCreate(proxy.AutoConfigUrl, UriKind.Absolute, out var pacUri) || pacUri.Scheme is not ("http" or "https"))
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// The fingerprint records the PAC URL and the policy flag as read.
		actions.Add(ProxyAction(
			"REPAIR_PAC_DISABLE_BROKEN",
			finding,
			proxy.AutoConfigUrl,
			administrator: false,
			new NetworkRepairFingerprint(
				"proxy:pac",
				$"pac:{proxy.AutoConfigUrl}|policy:{proxy.ManagedByPolicy}",
				string.Empty),
			[
				"pac-configured",
				"pac-unavailable",
				"direct-https-works",
				"not-policy-managed",
				"not-domain-joined",
				"no-vpn",
				"state-saved-before-change"
			]));
	}

	private static void PlanWinHttpProxy(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_WINHTTP_PROXY_BROKEN" && !f.IsSymptom);
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);
		// This is the WinHTTP setting, which is separate from the WinInet settings that the two
		// planners above use.
		var winHttp = report.Snapshot.Proxy.WinHttp;
		var endpointProbes = report.Probes.Where(p => p.Kind == ProbeKind.WinHttpProxyEndpoint && p.WasRun).ToList();
		// These are HTTPS requests sent through WinHTTP. Any success means the proxy still works
		// for that path, so the reset is not planned.
		var httpsThroughWinHttp = report.Probes.Where(p => p.Kind == ProbeKind.HttpsViaWinHttp && p.WasRun).ToList();

		// Resetting is only safe when the saved proxy is definitely dead AND the
		// machine itself goes out another way.
		if (finding.Severity != NetworkSeverity.Problem || winHttp.Mode != WinHttpProxyMode.Proxy || endpointProbes.Count == 0
			|| endpointProbes.Any(p => p.Succeeded) || httpsThroughWinHttp.Any(p => p.Succeeded))
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.UserActionRequired));
			return;
		}
		if (ProxyEnvironmentBlocker(report) is { } blocker)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, blocker));
			return;
		}
		// The first run endpoint probe must have tested the same endpoint that TrySingleEndpoint
		// returns, ignoring case. A bypass list that contains an @ also stops the reset.
		if (!DirectHttpsWorks(report) || !NetworkProxyAddress.TrySingleEndpoint(winHttp.Server, out var endpoint)
			|| !string.Equals(endpointProbes[0].Target, endpoint, StringComparison.OrdinalIgnoreCase)
			// A setting that carries a credential is never changed automatically.
			|| (winHttp.Bypass?.Contains('@') ?? false))
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// Unlike the WinInet and PAC repairs, this one asks for administrator rights. The
		// fingerprint holds the mode, server and bypass as read.
		actions.Add(ProxyAction(
			"REPAIR_WINHTTP_RESET_BROKEN_PROXY",
			finding,
			winHttp.Server!,
			administrator: true,
			new NetworkRepairFingerprint(
				"proxy:winhttp",
				$"mode:{winHttp.Mode}|server:{winHttp.Server}|bypass:{winHttp.Bypass}",
				string.Empty),
			[
				"winhttp-proxy-set",
				"winhttp-endpoint-dead",
				"winhttp-request-fails",
				"direct-https-works",
				"single-endpoint",
				"not-policy-managed",
				"not-domain-joined",
				"no-vpn",
				"state-saved-before-change"
			]));
	}

	// Only a single, clearly physical Ethernet adapter that was switched off
	// is enabled again.
	private static void PlanAdapterEnable(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		// Only a non-symptom finding at Problem severity is taken. Other non-Info
		// NET_ADAPTER_DISABLED findings stay out of handled, and ExplainTheRest reports them as
		// UserActionRequired.
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_ADAPTER_DISABLED" && !f.IsSymptom && f.Severity == NetworkSeverity.Problem);
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);
		// Records each refusal against the finding's own interface name.
		void NotPlanned(NetworkRepairNotPlannedReason reason) => notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, reason));

		var adapter = ResolveAdapter(report, finding);
		if (adapter is null)
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}
		var classification = adapter.Classification;
		// A missing classification counts as virtual or tunnel, not as low confidence.
		if (classification is null || classification.IsTunnelOrVpnCandidate || classification.IsVirtual)
		{
			NotPlanned(NetworkRepairNotPlannedReason.VirtualOrTunnelInterface);
			return;
		}
		// This is stricter than IsOrdinaryPhysical: only High confidence passes, and Medium is
		// refused here.
		if (!classification.IsPhysical || classification.Confidence != NetworkConfidence.High)
		{
			NotPlanned(NetworkRepairNotPlannedReason.LowClassificationConfidence);
			return;
		}
		// The adapter must be Ethernet, switched off and not up. Its device error must be absent,
		// 0 or 22, which is the value IsSwitchedOff treats as disabled. Any other error code is
		// left alone.
		if (adapter.Kind != AdapterKind.Ethernet || !IsSwitchedOff(adapter) || adapter.IsUp || adapter.DeviceErrorCode is not (null or 0 or 22))
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}

		// Enabling one adapter is the repair only when there is exactly one to
		// enable. Which of several the person meant is their call.
		if (report.Snapshot.Adapters.Count(a => IsSwitchedOff(a) && IsOrdinaryPhysical(a) && !IsBluetooth(a)) != 1 || IsBluetooth(adapter))
		{
			// IsOrdinaryPhysical also counts switched-off Wi-Fi and Medium-confidence adapters, so
			// a disabled Ethernet next to a disabled Wi-Fi gives a count of two and
			// AmbiguousTarget. A Bluetooth target is left out of the count and refused by the
			// second test.
			NotPlanned(NetworkRepairNotPlannedReason.AmbiguousTarget);
			return;
		}

		var dnsPolicy = report.Snapshot.DnsPolicy;
		// This is the same VPN test ProxyEnvironmentBlocker uses: an up tunnel or VPN candidate
		// that holds any non-link-local address.
		var vpn = report.Snapshot.Adapters.Any(a =>
			a.IsUp && a.Classification?.IsTunnelOrVpnCandidate == true
			&& a.IpAddresses.Any(ip => !ip.IsLinkLocal));
		if (dnsPolicy.DomainJoined == true || vpn
			|| report.Has("NET_VPN_ACTIVE") || report.Has("NET_VPN_ROUTE_ACTIVE"))
		{
			NotPlanned(NetworkRepairNotPlannedReason.CorporateOrPolicyAdapter);
			return;
		}
		// A domain state that could not be read or is unknown blocks the action, after the
		// corporate check above has passed.
		if (dnsPolicy.ReadFailed || dnsPolicy.DomainJoined is null)
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}

		// The action needs admin rights, allows 90 seconds and has a targeted rollback. The
		// interface is pinned by GUID, index, description and MAC, and PlannedAdapterState keeps
		// the admin and device-error state read before the change.
		actions.Add(new NetworkRepairAction
		{
			ActionCode = "REPAIR_ADAPTER_ENABLE",
			DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_ADAPTER_ENABLE"),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_ADAPTER_ENABLE"),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_ADAPTER_ENABLE"),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_ADAPTER_ENABLE"),
			ReasonFindingCode = finding.Code,
			AffectedInterface = adapter.Name,
			TargetInterfaceGuid = adapter.InterfaceGuid,
			TargetInterfaceIndex = adapter.InterfaceIndex,
			TargetInterfaceDescription = adapter.Description,
			TargetInterfaceMac = adapter.MacAddress,
			Risk = NetworkRepairRisk.Medium,
			RequiresConfirmation = true,
			RequiresAdministrator = true,
			CanRollback = true,
			RollbackKind = NetworkRepairRollbackKind.Targeted,
			Timeout = TimeSpan.FromSeconds(90),
			Preconditions =
			[
				"interface-exists",
				"interface-physical-ethernet",
				"classification-confidence-high",
				"not-vpn-tunnel-or-virtual",
				"administratively-disabled",
				"no-driver-problem",
				"only-one-disabled-physical-adapter",
				"no-other-connection-works",
				"not-domain-joined",
				"no-vpn",
				"state-saved-before-change"
			],
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_ADAPTER_ENABLE", "ADAPTER"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_ADAPTER_ENABLE"),
			SavedBeforeChangeKey = NetworkRepairActionCodes.SavedKey("REPAIR_ADAPTER_ENABLE"),
			PlannedAdapterState = AdapterState(adapter),
			TargetFingerprint = AdapterFingerprint(adapter)
		});
	}

	// Bluetooth network adapters can look like Ethernet, but there is no cable
	// on the other end of one.
	internal static bool IsBluetooth(NetworkAdapterSnapshot a)
		=> a.Description.Contains("bluetooth", StringComparison.OrdinalIgnoreCase)
			|| a.Name.Contains("bluetooth", StringComparison.OrdinalIgnoreCase)
			|| (a.PnpDeviceId?.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) ?? false);

	/// <summary>
	/// Example: a disabled adapter with device error 22 gives "admin:Disabled|device-error:22", and
	/// a null error code gives "device-error:n/a".
	/// </summary>
	internal static string AdapterState(NetworkAdapterSnapshot adapter)
		=> $"admin:{adapter.AdminStatus}|device-error:{adapter.DeviceErrorCode?.ToString() ?? "n/a"}";

	private static NetworkRepairFingerprint AdapterFingerprint(NetworkAdapterSnapshot adapter)
	{
		var c = adapter.Classification;
		// The identity part pins the exact adapter and the safety part captures the classification
		// and state the plan relied on. The assignment part is left empty.
		var identity = $"guid:{adapter.InterfaceGuid}|idx:{adapter.InterfaceIndex}|mac:{adapter.MacAddress}|desc:{adapter.Description}";
		var safety = $"physical:{c?.IsPhysical}|virtual:{c?.IsVirtual}|vpn:{c?.IsTunnelOrVpnCandidate}|confidence:{c?.Confidence}|kind:{adapter.Kind}|{AdapterState(adapter)}|status:{adapter.OperationalStatus}";
		return new NetworkRepairFingerprint(identity, safety, string.Empty);
	}

	/// <summary>
	/// Takes an APIPA finding first, else a no-address one, whatever its IsSymptom flag or
	/// severity.
	/// </summary>
	private static void PlanDhcpRenew(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		// A self-assigned or missing address is DHCP's to fix.
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_IPV4_APIPA")
			?? report.Findings.FirstOrDefault(f => f.Code == "NET_IPV4_NO_ADDRESS");
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);

		// An empty or ambiguous interface name leaves adapter null, which gives ConditionsNotMet.
		var adapter = ResolveAdapter(report, finding);
		if (adapter is null)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// actions is passed in so DhcpBlocker can see a Dhcp start planned earlier by
		// PlanServices.
		var blocker = DhcpBlocker(report, adapter, actions);

		if (blocker is not null)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, adapter.Name, blocker.Value));
			return;
		}

		// Low risk and no rollback. WhyPlannedKey picks APIPA or NO_ADDRESS from the finding code.
		actions.Add(new NetworkRepairAction
		{
			ActionCode = "REPAIR_DHCP_RENEW",
			DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_DHCP_RENEW"),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_DHCP_RENEW"),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_DHCP_RENEW"),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_DHCP_RENEW"),
			ReasonFindingCode = finding.Code,
			AffectedInterface = adapter.Name,
			TargetInterfaceGuid = adapter.InterfaceGuid,
			TargetInterfaceIndex = adapter.InterfaceIndex,
			TargetInterfaceDescription = adapter.Description,
			TargetInterfaceMac = adapter.MacAddress,
			Risk = NetworkRepairRisk.Low,
			RequiresConfirmation = true,
			CanRollback = false,
			RollbackKind = NetworkRepairRollbackKind.NotApplicable,
			Timeout = TimeSpan.FromSeconds(90),
			Preconditions =
			[
				"interface-exists",
				"interface-up",
				"interface-physical",
				"classification-confidence-not-low",
				"not-vpn-tunnel-or-virtual",
				"dhcp-enabled",
				"no-static-ip",
				"no-manual-dns",
				"dhcp-service-running-or-planned"
			],
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_DHCP_RENEW", finding.Code == "NET_IPV4_APIPA" ? "APIPA" : "NO_ADDRESS"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_DHCP_RENEW"),
			TargetFingerprint = DhcpFingerprint(adapter)
		});
	}

	/// <summary>
	/// The checks run in a fixed order, and the first that fails names the reason: classification,
	/// kind, DHCP state, manual addresses, manual DNS, link state, then the DHCP service.
	/// </summary>
	private static NetworkRepairNotPlannedReason? DhcpBlocker(NetworkDiagnosticReport report, NetworkAdapterSnapshot adapter, List<NetworkRepairAction> actions)
	{
		var classification = adapter.Classification;
		if (classification is null || classification.IsTunnelOrVpnCandidate || classification.IsVirtual)
		{
			return NetworkRepairNotPlannedReason.VirtualOrTunnelInterface;
		}
		// Any kind other than Ethernet or Wireless is also reported as
		// LowClassificationConfidence.
		if (!classification.IsPhysical || classification.Confidence == NetworkConfidence.Low || adapter.Kind is not (AdapterKind.Ethernet or AdapterKind.Wireless))
		{
			return NetworkRepairNotPlannedReason.LowClassificationConfidence;
		}
		// False maps to ManualConfiguration, while an unknown null state maps to ConditionsNotMet.
		if (adapter.DhcpV4.Enabled != true)
		{
			return adapter.DhcpV4.Enabled == false ? NetworkRepairNotPlannedReason.ManualConfiguration : NetworkRepairNotPlannedReason.ConditionsNotMet;
		}
		if (adapter.IPv4Addresses.Any(a => a.Origin == IpAddressOrigin.Manual))
		{
			// A mixed manual + DHCP address is the person's call, not the repair's.
			return NetworkRepairNotPlannedReason.ManualConfiguration;
		}

		// A manual server is the person's call.
		if (adapter.Dns.Origin == DnsOrigin.Manual)
		{
			return NetworkRepairNotPlannedReason.ManualDnsOnDhcp;
		}

		// Unlike PlanAdapterEnable, only an absent device error or 0 passes here, so error 22
		// blocks a renew.
		if (!adapter.IsUp || adapter.AdminStatus == AdapterAdminState.Disabled || adapter.DeviceErrorCode is not (null or 0))
		{
			return NetworkRepairNotPlannedReason.ConditionsNotMet;
		}

		var dhcpService = report.Snapshot.FindService("Dhcp");
		// A service not found in the snapshot, or one that does not exist, does not block. Only an
		// existing, stopped one does.
		if (dhcpService is { Exists: true, Status: ServiceRunState.Stopped })
		{
			// A disabled service is the admin's decision; a stopped one must be
			// started by this plan first.
			if (dhcpService.StartMode == ServiceStartMode.Disabled)
			{
				return NetworkRepairNotPlannedReason.ServiceDisabled;
			}
			// TargetServiceName is compared with "Dhcp" case-sensitively.
			if (!actions.Any(a => a.ActionCode == "REPAIR_SERVICE_START" && a.TargetServiceName == "Dhcp"))
			{
				return NetworkRepairNotPlannedReason.ConditionsNotMet;
			}
		}
		return null;
	}

	/// <summary>
	/// Prefers the primary IPv4 interface when its name matches exactly, with a case-sensitive
	/// comparison.
	/// </summary>
	private static NetworkAdapterSnapshot? ResolveAdapter(NetworkDiagnosticReport report, NetworkFinding finding)
	{
		// A finding with no interface name resolves to null rather than to a guessed adapter.
		if (string.IsNullOrEmpty(finding.AffectedInterface))
		{
			return null;
		}
		var primary = report.PrimaryIPv4Interface;
		if (primary is not null && primary.Name == finding.AffectedInterface)
		{
			return primary;
		}

		// Otherwise the name must match exactly one adapter, so the action
		// changes exactly the one that was read.
		var carriers = report.Snapshot.Adapters.Where(a => a.Name == finding.AffectedInterface).ToList();
		// Example: two adapters both named Ethernet, neither of them primary, give null, and the
		// caller plans no action.
		return carriers.Count == 1 ? carriers[0] : null;
	}

	internal static NetworkRepairFingerprint DhcpFingerprint(NetworkAdapterSnapshot adapter)
	{
		var c = adapter.Classification;
		var identity = $"guid:{adapter.InterfaceGuid}|idx:{adapter.InterfaceIndex}|mac:{adapter.MacAddress}|desc:{adapter.Description}";
		var safety = $"physical:{c?.IsPhysical}|virtual:{c?.IsVirtual}|vpn:{c?.IsTunnelOrVpnCandidate}|confidence:{c?.Confidence}|kind:{adapter.Kind}|dhcp:{adapter.DhcpV4.Enabled}|dns-mode:{adapter.Dns.Origin}|manual-ip:{adapter.IPv4Addresses.Any(a => a.Origin == IpAddressOrigin.Manual)}|status:{adapter.OperationalStatus}|admin:{adapter.AdminStatus}";
		var assignment = $"v4:{string.Join(",", adapter.IPv4Addresses.Select(a => a.Address).OrderBy(x => x, StringComparer.Ordinal))}|gw:{string.Join(",", adapter.Gateways.OrderBy(x => x, StringComparer.Ordinal))}|lease:{adapter.DhcpV4.LeaseObtainedUtc:o}";
		return new NetworkRepairFingerprint(identity, safety, assignment);
	}

	/// <summary>
	/// Claims the first non-symptom NET_DNS_UNAVAILABLE and acts on the primary IPv4 interface. It
	/// plans a DHCP renew when that interface's DNS came from DHCP, or a switch to DHCP-supplied
	/// DNS when the servers were set by hand.
	/// </summary>
	private static void PlanDnsServers(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_DNS_UNAVAILABLE" && !f.IsSymptom);
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);
		void NotPlanned(NetworkRepairNotPlannedReason reason) => notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, reason));

		// This step repairs DNS *server configuration* only. A captive portal,
		// a dead upstream, a missing route or broken proxy is somebody else's
		// problem, and changing the server then changes nothing.
		if (finding.Severity != NetworkSeverity.Problem || finding.Confidence != NetworkConfidence.High
			|| report.Findings.Any(f => !f.IsSymptom && f.Severity != NetworkSeverity.Info && DnsServerCauseBlockers.Contains(f.Code)))
		{
			NotPlanned(NetworkRepairNotPlannedReason.ExternalCause);
			return;
		}

		// Only the primary IPv4 interface can be repaired, and the finding must name it exactly.
		var carrier = report.PrimaryIPv4Interface;
		if (carrier is null || carrier.Name != finding.AffectedInterface)
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}
		var classification = carrier.Classification;
		if (classification is null || classification.IsTunnelOrVpnCandidate || classification.IsVirtual)
		{
			NotPlanned(NetworkRepairNotPlannedReason.VirtualOrTunnelInterface);
			return;
		}
		// As in DhcpBlocker, any kind other than Ethernet or Wireless counts as low confidence.
		if (!classification.IsPhysical || classification.Confidence == NetworkConfidence.Low
			|| carrier.Kind is not (AdapterKind.Ethernet or AdapterKind.Wireless))
		{
			NotPlanned(NetworkRepairNotPlannedReason.LowClassificationConfidence);
			return;
		}

		var dnsPolicy = report.Snapshot.DnsPolicy;
		var vpn = report.Snapshot.Adapters.Any(a =>
			a.IsUp && a.Classification?.IsTunnelOrVpnCandidate == true
			&& a.IpAddresses.Any(ip => !ip.IsLinkLocal));
		// This is stricter than the proxy check. Any DNS policy, a failed policy read, a VPN or
		// possible split DNS each report CorporateOrPolicyDns.
		if (dnsPolicy.ReadFailed || dnsPolicy.AnyPolicy || vpn
			|| report.Has("NET_VPN_ACTIVE") || report.Has("NET_VPN_ROUTE_ACTIVE")
			|| report.Has("NET_SPLIT_DNS_POSSIBLE"))
		{
			NotPlanned(NetworkRepairNotPlannedReason.CorporateOrPolicyDns);
			return;
		}

		// A manual IPv4 address means the adapter is static: DHCP DNS is not a
		// thing that is about to exist.
		if (carrier.DhcpV4.Enabled == false || carrier.IPv4Addresses.Any(a => a.Origin == IpAddressOrigin.Manual))
		{
			NotPlanned(NetworkRepairNotPlannedReason.ManualConfiguration);
			return;
		}
		// Needs a DHCP-enabled adapter that is up and not disabled, with at least one gateway and
		// a non-link-local IPv4 address.
		if (carrier.DhcpV4.Enabled != true || !carrier.IsUp || carrier.AdminStatus == AdapterAdminState.Disabled
			|| carrier.Gateways.Count == 0 || !carrier.IPv4Addresses.Any(a => !a.IsLinkLocal))
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}

		// The server came from the network, so an unreachable server is the
		// network's: renew once, say so, and do not write a configuration.
		if (carrier.Dns.Origin == DnsOrigin.DhcpAssigned)
		{
			PlanRenewForDhcpAssignedDns(report, carrier, finding, actions, notPlanned);
			return;
		}

		var manualServers = carrier.Dns.ManualServers;
		// Every manual server must parse as IPv4, so a single IPv6 entry or an empty list gives
		// ConditionsNotMet. A Dnscache service that exists but is not Running also blocks, while a
		// missing one does not.
		if (carrier.Dns.Origin != DnsOrigin.Manual || manualServers.Count == 0
			|| !manualServers.All(s => System.Net.IPAddress.TryParse(s, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			|| report.Snapshot.FindService("Dnscache") is { Exists: true, Status: not ServiceRunState.Running })
		{
			NotPlanned(NetworkRepairNotPlannedReason.ConditionsNotMet);
			return;
		}

		// Medium risk with a targeted rollback. PlannedManualDnsServers holds an array copy of the
		// manual servers as read now.
		actions.Add(new NetworkRepairAction
		{
			ActionCode = "REPAIR_DNS_USE_DHCP",
			DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_DNS_USE_DHCP"),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_DNS_USE_DHCP"),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_DNS_USE_DHCP"),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_DNS_USE_DHCP"),
			ReasonFindingCode = finding.Code,
			AffectedInterface = carrier.Name,
			TargetInterfaceGuid = carrier.InterfaceGuid,
			TargetInterfaceIndex = carrier.InterfaceIndex,
			TargetInterfaceDescription = carrier.Description,
			TargetInterfaceMac = carrier.MacAddress,
			Risk = NetworkRepairRisk.Medium,
			RequiresConfirmation = true,
			CanRollback = true,
			RollbackKind = NetworkRepairRollbackKind.Targeted,
			Timeout = TimeSpan.FromSeconds(90),
			Preconditions =
			[
				"interface-physical",
				"classification-confidence-not-low",
				"not-vpn-tunnel-or-virtual",
				"dhcp-enabled",
				"valid-address-and-gateway",
				"path-by-address-works",
				"dns-servers-manual-and-unreachable",
				"no-policy-nrpt-domain-or-vpn-dns",
				"no-better-explanation",
				"dns-snapshot-saved-before-change"
			],
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_DNS_USE_DHCP", "DNS"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_DNS_USE_DHCP"),
			SavedBeforeChangeKey = NetworkRepairActionCodes.SavedKey("REPAIR_DNS_USE_DHCP"),
			PlannedManualDnsServers = manualServers.ToArray(),
			TargetFingerprint = DnsFingerprint(carrier)
		});
	}

	// With a DHCP lease whose own DNS is unreachable, the honest move is one
	// renew and an explanation, not a configuration that replaces a lease the
	// computer is working off.
	private static void PlanRenewForDhcpAssignedDns(NetworkDiagnosticReport report, NetworkAdapterSnapshot carrier, NetworkFinding finding, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned)
	{
		// A null lease time means the age of the lease is unknown.
		var lease = carrier.DhcpV4.LeaseObtainedUtc;
		var dhcp = report.Snapshot.FindService("Dhcp");
		// && binds tighter than ||. A DHCP service that exists and is not Running blocks, and so
		// does an interface with no DNS servers, whatever the service state.
		if (dhcp is not null && dhcp.Exists && dhcp.Status != ServiceRunState.Running
			|| carrier.Dns.Servers.Count == 0)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}
		// Example: a snapshot captured 5 minutes after the lease falls inside FreshLeaseWindow and
		// is only explained. One captured 30 minutes after the lease gets a renew.
		if (lease is null || report.Snapshot.CapturedUtc - lease.Value < FreshLeaseWindow)
		{
			// No known lease time, or a lease that is still fresh: renewing it
			// would not help, so only explain.
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.DhcpAssignedDnsUnreachable));
			return;
		}
		// This is the same renew action code as PlanDhcpRenew, but WhyPlannedKey uses DNS and the
		// preconditions describe the DNS case.
		actions.Add(new NetworkRepairAction
		{
			ActionCode = "REPAIR_DHCP_RENEW",
			DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_DHCP_RENEW"),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_DHCP_RENEW"),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_DHCP_RENEW"),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_DHCP_RENEW"),
			ReasonFindingCode = finding.Code,
			AffectedInterface = carrier.Name,
			TargetInterfaceGuid = carrier.InterfaceGuid,
			TargetInterfaceIndex = carrier.InterfaceIndex,
			TargetInterfaceDescription = carrier.Description,
			TargetInterfaceMac = carrier.MacAddress,
			Risk = NetworkRepairRisk.Low,
			RequiresConfirmation = true,
			CanRollback = false,
			RollbackKind = NetworkRepairRollbackKind.NotApplicable,
			Timeout = TimeSpan.FromSeconds(90),
			Preconditions =
			[
				"interface-physical",
				"dhcp-enabled",
				"dns-from-dhcp-unreachable",
				"lease-not-fresh",
				"renew-once"
			],
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_DHCP_RENEW", "DNS"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_DHCP_RENEW"),
			TargetFingerprint = DhcpFingerprint(carrier)
		});
	}

	/// <summary>
	/// Reuses DhcpFingerprint's identity and safety and adds the manual servers in the order read.
	/// The lease is dropped from the assignment, so a different lease time leaves this fingerprint
	/// unchanged.
	/// </summary>
	private static NetworkRepairFingerprint DnsFingerprint(NetworkAdapterSnapshot adapter)
	{
		var safety = $"{DhcpFingerprint(adapter).Safety}|manual-servers:{string.Join(",", adapter.Dns.ManualServers)}";
		var assignment = $"v4:{string.Join(",", adapter.IPv4Addresses.Select(a => a.Address).OrderBy(x => x, StringComparer.Ordinal))}|gw:{string.Join(",", adapter.Gateways.OrderBy(x => x, StringComparer.Ordinal))}";
		return new NetworkRepairFingerprint(DhcpFingerprint(adapter).Identity, safety, assignment);
	}

	/// <summary>
	/// Takes the first NET_DNS_RESOLUTION_FAILED, whatever its IsSymptom flag.
	/// </summary>
	private static void PlanDnsFlush(NetworkDiagnosticReport report, List<NetworkRepairAction> actions, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		var finding = report.Findings.FirstOrDefault(f => f.Code == "NET_DNS_RESOLUTION_FAILED");
		if (finding is null)
		{
			return;
		}
		handled.Add(finding);

		// Medium confidence passes here. Unlike PlanDnsServers, the blocker test counts symptom
		// findings too, as long as their severity is not Info.
		if (finding.Severity != NetworkSeverity.Problem || finding.Confidence == NetworkConfidence.Low
			|| report.Findings.Any(f => DnsFlushBlockers.Contains(f.Code) && f.Severity != NetworkSeverity.Info))
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ExternalCause));
			return;
		}

		// With a VPN changing the routes, only a high-confidence failure is
		// worth a flush.
		if (report.Has("NET_VPN_ROUTE_ACTIVE") && finding.Confidence != NetworkConfidence.High)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// A flush only helps when the interface in use has DNS servers.
		var carrier = report.PrimaryIPv4Interface ?? report.PrimaryIPv6Interface;
		// The IPv6 primary is used only when there is no IPv4 primary.
		if (carrier is null || carrier.Dns.Servers.Count == 0)
		{
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}
		// The finding is already in handled, so returning without a not-planned entry leaves it
		// reported only through the Dnscache start.
		if (actions.Any(a => a.ActionCode == "REPAIR_SERVICE_START" && a.TargetServiceName == "Dnscache"))
		{
			// Starting the DNS client is already planned and is the fix.
			return;
		}
		if (report.Snapshot.FindService("Dnscache") is { Exists: true, Status: ServiceRunState.Stopped })
		{
			// Flushing the cache of a DNS client that is not running does nothing.
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, NetworkRepairNotPlannedReason.ConditionsNotMet));
			return;
		}

		// Unlike the other actions built here, this one needs no confirmation. The fingerprint
		// lists the carrier's servers in ordinal order together with its DNS origin.
		actions.Add(new NetworkRepairAction
		{
			ActionCode = "REPAIR_DNS_FLUSH_CACHE",
			DisplayNameKey = NetworkRepairActionCodes.NameKey("REPAIR_DNS_FLUSH_CACHE"),
			DescriptionKey = NetworkRepairActionCodes.DescriptionKey("REPAIR_DNS_FLUSH_CACHE"),
			NotChangedKey = NetworkRepairActionCodes.NotChangedKey("REPAIR_DNS_FLUSH_CACHE"),
			ExpectedResultKey = NetworkRepairActionCodes.ExpectedKey("REPAIR_DNS_FLUSH_CACHE"),
			ReasonFindingCode = finding.Code,
			Risk = NetworkRepairRisk.Low,
			RequiresConfirmation = false,
			CanRollback = false,
			RollbackKind = NetworkRepairRollbackKind.NotNeeded,
			Timeout = TimeSpan.FromSeconds(15),
			Preconditions =
			[
				"system-dns-fails",
				"dns-servers-configured",
				"tcp-by-address-works",
				"no-outside-cause",
				"dns-client-service-running"
			],
			WhyPlannedKey = NetworkRepairActionCodes.WhyKey("REPAIR_DNS_FLUSH_CACHE", "DNS"),
			WhySafeKey = NetworkRepairActionCodes.SafeKey("REPAIR_DNS_FLUSH_CACHE"),
			TargetFingerprint = new NetworkRepairFingerprint(
				"dns-cache",
				$"servers:{string.Join(",", carrier.Dns.Servers.OrderBy(x => x, StringComparer.Ordinal))}|mode:{carrier.Dns.Origin}",
				string.Empty)
		});
	}

	/// <summary>
	/// The lease age below which PlanRenewForDhcpAssignedDns only explains instead of renewing.
	/// </summary>
	private static readonly TimeSpan FreshLeaseWindow = TimeSpan.FromMinutes(10);

	/// <summary>
	/// Blocks the DNS server repair. Compared with DnsFlushBlockers, it lacks NET_DNS_UNAVAILABLE,
	/// which is the finding that repair acts on.
	/// </summary>
	private static readonly string[] DnsServerCauseBlockers =
	[
		"NET_CAPTIVE_PORTAL_SUSPECTED", "NET_EXTERNAL_UNAVAILABLE",
		"NET_ROUTER_OR_ISP_SUSPECTED", "NET_NO_DEFAULT_ROUTE",
		"NET_NO_ACTIVE_ADAPTER", "NET_IPV4_APIPA", "NET_IPV4_NO_ADDRESS",
		"NET_GATEWAY_UNREACHABLE", "NET_DNS_NOT_CONFIGURED",
		"NET_PROXY_SUSPECTED", "NET_TLS_ERROR"
	];

	// An adapter counts as switched off when it is administratively disabled
	// or its device is disabled (device error 22).
	internal static bool IsSwitchedOff(NetworkAdapterSnapshot a)
		=> a.AdminStatus == AdapterAdminState.Disabled || a.DeviceErrorCode == 22;

	/// <summary>
	/// Reports every finding that no planner claimed, using the finding's own code and interface.
	/// </summary>
	private static void ExplainTheRest(NetworkDiagnosticReport report, List<NetworkRepairNotPlanned> notPlanned, HashSet<NetworkFinding> handled)
	{
		var healthy = report.Health == NetworkHealth.Healthy;
		foreach (var finding in report.Findings.Where(f => !handled.Contains(f)))
		{
			// Informational findings are only explained when they are proxy
			// notes on a network that is not healthy.
			var isProxyNote = finding.Code is "NET_PROXY_ENABLED" or "NET_PAC_CONFIGURED" or "NET_WINHTTP_PROXY_CONFIGURED";
			// Example: an Info NET_PAC_CONFIGURED is reported on an unhealthy network and skipped
			// on a healthy one. An Info NET_TLS_ERROR is skipped in both cases.
			if (finding.Severity == NetworkSeverity.Info && (!isProxyNote || healthy))
			{
				continue;
			}

			// Outside causes map to ExternalCause and NCSI findings to DisplayOnlyProblem. The
			// listed local issues map to UserActionRequired, and any other code, such as
			// NET_SERVICE_STOPPED, maps to NoRepairInThisPhase.
			NetworkRepairNotPlannedReason reason = finding.Code switch
			{
				"NET_EXTERNAL_UNAVAILABLE"
					or "NET_ROUTER_OR_ISP_SUSPECTED"
					or "NET_CAPTIVE_PORTAL_SUSPECTED" => NetworkRepairNotPlannedReason.ExternalCause,
				"NET_NCSI_FAILURE" or "NET_NCSI_PROBE_BLOCKED" => NetworkRepairNotPlannedReason.DisplayOnlyProblem,
				"NET_MULTIPLE_DEFAULT_ROUTES" or "NET_WINHTTP_PROXY_CONFIGURED" or "NET_DRIVER_PROBLEM_SUSPECTED"
					or "NET_ROUTE_CONFLICT_SUSPECTED" or "NET_DNS_NOT_CONFIGURED" or "NET_PROXY_ENABLED"
					or "NET_PROXY_SUSPECTED" or "NET_DNS_UNAVAILABLE" or "NET_PAC_CONFIGURED"
					or "NET_DEVICE_PROBLEM" or "NET_TLS_ERROR" or "NET_ADAPTER_DISABLED"
					or "NET_NO_DEFAULT_ROUTE" or "NET_NO_ACTIVE_ADAPTER" or "NET_GATEWAY_UNREACHABLE"
					=> NetworkRepairNotPlannedReason.UserActionRequired,
				_ => NetworkRepairNotPlannedReason.NoRepairInThisPhase
			};
			notPlanned.Add(new NetworkRepairNotPlanned(finding.Code, finding.AffectedInterface, reason));
		}
	}
}
