using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveMex.App.Services;

/// <summary>Where the measure tool keeps its files: the "before" and "after" snapshots and the comparison.</summary>
internal sealed record MeasureFilePaths(string Before, string After, string Compare);

/// <summary>
/// UI-free state of one measure run: the stage events while it runs, the tool's end event, and
/// the outcome read from the tool's files once the output has been read to its end.
/// </summary>
internal sealed class MeasureOperationState
{
    private readonly string[] _stageIds;
    private readonly Dictionary<string, LightStageState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LightStageResult> _results = new(StringComparer.Ordinal);
    private MeasureEnd? _end;

    public MeasureOperationState(IEnumerable<string> stageIds)
    {
        _stageIds = stageIds.ToArray();
        foreach (var id in _stageIds) _states[id] = LightStageState.Waiting;
    }

    /// <summary>An id that was never registered reads as Waiting.</summary>
    public LightStageState StageState(string id) => _states.TryGetValue(id, out var state) ? state : LightStageState.Waiting;

    /// <summary>Records one line; returns false when it is not an event of this run.</summary>
    public bool Ingest(string line)
    {
        if (MeasureEventParser.TryParseEnd(line, out var end))
        {
            // A later end event replaces an earlier one; its mode is checked in Complete.
            _end = end;
            return true;
        }

        if (!OperationEventParser.TryParse(line, out var ev) || ev!.Type != OperationEventType.Stage || !_states.ContainsKey(ev.Id))
            return false;
        if (ev.State == "begin")
            _states[ev.Id] = LightStageState.Active;
        else
        {
            _states[ev.Id] = LightStageState.Done;
            _results[ev.Id] = new LightStageResult(ev.Id, LightStageState.Done, ev.Numbers.Count > 0, ev.Numbers);
        }
        return true;
    }

    /// <summary>
    /// The outcome of the run, from the exit code, the end event and the files. Only files written
    /// by this run (taken at or after <paramref name="startedAt"/>) are read as its result; a run
    /// whose end event was never read is Unknown, whatever its exit code.
    /// </summary>
    /// <param name="mode">The spec's mode: "before" takes a snapshot, "compare" compares.</param>
    public MeasureOutcome Complete(int exitCode, string mode, DateTime startedAt, MeasureFilePaths files)
    {
        foreach (var id in _stageIds)
            if (_states[id] == LightStageState.Active) _states[id] = LightStageState.Waiting;
        var stages = _stageIds
            .Select(id => _results.TryGetValue(id, out var r) ? r : new LightStageResult(id, _states[id], false, new Dictionary<string, int>()))
            .ToArray();

        bool compare = mode == "compare";
        string expected = compare ? "compare" : "snapshot";
        // An end event of the other run is not this run's end.
        var end = _end is not null && _end.Mode == expected ? _end : null;
        // The file times carry whole seconds only.
        var since = startedAt.AddTicks(-(startedAt.Ticks % TimeSpan.TicksPerSecond));

        MeasureOutcome Outcome(MeasureOutcomeKind kind, string reason, MeasureSnapshot? snapshot = null, MeasureCompare? comparison = null,
            MeasureSnapshot? before = null, MeasureSnapshot? after = null, IReadOnlyList<string>? notes = null) =>
            new(kind, expected, exitCode, reason, snapshot, comparison, before, after, stages, notes ?? Array.Empty<string>());

        if (end is { Ok: false })
            return Outcome(end.Reason == "no-before" ? MeasureOutcomeKind.NoBefore : MeasureOutcomeKind.Failed, end.Reason);
        if (!RepairModuleExitCodes.IsBenign(exitCode))
            return Outcome(MeasureOutcomeKind.Failed, "exit");
        if (end is null)
            return Outcome(MeasureOutcomeKind.Unknown, "no-end");

        if (!compare)
        {
            var snapshot = MeasureFiles.ReadSnapshot(files.Before);
            if (snapshot?.Taken is not { } taken || taken < since)
                return Outcome(MeasureOutcomeKind.Unknown, "no-file");
            var limited = snapshot.Unavailable.Count > 0 || end.Unavailable > 0;
            return Outcome(limited ? MeasureOutcomeKind.Limited : MeasureOutcomeKind.Success, end.Reason, snapshot);
        }

        var result = MeasureFiles.ReadCompare(files.Compare);
        if (result?.Taken is not { } compared || compared < since)
            return Outcome(MeasureOutcomeKind.Unknown, "no-file");
        var beforeSnapshot = MeasureFiles.ReadSnapshot(files.Before);
        var afterSnapshot = MeasureFiles.ReadSnapshot(files.After);
        var notes = MeasureNotes.Build(result, beforeSnapshot, afterSnapshot, DateTime.Now).ToList();
        // An "after" taken before this run started was not measured by it.
        if (result.AfterTaken is { } afterTaken && afterTaken < since) notes.Insert(0, "after-reused");
        var partial = result.BeforeUnavailable.Count > 0 || result.AfterUnavailable.Count > 0 || end.Unavailable > 0;
        return Outcome(partial ? MeasureOutcomeKind.Limited : MeasureOutcomeKind.Success, end.Reason, null, result,
            beforeSnapshot, afterSnapshot, notes);
    }
}
