/*
 * Turns marker-prefixed JSON log lines into clean and clean-summary events. Both parsers go
 * through TryRoot, which requires JSON of at most 4096 characters forming an object with version 1
 * and the expected "t" value. Helpers then read each field, treating absent or mistyped values as
 * empty or missing, and any failed check returns false with a null result.
 */
using System.Text.Json;

namespace QuaveMex.App.Services;

internal sealed record CleanEvent(
    string Id,
    string Kind,
    bool Existed,
    long FilesBefore,
    long BytesBefore,
    long FilesAfter,
    long BytesAfter,
    bool Measured,
    int? Deleted,
    int? Kept,
    int? Failed,
    long? DeletedBytes,
    string ResultCode);

internal sealed record CleanSummaryEvent(string Mode, int Categories);

internal static class CleanupEventParser
{
    private const long MaxNumber = 10_000_000_000_000L;
    /// <summary>
    /// Matches 1 to 40 lowercase letters, digits or hyphens, not starting with a hyphen.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Token =
        new("^[a-z0-9][a-z0-9-]{0,39}$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal) { "aged", "all", "files", "recycle" };

    public static bool TryParseClean(string line, out CleanEvent? result)
    {
        result = null;
        if (!TryRoot(line, "clean", out var root)) return false;
        try
        {
            string id = Str(root, "c"), kind = Str(root, "k"), rc = Str(root, "rc");
            if (!Token.IsMatch(id) || !Kinds.Contains(kind)) return false;
            // These four counts are required; fc and ac become the file counts, and fb and ab the
            // byte counts.
            if (!Num(root, "fb", out long fb) || !Num(root, "ab", out long ab) || !Num(root, "fc", out long fc) || !Num(root, "ac", out long ac)) return false;
            // An absent or empty result code is allowed.
            if (rc.Length > 0 && !Token.IsMatch(rc)) return false;
            int? d = Opt(root, "d");
            int? k = Opt(root, "kp");
            int? f = Opt(root, "fl");
            // Null when db is absent or out of range.
            long? db = Num(root, "db", out long rawDb) ? rawDb : null;
            result = new CleanEvent(id, kind, Flag(root, "ex"), fc, fb, ac, ab, Flag(root, "m"), d, k, f, db, rc);
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    public static bool TryParseSummary(string line, out CleanSummaryEvent? result)
    {
        result = null;
        if (!TryRoot(line, "clean-summary", out var root)) return false;
        string mode = Str(root, "m");
        // The category count must be 1 to 64, so the int cast never overflows.
        if (!Token.IsMatch(mode) || !Num(root, "cats", out long cats) || cats < 1 || cats > 64) return false;
        result = new CleanSummaryEvent(mode, (int)cats);
        return true;
    }

    private static bool TryRoot(string line, string type, out JsonElement root)
    {
        root = default;
        if (!OperationEventParser.IsEventLine(line)) return false;
        // Drops as many characters as the marker is long.
        string json = line.TrimStart()["[LORVOLIO_EVT]".Length..].Trim();
        if (json.Length == 0 || json.Length > 4096) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Cloned so root outlives the disposed document.
            root = doc.RootElement.Clone();
            // The version must be the JSON integer 1, so the string "1" fails.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int version) || version != 1) return false;
            return Str(root, "t") == type;
        }
        catch (JsonException) { return false; }
    }

    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool Num(JsonElement root, string name, out long value)
    {
        // For example, 5 passes, while -1, 2.5 and 20000000000000 fail.
        value = 0; return root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value) && value >= 0 && value <= MaxNumber;
    }
    /// <summary>
    /// Also null above int.MaxValue, for example 3000000000.
    /// </summary>
    private static int? Opt(JsonElement root, string name) => Num(root, name, out long v) && v <= int.MaxValue ? (int)v : null;
    /// <summary>
    /// Only exactly 1 is true; absent, 0 or 2 all give false.
    /// </summary>
    private static bool Flag(JsonElement root, string name) => Num(root, name, out long v) && v == 1;
}
