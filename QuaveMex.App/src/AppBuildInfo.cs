/*
 * Compile-time constants for the product name, version strings, edition labels and Russian UI
 * text, plus the current edition and the header banner's relative path. The title constants are
 * separate literals with the same text and none is built from another, so a version change has to
 * be made in each of them.
 */
using QuaveMex.App.Models;

namespace QuaveMex.App;

public static class AppBuildInfo
{
    public const string ProductName = "LorvoLio Center";
    public const string DisplayVersion = "1.5";
    public const string TechnicalVersionLabel = "v1.5.0";
    public const string VersionNumber = "1.5.0";
    public const string EditionLabel = "Free";
    public const string EditionVersionLabel = "Free 1.5";
    public const string VersionLabel = "Free 1.5";
    public const string EditionProductTitle = "LorvoLio Center Free 1.5";
    public const string ProductTitle = "LorvoLio Center Free 1.5";
    public const string FullProductName = "LorvoLio Center Free 1.5";
    public const string BuildLabel = "LorvoLio Center Free 1.5";
    public const string EditionDisplayText = "Редакция: Free";
    public const string QuickStressTestNote = "Быстрый стресс-тест выполняет короткую проверку CPU/RAM и температур. Видеокарта в этом режиме не нагружается специально.";
}

public static class AppConfig
{
    /// <summary>
    /// Because this is a const, the edition is fixed for each build; the Models import at the top
    /// supplies AppEdition.
    /// </summary>
    public const AppEdition CurrentEdition = AppEdition.Free;
}

internal static class HeaderAssets
{
    public const string BannerRelativePath = "Assets/banner.png";
}
