using QuaveMex.App.Localization;

namespace QuaveMex.App.Views;

/// <summary>
/// All properties are init-only, so a config can't change after it is built; each preset call
/// returns a new one.
/// </summary>
public sealed class OperationConfirmConfig
{
    public string WindowTitle { get; init; } = "LorvoLio Center";
    /// <summary>
    /// Relative to the Assets folder beside the app; a missing file just hides the header icon.
    /// </summary>
    public string IconAssetPath { get; init; } = "Help/help-header.clean.png";
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    /// <summary>
    /// Properties marked null! are optional per preset. A preset that leaves one unset passes
    /// null through, and any consumer must treat that as absent.
    /// </summary>
    public string IntroText { get; init; }=null!;
    /// <summary>
    /// Defaults to an empty array, so a config without sections shows none instead of failing the
    /// loop.
    /// </summary>
    public IReadOnlyList<HelpInfoSection> Sections { get; init; } = Array.Empty<HelpInfoSection>();
    public string WarningText { get; init; }=null!;
    /// <summary>
    /// Default button labels are looked up when each config is created, so they follow the UI
    /// language active at that moment.
    /// </summary>
    public string ConfirmButtonText { get; init; } = LocalizationService.Get("Ui_Continue");
    public string CancelButtonText { get; init; } = LocalizationService.Get("Ui_Cancel");
    /// <summary>
    /// Left null by every preset here, which keeps the decline button collapsed.
    /// </summary>
    public string DeclineButtonText { get; init; }=null!;
}
/// <summary>
/// Each call looks up every text again, so a config built after a language change shows the new
/// language.
/// </summary>
public static class OperationConfirmPresets
{
    static string L(string key)=> LocalizationService.Get(key);
    /// <summary>
    /// The extended flag only changes the intro text. The sections, warning and buttons are the
    /// same for both modes.
    /// </summary>
    public static OperationConfirmConfig CleanupSafe(bool extended) => new()
    {
        WindowTitle = L("Confirm_Cleanup_Title"),
        IconAssetPath = "Repair/service-actions.png",
        Title = L("Confirm_Cleanup_Title"),
        Subtitle = L("Confirm_Cleanup_Subtitle"),
        IntroText = L(extended ? "Confirm_Cleanup_IntroExtended" : "Confirm_Cleanup_Intro"),
        WarningText = L("Confirm_Cleanup_Warning"),
        Sections = new[]
        {
            new HelpInfoSection { Title = L("Confirm_Cleanup_S1_Title"), Description = L("Confirm_Cleanup_S1_Text") },
            new HelpInfoSection { Title = L("Confirm_Cleanup_S2_Title"), Description = L("Confirm_Cleanup_S2_Text") },
            new HelpInfoSection { Title = L("Confirm_Cleanup_S3_Title"), Description = L("Confirm_Cleanup_S3_Text") }
        },
        ConfirmButtonText = L("Confirm_Cleanup_Button")
    };
    /// <summary>
    /// No WarningText is set, so the warning panel stays hidden; the same holds for LightRestore.
    /// </summary>
    public static OperationConfirmConfig LightBasic() => new()
    {
        WindowTitle = L("R12_Ui_327"),
        IconAssetPath = "Lightening/light-basic.clean.png",
        Title = L("R12_Ui_327"),
        Subtitle = L("Lm_Basic_Sub1"),
        IntroText = L("Confirm_Basic_Intro"),
        Sections = new[] {
            new HelpInfoSection { Title = L("Confirm_Basic_Kept_Title"), Description = L("Confirm_Basic_Kept_Text") },
            new HelpInfoSection { Title = L("Confirm_Basic_Undo_Title"), Description = L("Confirm_Basic_Undo_Text"), HighlightPhrases = new[] { L("Confirm_Basic_Undo_Mark") } },
            new HelpInfoSection { Title = L("Confirm_Basic_Limits_Title"), Description = L("Confirm_Basic_Limits_Text") }
        },
        ConfirmButtonText = L("Lm_Basic_Start")
    };
    public static OperationConfirmConfig LightRestore() => new()
    {
        WindowTitle = LocalizationService.Get("R12_Ui_185"),
        IconAssetPath = "Lightening/light-result.clean.png",
        Title = LocalizationService.Get("R12_Ui_185"),
        Subtitle = LocalizationService.Get("R12_Ui_186"),
        IntroText = LocalizationService.Get("R12_Ui_187"),
        Sections = new[] {
            new HelpInfoSection { Title = LocalizationService.Get("R12_Ui_176"), Description = LocalizationService.Get("R12_Ui_188"), HighlightPhrases = new[] { LocalizationService.Get("R12_Ui_189") } },
            new HelpInfoSection { Title = LocalizationService.Get("R12_Ui_190"), Description = LocalizationService.Get("R12_Ui_191") },
            new HelpInfoSection { Title = LocalizationService.Get("R12_Ui_181"), Description = LocalizationService.Get("R12_Ui_192") },
            new HelpInfoSection { Title = LocalizationService.Get("R12_Ui_193"), Description = LocalizationService.Get("R12_Ui_194") }
        },
        ConfirmButtonText = LocalizationService.Get("Ui_Restore_Settings")
    };
}
