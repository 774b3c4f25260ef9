using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Immutable-by-shape point-in-time capture of the host's network
/// configuration.
/// </summary>
public sealed record NetworkSnapshot
{
    /// <summary>DNS client policy settings.</summary>
    public DnsPolicySnapshot DnsPolicy { get; init; } = new();

    /// <summary>When the snapshot was taken.</summary>
    public DateTime CapturedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Every captured adapter.</summary>
    public IReadOnlyList<NetworkAdapterSnapshot> Adapters { get; init; } =
        Array.Empty<NetworkAdapterSnapshot>();

    /// <summary>The route table.</summary>
    public IReadOnlyList<RouteSnapshot> Routes { get; init; } = Array.Empty<RouteSnapshot>();

    /// <summary>Route resolutions for each probe target.</summary>
    public IReadOnlyList<RouteLookupSnapshot> RouteLookups { get; init; } =
        Array.Empty<RouteLookupSnapshot>();

    /// <summary>
    /// Proxy configuration captured with the rest of the snapshot; defaults to an empty snapshot
    /// rather than null.
    /// </summary>
    public ProxySnapshot Proxy { get; init; } = new();

    public IReadOnlyList<NetworkServiceSnapshot> Services { get; init; } =
        Array.Empty<NetworkServiceSnapshot>();

    /// <summary>
    /// NCSI configuration; like the other sub-snapshots it is never null unless explicitly set so.
    /// </summary>
    public NcsiConfigSnapshot Ncsi { get; init; } = new();

    public HostsFileSnapshot Hosts { get; init; } = new();

    public WinsockCatalogSnapshot Winsock { get; init; } = new();

    /// <summary>Collector failures recorded during capture.</summary>
    public IReadOnlyList<string> CaptureErrors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Returns the first adapter with a matching index, or null (default) when none matches.
    /// </summary>
    public NetworkAdapterSnapshot FindAdapter(int interfaceIndex) =>
        Adapters.FirstOrDefault(a => a.InterfaceIndex == interfaceIndex);

    /// <summary>
    /// Case-insensitive match, so "Dnscache" and "dnscache" find the same service; null when
    /// absent.
    /// </summary>
    public NetworkServiceSnapshot FindService(string name) =>
        Services.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Outcome of one connectivity probe.
/// </summary>
public sealed record ConnectivityProbeResult
{
    /// <summary>
    /// Required, together with Target, so every result states what kind of probe it describes.
    /// </summary>
    public required ProbeKind Kind { get; init; }

    /// <summary>Host or name that was probed.</summary>
    public required string Target { get; init; }

    /// <summary>Address family used for that target, where it applies.</summary>
    public AddressFamily Family { get; init; }

    /// <summary>
    /// Defaults to the first ProbeOutcome member when unset; WasRun and Succeeded both derive from
    /// this value.
    /// </summary>
    public ProbeOutcome Outcome { get; init; }

    public ProbeError Error { get; init; }

    public int DurationMs { get; init; }

    /// <summary>Evidence string.</summary>
    public string Detail { get; init; }

    /// <summary>HTTP status, when an HTTP probe ran.</summary>
    public int? HttpStatus { get; init; }

    /// <summary>
    /// Only Success counts; any other outcome reads as not succeeded, including NotRun.
    /// </summary>
    public bool Succeeded => Outcome == ProbeOutcome.Success;

    /// <summary>True when the probe actually ran rather than being skipped.</summary>
    public bool WasRun => Outcome != ProbeOutcome.NotRun;
}
