/*
 * Masks credentials, query strings, secret-like key/value pairs and the last three bytes of MAC
 * addresses before text is kept as evidence. ProxyServer and Url both pass through Evidence, while
 * Mac works on its own.
 */
using System;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services.Network;

public static class NetworkSanitizer
{
    private static readonly Regex UserInfo = new("(?<=://)[^/@\\s]+@", RegexOptions.Compiled);
    private static readonly Regex BareCredentials = new("(?<![\\w.])[^\\s/@:;,=]+:[^\\s/@;,=]+@", RegexOptions.Compiled);
    private static readonly Regex Query = new("\\?[^\\s]*", RegexOptions.Compiled);
    private static readonly Regex Secret = new("(?i)\\b(pass(?:word)?|pwd|token|secret|apikey|api_key|key|psk)\\s*[=:]\\s*[^\\s;,&]+", RegexOptions.Compiled);

    public static string? Evidence(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sanitized = UserInfo.Replace(text, "***@");
        sanitized = BareCredentials.Replace(sanitized, "***@");
        // Query strings are cut only when a scheme separator appears, so plain text containing '?'
        // is left as is.
        if (sanitized.Contains("://", StringComparison.Ordinal)) sanitized = Query.Replace(sanitized, "?…");
        // Both separators come out as '=', e.g. 'token: abc' becomes 'token=***'.
        return Secret.Replace(sanitized, "$1=***");
    }

    public static string? ProxyServer(string? value) => string.IsNullOrWhiteSpace(value) ? value : Evidence(value.Trim());
    public static string? Url(string? value) => value is null ? null : Evidence(value);

    public static string? Mac(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        var hex = value.Replace("-", string.Empty).Replace(":", string.Empty).Trim();
        // Upper-casing runs after the join, so 'aa:bb:cc:dd:ee:ff' yields 'AA-BB-CC-XX-XX-XX'. Any
        // other length returns lowercase 'xx'.
        return hex.Length == 12 ? string.Join('-', [hex[..2], hex.Substring(2, 2), hex.Substring(4, 2), "xx", "xx", "xx"]).ToUpperInvariant() : "xx";
    }
}
