using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace QuaveMex.App.Services;

/// <summary>
/// The tool's own measure files: parse, and judge each metric.
/// Every value from the file may be shown; the verdict is decided by the metric table and
/// the judgement here.
/// Never throws: a missing, partial, old or malformed file reads as nothing.
/// </summary>
internal static class MeasureFiles
{
    // One format and one culture for every time read back out.
    private static readonly string[] Formats = { "yyyy-MM-dd HH:mm:ss" };

    public static DateTime? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // AssumeLocal: the file has no offset, so the time is read as local, matching how now is
        // later compared against it.
        return DateTime.TryParseExact(text.Trim(), Formats, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeLocal, out var value)
            ? value
            : null;
    }

    /// <summary>One file. Null when it is absent or no metric in it is a known number.</summary>
    public static MeasureSnapshot? ReadSnapshot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // File.Exists can pass and the read still fail when the file is removed or locked in
        // between; those cases read as nothing too.
        try { return ParseSnapshot(File.ReadAllText(path)); }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return null; }
    }

    public static MeasureSnapshot? ParseSnapshot(string json)
    {
        try
        {
            // Disposing the document returns its pooled buffers; no element from it is kept after
            // return, only copied values and strings.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object) return null;

            // Only the keys this code knows about. Anything else in the file is ignored, so a
            // later version cannot make this one reject its own output.
            var values = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var def in MeasureMetrics.All)
            {
                if (Number(root, def.Key) is double value) values[def.Key] = value;
            }
            // A file whose only metrics are unknown or non-numeric reads as no snapshot, even if
            // its other fields parse.
            if (values.Count == 0) return null;

            var unavailable = ReadSet(root, "Unavailable");
            // A file with neither the missing list nor the boot time did not record the
            // conditions it was taken under.
            bool recorded = root.TryGetProperty("Unavailable", out _) || root.TryGetProperty("BootTime", out _);
            return new MeasureSnapshot(
                Type: Text(root, "SnapshotType"),
                Taken: ParseTime(Text(root, "DateTime")),
                Boot: ParseTime(Text(root, "BootTime")),
                UptimeMinutes: Number(root, "UptimeMinutes") is double up ? (int)up : null,
                IsAdmin: root.TryGetProperty("IsAdmin", out var admin) && admin.ValueKind == JsonValueKind.True,
                WindowsCaption: Text(root, "WindowsCaption"),
                WindowsBuild: Text(root, "WindowsBuild"),
                Values: values,
                Unavailable: unavailable,
                CpuSampleSeconds: Number(root, "CpuSampleSeconds") is double sec ? (int)sec : 0,
                CpuSamples: Number(root, "CpuSamples") is double n ? (int)n : 0,
                CpuMethod: Text(root, "CpuMethod"),
                CpuMin: Number(root, "CpuMinPercent"),
                CpuMax: Number(root, "CpuMaxPercent"),
                ConditionsRecorded: recorded);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>One file. Null when it is absent or holds no metric at all.</summary>
    public static MeasureCompare? ReadCompare(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try { return ParseCompare(File.ReadAllText(path)); }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return null; }
    }

    public static MeasureCompare? ParseCompare(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object ||
                !root.TryGetProperty("Metrics", out var list) || list.ValueKind is not JsonValueKind.Array)
                return null;

            var rows = new List<MeasureRow>();
            foreach (var item in list.EnumerateArray())
            {
                // The key is matched against this code's own table, not used to build
                // anything: an unknown key is dropped, and a known key keeps this code's
                // name for it, never one the file chose to print.
                var def = MeasureMetrics.ByKey(Text(item, "Key"));
                if (def is null) continue;

                double? before = Number(item, "Before");
                double? after = Number(item, "After");
                // A row is comparable only when the file did not mark it false and both sides are
                // numbers; a missing flag counts as comparable.
                bool comparable = (!item.TryGetProperty("Comparable", out var flag) ||
                                   flag.ValueKind is not JsonValueKind.False) &&
                                  before is not null && after is not null;
                // The file's delta is used when it wrote one; otherwise it is worked out here.
                // The verdict is always judged here.
                double? delta = comparable ? (Number(item, "Delta") ?? (after - before)) : null;

                rows.Add(new MeasureRow(def, before, after, delta, comparable, Judge(def, comparable, delta)));
            }
            // Rows whose key is not in the table are all dropped; if none remain, the whole file
            // reads as nothing.
            if (rows.Count == 0) return null;

            string beforeBoot = Text(root, "BeforeBootTime");
            string afterBoot = Text(root, "AfterBootTime");
            return new MeasureCompare(
                ParseTime(Text(root, "CompareDateTime")),
                ParseTime(Text(root, "BeforeDateTime")),
                ParseTime(Text(root, "AfterDateTime")),
                beforeBoot.Length > 0 && afterBoot.Length > 0
                    ? string.Equals(beforeBoot, afterBoot, StringComparison.Ordinal)
                    : null,
                Number(root, "SecondsBetween") is double s ? (int)s : null,
                rows,
                ReadSet(root, "BeforeUnavailable"),
                ReadSet(root, "AfterUnavailable"));
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Threshold and direction come from the metric's definition; a metric without a direction only "changed".</summary>
    internal static MeasureVerdict Judge(MeasureMetricDef def, bool comparable, double? delta)
    {
        if (!comparable || delta is null) return MeasureVerdict.NotComparable;
        // A zero or negative threshold in the table means exact comparison.
        double threshold = def.Threshold > 0 ? def.Threshold : 0;
        // With a threshold of 2, a delta of -1.5 is Same and -2 is Better; with no positive
        // threshold, only an exact zero counts as Same.
        if (threshold > 0 ? Math.Abs(delta.Value) < threshold : delta.Value == 0) return MeasureVerdict.Same;
        // A metric with no direction can differ but is never called better or worse.
        if (!def.LowerIsBetter) return MeasureVerdict.Changed;
        return delta.Value < 0 ? MeasureVerdict.Better : MeasureVerdict.Worse;
    }

    // -- JSON reading ----------------------------------------------------------------------

    /// <summary>
    /// A number, or null. This tool only writes finite values, so anything else in the file is
    /// not something this build wrote and is treated as an unknown rather than printed.
    /// </summary>
    private static double? Number(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var node)) return null;
        if (node.ValueKind is JsonValueKind.Number)
        {
            // TryGetDouble, not GetDouble: a JSON number can be larger than a double, and an
            // unknown in the file is what a larger value means, not a value to round off.
            return node.TryGetDouble(out double value) && double.IsFinite(value) ? value : null;
        }
        // Locale-independent: a Russian system writes "." here and must keep reading it.
        if (node.ValueKind is JsonValueKind.String && double.TryParse(node.GetString(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            return double.IsFinite(parsed) ? parsed : null;
        return null;
    }

    /// <summary>
    /// Missing, null and non-string properties all read as "", so callers test Length instead of
    /// null.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var node) && node.ValueKind is JsonValueKind.String
            ? node.GetString() ?? ""
            : "";

    /// <summary>The missing-metric list. Only non-empty words of at most 40 characters are kept.</summary>
    private static IReadOnlySet<string> ReadSet(JsonElement root, string name)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty(name, out var list) && list.ValueKind is JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind is not JsonValueKind.String) continue;
                string word = item.GetString() ?? "";
                // Duplicates collapse in the set; the length limit keeps an oversized entry out of
                // the list.
                if (word.Length > 0 && word.Length <= 40) seen.Add(word);
            }
        }
        return seen;
    }
}
