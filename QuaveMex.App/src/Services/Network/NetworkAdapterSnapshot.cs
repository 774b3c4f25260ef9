using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// One adapter as the engine sees it. It combines status, identity, device detail, addresses,
/// gateways, DNS servers, DHCP state and interface metrics gathered from the Windows network
/// management classes.
/// </summary>
public sealed record NetworkAdapterSnapshot
{
    #region Identity and admin/operational state

    /// <summary>Adapter interface GUID.</summary>
    public required string InterfaceGuid { get; init; }

    /// <summary>MSFT_NetAdapter.InterfaceIndex == MSFT_NetIPInterface.InterfaceIndex.</summary>
    public int InterfaceIndex { get; init; }

    /// <summary>
    /// IPv6 interface index when the adapter has IPv6 enabled; may differ from the IPv4 index.
    /// </summary>
    public int? Ipv6InterfaceIndex { get; init; }

    /// <summary>Interface alias as Windows displays it in Network Connections.</summary>
    public required string Name { get; init; }

    /// <summary>Adapter-supplied description string (e.g. "Intel(R) Ethernet Connection (16) I219-LM").</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Operational state of the adapter.</summary>
    public AdapterOperationalState OperationalStatus { get; init; }

    /// <summary>Administrative state of the adapter.</summary>
    public AdapterAdminState AdminStatus { get; init; }

    /// <summary>
    /// Adapter category used by the planner and display code.
    /// </summary>
    public AdapterKind Kind { get; init; }

    #endregion

    #region IANA/WMI/PnP detail used by the classifier and rule engine

    /// <summary>IANA ifType code (6 = Ethernet, 71 = WLAN etc).</summary>
    public int? InterfaceTypeCode { get; init; }

    /// <summary>MSFT_NetAdapter.HardwareInterface.</summary>
    public bool? HardwareInterface { get; init; }

    /// <summary>MSFT_NetAdapter.Virtual.</summary>
    public bool? VirtualFlag { get; init; }

    /// <summary>Win32_NetworkAdapter.PNPDeviceID.</summary>
    public string? PnpDeviceId { get; init; }

    /// <summary>Driver component identifier (e.g. "e1dexpress").</summary>
    public string? ComponentId { get; init; }

    /// <summary>MAC address of the adapter.</summary>
    public string? MacAddress { get; init; }

    /// <summary>Link speed in bits/s.</summary>
    public long? SpeedBitsPerSecond { get; init; }

    /// <summary>Win32_NetworkAdapter.ConfigManagerErrorCode (0 = OK).</summary>
    public int? DeviceErrorCode { get; init; }

    /// <summary>Win32_NetworkAdapter.NetEnabled.</summary>
    public bool? NetEnabled { get; init; }

    #endregion

    #region Per-family config (IP, gateway, DNS, DHCP, metrics)

    /// <summary>IPv4 and IPv6 addresses on this adapter.</summary>
    public IReadOnlyList<IpAddressSnapshot> IpAddresses { get; init; } = System.Array.Empty<IpAddressSnapshot>();

    /// <summary>
    /// Default gateway list (empty for no gateway).
    /// </summary>
    public IReadOnlyList<string> Gateways { get; init; } = System.Array.Empty<string>();

    /// <summary>Per-interface DNS server configuration.</summary>
    public DnsConfigurationSnapshot Dns { get; init; } = new();

    /// <summary>IPv4 DHCP state.</summary>
    public DhcpSnapshot DhcpV4 { get; init; } = new();

    /// <summary>Interface metric for IPv4 (lower wins).</summary>
    public int? InterfaceMetricV4 { get; init; }

    /// <summary>Interface metric for IPv6.</summary>
    public int? InterfaceMetricV6 { get; init; }

    #endregion

    #region Derived

    /// <summary>Active/candidate/virtual/loopback/ignored verdict.</summary>
    public AdapterClassification Classification { get; init; }

    /// <summary>
    /// Only the Up state counts as up; dormant, testing, lower-layer-down and every other
    /// operational state read as not up, and admin state is not consulted here.
    /// </summary>
    public bool IsUp => OperationalStatus == AdapterOperationalState.Up;

    /// <summary>
    /// Depends solely on the Kind category, not on the Classification verdict or on any address, so
    /// a loopback address on a non-loopback adapter leaves this false.
    /// </summary>
    public bool IsLoopback => Kind == AdapterKind.Loopback;

    /// <summary>
    /// Evaluated lazily on each enumeration; the filter runs again every time the sequence is
    /// walked, and an adapter with no IPv4 addresses yields an empty sequence.
    /// </summary>
    public IEnumerable<IpAddressSnapshot> IPv4Addresses => IpAddresses.Where(a => a.IsIpv4);

    /// <summary>
    /// Everything that is not IPv4 lands here, so any entry whose IsIpv4 is false is treated as
    /// IPv6 with no further family check.
    /// </summary>
    public IEnumerable<IpAddressSnapshot> IPv6Addresses => IpAddresses.Where(a => !a.IsIpv4);

    #endregion
}
