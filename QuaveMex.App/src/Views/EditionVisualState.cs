using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>
/// Whether windows mark the Pro features as locked: on in every edition that is not Pro, so the
/// Free edition always shows the Pro chrome.
/// </summary>
public static class EditionVisualState
{
    public static bool ShowProChrome => !EditionService.IsPro;
}
