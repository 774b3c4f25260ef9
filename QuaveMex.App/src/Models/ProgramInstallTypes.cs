/*
 * Enumerations for program installation: how one install finished, a program's state inside a
 * batch install, where the installer comes from, and its package format.
 */
namespace QuaveMex.App.Models;

public enum InstallFinishKind
{
    Unknown,
    Installed,
    AlreadyInstalled,
    InstallerDownloaded,
    ArchiveDownloaded,
    InstallFailed,
    DownloadFailed,
    Cancelled
}

/// <summary>
/// Состояние одной программы внутри пакетной установки.
/// </summary>
public enum InstallProgramOutcome
{
    Pending,
    Running,
    Installed,
    AlreadyInstalled,
    Failed,
    Cancelled
}

public enum InstallSourceType
{
    Auto,
    DirectDownload,
    Winget
}

public enum ProgramInstallerType
{
    Exe,
    Msi,
    Zip
}
