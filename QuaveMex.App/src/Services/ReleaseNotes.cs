/*
 * Reads release notes from the embedded ReleaseNotes.json resource and shapes them for display.
 * Load filters items by edition and picks the Russian or English text. ForInstalledVersion picks
 * the entry for one version plus up to two older ones, and FormatMonth turns a year-month string
 * into a month name. Each call to Load parses the resource again.
 */
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace QuaveMex.App.Services;

public sealed record ReleaseNoteItem(string Title, string Text, bool ProOnly);
public sealed record ReleaseNoteEntry(string Version, string Month, IReadOnlyList<ReleaseNoteItem> Items);

public static class ReleaseNotes
{
    const string ResourceName = "ReleaseNotes.json";
    /// <summary>
    /// The largest number of older releases ForInstalledVersion returns.
    /// </summary>
    const int HistoryLimit = 2;

    public static IReadOnlyList<ReleaseNoteEntry> Load(string language, bool pro)
    {
        // A missing resource raises FileNotFoundException, and a missing JSON property makes
        // GetProperty throw, so the resource must have the expected shape.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                           ?? throw new FileNotFoundException("The release notes resource is missing: " + ResourceName);
        using var document = JsonDocument.Parse(stream);
        var result = new List<ReleaseNoteEntry>();
        foreach (var release in document.RootElement.GetProperty("releases").EnumerateArray())
        {
            var items = new List<ReleaseNoteItem>();
            foreach (var item in release.GetProperty("items").EnumerateArray())
            {
                // An item without "edition" counts as "all". Only the value "pro", in any letter
                // case, marks an item as pro-only, and such items are dropped unless pro is true.
                var proOnly = string.Equals(item.TryGetProperty("edition", out var edition) ? edition.GetString() : "all", "pro", StringComparison.OrdinalIgnoreCase);
                if (proOnly && !pro) continue;
                // Any language other than "ru" reads the "en" object.
                var localized = item.GetProperty(language == "ru" ? "ru" : "en");
                items.Add(new ReleaseNoteItem(localized.GetProperty("title").GetString() ?? string.Empty, localized.GetProperty("text").GetString() ?? string.Empty, proOnly));
            }
            // A release whose items were all filtered out is left out entirely.
            if (items.Count > 0)
                result.Add(new ReleaseNoteEntry(release.GetProperty("version").GetString() ?? string.Empty, release.GetProperty("month").GetString() ?? string.Empty, items));
        }
        return result;
    }

    public static string CurrentLanguage => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    public static (ReleaseNoteEntry? Current, IReadOnlyList<ReleaseNoteEntry> History) ForInstalledVersion(string language, bool pro, string versionNumber = "1.5.0")
    {
        var all = Load(language, pro);
        // Versions are matched by exact string. With no match, current is null and the history
        // filter rejects every entry, so history is empty.
        var current = all.FirstOrDefault(x => x.Version == versionNumber);
        // History keeps resource order and takes the first two entries older than the current one
        // according to UpdateVersionParser.Compare. Which two appear therefore depends on the
        // order of releases in the file.
        var history = all.Where(x => current is not null
            && x != current
            && UpdateVersionParser.Compare(x.Version, current.Version) < 0)
            .Take(HistoryLimit)
            .ToList();
        return (current, history);
    }

    public static string FormatMonth(string month, string language)
    {
        // The month is expected as year-month. "-01" is appended to make a full date, and text
        // that does not parse is returned unchanged.
        if (!DateTime.TryParseExact(month + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)) return month;
        var culture = CultureInfo.GetCultureInfo(language == "ru" ? "ru-RU" : "en-US");
        var result = value.ToString("MMMM yyyy", culture);
        // English output has its first character upper-cased using the culture, while Russian
        // output is left as the culture formats it.
        return language == "ru" ? result : char.ToUpper(result[0], culture) + result[1..];
    }
}
