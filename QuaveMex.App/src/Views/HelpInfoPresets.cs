using QuaveMex.App.Localization;

namespace QuaveMex.App.Views;

/// <summary>
/// What a help window shows: the header, an intro and the titled sections, in the given layout.
/// </summary>
public sealed class HelpInfoContent
{
    public string WindowTitle { get; init; } = "LorvoLio Center";
    public string IconAssetPath { get; init; } = "Help/help-header.clean.png";
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string IntroText { get; init; } = string.Empty;
    public IReadOnlyList<HelpInfoSection> Sections { get; init; } = Array.Empty<HelpInfoSection>();
    public HelpInfoLayout Layout { get; init; }
}

public static class HelpInfoPresets
{
    static string L(string key) => LocalizationService.Get(key);

    /// <summary>
    /// The help page's "Safety" card: what the app changes, how it asks first and where it keeps
    /// its traces.
    /// </summary>
    public static HelpInfoContent Security() => new()
    {
        WindowTitle = L("Help_Security_Title"),
        Title = L("Help_Security_Title"),
        Subtitle = L("Help_Security_Subtitle"),
        IntroText = L("Help_Security_Intro"),
        Layout = HelpInfoLayout.CompactTwoColumn,
        Sections = new[]
        {
            new HelpInfoSection { Title = L("Help_Security_S1_Title"), Description = L("Help_Security_S1_Text") },
            new HelpInfoSection { Title = L("Help_Security_S2_Title"), Description = L("Help_Security_S2_Text"), HighlightPhrases = new[] { L("Help_Security_S2_Mark") } },
            new HelpInfoSection { Title = L("Help_Security_S3_Title"), Description = L("Help_Security_S3_Text") },
            new HelpInfoSection { Title = L("Help_Security_S4_Title"), Description = L("Help_Security_S4_Text") }
        }
    };
}
