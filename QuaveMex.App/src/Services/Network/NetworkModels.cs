using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>One IP address reported by the operating system.</summary>
public sealed record IpAddressSnapshot
{
    public required string Address { get; init; }
    /// <summary>
    /// Defaults to IPv4 when a producer leaves Family unset, so IsIpv4 is true for such snapshots.
    /// </summary>
    public AddressFamily Family { get; init; } = AddressFamily.InterNetwork;
    public int PrefixLength { get; init; }
    public IpAddressOrigin Origin { get; init; } = IpAddressOrigin.Other;
    /// <summary>Raw duplicate-address state, or null when it is not known.</summary>
    public string? DuplicateAddressState { get; init; }

    /// <summary>
    /// Only InterNetwork counts as IPv4; every other family, including InterNetworkV6, reads as
    /// false.
    /// </summary>
    public bool IsIpv4 => Family == AddressFamily.InterNetwork;
    /// <summary>
    /// Delegates to NetworkAddressRules on the raw Address text, so the result depends on that
    /// string's format rather than on Family.
    /// </summary>
    public bool IsLinkLocal => NetworkAddressRules.IsLinkLocal(Address);
}

/// <summary>Resolver settings of an adapter.</summary>
public sealed record DnsConfigurationSnapshot
{
    public IReadOnlyList<string> Servers { get; init; } = [];
    public IReadOnlyList<string> ManualServers { get; init; } = [];
    public DnsOrigin Origin { get; init; } = DnsOrigin.Unknown;
    public string? ConnectionSuffix { get; init; }
}

/// <summary>DHCP state of an adapter.</summary>
public sealed record DhcpSnapshot
{
    /// <summary>
    /// Null means the DHCP state could not be read, which differs from false.
    /// </summary>
    public bool? Enabled { get; init; }
    public string? ServerAddress { get; init; }
    public DateTime? LeaseObtainedUtc { get; init; }
    public DateTime? LeaseExpiresUtc { get; init; }
}

/// <summary>Classification of an adapter.</summary>
public sealed record AdapterClassification
{
    /// <summary>
    /// These flags are set independently and nothing here keeps them mutually exclusive.
    /// </summary>
    public bool IsPhysical { get; init; }
    public bool IsVirtual { get; init; }
    public bool IsTunnelOrVpnCandidate { get; init; }
    public NetworkConfidence Confidence { get; init; } = NetworkConfidence.Low;
    public IReadOnlyList<string> Signals { get; init; } = [];
}
