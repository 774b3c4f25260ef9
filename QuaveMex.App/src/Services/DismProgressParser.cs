using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services;

/// <summary>
/// Turns helper output into a progress value without changing the automation log format.
/// The informational layer is additive: if a phase cannot be recognised, the UI keeps its phase name
/// and marks progress as indeterminate instead of reporting a guessed value.
/// </summary>
public static class DismProgressParser
{
    /// <summary>
    /// Accepts up to three integer digits with an optional fraction; values above 100 are rejected
    /// after parsing.
    /// </summary>
    private static readonly Regex PercentRegex = new(
        @"(\d{1,3}(?:\.\d+)?)\s*%",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryParsePercent(string? line, out double percent)
    {
        percent = 0;
        if (string.IsNullOrWhiteSpace(line)) return false;

        var match = PercentRegex.Match(line.Trim());
        if (!match.Success) return false;
        // InvariantCulture makes "45.5" parse the same whatever the system locale's decimal
        // separator is.
        if (!double.TryParse(
            match.Groups[1].Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out percent)) return false;

        // A match outside 0..100 (for example "250%") returns false, but percent still holds the
        // parsed value.
        return percent is >= 0 and <= 100;
    }

    /// <summary>
    /// Recognises the native console progress bar regardless of code page.  Russian Windows may
    /// receive DISM output through a non-OEM code page, making "[=====    ] 45.0%" unreadable;
    /// a progress line still carries no user alert and needs no per-line log line.
    /// </summary>
    public static bool IsConsoleProgressLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line) || !line.Contains('%', StringComparison.Ordinal)) return false;

        int equals = 0;
        int letters = 0;

        foreach (var c in line)
        {
            if (c == '=') equals++;
            if (char.IsLetter(c)) letters++;
        }

        // Classic console progress can be long and mostly symbol based.  Phrases that contain real words
        // must remain regular lines even when they include a percentage.
        if (equals >= 4) return true;
        // Short bars with little wording, for example "[==   ] 20%", stay progress; a sentence
        // with more than 8 letters is kept as a regular line.
        if (line.Length <= 90 && equals >= 2 && letters <= 8) return true;
        // A short line that looks garbled but has a percent sign is treated as progress with a
        // mis-decoded bar.
        return line.Length <= 70 && LooksUnreadable(line) && line.Contains('%', StringComparison.Ordinal);
    }

    private static bool LooksUnreadable(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        int notText = 0, likelyText = 0;

        foreach (var c in text)
        {
            if (c is '\uFFFD' or '\u25A1') { notText++; continue; }
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || "[]().,:;/-_+№%=".Contains(c)) likelyText++;
        }

        // Garbled when replacement glyphs exceed max(2, length/18), or when a line longer than 20
        // characters is less than a third text-like characters.
        return notText > Math.Max(2, text.Length / 18) || (text.Length > 20 && likelyText < text.Length / 3);
    }
}
