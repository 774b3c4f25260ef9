/*
 * Describes one installable program with its download sources, installer type and allowed actions.
 * The two computed properties give the first direct installer URL and the site URL under other
 * names.
 */
namespace QuaveMex.App.Models;

public sealed class ProgramInstallItem
{
    public string Id { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public InstallSourceType SourceType { get; init; }

    public string? WingetId { get; init; }

    public string? OfficialSiteUrl { get; init; }

    public string[] DirectInstallerUrls { get; init; } = [];

    public string[] DirectArchiveUrls { get; init; } = [];

    public string FileName { get; init; }

    public ProgramInstallerType InstallerType { get; init; }

    public string? SilentInstallArgs { get; init; }

    /// <summary>
    /// The default minimum expected size is 1 MiB: 1 * 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public long MinExpectedSizeBytes { get; init; } = 1 * 1024 * 1024;

    public bool CanAutoInstall { get; init; } = true;

    public bool CanDownloadOnly { get; init; } = true;

    public bool CanRunAfterDownload { get; init; } = true;

    public bool UseOfficialResolver { get; init; }

    /// <summary>
    /// Null when the list is empty; entries after the first are ignored here.
    /// </summary>
    public string? DirectUrl => DirectInstallerUrls.Length > 0 ? DirectInstallerUrls[0] : null;

    public string? OfficialWebsiteUrl => OfficialSiteUrl;
}
