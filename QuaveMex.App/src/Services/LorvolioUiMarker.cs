/*
 * Recognises the machine lines the script writes into the journal, all starting with "[LORVOLIO_",
 * and turns them into LorvolioUiMarker values for the UI. TryParse checks the shared prefix, then
 * matches one tag and reads its payload. It rejects lines whose payload is empty or malformed. A
 * result line goes through ModuleResultCode.TryParse, which checks a CODE[:detail] grammar and
 * upper-cases the code. Extract applies the same grammar to a batch of signals. LightStageResult
 * holds one stage's outcome with named counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services;

/// <summary>
/// Парсинг стабильных строк скрипта ([LORVOLIO_*]) для UI: этап, прогресс, долгий этап, итог.
/// </summary>
internal readonly record struct LorvolioUiMarker(
    LorvolioMarkerKind Kind,
    string StageId = "",
    string Body = "",
    int Percent = -1,
    bool LongStage = false);

/// <summary>
/// Each tag includes its closing bracket, so no tag is a prefix of another, and the order of the
/// checks below does not change which branch matches.
/// </summary>
internal static class LorvolioUiMarkerParser
{
    /// <summary>
    /// IsMarker looks only at this shared prefix. A line with an unknown or malformed tag still
    /// counts as a marker there, even though TryParse rejects it.
    /// </summary>
    public const string Prefix = "[LORVOLIO_";
    public const string ResultPrefix = "[LORVOLIO_RESULT]";

    /// <summary>Строка журнала является маркером и не показывается человеку как есть.</summary>
    public static bool IsMarker(string line) =>
        !string.IsNullOrWhiteSpace(line) && line.TrimStart().StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Разбор строки журнала.
    /// </summary>
    public static bool TryParse(string? raw, out LorvolioUiMarker marker)
    {
        // The out value is defined on every path. Callers must still look at the return value,
        // because several branches assign a marker and then return false.
        marker = default;

        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // The line is trimmed first, so leading spaces before the tag and trailing spaces after
        // the payload do not matter.
        var line = raw.Trim();

        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        if (line.StartsWith("[LORVOLIO_STAGE]", StringComparison.Ordinal))
        {
            var rest = line["[LORVOLIO_STAGE]".Length..].Trim();
            if (rest.Length == 0)
                return false;

            var sep = rest.IndexOf('|');
            // A bar at position 0 does not count as a separator. "|x" falls through and becomes a
            // stage id of "|x" with no title. Example: "[LORVOLIO_STAGE] dism | Restore" gives the
            // id "dism" and the body "Restore".
            if (sep > 0)
            {
                var id = rest[..sep].Trim();
                var title = rest[(sep + 1)..].Trim();
                marker = new LorvolioUiMarker(LorvolioMarkerKind.Stage, id, title);
                return marker.StageId.Length > 0;
            }

            // With no title, Body stays empty, so ResolveStageTitle later uses the table title for
            // this id.
            marker = new LorvolioUiMarker(LorvolioMarkerKind.Stage, rest);
            return true;
        }

        if (line.StartsWith("[LORVOLIO_INFO]", StringComparison.Ordinal))
        {
            var body = line["[LORVOLIO_INFO]".Length..].Trim();
            if (body.Length == 0)
                return false;

            marker = new LorvolioUiMarker(LorvolioMarkerKind.Info, "", body);
            return true;
        }

        if (line.StartsWith("[LORVOLIO_PROGRESS]", StringComparison.Ordinal))
        {
            var percentText = line["[LORVOLIO_PROGRESS]".Length..].Trim();
            // Only a whole integer is accepted: "42%" or "4.5" is rejected. The text is parsed
            // with the current culture's settings.
            if (!int.TryParse(percentText, out var percent))
                return false;

            // The value is clamped, so "150" gives 100 and "-5" gives 0. Body keeps the original
            // text.
            marker = new LorvolioUiMarker(LorvolioMarkerKind.Progress, "", percentText, Math.Clamp(percent, 0, 100));
            return true;
        }

        if (line.StartsWith("[LORVOLIO_LONG_STAGE]", StringComparison.Ordinal))
        {
            var flag = line["[LORVOLIO_LONG_STAGE]".Length..].Trim();
            // Only "true", "1" or "да" (in any case) mark a long stage. Any other flag, even an
            // empty one, still makes a valid marker with LongStage false.
            var isLongStage =
                flag.Equals("true", StringComparison.OrdinalIgnoreCase)
                || flag.Equals("1", StringComparison.OrdinalIgnoreCase)
                || flag.Equals("да", StringComparison.OrdinalIgnoreCase);

            marker = new LorvolioUiMarker(LorvolioMarkerKind.LongStage, "", flag, -1, isLongStage);
            return true;
        }

        if (line.StartsWith("[LORVOLIO_STEP_DONE]", StringComparison.Ordinal))
        {
            var id = line["[LORVOLIO_STEP_DONE]".Length..].Trim();
            marker = new LorvolioUiMarker(LorvolioMarkerKind.StepDone, id);
            // An empty id rejects the line, but the marker has already been assigned.
            return marker.StageId.Length > 0;
        }

        if (line.StartsWith("[LORVOLIO_STEP_SKIPPED]", StringComparison.Ordinal))
        {
            var rest = line["[LORVOLIO_STEP_SKIPPED]".Length..].Trim();
            var sep = rest.IndexOf('|');
            // With no bar, or a bar at position 0, the whole rest is the id and the reason
            // defaults to the key "не требуется", which FormatSkipReason maps to localized text.
            if (sep <= 0)
            {
                marker = new LorvolioUiMarker(LorvolioMarkerKind.StepSkipped, rest, "не требуется");
                return marker.StageId.Length > 0;
            }

            var id = rest[..sep].Trim();
            // The reason may be empty here, for example "[LORVOLIO_STEP_SKIPPED] sfc|".
            // FormatDetailLine then leaves out the parentheses.
            var reason = rest[(sep + 1)..].Trim();
            marker = new LorvolioUiMarker(LorvolioMarkerKind.StepSkipped, id, reason);
            return marker.StageId.Length > 0;
        }

        if (line.StartsWith("[LORVOLIO_WARNING]", StringComparison.Ordinal))
        {
            var body = line["[LORVOLIO_WARNING]".Length..].Trim();
            marker = new LorvolioUiMarker(LorvolioMarkerKind.Warning, "", body);
            // Warning and error lines need a non-empty body, or they are rejected.
            return marker.Body.Length > 0;
        }

        if (line.StartsWith("[LORVOLIO_ERROR]", StringComparison.Ordinal))
        {
            var body = line["[LORVOLIO_ERROR]".Length..].Trim();
            marker = new LorvolioUiMarker(LorvolioMarkerKind.Error, "", body);
            return marker.Body.Length > 0;
        }

        if (line.StartsWith(ResultPrefix, StringComparison.Ordinal))
        {
            // Неразбираемая строка — не маркер, отдаётся человеку как обычный текст.
            if (!ModuleResultCode.TryParse(line[ResultPrefix.Length..], out var code))
                return false;

            // Body holds the normalized form, not the raw text. Example: "[LORVOLIO_RESULT]
            // ok:step-2" gives the body "OK:step-2".
            marker = new LorvolioUiMarker(LorvolioMarkerKind.Result, "", code.ToString());
            return true;
        }

        // Неизвестные строки UI пропускает.
        return false;
    }
}

/// <summary>
/// Итоговый код модуля: сигнал [LORVOLIO_RESULT]{КОД}[:пояснение]. Только машинный вид.
/// </summary>
internal readonly record struct ModuleResultCode(string Code, string Detail)
{
    /// <summary>
    /// Разбор сигнала без префикса. КОД — латинские буквы, цифры и
    /// подчёркивание; приводится к заглавным буквам.
    /// Пояснение — непустой хвост после первого двоеточия из латинских букв,
    /// цифр, дефиса, точки и подчёркивания.
    /// </summary>
    public static bool TryParse(string? text, out ModuleResultCode result)
    {
        result = default;

        var payload = (text ?? string.Empty).Trim();
        if (payload.Length == 0)
            return false;

        // The line is split at the first colon only. Since ':' is not allowed in the detail,
        // "A:b:c" is rejected.
        var colon = payload.IndexOf(':');
        var code = colon < 0 ? payload : payload[..colon];
        var detail = colon < 0 ? string.Empty : payload[(colon + 1)..];

        // The code must be non-empty and use only ASCII letters, digits and underscore. "ok_1"
        // passes and becomes "OK_1", while "ok-1" fails.
        if (code.Length == 0 || code.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            return false;

        // A colon requires a non-empty detail, so "OK:" is rejected while "OK" is accepted with an
        // empty detail.
        if (colon >= 0 && (detail.Length == 0 || detail.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')))
            return false;

        // Only the code is upper-cased. The detail keeps its case.
        result = new ModuleResultCode(code.ToUpperInvariant(), detail);
        return true;
    }

    /// <summary>Коды из сигналов движка в порядке следования.</summary>
    public static IReadOnlyList<ModuleResultCode> Extract(IEnumerable<string> signals)
    {
        var found = new List<ModuleResultCode>();

        foreach (var raw in signals)
        {
            // Each entry is trimmed before the prefix test, so spaces before the prefix are
            // allowed. The prefix is stripped at most once.
            var text = (raw ?? string.Empty).Trim();
            // The prefix is optional here, so both "[LORVOLIO_RESULT]OK" and a bare "OK" are
            // accepted. Null entries are skipped as empty.
            if (text.StartsWith(LorvolioUiMarkerParser.ResultPrefix, StringComparison.Ordinal))
                text = text[LorvolioUiMarkerParser.ResultPrefix.Length..];

            // Invalid entries are dropped without error, and the rest keep their input order.
            if (TryParse(text, out var token))
                found.Add(token);
        }

        return found;
    }

    /// <summary>
    /// Rebuilds the CODE[:detail] form. Parsing this output again gives the same value.
    /// </summary>
    public override string ToString() =>
        Detail.Length > 0 ? Code + ":" + Detail : Code;
}

/// <summary>Итог одного этапа; <see cref="Numbers"/> — счётчики этапа.</summary>
internal sealed record LightStageResult(
    string Id,
    LightStageState State,
    bool CountsKnown,
    IReadOnlyDictionary<string, int> Numbers)
{
    /// <summary>
    /// A counter missing from Numbers reads as 0, so callers need not check whether a key exists.
    /// </summary>
    public int N(string key) => Numbers.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// Example: Numbers holding only warn = 2 gives 2 + 0 &gt; 0, so the stage has problems. With
    /// neither key present the result is false.
    /// </summary>
    public bool HasProblems => N("warn") + N("err") > 0;
}
