/*
 * Scans the app's .cs and .xaml sources for localization keys and Format calls and checks them
 * against the embedded Strings resources. Literal keys are found by a regex over the prefixes in
 * Families. Keys built at run time from enum names and repair action codes are added by hand.
 * Every key must exist in the neutral and English resource sets themselves, not through fallback.
 * A second test counts the arguments of each Format call and matches them to the numbered
 * placeholders in both cultures. SourceFiles finds the source tree by walking up from the test
 * binary to the project file.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using QuaveMex.App.Localization;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Network;
using QuaveMex.App.Services.NetworkRepair;

namespace QuaveMex.Tests;

public sealed class LocalizationTests
{
    /// <summary>
    /// A quoted string counts as a key only if it starts with one of these prefixes plus "_" and
    /// ends in a letter or digit. Prefix literals such as "NetDx_Health_" end in "_" and so are not
    /// taken as keys.
    /// </summary>
    private const string Families = "R12|Ms|Lm|Cl|Qd|Op15|Msg|Ui|Confirm|NetDx|NetRep|Pi|ProOffer|Help|StressWin|Office|NetDeep|Ex|St|Drv|DrvSec|Main|Language";
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void GetReadsRussianAndEnglishFromTheEmbeddedResources()
    {
        Assert.Equal("Закрыть", LocalizationService.Get("Op15_Btn_Close", Russian));
        Assert.Equal("Close", LocalizationService.Get("Op15_Btn_Close", English));
    }

    [Fact]
    public void EveryKeyTheCodeUsesExistsInBothCultures()
    {
        var keys = SourceLines()
            .SelectMany(line => Regex.Matches(line, "\"((?:" + Families + ")_[A-Za-z0-9_]*[A-Za-z0-9])\"").Select(m => m.Groups[1].Value))
            .ToHashSet(StringComparer.Ordinal);
        // Keys built at run time from an enum member: prefix + value.ToString().
        foreach (var (prefix, type) in new (string, Type)[]
                 {
                     ("NetDx_Health_", typeof(NetworkHealth)), ("NetDx_Internet_", typeof(InternetAvailability)),
                     ("NetDx_Sev_", typeof(NetworkSeverity)), ("NetDx_Conf_", typeof(NetworkConfidence)),
                     ("NetRep_Status_", typeof(NetworkRepairPlanStatus)), ("NetRep_NotPlanned_", typeof(NetworkRepairNotPlannedReason)),
                     ("NetRep_Result_", typeof(NetworkRepairResultKind)), ("NetRep_ResultShort_", typeof(NetworkRepairResultKind)),
                     ("NetRep_Conn_", typeof(ConnectivityOutcome)),
                 })
        {
            // Each enum member name is appended to its prefix, e.g. "NetDx_Health_" plus a member
            // name, mirroring prefix + value.ToString().
            keys.UnionWith(Enum.GetNames(type).Select(name => prefix + name));
        }

        // Chip keys use the lowercased member name, so CleanState.Partial needs "Cl_Chip_partial".
        keys.UnionWith(Enum.GetNames<CleanState>().Select(name => "Cl_Chip_" + name.ToLowerInvariant()));
        foreach (var code in NetworkRepairActionCodes.All)
        {
            keys.UnionWith(new[]
            {
                NetworkRepairActionCodes.NameKey(code), NetworkRepairActionCodes.DescriptionKey(code),
                NetworkRepairActionCodes.NotChangedKey(code), NetworkRepairActionCodes.ExpectedKey(code),
                NetworkRepairActionCodes.FixedKey(code), NetworkRepairActionCodes.SafeKey(code),
            });
        }

        // Fails if the regex or the source path quietly finds almost nothing, which would
        // otherwise let the missing-key check pass trivially.
        Assert.True(keys.Count > 900, "too few keys found in the source: " + keys.Count);
        foreach (var culture in new[] { CultureInfo.InvariantCulture, English })
        {
            // OwnEntries skips parents, so a key present only in the neutral set still counts as
            // missing for English.
            var missing = keys.Where(key => OwnEntries(culture)?.GetString(key) is null).Order().ToList();
            Assert.True(missing.Count == 0, culture.Name + " lacks: " + string.Join(", ", missing));
        }
    }

    [Fact]
    public void FormatKeysHaveThePlaceholdersTheirCallersPass()
    {
        // Matches LocalizationService.Format, or a bare F( not preceded by a word character or
        // dot, whose first argument is a literal key followed by a comma. Calls with nothing after
        // the key are not checked.
        var call = new Regex(@"(?:LocalizationService\.Format|(?<![\w.])F)\(\s*""((?:" + Families + @")_\w+)""\s*,");
        var problems = new List<string>();
        foreach (var text in SourceFiles().Select(File.ReadAllText))
        {
            foreach (Match match in call.Matches(text))
            {
                // Counting starts just past the comma that follows the key.
                var passed = CountArguments(text, match.Index + match.Length);
                foreach (var culture in new[] { Russian, English })
                {
                    // Collects the indexes of {0}, {1:N0} and similar, deduplicated and sorted.
                    // They must be exactly 0 to passed − 1: two arguments need {0} and {1}, and
                    // repeating {0} is allowed.
                    var indexes = Regex.Matches(LocalizationService.Get(match.Groups[1].Value, culture), @"\{(\d+)[^}]*\}")
                        .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Distinct().Order().ToList();
                    if (!indexes.SequenceEqual(Enumerable.Range(0, passed)))
                    {
                        problems.Add($"{match.Groups[1].Value} ({culture.Name}): {passed} arguments, placeholders [{string.Join(",", indexes)}]");
                    }
                }
            }
        }

        Assert.Empty(problems);
    }

    [Fact]
    public void LocalizeStructuredTurnsARussianPatternLineIntoEnglish()
    {
        Assert.Equal("Free: 120 GB of 500 GB", LocalizationService.LocalizeStructured("Свободно: 120 ГБ из 500 ГБ", English));
        Assert.Equal("Model: Samsung SSD 980", LocalizationService.LocalizeStructured("Модель: Samsung SSD 980", English));
        Assert.Equal("Свободно: 120 ГБ из 500 ГБ", LocalizationService.LocalizeStructured("Свободно: 120 ГБ из 500 ГБ", Russian));
    }

    private static ResourceSet? OwnEntries(CultureInfo culture) =>
        new ResourceManager("QuaveMex.App.Resources.Strings", typeof(LocalizationService).Assembly)
            .GetResourceSet(culture, createIfNotExists: true, tryParents: false);

    /// <summary>Counts the arguments after the key up to the call's closing parenthesis.</summary>
    private static int CountArguments(string text, int start)
    {
        // count starts at 1 because the scan begins after the key's comma. Quoted strings are
        // skipped, honouring backslash escapes, and brackets nest, so in F("Key", a, G(b, c)) the
        // commas inside G sit at depth 1 and the result is 2. The first closing bracket at depth 0
        // ends the call.
        int depth = 0, count = 1;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '"')
            {
                for (i++; i < text.Length && text[i] != '"'; i++)
                {
                    if (text[i] == '\\') i++;
                }
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) return count;
            else if (c == ',' && depth == 0) count++;
        }

        return count;
    }

    /// <summary>
    /// Lines starting with // are dropped, so keys mentioned in comments are not required to exist.
    /// </summary>
    private static IEnumerable<string> SourceLines() => SourceFiles()
        .SelectMany(File.ReadLines)
        .Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal));

    private static IEnumerable<string> SourceFiles()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until a folder holding QuaveMex.App.csproj is
        // found, and throws if none is.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "QuaveMex.App.csproj")))
        {
            dir = dir.Parent;
        }

        // The test folder is excluded, so the literals in these tests are not counted as keys the
        // app uses.
        var src = Path.Combine(dir?.FullName ?? throw new DirectoryNotFoundException("QuaveMex.App.csproj"), "src");
        // The XAML gives its texts by key too (loc:Loc.Key="...").
        return Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".xaml", StringComparison.Ordinal))
            .Where(path => !path.Replace('\\', '/').Contains("/QuaveMex/Tests/", StringComparison.Ordinal));
    }
}
