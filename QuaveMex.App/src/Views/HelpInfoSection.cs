namespace QuaveMex.App.Views;

/// <summary>
/// One titled block of a help or confirm window; the highlight phrases are set in bold inside the
/// description (HelpInfoTextFormatter).
/// </summary>
public sealed class HelpInfoSection
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<string> HighlightPhrases { get; init; } = Array.Empty<string>();
}
