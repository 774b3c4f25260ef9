/*
 * Picks the UI culture (ru-RU or en-US) at startup, persists the user's choice in a JSON settings
 * file, and translates strings. Initialize resolves a culture from command line, environment
 * variable, explicitly saved setting, assembly metadata default and installed OS culture, in that
 * order, and applies it process-wide. Get and Format read the compiled string resources.
 * LocalizeDisplayText and LocalizeStructured translate Russian source text by matching it against
 * the ru-RU resource values and swapping in the same keys' values for the target culture. The
 * lookup tables behind them are built lazily and cached per culture name.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Localization;

internal static class LocalizationService
{
    public const string RussianCultureName = "ru-RU";
    public const string EnglishCultureName = "en-US";
    public const string CultureEnvironmentVariable = "LORVOLIO_UI_CULTURE";
    public const string DistributionCultureMetadataKey = "LorvoLio.DefaultUiCulture";
    /// <summary>
    /// Single resource manager behind every lookup. The Russian entries it returns double as the
    /// source vocabulary for the display-text and structured translators.
    /// </summary>
    private static readonly ResourceManager ResourceManager =
        new("QuaveMex.App.Resources.Strings", typeof(LocalizationService).Assembly);
    /// <summary>
    /// Case-insensitive, so "EN-us" is accepted. NormalizeSupportedCulture maps such input back to
    /// the canonical casing.
    /// </summary>
    private static readonly HashSet<string> SupportedCultures = new(StringComparer.OrdinalIgnoreCase)
    {
        RussianCultureName,
        EnglishCultureName
    };

    /// <summary>
    /// When set, replaces the default per-user settings location for every read and write in this
    /// class.
    /// </summary>
    internal static string? SettingsPathOverride { get; set; }

    public static void Initialize(IReadOnlyList<string> arguments)
    {
        var environmentCulture = Environment.GetEnvironmentVariable(CultureEnvironmentVariable);
        var systemCulture = CultureInfo.InstalledUICulture.Name;
        // Read before DetermineStartupCulture runs the legacy migration, so the report shows the
        // file as it was before any rewrite.
        var (savedCulture, explicitSaved) = ReadSavedCultureState();
        var startup = DetermineStartupCulture(arguments, environmentCulture, systemCulture, DistributionDefaultCulture);

        LastStartupReport = new StartupCultureReport(
            GetSettingsPath(),
            savedCulture,
            explicitSaved,
            TryReadCommandLineCulture(arguments),
            environmentCulture,
            DistributionDefaultCulture,
            systemCulture,
            startup);
        // Runs last, after the report is built, so CurrentCultureName and the thread cultures
        // change only once the choice is final.
        ApplyCulture(startup);
    }

    /// <summary>
    /// Null until Initialize has run. Its ToString gives a one-line trace of every input to the
    /// decision.
    /// </summary>
    internal static StartupCultureReport? LastStartupReport { get; private set; }

    /// <summary>
    /// Any failure, including a value of the wrong JSON type that makes GetValue throw, yields
    /// (null, null) rather than stopping startup.
    /// </summary>
    private static (string? Culture, bool? Explicit) ReadSavedCultureState()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return (null, null);
            }

            var root = ReadSettingsNode(path);
            return (
                root["UiCulture"]?.GetValue<string>(),
                root["UiCultureExplicit"]?.GetValue<bool>());
        }
        catch
        {
            return (null, null);
        }
    }

    internal static string DetermineStartupCulture(
        IReadOnlyList<string> arguments,
        string? environmentCulture,
        string systemCulture,
        string? distributionDefault)
    {
        // Migration runs first so that a culture saved without the explicit flag is already
        // removed when TryReadExplicitSavedCulture looks at the file.
        MigrateLegacySettings();
        // An empty or unsupported --ui-culture value is still non-null, so it suppresses the
        // environment variable here. ResolveCultureName then discards it and falls through to the
        // saved culture.
        return ResolveCultureName(
            TryReadCommandLineCulture(arguments) ?? environmentCulture,
            TryReadExplicitSavedCulture(),
            distributionDefault,
            systemCulture);
    }

    public static void SwitchCulture(string cultureName)
    {
        // Saving comes first because SaveCulturePreference throws for unsupported names. That
        // keeps the null-forgiving normalize on the next line from ever seeing null.
        SaveCulturePreference(cultureName);
        ApplyCulture(NormalizeSupportedCulture(cultureName)!);
    }

    public static string Get(string key)
    {
        return Get(key, CultureInfo.CurrentUICulture);
    }

    internal static string Get(string key, CultureInfo culture)
    {
        // Null, empty and whitespace keys give an empty string instead of reaching the resource
        // manager.
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        try
        {
            // A missing key falls back to the key itself, so untranslated entries stay visible
            // rather than blank.
            return ResourceManager.GetString(key, culture) ?? key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }

    internal static IReadOnlyDictionary<string, string> GetResourceEntries(CultureInfo culture)
    {
        // With tryParents, a culture without its own resource set gets the nearest parent's set.
        // Null is turned into an empty dictionary so callers can enumerate without checks.
        var resourceSet = ResourceManager.GetResourceSet(culture, createIfNotExists: true, tryParents: true);
        if (resourceSet is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in resourceSet)
        {
            // Non-string resources such as images are skipped, because only text can serve as a
            // translation source.
            if (entry.Key is string key && entry.Value is string value)
            {
                entries[key] = value;
            }
        }

        return entries;
    }

    public static string Format(string key, params object[] arguments)
    {
        // CurrentCulture, not CurrentUICulture, controls number and date formatting of the
        // arguments. ApplyCulture sets both to the same culture.
        return string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
    }

    /// <summary>
    /// Caches one phrase list per culture name for the life of the process. It is filled on first
    /// use by BuildDisplayTextMap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<KeyValuePair<string, string>>> DisplayTextMaps =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reports ru-RU until ApplyCulture runs for the first time.
    /// </summary>
    public static string CurrentCultureName { get; private set; } = RussianCultureName;

    /// <summary>
    /// Read once when the type is initialized. Null when the assembly carries no such metadata or
    /// its value is not a supported culture.
    /// </summary>
    internal static string? DistributionDefaultCulture { get; } = ReadDistributionDefaultCulture();

    public static string LocalizeDisplayText(string? text)
    {
        return LocalizeDisplayText(text, CultureInfo.CurrentUICulture);
    }

    public static object? LocalizeDisplayValue(object? value)
    {
        return value is string text ? LocalizeDisplayText(text) : value;
    }

    internal static string LocalizeDisplayText(string? text, CultureInfo culture)
    {
        // Source text is Russian, so any "ru*" culture gets it back unchanged. Null becomes an
        // empty string.
        if (string.IsNullOrEmpty(text) || culture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
        {
            return text ?? string.Empty;
        }

        var localized = text;
        // Pairs come longest key first. A pair whose key equals the whole current text returns its
        // translation at once. Otherwise keys of four or more characters are replaced wherever
        // they occur, so a three-letter key only takes effect when it is the entire string. Each
        // check runs against the text after earlier replacements.
        foreach (var pair in DisplayTextMaps.GetOrAdd(culture.Name, _ => BuildDisplayTextMap(culture)))
        {
            if (localized.Equals(pair.Key, StringComparison.Ordinal))
            {
                return pair.Value;
            }

            if (pair.Key.Length >= 4 && localized.Contains(pair.Key, StringComparison.Ordinal))
            {
                localized = localized.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
            }
        }

        return localized;
    }

    public static string LocalizeStructured(string? text)
    {
        return LocalizeStructured(text, CultureInfo.CurrentUICulture);
    }

    internal static string LocalizeStructured(string? text, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(text) || culture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
        {
            return text ?? string.Empty;
        }

        // The model is built once per culture name and reused by every later call.
        var model = StructuredModels.GetOrAdd(culture.Name, _ => BuildStructuredModel(culture));
        var localized = TranslateStructured(text, model, 0);

        // Remaining source-owned prose may be localized as a whole.
        if (AllowLegacyFallback && localized.Any(IsCyrillic))
        {
            return LocalizeDisplayText(localized, culture);
        }

        return localized;
    }

    /// <summary>
    /// Off by default, which leaves structured output limited to what the model itself translated.
    /// </summary>
    internal static bool AllowLegacyFallback { get; set; }

    public static string LocalizeStructuredLines(string? text)
    {
        if (string.IsNullOrEmpty(text) || CultureInfo.CurrentUICulture.Name.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
        {
            return text ?? string.Empty;
        }

        // CRLF is folded to LF before splitting, and lines are rejoined with the platform newline,
        // so every input yields uniform line endings.
        return string.Join("\n",
            text.Replace("\r\n", "\n").Split('\n').Select(line => LocalizeStructured(line))).Replace("\n", Environment.NewLine);
    }

    private static StructuredModel BuildStructuredModel(CultureInfo culture)
    {
        var model = new StructuredModel();
        var source = GetResourceEntries(CultureInfo.GetCultureInfo(RussianCultureName));
        // OrderBy is stable and puts PcH_, Pat_ and Unit_ keys before all others. When two keys
        // share the same Russian text, TryAdd therefore keeps the translation from these prefixed
        // keys.
        foreach (var pair in source.OrderBy(pair => pair.Key.StartsWith("PcH_", StringComparison.Ordinal) ||
                                                   pair.Key.StartsWith("Pat_", StringComparison.Ordinal) ||
                                                   pair.Key.StartsWith("Unit_", StringComparison.Ordinal) ? 0 : 1))
        {
            var key = pair.Key;
            var legacy = pair.Value;
            // Entries without Cyrillic cannot appear in Russian source text, so they are not
            // indexed.
            if (string.IsNullOrEmpty(legacy) || !legacy.Any(IsCyrillic))
            {
                continue;
            }

            var localized = ResourceManager.GetString(key, culture);
            // Missing translations and values identical to the Russian text add nothing, so they
            // are skipped.
            if (string.IsNullOrEmpty(localized) || localized.Equals(legacy, StringComparison.Ordinal))
            {
                continue;
            }

            if (key.StartsWith("Unit_", StringComparison.Ordinal))
            {
                model.UnitMap.TryAdd(legacy, localized);
            }
            else if (key.StartsWith("Pat_", StringComparison.Ordinal) && PlaceholderRegex.IsMatch(legacy))
            {
                model.Patterns.Add(new StructuredPattern(BuildPatternRegex(legacy), localized));
            }
            else
            {
                model.Exact.TryAdd(legacy, localized);
            }
        }

        // Longer regex sources are tried first, so a more specific template wins over a shorter
        // one that would also match.
        model.Patterns.Sort((a, b) => b.Regex.ToString().Length.CompareTo(a.Regex.ToString().Length));
        if (model.UnitMap.Count > 0)
        {
            // Longest unit first, so the alternation never stops at a shorter unit that is a
            // prefix of a longer one.
            var alternation = string.Join("|", model.UnitMap.Keys
                .OrderByDescending(k => k.Length)
                .Select(Regex.Escape));
            // A unit matches only straight after a digit, with at most one whitespace character
            // between them, and not when a letter or digit follows. For example, in "12 X" with X
            // in UnitMap, the result is "12 " plus X's translation, and the captured space is
            // kept.
            model.Units = new Regex(
                @"(?<=\d)(?<space>\s?)(?<unit>" + alternation + @")(?![\p{L}\p{N}])",
                RegexOptions.Compiled);
        }

        return model;
    }

    /// <summary>
    /// Turns a template such as "A {0} B {1}" into ^A\ (?&lt;g0&gt;.+?)\ B\ (?&lt;g1&gt;.+?)$. The
    /// literals are escaped, and each placeholder becomes a lazy named group keyed by its index.
    /// Singleline lets captures span newlines.
    /// </summary>
    private static Regex BuildPatternRegex(string source)
    {
        var pattern = new StringBuilder("^");
        var literalStart = 0;
        foreach (Match match in PlaceholderRegex.Matches(source))
        {
            pattern.Append(Regex.Escape(source[literalStart..match.Index])).Append("(?<g")
                .Append(match.Groups[1].Value).Append(">.+?)");
            literalStart = match.Index + match.Length;
        }

        pattern.Append(Regex.Escape(source[literalStart..])).Append('$');
        return new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    private static string TranslateStructured(string text, StructuredModel model, int depth)
    {
        // Recursion stops once depth exceeds 4, which allows at most five nested levels. Text with
        // no Cyrillic is returned as is, because nothing in the model could match it.
        if (depth > 4 || string.IsNullOrWhiteSpace(text) || !text.Any(IsCyrillic))
        {
            return text;
        }

        if (model.Exact.TryGetValue(text, out var exact))
        {
            return exact;
        }

        var trimmed = text.Trim();
        if (trimmed.Length != text.Length && model.Exact.TryGetValue(trimmed, out var exactCore))
        {
            // The exact match is found on the trimmed core, and the original surrounding
            // whitespace is restored. For example, "  X " with Exact[X]=Y gives "  Y ".
            return text[..(text.Length - text.TrimStart().Length)] + exactCore + text[text.TrimEnd().Length..];
        }

        if (text.Contains('\n'))
        {
            // Each line is translated independently and rejoined with LF, one level deeper.
            return string.Join("\n", text.Split('\n').Select(line => TranslateStructured(line, model, depth + 1)));
        }

        foreach (var template in model.Patterns)
        {
            var match = template.Regex.Match(text);
            if (!match.Success)
            {
                continue;
            }

            // The first matching template wins. Each {n} in the translated template is filled with
            // group gn, itself translated recursively. A placeholder with no successful group is
            // left as literal text.
            return PlaceholderRegex.Replace(template.Template, m =>
            {
                var group = match.Groups["g" + m.Groups[1].Value];
                return group is null || !group.Success ? m.Value : TranslateStructured(group.Value, model, depth + 1);
            });
        }

        var wrapper = WrapperRegex.Match(text);
        // Applies only when there is a leading bullet, dash, equals sign or asterisk, or a
        // trailing equals sign or whitespace, to strip. Otherwise the same text would be retried
        // unchanged.
        if (wrapper.Success && (wrapper.Groups["lead"].Length > 0 || wrapper.Groups["trail"].Length > 0))
        {
            var core = wrapper.Groups["core"].Value;
            if (core.Length > 0)
            {
                var localizedCore = TranslateStructured(core, model, depth + 1);
                return wrapper.Groups["lead"].Value + localizedCore + wrapper.Groups["trail"].Value;
            }
        }

        // Splits at the first ": " only. Position 0 is excluded, so a line that starts with ": "
        // is not split.
        var separator = text.IndexOf(": ", StringComparison.Ordinal);
        if (separator > 0)
        {
            var left = TranslateStructured(text[..separator], model, depth + 1);
            var right = TranslateStructured(text[(separator + 2)..], model, depth + 1);
            return left + ": " + right;
        }

        // Unit replacement is the last resort and leaves everything else in the text untouched.
        // UnitMap lookup cannot miss, because the regex alternation is built from its own keys.
        return model.Units is null
            ? text
            : model.Units.Replace(text, m => m.Groups["space"].Value + model.UnitMap[m.Groups["unit"].Value]);
    }

    internal sealed record StartupCultureReport(
        string SettingsPath,
        string? SavedUiCulture,
        bool? UiCultureExplicit,
        string? CliOverride,
        string? EnvironmentOverride,
        string? DistributionDefault,
        string WindowsCulture,
        string ResolvedUiCulture)
    {
        public override string ToString()
        {
            return $"UI culture resolution: SettingsPath={SettingsPath}; SavedUiCulture={SavedUiCulture ?? "<none>"}; " +
                   $"UiCultureExplicit={UiCultureExplicit?.ToString() ?? "<none>"}; CliOverride={CliOverride ?? "<none>"}; " +
                   $"EnvironmentOverride={EnvironmentOverride ?? "<none>"}; DistributionDefault={DistributionDefault ?? "<none>"}; " +
                   $"WindowsCulture={WindowsCulture}; ResolvedUiCulture={ResolvedUiCulture}";
        }
    }

    private sealed record StructuredPattern(Regex Regex, string Template);

    /// <summary>
    /// Exact holds whole-string translations, Patterns holds templates with placeholders, and
    /// UnitMap holds unit words. Units stays null when there are no unit entries.
    /// </summary>
    private sealed class StructuredModel
    {
        public Dictionary<string, string> Exact { get; } = new(StringComparer.Ordinal);
        public List<StructuredPattern> Patterns { get; } = [];
        public Dictionary<string, string> UnitMap { get; } = new(StringComparer.Ordinal);
        public Regex? Units { get; set; }
    }

    private static readonly ConcurrentDictionary<string, StructuredModel> StructuredModels =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group 1 captures the placeholder's index digits, such as 0 in {0}.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\{(\d+)\}", RegexOptions.Compiled);
    /// <summary>
    /// The lazy core, together with the greedy trailing class, lets trailing spaces and equals
    /// signs fall into trail rather than core.
    /// </summary>
    private static readonly Regex WrapperRegex = new(
        @"^(?<lead>[\s•\-—–=*]*)(?<core>.*?)(?<trail>[\s=]*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public static void SaveCulturePreference(string cultureName)
    {
        // Only the canonical name is stored. For example, " en-us " is saved as "en-US".
        var normalized = NormalizeSupportedCulture(cultureName)
            ?? throw new ArgumentOutOfRangeException(nameof(cultureName), cultureName, "Unsupported UI culture.");
        var path = GetSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Cannot resolve the settings directory."));
        // Other keys already in the settings object are kept. Only the two culture fields are
        // overwritten.
        var root = ReadSettingsNode(path);
        root["UiCulture"] = normalized;
        // Marking the choice as explicit lets TryReadExplicitSavedCulture honour it and
        // MigrateLegacySettings leave it alone.
        root["UiCultureExplicit"] = true;
        WriteSettingsNode(path, root);
    }

    internal static string ResolveCultureName(string? explicitCulture, string? savedCulture, string systemCulture)
    {
        return ResolveCultureName(explicitCulture, savedCulture, null, systemCulture);
    }

    /// <summary>
    /// Priority order is override, then explicitly saved, then distribution default, then OS
    /// culture. Unsupported values at any stage fall through. Any OS culture starting with "ru",
    /// such as ru-UA, gives ru-RU. Everything else, including a null system culture, gives en-US.
    /// </summary>
    internal static string ResolveCultureName(
        string? overrideCulture,
        string? explicitSavedCulture,
        string? distributionDefault,
        string systemCulture)
    {
        return NormalizeSupportedCulture(overrideCulture)
            ?? NormalizeSupportedCulture(explicitSavedCulture)
            ?? NormalizeSupportedCulture(distributionDefault)
            ?? (systemCulture?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true
                ? RussianCultureName
                : EnglishCultureName);
    }

    internal static bool IsSupportedCulture(string? cultureName)
        => NormalizeSupportedCulture(cultureName) is not null;

    internal static string GetSettingsPath()
    {
        return SettingsPathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorvoLio Center",
            "settings.json");
    }

    private static void ApplyCulture(string cultureName)
    {
        // Both default thread cultures are set so threads created later pick up the culture, and
        // the current thread's cultures are set as well.
        var culture = CultureInfo.GetCultureInfo(cultureName);
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CurrentCultureName = culture.Name;
    }

    private static string? TryReadCommandLineCulture(IReadOnlyList<string> arguments)
    {
        // The first --ui-culture= argument wins. Its value is trimmed but not validated here.
        foreach (var argument in arguments)
        {
            if (argument.StartsWith("--ui-culture=", StringComparison.OrdinalIgnoreCase))
            {
                return argument["--ui-culture=".Length..].Trim();
            }
        }

        return null;
    }

    internal static string? TryReadExplicitSavedCulture()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return null;
            }

            var root = ReadSettingsNode(path);
            // A stored culture counts only when UiCultureExplicit is exactly true. The value is
            // returned raw, and ResolveCultureName normalizes it.
            return root["UiCultureExplicit"]?.GetValue<bool>() == true
                ? root["UiCulture"]?.GetValue<string>()
                : null;
        }
        catch
        {
            return null;
        }
    }

    internal static void MigrateLegacySettings()
    {
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                return;
            }

            var root = ReadSettingsNode(path);
            var saved = root["UiCulture"]?.GetValue<string>();
            // Files whose culture is already explicit, or that store no culture, are left
            // untouched.
            if (root["UiCultureExplicit"]?.GetValue<bool>() == true || string.IsNullOrWhiteSpace(saved))
            {
                return;
            }

            // A culture saved without the explicit flag is dropped, and the flag is written as
            // false, so it no longer overrides the other sources.
            root.Remove("UiCulture");
            root["UiCultureExplicit"] = false;
            WriteSettingsNode(path, root);
        }
        catch
        {
            // Settings migration must not prevent the application from starting.
        }
    }

    internal static JsonObject ReadSettingsNode(string path)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, also yields a new empty object.
            // Errors other than JsonException, such as I/O failures, propagate to the caller.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root)
            {
                return root;
            }
        }
        catch (JsonException)
        {
            // A corrupt preference file is treated as empty and then atomically replaced.
        }

        return new JsonObject();
    }

    internal static void WriteSettingsNode(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The full text goes to a sibling .tmp file first. The move then replaces the settings
        // file in one step instead of rewriting it in place.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(
            temporaryPath,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static string? ReadDistributionDefaultCulture()
    {
        // Uses the first metadata attribute with the matching key. Its value passes through the
        // same normalization as every other source.
        return NormalizeSupportedCulture(Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == DistributionCultureMetadataKey)?.Value);
    }

    private static string? NormalizeSupportedCulture(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return null;
        }

        var candidate = cultureName.Trim();
        if (!SupportedCultures.Contains(candidate))
        {
            return null;
        }

        // Membership has already been checked, so anything that is not ru-RU must be en-US in some
        // casing.
        return candidate.Equals(RussianCultureName, StringComparison.OrdinalIgnoreCase)
            ? RussianCultureName
            : EnglishCultureName;
    }

    private static IReadOnlyList<KeyValuePair<string, string>> BuildDisplayTextMap(CultureInfo culture)
    {
        var source = GetResourceEntries(CultureInfo.GetCultureInfo(RussianCultureName));
        var translations = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, legacy) in source)
        {
            if (string.IsNullOrEmpty(legacy) || !legacy.Any(IsCyrillic))
            {
                continue;
            }

            var localized = ResourceManager.GetString(key, culture);
            if (!string.IsNullOrEmpty(localized) && !localized.Equals(legacy, StringComparison.Ordinal))
            {
                translations.TryAdd(legacy, localized);
            }
        }

        // Replace the longest fixed phrases first.
        return translations.OrderByDescending(pair => pair.Key.Length).ToArray();
    }

    private static bool IsCyrillic(char character)
    {
        // Covers the basic Cyrillic block, U+0400 to U+04FF, which decides whether text is treated
        // as untranslated Russian.
        return character is >= '\u0400' and <= '\u04ff';
    }
}
