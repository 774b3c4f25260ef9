using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaveMex.App.Services;

/// <summary>The one event the measure tool writes when a run ends.</summary>
/// <param name="Mode">"snapshot" or "compare" — the run that actually happened.</param>
/// <param name="Ok">True only when the run completed and its files were written.</param>
/// <param name="Unavailable">How many values the run did not write; 0 when the event did not say.</param>
/// <param name="Reason">A fixed word from the tool, never free text.</param>
internal sealed record MeasureEnd(string Mode, bool Ok, int Unavailable, string Reason);

internal static class MeasureEventParser
{
    // Same shapes as the other events: a fixed word, small non-negative integers.
    private static readonly Regex Token = new("^[a-z0-9][a-z0-9_-]{0,39}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryParseEnd(string? line, out MeasureEnd? result)
    {
        result = null;
        if (!OperationEventParser.IsEventLine(line)) return false;

        // The marker is cut from the trimmed line, so leading spaces before it are allowed; the
        // 4096-character cap bounds what is handed to the parser.
        string json = line!.TrimStart().Substring("[LORVOLIO_EVT]".Length).Trim();
        if (json.Length is 0 or > 4096) return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object) return false;
            // Only schema 1 is accepted; a newer or non-integer version is rejected rather than
            // half read.
            if (!root.TryGetProperty("v", out var version) ||
                version.ValueKind is not JsonValueKind.Number || !version.TryGetInt32(out int schema) || schema != 1)
                return false;
            if (!root.TryGetProperty("t", out var type) ||
                type.ValueKind is not JsonValueKind.String || type.GetString() != "measure")
                return false;

            string mode = root.TryGetProperty("m", out var modeProp) && modeProp.ValueKind is JsonValueKind.String
                ? modeProp.GetString() ?? "" : "";
            if (!Token.IsMatch(mode)) return false;

            // "ok" must be exactly 0 or 1.
            if (!root.TryGetProperty("ok", out var okProp) || !okProp.TryGetInt32(out int ok) ||
                ok is not (0 or 1)) return false;

            // A count outside 0 to 64 or of the wrong kind reads as 0, the same as when the event
            // did not say.
            int count = root.TryGetProperty("na", out var naProp) && naProp.TryGetInt32(out int na)
                        && na is >= 0 and <= 64 ? na : 0;

            string reason = root.TryGetProperty("r", out var reasonProp) && reasonProp.ValueKind is JsonValueKind.String
                ? reasonProp.GetString() ?? "" : "";

            // A reason that is not a token becomes "other", so free text from the line never
            // reaches the log; an absent reason stays empty.
            result = new MeasureEnd(mode, ok == 1, count, Token.IsMatch(reason) ? reason : reason.Length == 0 ? "" : "other");
            return true;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
