/*
 * Fills a WPF TextBlock with runs so that the given phrases show semibold in a highlight brush and
 * the rest of the text shows in a normal brush. Apply cleans the phrase list, and
 * SplitByHighlights then finds ordinal matches, longest phrase first. Overlaps rejects any match
 * that collides with a span already kept, and the kept spans are sorted by position so the gaps
 * between them become plain segments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuaveMex.App.Views;

public static class HelpInfoTextFormatter
{
    public static void Apply(TextBlock textBlock, string? text, IReadOnlyList<string> highlightPhrases, Brush? normalBrush = null, Brush? highlightBrush = null)
    {
        textBlock.Inlines.Clear();
        var normal = normalBrush ?? textBlock.Foreground;
        var highlight = highlightBrush ?? textBlock.Foreground;
        // Sorting longest first lets a longer phrase claim its span before a shorter phrase it
        // contains, so with "Save" and "Save As" the words "Save As" stay highlighted as one run.
        var phrases = (highlightPhrases ?? Array.Empty<string>())
            .Where(phrase => !string.IsNullOrWhiteSpace(phrase))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(phrase => phrase.Length)
            .ToList();

        if (phrases.Count == 0 || string.IsNullOrEmpty(text))
        {
            textBlock.Inlines.Add(CreateRun(text, FontWeights.Normal, normal));
            return;
        }

        foreach (var segment in SplitByHighlights(text, phrases))
        {
            textBlock.Inlines.Add(CreateRun(segment.Text, segment.Highlighted ? FontWeights.SemiBold : FontWeights.Normal, segment.Highlighted ? highlight : normal));
        }
    }

    private static Run CreateRun(string? text, FontWeight weight, Brush foreground) => new(text)
    {
        FontWeight = weight,
        Foreground = foreground
    };

    private static IEnumerable<(string Text, bool Highlighted)> SplitByHighlights(string text, IReadOnlyList<string> phrases)
    {
        var matches = new List<(int Start, int Length)>();
        foreach (var phrase in phrases)
        {
            var searchStart = 0;
            while (searchStart < text.Length)
            {
                var index = text.IndexOf(phrase, searchStart, StringComparison.Ordinal);
                if (index < 0)
                    break;

                if (!Overlaps(matches, index, phrase.Length))
                    matches.Add((index, phrase.Length));
                // Jumping past the whole phrase means overlapping occurrences of one phrase count
                // once, so "aa" in "aaa" matches only at index 0.
                searchStart = index + phrase.Length;
            }
        }

        if (matches.Count == 0)
        {
            yield return (text, false);
            yield break;
        }

        // Matches were gathered phrase by phrase, not by position, so without this sort the cursor
        // walk would emit segments out of text order.
        matches.Sort((left, right) => left.Start.CompareTo(right.Start));
        var cursor = 0;
        foreach (var (start, length) in matches)
        {
            if (start > cursor)
                yield return (text[cursor..start], false);
            yield return (text.Substring(start, length), true);
            cursor = start + length;
        }

        if (cursor < text.Length)
            yield return (text[cursor..], false);
    }

    private static bool Overlaps(IReadOnlyList<(int Start, int Length)> matches, int start, int length)
    {
        var end = start + length;
        foreach (var (matchStart, matchLength) in matches)
        {
            var matchEnd = matchStart + matchLength;
            // Ranges are half-open, so spans that only touch, end to start, do not overlap and
            // both are kept.
            if (start < matchEnd && end > matchStart)
                return true;
        }
        return false;
    }
}
