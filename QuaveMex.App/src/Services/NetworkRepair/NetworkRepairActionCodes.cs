/*
 * Holds the string codes that name each repair action, plus helpers built on them: a list of all
 * codes, a test for the proxy family, the fixed list of services a repair may start, and builders
 * that turn a code into text-resource keys. Everything is constant or computed from its arguments,
 * so there is no shared state and no call order.
 */
namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>Canonical action codes — defined once, never duplicated.</summary>
public static class NetworkRepairActionCodes
{
    public const string DnsFlushCache = "REPAIR_DNS_FLUSH_CACHE";
    public const string DhcpRenew = "REPAIR_DHCP_RENEW";
    public const string ServiceStart = "REPAIR_SERVICE_START";
    public const string DnsUseDhcp = "REPAIR_DNS_USE_DHCP";

    public const string ProxyDisableBrokenWinInet = "REPAIR_PROXY_DISABLE_BROKEN_WININET";
    public const string PacDisableBroken = "REPAIR_PAC_DISABLE_BROKEN";
    public const string WinHttpResetBrokenProxy = "REPAIR_WINHTTP_RESET_BROKEN_PROXY";

    public const string AdapterEnable = "REPAIR_ADAPTER_ENABLE";

    /// <summary>
    /// Holds each of the eight constants exactly once. A new code constant is not included here
    /// unless it is also added to this list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        DnsFlushCache, DhcpRenew, ServiceStart, DnsUseDhcp,
        ProxyDisableBrokenWinInet, PacDisableBroken, WinHttpResetBrokenProxy, AdapterEnable,
    ];

    /// <summary>Proxy repairs change WinINet or WinHTTP; this recognises
    /// the whole family.</summary>
    public static bool IsProxyAction(string code) =>
        code == ProxyDisableBrokenWinInet || code == PacDisableBroken || code == WinHttpResetBrokenProxy;

    /// <summary>The only services the repair is allowed to start. An explicit
    /// allow-list, never "any stopped service".</summary>
    public static IReadOnlyList<string> StartableServices { get; } = ["Dhcp", "Dnscache", "WlanSvc"];

    /// <summary>
    /// Each key builder adds a fixed prefix to the code. For example, NameKey(DhcpRenew) returns
    /// "NetRep_Action_REPAIR_DHCP_RENEW".
    /// </summary>
    public static string NameKey(string code) => "NetRep_Action_" + code;
    public static string DescriptionKey(string code) => "NetRep_Desc_" + code;
    public static string NotChangedKey(string code) => "NetRep_NotChanged_" + code;
    public static string ExpectedKey(string code) => "NetRep_Expected_" + code;
    public static string FixedKey(string code) => "NetRep_Fixed_" + code;
    /// <summary>
    /// The discriminator follows an underscore, so WhyKey(DnsUseDhcp, "X") returns
    /// "NetRep_Why_REPAIR_DNS_USE_DHCP_X".
    /// </summary>
    public static string WhyKey(string code, string discriminator) => "NetRep_Why_" + code + "_" + discriminator;
    public static string SafeKey(string code) => "NetRep_Safe_" + code;
    public static string SavedKey(string code) => "NetRep_Saved_" + code;
}
