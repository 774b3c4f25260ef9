/*
 * Enumerations shared by network diagnostics and repair: adapter state and kind, address and DNS
 * origin, per-family IP state, probe kinds, outcomes and errors, route classification, service
 * state and proxy modes. Most use Unknown or None as their zero value, so an unassigned field
 * reads as that; the exceptions are noted at their declarations.
 */
namespace QuaveMex.App.Services.Network;

public enum AdapterAdminState
{
    Unknown,
    Enabled,
    Disabled
}

public enum AdapterKind
{
    Unknown,
    Ethernet,
    Wireless,
    Loopback,
    Tunnel,
    Ppp,
    Other
}

public enum AdapterOperationalState
{
    Unknown,
    Up,
    Down,
    Testing,
    Dormant,
    NotPresent,
    LowerLayerDown
}

public enum DnsOrigin
{
    Unknown,
    DhcpAssigned,
    Manual
}

public enum InternetAvailability
{
    Unknown,
    Available,
    Limited,
    Unavailable
}

public enum IpAddressOrigin
{
    Unknown,
    Dhcp,
    Manual,
    WellKnown,
    RouterAdvertisement,
    Other
}

public enum IpFamilyState
{
    Unknown,
    NoAddress,
    LinkLocalOnly,
    AddressAvailable,
    NoDefaultRoute,
    RouteAvailable,
    ConnectivityAvailable
}

/// <summary>
/// Low is the zero value, so a confidence that was never assigned reads as Low rather than as
/// missing.
/// </summary>
public enum NetworkConfidence
{
    Low,
    Medium,
    High
}

/// <summary>
/// Healthy is the zero value and Unknown is declared last, so a default NetworkHealth means
/// Healthy, not Unknown.
/// </summary>
public enum NetworkHealth
{
    Healthy,
    IssueDetected,
    ExternalIssueSuspected,
    UserActionRequired,
    Unknown
}

public enum NetworkSeverity
{
    Info,
    Warning,
    Problem
}

/// <summary>
/// Flags combine bitwise: IPv4 internet together with IPv6 local network is 0x40 | 0x200 = 0x240.
/// Disconnected is zero, so HasFlag(Disconnected) is true for every value; an equality test against
/// zero is needed to detect it.
/// </summary>
[Flags]
public enum NlmConnectivity
{
    Disconnected = 0,
    Ipv4NoTraffic = 0x1,
    Ipv6NoTraffic = 0x2,
    Ipv4Subnet = 0x10,
    Ipv4LocalNetwork = 0x20,
    Ipv4Internet = 0x40,
    Ipv6Subnet = 0x100,
    Ipv6LocalNetwork = 0x200,
    Ipv6Internet = 0x400
}

public enum PrimarySelectionReason
{
    None,
    RouteLookup,
    DefaultRouteMetric
}

public enum ProbeError
{
    None,
    HostNotFound,
    TemporaryDnsFailure,
    NetworkUnreachable,
    ConnectionRefused,
    ConnectionReset,
    Timeout,
    TlsError,
    HttpError,
    UnexpectedContent,
    Redirect,
    Blocked,
    Other,
    WinsockProviderFailed
}

public enum ProbeKind
{
    SystemDns,
    DnsServer,
    Tcp,
    Https,
    HttpsViaSystemProxy,
    NcsiWeb,
    NcsiDns,
    GatewayArp,
    GatewayIcmp,
    ExternalIcmp,
    ProxyEndpoint,
    PacFile,
    WinHttpProxyEndpoint,
    HttpsViaWinHttp
}

/// <summary>
/// Success is the zero value, so a default ProbeOutcome reads as Success; a probe that never ran
/// shows as NotRun only when that value is assigned.
/// </summary>
public enum ProbeOutcome
{
    Success,
    Failed,
    TimedOut,
    UnexpectedContent,
    NotRun
}

public enum RepairRelevance
{
    None,
    NeedsUserAction,
    RepairCandidate,
    DeepCandidate
}

/// <summary>
/// Normal is the zero value, so an unassigned classification reads as Normal.
/// </summary>
public enum RouteClassification
{
    Normal,
    MultipleRoutes,
    NoDefaultRoute,
    VpnPreferred,
    PotentialMetricConflict
}

public enum ServiceRunState
{
    Unknown,
    Running,
    Stopped,
    Other
}

public enum ServiceStartMode
{
    Unknown,
    Auto,
    Manual,
    Disabled
}

public enum WinHttpProxyMode
{
    Unknown,
    Direct,
    Proxy,
    Automatic
}
