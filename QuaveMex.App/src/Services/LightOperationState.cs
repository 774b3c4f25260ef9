using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services;

/// <summary>
/// Aggregates the repair engine's [LORVOLIO_EVT] event lines for the light (single-operation, no-iteration)
/// shell. Stage begin/end markers, per-item result events and the summary line are captured here.
/// Whether the per-item counts can be trusted is decided only after the exit code arrives (see Complete).
/// </summary>
internal sealed class LightOperationState
{
    private readonly string[] _stageIds;
    private readonly Dictionary<string, LightStageState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LightStageResult> _results = new(StringComparer.Ordinal);
    private readonly List<LightProcessedItem> _items = new();
    private readonly List<LightRestrictedItem> _restricted = new();
    private OperationEvent? _summary;
    public LightOperationState(IEnumerable<string> stageIds)
    {
        _stageIds = stageIds.ToArray();
        foreach (string id in _stageIds) _states[id] = LightStageState.Waiting;
    }
    public bool EventsSeen { get; private set; }
    /// <summary>All items captured from the engine's [LORVOLIO_EVT] result events, except restricted settings.</summary>
    public IReadOnlyList<LightProcessedItem> Items => _items;
    /// <summary>
    /// Unknown ids read as Waiting instead of throwing.
    /// </summary>
    public LightStageState StageState(string id) => _states.TryGetValue(id, out LightStageState state) ? state : LightStageState.Waiting;
    public LightStageResult? StageResult(string id) => _results.TryGetValue(id, out LightStageResult? result) ? result : null;
    /// <summary>Records one line; returns false when it is not a recognised event.</summary>
    public bool Ingest(string line)
    {
        if (!OperationEventParser.TryParse(line, out OperationEvent? evt)) return false;
        // Set before the type switch, so an event that is later rejected still counts as seen.
        EventsSeen = true;
        switch (evt.Type)
        {
            // Stage events for ids outside the configured list fall through to default, so Ingest
            // returns false for them.
            case OperationEventType.Stage when _states.ContainsKey(evt.Id):
            {
                // Any state other than "begin" counts as an end marker. Counts are known only if
                // the end carried numbers.
                if (evt.State == "begin") _states[evt.Id] = LightStageState.Active;
                else { _states[evt.Id] = LightStageState.Done; _results[evt.Id] = new LightStageResult(evt.Id, LightStageState.Done, evt.Numbers.Count > 0, evt.Numbers); }
                return true;
            }
            case OperationEventType.Item:
            {
                // setting+restricted items have their own card (LightRestrictedItem), not a generic list row.
                if (evt.Kind == "setting" && evt.State == "restricted")
                    _restricted.Add(new LightRestrictedItem(evt.Name, evt.Reason));
                else
                    _items.Add(new LightProcessedItem(evt.Kind, evt.Name, evt.Location, Done: evt.State == "disabled" || evt.State == "removed", evt.Reason));
                return true;
            }
            case OperationEventType.Summary:
                // Only the last summary line is kept.
                _summary = evt; return true;
            default: return false;
        }
    }
    /// <summary>
    /// Finalizes the light-shell outcome after the process exit code is known. Stages still active are
    /// reset to waiting, and the per-item lists are exposed only when their counts reconcile with the
    /// engine's stage and summary numbers. A non-benign exit is Failed; a missing summary, or one for a
    /// different mode, is Unknown.
    /// </summary>
    public LightOutcome Complete(int exitCode, string expectedMode)
    {
        bool succeeded = RepairModuleExitCodes.IsBenign(exitCode);
        // A stage that began but never ended is shown as waiting, not done, once the process has
        // exited.
        foreach (string id in _stageIds) if (_states[id] == LightStageState.Active) _states[id] = LightStageState.Waiting;
        // Stages without an end marker get a result with no known counts, so every configured id
        // appears in stage order.
        LightStageResult[] stageResults = _stageIds.Select(id => _results.TryGetValue(id, out LightStageResult? r) ? r : new LightStageResult(id, _states[id], false, new Dictionary<string, int>())).ToArray();
        // A summary whose mode differs from the expected one is dropped, which makes every count
        // check false and the outcome Unknown.
        OperationEvent? summary = _summary is not null && string.Equals(_summary.Mode, expectedMode, StringComparison.Ordinal) ? _summary : null;
        IReadOnlyDictionary<string, int> numbers = summary?.Numbers ?? new Dictionary<string, int>();
        LightProcessedItem[] commands = _items.Where(i => i.Kind == "run" || i.Kind == "shortcut").ToArray();
        LightProcessedItem[] apps = _items.Where(i => i.Kind == "app").ToArray();
        LightProcessedItem[] settings = _items.Where(i => i.Kind == "setting").ToArray();
        LightStageResult? startupResult = _results.GetValueOrDefault("startup");
        bool startupTruthful = startupResult is { CountsKnown: true } &&
            commands.Count(i => i.Done) == startupResult.N("so") && commands.Count(i => !i.Done) == startupResult.N("sf");
        // Both keys are required, so a summary without "appxf" hides the app list even when every
        // app succeeded.
        bool uninstallTruthful = summary is not null && numbers.ContainsKey("appx") && numbers.ContainsKey("appxf") &&
            apps.Count(i => i.Done) == numbers["appx"] && apps.Count(i => !i.Done) == numbers["appxf"];
        bool restrictedTruthful = summary is not null && numbers.ContainsKey("rs") && _restricted.Count == numbers["rs"];
        // Kind starts as Unknown and is replaced at the end. The outcome is built first because
        // the decision reads its derived totals.
        LightOutcome outcome = new(LightOutcomeKind.Unknown, summary is not null, expectedMode, numbers, stageResults,
            startupTruthful ? commands : Array.Empty<LightProcessedItem>(), uninstallTruthful ? apps : Array.Empty<LightProcessedItem>(),
            restrictedTruthful ? _restricted.ToArray() : Array.Empty<LightRestrictedItem>(), settings, startupTruthful, uninstallTruthful,
            restrictedTruthful, summary?.UpdateChoice ?? "na", exitCode);
        LightOutcomeKind kind;
        if (!succeeded) kind = LightOutcomeKind.Failed;
        else if (summary is null) kind = LightOutcomeKind.Unknown;
        else
        {
            // Restore counts its confirmed `ok` results and ignores unconfirmed ones; the other modes count
            // confirmed changes and treat unconfirmed results as not done. With nothing left undone, restricted
            // settings take precedence (Limited), then any committed change reads Success, otherwise NothingChanged.
            bool isRestore = expectedMode == "restore";
            int committed = isRestore ? outcome.T("ok") : outcome.ConfirmedChanges;
            int notDone = outcome.Problems + (isRestore ? 0 : outcome.Unconfirmed);
            // Restore never yields Limited. In the other modes any restricted setting outranks
            // committed changes once nothing is left undone.
            bool limitedByRestrictions = !isRestore && outcome.RestrictedCount > 0;
            // Nothing undone: Limited wins over Success, and Success over NothingChanged. Something undone
            // reads Partial only when at least one change committed, otherwise Unknown.
            kind = notDone == 0 ? limitedByRestrictions ? LightOutcomeKind.Limited : committed > 0 ? LightOutcomeKind.Success : LightOutcomeKind.NothingChanged
                : committed > 0 ? LightOutcomeKind.Partial : LightOutcomeKind.Unknown;
        }
        return outcome with { Kind = kind };
    }
}
