namespace QuaveMex.App.Models;

/// <summary>
/// All properties are init-only, so an item cannot change once the catalog builds it.
/// </summary>
public sealed class ProgramInstallItem
{
    /// <summary>
    /// Empty by default. ProgramCatalog.Find compares it ignoring case.
    /// </summary>
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";

    /// <summary>Совместимость с предыдущими именами полей каталога.</summary>
    public string Name
    {
        // Name is an alias of DisplayName. If one initializer sets both, the value written last
        // wins.
        get => DisplayName;
        init => DisplayName = value;
    }

    public string Description { get; init; } = "";
    public InstallSourceType SourceType { get; init; } = InstallSourceType.Auto;

    /// <summary>Каталог вендора — единственный источник правды для URL.</summary>
    public string[]? DirectInstallerUrls { get; init; }

    public string? FileName { get; init; }
    public string? WingetId { get; init; }
    public string? OfficialSiteUrl { get; init; }
    public ProgramInstallerType InstallerType { get; init; } = ProgramInstallerType.Exe;

    /// <summary>
    /// Аргументы тихой установки только для доверенных каталожных EXE с известным вендором.
    /// Не подбирайте параметры по расширению файла или по GUI загруженного файла.
    /// </summary>
    public string? SilentInstallArgs { get; init; }

    /// <summary>Минимальный ожидаемый размер скачанного инсталлятора (для проверки целостности).</summary>
    public long MinExpectedSizeBytes { get; init; }

    /// <summary>
    /// Defaults to false when a catalog entry omits it.
    /// </summary>
    public bool CanAutoInstall { get; init; }
}
