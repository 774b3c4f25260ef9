using System;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// One route table row: destination prefix + next hop + interface index + route metric.
/// </summary>
public sealed record RouteSnapshot
{
    /// <summary>AddressFamily.InterNetwork or AddressFamily.InterNetworkV6.</summary>
    public AddressFamily Family { get; init; } = AddressFamily.InterNetwork;

    /// <summary>Network address of the destination prefix (e.g. "0.0.0.0").</summary>
    public required string DestinationPrefix { get; init; }

    /// <summary>Prefix length, 0..32 for IPv4 or 0..128 for IPv6.</summary>
    public int PrefixLength { get; init; }

    /// <summary>Next-hop address.</summary>
    public string? NextHop { get; init; }

    /// <summary>Owning interface index.</summary>
    public int InterfaceIndex { get; init; }

    /// <summary>Route metric — lower wins.</summary>
    public int RouteMetric { get; init; }

    public bool IsDefault => PrefixLength == 0 && NetworkAddressRules.IsUnspecified(DestinationPrefix);

    /// <summary>
    /// True for one of the two /1 halves that together cover the whole address space like a
    /// default route.
    /// </summary>
    public bool IsSplitDefaultHalf =>
        PrefixLength == 1 &&
        (NetworkAddressRules.IsUnspecified(DestinationPrefix) ||
         DestinationPrefix.StartsWith("128.0.0.0", System.StringComparison.Ordinal) ||
         DestinationPrefix.StartsWith("8000::", System.StringComparison.OrdinalIgnoreCase));
}
