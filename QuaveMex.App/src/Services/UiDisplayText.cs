namespace QuaveMex.App.Services;

/// <summary>
/// Texts from scripts and Windows shown in the UI only when they are readable, by the rules of
/// DisplayTextSanitizer.
/// </summary>
public static class UiDisplayText
{
    public static bool IsReadable(string? text) => !DisplayTextSanitizer.LooksBroken(text);

    public static string OrFallback(string? text, string fallback) => IsReadable(text) ? text!.Trim() : fallback;

    public static string Sanitize(string? text) => DisplayTextSanitizer.SanitizeDisplayText(text, string.Empty);
}
