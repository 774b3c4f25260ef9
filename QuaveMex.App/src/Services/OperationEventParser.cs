/*
 * Recognises log lines that start with a fixed prefix followed by a JSON object and turns each
 * into an OperationEvent of type stage, item, warn or summary. IsEventLine is the quick filter.
 * TryParse repeats that check, strips the prefix, requires version 1 and dispatches on the "t"
 * field. Each branch checks its fields against the Token pattern or a fixed set of states. Str
 * maps missing or non-string fields to "", which Token rejects, so an absent required field drops
 * the event. Any rejection or JSON error returns false with a null result, never an exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services;

internal sealed record OperationEvent(OperationEventType Type, string Id, string State, string Kind,
    string Name, string Location, string Reason, bool BackedUp)
{
    /// <summary>
    /// One shared empty map, so events without counters still expose a non-null Numbers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> EmptyNumbers = new Dictionary<string, int>();

    public IReadOnlyDictionary<string, int> Numbers { get; init; } = EmptyNumbers;
    public string Mode { get; init; } = "";
    public string UpdateChoice { get; init; } = "";
}

internal static class OperationEventParser
{
    public const string Prefix = "[LORVOLIO_EVT]";
    private const int MaxNameLength = 260;
    /// <summary>
    /// One lowercase letter or digit, then up to 39 more of those plus underscore or hyphen, so 1
    /// to 40 characters; "disk_cleanup" matches, while "Disk" and "" do not.
    /// </summary>
    private static readonly Regex Token = new("^[a-z0-9][a-z0-9_-]{0,39}$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Only these counter names are read from an ended stage; any other properties are ignored.
    /// </summary>
    private static readonly string[] StageNumbers = ["pc", "sc", "tc", "ar", "af", "ps", "so", "sf", "ok", "info", "warn", "err", "rs"];
    /// <summary>
    /// Counter names read for a summary; only "warn" and "err" are required.
    /// </summary>
    private static readonly string[] SummaryNumbers = ["ok", "info", "warn", "err", "pol", "polc", "svc", "svcc", "task", "taskc",
        "appx", "appxf", "appxs", "ps", "sod", "sf", "snap", "rs"];

    /// <summary>
    /// Leading whitespace is allowed, and the prefix match is ordinal and case-sensitive.
    /// </summary>
    public static bool IsEventLine(string? line) =>
        !string.IsNullOrWhiteSpace(line) && line.TrimStart().StartsWith(Prefix, StringComparison.Ordinal);

    public static bool TryParse(string line, out OperationEvent? result)
    {
        result = null;
        if (!IsEventLine(line)) return false;
        // Slicing the trimmed line keeps indentation from shifting the prefix offset.
        var json = line.TrimStart()[Prefix.Length..].Trim();
        // Empty payloads and payloads over 4096 characters are rejected before parsing.
        if (json.Length == 0 || json.Length > 4096) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // A non-number or absent "v" is rejected, as is any version other than 1.
            if (!root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != 1) return false;
            var type = Str(root, "t");
            switch (type)
            {
                case "stage":
                {
                    var id = Str(root, "id");
                    var state = Str(root, "s");
                    if (!Token.IsMatch(id) || state is not ("begin" or "end")) return false;
                    result = new OperationEvent(OperationEventType.Stage, id, state, "", "", "", "", false)
                    {
                        Numbers = state == "end" ? ReadNumbers(root, StageNumbers, false) : new Dictionary<string, int>()
                    };
                    return true;
                }
                case "item":
                {
                    var kind = Str(root, "k");
                    var state = Str(root, "s");
                    // Each kind allows its own pair of states, for example "app" with "removed" or
                    // "failed"; an unknown kind is rejected.
                    if (!(kind switch
                    {
                        "run" or "shortcut" => state is "disabled" or "failed",
                        "app" => state is "removed" or "failed",
                        "setting" => state is "restricted" or "failed",
                        _ => false,
                    })) return false;
                    // Control characters are stripped, the result is trimmed and cut to 260
                    // characters; a name that is empty after this rejects the event.
                    var name = CleanName(Str(root, "n"));
                    var location = Str(root, "l");
                    if (name.Length == 0 || !Token.IsMatch(location)) return false;
                    // Setting keys have a fixed vocabulary; application and program names may be arbitrary.
                    if (kind == "setting" && !Token.IsMatch(name)) return false;
                    var reason = Str(root, "r");
                    // A valid reason token is required only for failed or restricted items;
                    // otherwise the reason is stored as "".
                    if ((state == "failed" || state == "restricted") && !Token.IsMatch(reason)) return false;
                    result = new OperationEvent(OperationEventType.Item, "", state, kind, name, location,
                        state == "failed" || state == "restricted" ? reason : "",
                        root.TryGetProperty("b", out var backed) && backed.ValueKind == JsonValueKind.True);
                    return true;
                }
                case "warn":
                {
                    var code = Str(root, "c");
                    var location = Str(root, "l");
                    var category = Str(root, "r");
                    if (!Token.IsMatch(code) || !Token.IsMatch(location)) return false;
                    // The warning code goes into the Id slot; a missing or invalid "r" becomes the
                    // category "other".
                    result = new OperationEvent(OperationEventType.Warn, code, "", "", "", location,
                        Token.IsMatch(category) ? category : "other", false);
                    return true;
                }
                case "summary":
                {
                    var mode = Str(root, "m");
                    var choice = Str(root, "upd");
                    if (!Token.IsMatch(mode)) return false;
                    // An unknown update choice becomes "na", and a missing one also becomes "na"
                    // when the event is built.
                    if (choice.Length > 0 && choice is not ("kept" or "disabled" or "na")) choice = "na";
                    var numbers = ReadNumbers(root, SummaryNumbers, true);
                    // A summary whose warn or err counter is missing or out of range is rejected.
                    if (!numbers.ContainsKey("warn") || !numbers.ContainsKey("err")) return false;
                    result = new OperationEvent(OperationEventType.Summary, "", "", "", "", "", "", false)
                    {
                        Mode = mode, UpdateChoice = choice.Length == 0 ? "na" : choice, Numbers = numbers
                    };
                    return true;
                }
                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            // JSON and conversion errors all end in a false return, so callers only check the
            // bool.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps a counter only if it is a JSON integer that fits Int32, is at most 1000000, and is at
    /// least 0, or exactly -1 when allowNegative. Bad counters are left out without failing the
    /// event: with allowNegative false, {"ok":5,"err":-1} yields only ok=5.
    /// </summary>
    private static IReadOnlyDictionary<string, int> ReadNumbers(JsonElement root, string[] names, bool allowNegative)
    {
        var result = new Dictionary<string, int>();
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt32(out var value) && value <= 1000000
                && (value >= 0 || (allowNegative && value >= -1)))
            {
                result[name] = value;
            }
        }
        return result;
    }
    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() ?? "" : "";

    private static string CleanName(string raw)
    {
        // Removes control characters anywhere in the string, not just at the ends, before
        // trimming.
        var cleaned = new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength];
    }
}
