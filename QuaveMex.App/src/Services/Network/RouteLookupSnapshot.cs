using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Result of a single best-route lookup for one destination.
/// </summary>
public sealed record RouteLookupSnapshot
{
    /// <summary>
    /// Defaults to IPv4, so a lookup built without setting Family is read as an IPv4 query even
    /// when Target holds an IPv6 literal.
    /// </summary>
    public AddressFamily Family { get; init; } = AddressFamily.InterNetwork;

    /// <summary>The destination literal that was queried (e.g. "0.0.0.0" or "1.1.1.1").</summary>
    public required string Target { get; init; }

    /// <summary>True when the lookup returned a route.</summary>
    public bool Succeeded { get; init; }

    /// <summary>Source address selected for the route.</summary>
    public string? SourceAddress { get; init; }

    /// <summary>Failure reason when Succeeded is false.</summary>
    public string? FailureReason { get; init; }
}
