/*
 * Classifies address text as link-local, unspecified, loopback or private/local. Every predicate
 * first runs TryParse, which trims the text and drops any zone suffix after '%', so blank or
 * unparseable input yields false instead of throwing. IsPrivateOrLocal builds on the loopback and
 * link-local checks, then tests IPv6 site-local and unique-local ranges and the IPv4 private and
 * shared blocks.
 */
using System.Net;
using System.Net.Sockets;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Shared IP classification rules so detector and service paths use the
/// same definitions of link-local, loopback, and private.
/// </summary>
public static class NetworkAddressRules
{
    public static bool TryParse(string? text, out IPAddress address)
    {
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var t = text.Trim();
        // Strip zone / scope IDs (fe80::1%12) before parse.
        var pct = t.IndexOf('%');
        // A '%' at position 0 is left in place, so text like "%12" still fails to parse.
        if (pct > 0)
            t = t[..pct];

        return IPAddress.TryParse(t, out address!);
    }

    public static bool IsLinkLocal(string? text)
    {
        if (!TryParse(text, out var ip))
            return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal;

        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    public static bool IsUnspecified(string? text)
    {
        if (!TryParse(text, out var ip))
            return false;
        return ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);
    }

    public static bool IsLoopback(string? text)
    {
        if (!TryParse(text, out var ip))
            return false;
        return IPAddress.IsLoopback(ip);
    }

    public static bool IsPrivateOrLocal(string? text)
    {
        if (!TryParse(text, out var ip))
            return false;
        // IsLinkLocal parses the original text a second time.
        if (IPAddress.IsLoopback(ip) || IsLinkLocal(text))
            return true;

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Masking the low bit matches fc00::/7: 0xFD & 0xFE gives 0xFC.
            return ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
        }

        var b = ip.GetAddressBytes();
        if (b[0] == 10)
            return true;
        if (b[0] == 172 && b[1] is >= 16 and <= 31)
            return true;
        if (b[0] == 192 && b[1] == 168)
            return true;

        // RFC 6598 carrier-grade NAT.
        if (b[0] == 100 && b[1] is >= 64 and <= 127)
            return true;

        return false;
    }
}
