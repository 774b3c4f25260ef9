namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// The interface as the repair planner recorded it. The GUID identifies it, the interface index is
/// the address writers use, and the rest only corroborate that the address still points at the
/// same device.
/// </summary>
public sealed record NetworkDhcpTarget(
    int InterfaceIndex,
    string InterfaceGuid,
    string Name,
    string Description,
    string MacAddress);

/// <summary>
/// One entry from <c>Win32_NetworkAdapterConfiguration</c> with IP enabled.
/// </summary>
public sealed record AdapterConfigView(
    int InterfaceIndex,
    string SettingId,
    bool? DhcpEnabled,
    string MacAddress,
    string Description);

/// <summary>
/// Proves that the numeric interface index in the plan still names the device the plan was built
/// from before any writer runs. Interface indexes are not stable across reboots or hot-plug, so this
/// must be evaluated again immediately before every write.
/// </summary>
public static class NetworkRepairIdentity
{
    /// <summary>
    /// Checks run in a fixed order and the first failure is the reason returned, so a GUID problem
    /// hides any index, MAC or DHCP problem behind it.
    /// </summary>
    public static IdentityCheckResult Check(
        NetworkDhcpTarget target,
        IReadOnlyList<AdapterConfigView> candidates,
        bool requireDhcp = true)
    {
        var matches = candidates
            .Where(c => SameGuid(c.SettingId, target.InterfaceGuid))
            .ToList();

        if (matches.Count == 0)
        {
            // An empty list means no IP-enabled adapter was seen at all; a non-empty list without
            // the GUID means the device is gone or was replaced.
            return candidates.Count == 0
                ? IdentityCheckResult.NotFound
                : IdentityCheckResult.GuidMismatch;
        }

        // Two entries sharing one GUID cannot be told apart, so the write is refused rather than
        // guessing.
        if (matches.Count > 1)
        {
            return IdentityCheckResult.Ambiguous;
        }

        var config = matches[0];
        if (config.InterfaceIndex != target.InterfaceIndex)
        {
            return IdentityCheckResult.IndexMismatch;
        }

        // Separators and case are dropped, so "aa-bb-cc-00-11-22" and "AA:BB:CC:00:11:22" both
        // become "AABBCC001122".
        var plannedMac = NormalizeMac(target.MacAddress);
        var foundMac = NormalizeMac(config.MacAddress);
        // A MAC missing on either side is not treated as a mismatch; only two present, differing
        // values refuse.
        if (plannedMac.Length > 0 && foundMac.Length > 0 && plannedMac != foundMac)
        {
            return IdentityCheckResult.MacMismatch;
        }

        if (!DescriptionsAgree(target.Description, config.Description))
        {
            return IdentityCheckResult.DescriptionMismatch;
        }

        // A null DhcpEnabled counts as not enabled.
        if (requireDhcp && config.DhcpEnabled != true)
        {
            return IdentityCheckResult.DhcpNotEnabled;
        }

        return IdentityCheckResult.Match;
    }

    /// <summary>The same check against the one adapter a caller already looked up by GUID.</summary>
    public static IdentityCheckResult Check(NetworkDhcpTarget target, AdapterConfigView candidate, bool requireDhcpEnabled = true) =>
        Check(target, [candidate], requireDhcpEnabled);

    public static string NormalizeGuid(string? value) =>
        (value ?? string.Empty).Trim().Trim('{', '}').ToUpperInvariant();

    /// <summary>
    /// An empty or braces-only GUID never matches, not even another empty one.
    /// </summary>
    private static bool SameGuid(string? left, string? right) =>
        NormalizeGuid(left).Length > 0 && NormalizeGuid(left) == NormalizeGuid(right);

    private static string NormalizeMac(string? value) =>
        new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    private static bool DescriptionsAgree(string? planned, string? found)
    {
        var a = StripSuffix(planned);
        var b = StripSuffix(found);

        // Both sides can legitimately be missing. Description agreement is corroboration, not the
        // identity itself, so an absent value must not turn a usable plan into a refusal.
        if (a.Length == 0 || b.Length == 0)
        {
            return true;
        }

        // Windows appends " #2" to a description that collides with an existing one. Accept
        // either direction of containment so formatting alone cannot cause a mismatch.
        return a.Contains(b, StringComparison.OrdinalIgnoreCase)
            || b.Contains(a, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripSuffix(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        // "Intel Ethernet #2" becomes "Intel Ethernet". Index must be above zero, so a text
        // starting with " #" is kept whole; a bare trailing " #" is also stripped, since All is
        // true for no characters.
        var index = trimmed.LastIndexOf(" #", StringComparison.Ordinal);
        if (index > 0 && trimmed[(index + 2)..].All(char.IsDigit))
        {
            trimmed = trimmed[..index];
        }

        return trimmed.Trim();
    }
}
