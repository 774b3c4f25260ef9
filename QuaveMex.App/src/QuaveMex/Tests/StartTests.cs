/*
 * Checks how the start picks the UI language and reads the start flags. A command-line culture
 * beats the environment variable, which beats a saved explicit choice; without one, the
 * distribution default and then the system culture decide. Each test gets its own temp settings
 * file through SettingsPathOverride. The constructor and Dispose save and restore the environment
 * variable, the flags and the current and default cultures, because all of them are process-wide.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using QuaveMex.App;
using QuaveMex.App.Localization;

namespace QuaveMex.Tests;

/// <summary>The start sets the process-wide UI culture, so its tests run alone.</summary>
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
public sealed class StartTestsCollection;

/// <summary>
/// The start path as App.OnStartup runs it before it builds the main window (the start flags and
/// the UI language), with the settings file in a temp folder.
/// </summary>
[Collection(nameof(StartTests))]
public sealed class StartTests : IDisposable
{
    private const string Variable = LocalizationService.CultureEnvironmentVariable;
    /// <summary>
    /// The fields capture the process-wide state when the test class is created, and Dispose writes
    /// it back after each test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("start-tests").FullName;
    private readonly string? _variable = Environment.GetEnvironmentVariable(Variable);
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    public StartTests()
    {
        LocalizationService.SettingsPathOverride = SettingsPath;
        // The variable is cleared so that a value set on the machine cannot choose the language.
        Environment.SetEnvironmentVariable(Variable, null);
    }

    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        LocalizationService.SettingsPathOverride = null;
        Environment.SetEnvironmentVariable(Variable, _variable);
        // Initializing with no arguments resets the flags, so they do not carry over to other
        // tests.
        StartupLaunchArgs.Initialize([]);
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = _defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
        Directory.Delete(_dir, true);
    }

    private static void Start(params string[] args)
    {
        StartupLaunchArgs.Initialize(args);
        LocalizationService.Initialize(args);
    }

    [Fact]
    public void CommandLineBeatsEnvironmentWhichBeatsTheSavedChoice()
    {
        LocalizationService.SwitchCulture("ru-RU");
        Environment.SetEnvironmentVariable(Variable, "en-US");

        Start(StartupLaunchArgs.PcHealthDisksFlag);
        Assert.Equal("en-US", LocalizationService.CurrentCultureName);
        Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
        Assert.Equal("Help", LocalizationService.Get("Main_Nav_Help"));
        Assert.True(StartupLaunchArgs.OpenPcHealthDisks);
        Assert.False(StartupLaunchArgs.OpenNetworkDiagnostics || StartupLaunchArgs.FromInstaller);

        // Flags and the culture option are matched without regard to case, and "ru-ru" is stored
        // as "ru-RU". Each start replaces the earlier flags, so OpenPcHealthDisks is false again.
        Start("--UI-CULTURE=ru-ru", "--Network-Diagnostics", "--from-installer");
        Assert.Equal("ru-RU", LocalizationService.CurrentCultureName);
        Assert.Equal("Помощь", LocalizationService.Get("Main_Nav_Help"));
        Assert.True(StartupLaunchArgs.OpenNetworkDiagnostics && StartupLaunchArgs.FromInstaller);
        Assert.False(StartupLaunchArgs.OpenPcHealthDisks);

        // An unsupported language in the environment is passed over.
        Environment.SetEnvironmentVariable(Variable, "fr-FR");
        // Without a command-line culture, the unsupported fr-FR is passed over and the choice
        // saved at the start of the test, ru-RU, is used.
        Start();
        Assert.Equal("ru-RU", LocalizationService.CurrentCultureName);
    }

    [Fact]
    public void ASwitchedLanguageIsSavedAndChosenAtTheNextStart()
    {
        // A broken settings file neither stops the start nor the saving, which replaces it.
        File.WriteAllText(SettingsPath, "{ broken");
        Start();
        // The broken file yields no saved culture instead of an exception.
        Assert.Null(LocalizationService.LastStartupReport!.SavedUiCulture);

        // A choice in any letter case is saved and reported in canonical form, for example "EN-us"
        // as "en-US".
        foreach (var (chosen, expected) in new[] { ("EN-us", "en-US"), ("ru-RU", "ru-RU") })
        {
            LocalizationService.SwitchCulture(chosen);
            var saved = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
            Assert.Equal(expected, (string?)saved["UiCulture"]);
            Assert.True((bool?)saved["UiCultureExplicit"]);

            Start();
            Assert.Equal(expected, LocalizationService.CurrentCultureName);
            Assert.Equal(expected, LocalizationService.LastStartupReport!.SavedUiCulture);
        }

        // An unsupported culture is refused and does not overwrite the saved choice.
        Assert.Throws<ArgumentOutOfRangeException>(() => LocalizationService.SwitchCulture("de-DE"));
        Assert.Equal("ru-RU", LocalizationService.TryReadExplicitSavedCulture());
    }

    [Fact]
    public void WithoutAnExplicitChoiceTheDistributionDefaultThenTheSystemCultureDecide()
    {
        // A culture an older version saved without the explicit mark was not the user's choice:
        // it is dropped, and the other settings stay.
        File.WriteAllText(SettingsPath, """{ "UiCulture": "en-US", "Other": 1 }""");
        Assert.Equal("ru-RU", LocalizationService.DetermineStartupCulture([], null, "en-GB", "ru-RU"));
        var migrated = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
        Assert.Null(migrated["UiCulture"]);
        // The unmarked culture is removed, UiCultureExplicit is written as false, and unrelated
        // keys stay as they were.
        Assert.False((bool?)migrated["UiCultureExplicit"]);
        Assert.Equal(1, (int?)migrated["Other"]);

        // An empty environment value counts as unset, and the system culture ru-KZ is matched by
        // its language to ru-RU.
        Assert.Equal("ru-RU", LocalizationService.DetermineStartupCulture([], "", "ru-KZ", null));
        // When neither de-DE nor uk-UA is supported, the choice falls back to en-US.
        Assert.Equal("en-US", LocalizationService.DetermineStartupCulture([], null, "uk-UA", "de-DE"));
    }
}
