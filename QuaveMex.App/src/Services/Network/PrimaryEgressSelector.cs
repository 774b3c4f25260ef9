/*
 * Picks, separately for IPv4 and IPv6, the adapter that outbound traffic most likely leaves
 * through, and labels the default-route layout. Select runs SelectFamily once per family. Each
 * pass filters usable adapters and first trusts a route lookup whose source address matches an
 * adapter. Failing that, it takes the cheapest default route, then classifies the routes and picks
 * an expected physical adapter. Notes record which rule decided and any metric tie.
 */
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

public sealed record FamilyEgress
{
    public AddressFamily Family { get; init; }
    public NetworkAdapterSnapshot? Primary { get; init; }
    public PrimarySelectionReason Reason { get; init; }
    /// <summary>
    /// Set to Primary when one was found, otherwise to ExpectedPhysical's pick, so it can be
    /// non-null while Primary is null.
    /// </summary>
    public NetworkAdapterSnapshot? Expected { get; init; }
    public RouteClassification Routes { get; init; }
    public IReadOnlyList<NetworkAdapterSnapshot> DefaultRouteInterfaces { get; init; } = Array.Empty<NetworkAdapterSnapshot>();
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record PrimaryInterfaceSelection
{
    public FamilyEgress IPv4 { get; init; } = new() { Family = AddressFamily.InterNetwork };
    public FamilyEgress IPv6 { get; init; } = new() { Family = AddressFamily.InterNetworkV6 };
    public NetworkAdapterSnapshot? PrimaryIPv4Interface => IPv4.Primary;
    public NetworkAdapterSnapshot? PrimaryIPv6Interface => IPv6.Primary;
}

public static class PrimaryEgressSelector
{
    public static PrimaryInterfaceSelection Select(NetworkSnapshot snapshot)
        => new() { IPv4 = SelectFamily(snapshot, AddressFamily.InterNetwork), IPv6 = SelectFamily(snapshot, AddressFamily.InterNetworkV6) };

    private static FamilyEgress SelectFamily(NetworkSnapshot snapshot, AddressFamily family)
    {
        // Both selection paths and Classify see only this list, so down, loopback and
        // transition-tunnel adapters never win.
        var candidates = snapshot.Adapters.Where(a => a.IsUp && !a.IsLoopback && !NetworkAdapterClassifier.IsTransitionTunnel(a)).ToList();
        var notes = new List<string>();
        var routes = snapshot.Routes.Where(r => r.Family == family && (r.IsDefault || r.IsSplitDefaultHalf)).ToList();
        // A route matches an adapter by either its IPv4 or IPv6 interface index. Unmatched routes
        // are dropped, and adapters are de-duplicated by GUID.
        var defaults = routes.Select(r => candidates.FirstOrDefault(a => a.InterfaceIndex == r.InterfaceIndex || a.Ipv6InterfaceIndex == r.InterfaceIndex))
            .Where(a => a is not null).Cast<NetworkAdapterSnapshot>().DistinctBy(a => a.InterfaceGuid).ToList();
        NetworkAdapterSnapshot? primary = null;
        var reason = PrimarySelectionReason.None;
        // Lookups are tried in snapshot order. The first whose source address equals a same-family
        // address on a candidate wins, and both strings are parsed before comparing.
        foreach (var lookup in snapshot.RouteLookups.Where(l => l.Family == family && l.Succeeded && !string.IsNullOrWhiteSpace(l.SourceAddress)))
        {
            primary = candidates.FirstOrDefault(a => a.IpAddresses.Any(ip => ip.Family == family && SameAddress(ip.Address, lookup.SourceAddress!)));
            if (primary is not null) { reason = PrimarySelectionReason.RouteLookup; notes.Add($"route-lookup:{lookup.Target}->{primary.Name}"); break; }
        }
        if (primary is null && routes.Count > 0)
        {
            // Split-default halves sort before full defaults regardless of cost, then by route
            // metric plus interface metric. For example, a split half at 50+5=55 beats a full
            // default at 10+25=35.
            var candidatesByRoute = routes.Select(r => (Route: r, Adapter: candidates.FirstOrDefault(a => a.InterfaceIndex == r.InterfaceIndex || a.Ipv6InterfaceIndex == r.InterfaceIndex)))
                .Where(x => x.Adapter is not null)
                .OrderBy(x => x.Route.IsSplitDefaultHalf ? 0 : 1)
                .ThenBy(x => x.Route.RouteMetric + InterfaceMetric(x.Adapter!, family))
                .ToList();
            if (candidatesByRoute.Count > 0)
            {
                primary = candidatesByRoute[0].Adapter; reason = PrimarySelectionReason.DefaultRouteMetric; notes.Add($"default-route-metric:{primary!.Name}");
            }
        }
        var routeClass = Classify(snapshot, family, routes, primary, candidates, notes);
        var expected = primary ?? ExpectedPhysical(candidates, family);
        return new FamilyEgress { Family = family, Primary = primary, Reason = reason, Expected = expected, Routes = routeClass, DefaultRouteInterfaces = defaults, Notes = notes };
    }

    private static RouteClassification Classify(NetworkSnapshot snapshot, AddressFamily family, IReadOnlyList<RouteSnapshot> routes, NetworkAdapterSnapshot? primary, IReadOnlyList<NetworkAdapterSnapshot> candidates, List<string> notes)
    {
        var lookupSucceeded = snapshot.RouteLookups.Any(l => l.Family == family && l.Succeeded);
        // A successful lookup counts even with no default route, so that case is not reported as
        // NoDefaultRoute.
        if (routes.Count == 0 && !lookupSucceeded) return RouteClassification.NoDefaultRoute;
        // A tunnel or VPN primary decides the result whatever the route count.
        if (primary?.Classification?.IsTunnelOrVpnCandidate == true) return RouteClassification.VpnPreferred;
        var defaults = routes.Select(r => candidates.FirstOrDefault(a => a.InterfaceIndex == r.InterfaceIndex || a.Ipv6InterfaceIndex == r.InterfaceIndex)).Where(a => a is not null).Cast<NetworkAdapterSnapshot>().DistinctBy(a => a.InterfaceGuid).ToList();
        if (defaults.Count <= 1) return RouteClassification.Normal;
        var physicalDefaults = defaults.Where(a => a.Classification?.IsVirtual != true && a.Classification?.IsTunnelOrVpnCandidate != true).ToList();
        if (physicalDefaults.Count >= 2)
        {
            // Each physical adapter costs its cheapest matching route metric plus its interface
            // metric. Only the two lowest costs are compared, so a tie behind a cheaper adapter is
            // not flagged.
            var metrics = physicalDefaults.Select(a => routes.Where(r => r.InterfaceIndex == a.InterfaceIndex || r.InterfaceIndex == a.Ipv6InterfaceIndex).Min(r => r.RouteMetric) + InterfaceMetric(a, family)).OrderBy(m => m).ToList();
            if (metrics[0] == metrics[1]) { notes.Add($"equal-effective-metric:{string.Join(",", physicalDefaults.Select(a => a.Name))}"); return RouteClassification.PotentialMetricConflict; }
        }
        return RouteClassification.MultipleRoutes;
    }

    /// <summary>
    /// Prefers Ethernet, then adapters with a non-link-local address of this family, and returns
    /// null when no candidate is classified physical.
    /// </summary>
    private static NetworkAdapterSnapshot? ExpectedPhysical(IReadOnlyList<NetworkAdapterSnapshot> candidates, AddressFamily family)
        => candidates.Where(a => a.Classification?.IsPhysical == true).OrderBy(a => a.Kind == AdapterKind.Ethernet ? 0 : 1).ThenBy(a => a.IpAddresses.Any(ip => ip.Family == family && !ip.IsLinkLocal) ? 0 : 1).FirstOrDefault();
    /// <summary>
    /// A missing interface metric counts as 0, which favours such adapters in the cost sums.
    /// </summary>
    private static int InterfaceMetric(NetworkAdapterSnapshot adapter, AddressFamily family) => (family == AddressFamily.InterNetwork ? adapter.InterfaceMetricV4 : adapter.InterfaceMetricV6) ?? 0;
    private static bool SameAddress(string left, string right) => NetworkAddressRules.TryParse(left, out var a) && NetworkAddressRules.TryParse(right, out var b) && a.Equals(b);
}
