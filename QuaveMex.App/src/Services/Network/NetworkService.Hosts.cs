using System.Security.Cryptography;

namespace QuaveMex.App.Services.Network;

/// <summary>One parsed, non-comment hosts-file line.</summary>
public sealed record HostsEntrySnapshot(
    int LineNumber,
    string Address,
    IReadOnlyList<string> Names,
    string RawLine);

/// <summary>
/// Captured state of the hosts file.
/// </summary>
public sealed record HostsFileSnapshot
{
    public bool Exists { get; init; }

    /// <summary>True when the file exists but could not be read.</summary>
    public bool ReadFailed { get; init; }

    /// <summary>Hash of the file content.</summary>
    public string ContentHash { get; init; } = string.Empty;

    /// <summary>
    /// Lines of the file as captured; Entries holds only the parsed non-comment lines.
    /// </summary>
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();

    public IReadOnlyList<HostsEntrySnapshot> Entries { get; init; } = Array.Empty<HostsEntrySnapshot>();
}
