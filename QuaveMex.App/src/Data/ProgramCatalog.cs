/*
 * Provides a fixed, in-memory catalog of installable programs and lookup by identifier. The list
 * is built once in a static field; All exposes that same instance as a read-only view, and Find
 * returns the first entry whose Id matches ignoring case, or null. Each entry carries direct
 * download URLs, a winget identifier, an official site, silent-install arguments and a minimum
 * expected installer size.
 */
using QuaveMex.App.Models;

namespace QuaveMex.App.Data;

public static class ProgramCatalog
{
    /// <summary>
    /// One mebibyte, 1,048,576 bytes; every entry below uses it as its minimum expected installer
    /// size.
    /// </summary>
    private const long OneMb = 1024L * 1024L;

    /// <summary>
    /// Static readonly fixes only the reference, and the List itself stays mutable, but nothing in
    /// this class changes it after initialization.
    /// </summary>
    private static readonly List<ProgramInstallItem> Items =
    [
        new ProgramInstallItem
        {
            // Each entry sets both DisplayName and Name, and Name's init writes DisplayName, so
            // the later Name assignment wins; the two values are identical in every entry here.
            Id = "chrome",
            DisplayName = "Google Chrome",
            Name = "Google Chrome",
            Description = "Браузер Google Chrome.",
            SourceType = InstallSourceType.Auto,
            DirectInstallerUrls = ["https://dl.google.com/chrome/install/latest/chrome_installer.exe"],
            FileName = "ChromeSetup.exe",
            WingetId = "Google.Chrome",
            OfficialSiteUrl = "https://www.google.com/chrome/",
            InstallerType = ProgramInstallerType.Exe,
            SilentInstallArgs = "/silent /install",
            MinExpectedSizeBytes = OneMb,
            CanAutoInstall = true,
        },
        new ProgramInstallItem
        {
            Id = "steam",
            DisplayName = "Steam",
            Name = "Steam",
            Description = "Игровой клиент Steam.",
            SourceType = InstallSourceType.Auto,
            DirectInstallerUrls = ["https://cdn.akamai.steamstatic.com/client/installer/SteamSetup.exe"],
            FileName = "SteamSetup.exe",
            WingetId = "Valve.Steam",
            OfficialSiteUrl = "https://store.steampowered.com/about/",
            InstallerType = ProgramInstallerType.Exe,
            SilentInstallArgs = "/S",
            MinExpectedSizeBytes = OneMb,
            CanAutoInstall = true,
        },
        new ProgramInstallItem
        {
            Id = "wiztree",
            DisplayName = "WizTree",
            Name = "WizTree",
            Description = "Быстрый анализ занятого места на диске.",
            SourceType = InstallSourceType.Auto,
            DirectInstallerUrls = ["https://diskanalyzer.com/files/wiztree_4_31_setup.exe"],
            FileName = "WizTreeSetup.exe",
            WingetId = "AntibodySoftware.WizTree",
            OfficialSiteUrl = "https://diskanalyzer.com/",
            InstallerType = ProgramInstallerType.Exe,
            SilentInstallArgs = "/SILENT",
            MinExpectedSizeBytes = OneMb,
            CanAutoInstall = true,
        },
        new ProgramInstallItem
        {
            Id = "7zip",
            DisplayName = "7-Zip",
            Name = "7-Zip",
            Description = "Архиватор для популярных форматов.",
            SourceType = InstallSourceType.Auto,
            DirectInstallerUrls =
            [
                "https://www.7-zip.org/a/7z2409-x64.exe",
                "https://www.7-zip.org/a/7z2409-x64.msi",
            ],
            FileName = "7z2409-x64.exe",
            WingetId = "7zip.7zip",
            OfficialSiteUrl = "https://www.7-zip.org/",
            InstallerType = ProgramInstallerType.Exe,
            SilentInstallArgs = "/S",
            MinExpectedSizeBytes = OneMb,
            CanAutoInstall = true,
        },
    ];

    /// <summary>
    /// Returns the list instance itself, typed as IReadOnlyList, so callers get no add or remove
    /// members through this property.
    /// </summary>
    public static IReadOnlyList<ProgramInstallItem> All => Items;

    /// <summary>
    /// Linear scan in declaration order; an id that differs only in letter case still matches. An
    /// unknown id returns null, and so does a null id, because string.Equals with a null argument
    /// returns false instead of throwing.
    /// </summary>
    public static ProgramInstallItem? Find(string id) =>
        Items.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
