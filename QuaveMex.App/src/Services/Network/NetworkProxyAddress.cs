/*
 * Reduces proxy setting strings to distinct "host:port" endpoints and splits them into host and
 * port. Endpoints strips each entry down to host and port, and TrySplit decides which entries are
 * kept. TrySingleEndpoint and HostOf both build on those two methods.
 */
namespace QuaveMex.App.Services.Network;

public static class NetworkProxyAddress
{
    public static IReadOnlyList<string> Endpoints(string? value)
    {
        var targets = new List<string>();
        if (string.IsNullOrWhiteSpace(value)) return targets;
        // Entries may be separated by semicolons or spaces, so "a:80;b:81" and "a:80 b:81" give
        // the same parts.
        var parts = value.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var raw in parts)
        {
            var target = raw;
            var equals = target.IndexOf('=');
            // Drops a per-scheme prefix, so "https=proxy:8080" becomes "proxy:8080".
            if (equals >= 0) target = target[(equals + 1)..];
            if (target.Contains("://", StringComparison.Ordinal))
                target = target[(target.IndexOf("://", StringComparison.Ordinal) + 3)..];
            target = target.TrimEnd('/');
            var at = target.LastIndexOf('@');
            // Drops any user information, so "user@proxy:8080" becomes "proxy:8080".
            if (at >= 0) target = target[(at + 1)..];
            // Entries without a valid port are skipped, and duplicates are compared
            // case-insensitively.
            if (TrySplit(target, out _, out _) && !targets.Contains(target, StringComparer.OrdinalIgnoreCase))
                targets.Add(target);
        }
        return targets;
    }

    public static bool TrySingleEndpoint(string? value, out string endpoint)
    {
        endpoint = string.Empty;
        // A raw value containing '@' is rejected here even though Endpoints would accept it.
        if (string.IsNullOrWhiteSpace(value) || value.Contains('@')) return false;
        var targets = Endpoints(value);
        if (targets.Count != 1) return false;
        endpoint = targets[0];
        return true;
    }

    public static string? HostOf(string endpoint) => TrySplit(endpoint, out var host, out _) ? host : null;

    public static bool TrySplit(string target, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var value = target.Trim();
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            // For "[::1]:8080", close is 4 and the character at index 5 must be ':'; "[::1]" fails
            // this length check.
            if (close < 0 || close + 2 > value.Length || value[close + 1] != ':') return false;
            host = value[1..close];
            return int.TryParse(value[(close + 2)..], out port) && port is > 0 and < 65536;
        }
        var colon = value.LastIndexOf(':');
        // Zero means the colon is the first character, so the host would be empty.
        if (colon <= 0) return false;
        host = value[..colon];
        return int.TryParse(value[(colon + 1)..], out port) && port is > 0 and < 65536;
    }
}
