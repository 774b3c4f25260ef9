namespace QuaveMex.App.Services.Network;

public sealed record WinsockProviderEntry(
    string Catalog,
    string EntryId,
    string LibraryPath,
    bool FileExists,
    bool IsWindowsComponent);

/// <summary>Result of one Winsock LSP / Namespace Provider catalog query.</summary>
public sealed record WinsockCatalogSnapshot
{
    /// <summary>True when the read FAILED (access denied, WMI error ...) – distinct from "no problem found".</summary>
    public bool ReadFailed { get; init; }

    public IReadOnlyList<WinsockProviderEntry> Providers { get; init; } = [];

    public IReadOnlyList<string> Problems { get; init; } = [];

    public IReadOnlyList<string> ThirdPartyProviders { get; init; } = [];

    /// <summary>
    /// A failed read never reports problems, so callers must check ReadFailed separately before
    /// treating an empty list as clean.
    /// </summary>
    public bool HasProblems => !ReadFailed && Problems.Count > 0;

    /// <summary>
    /// Sorted ordinally so the same problem set always yields the same string regardless of capture
    /// order; no problems gives an empty string.
    /// </summary>
    public string Fingerprint =>
        string.Join("|", Problems.OrderBy(p => p, StringComparer.Ordinal));
}
