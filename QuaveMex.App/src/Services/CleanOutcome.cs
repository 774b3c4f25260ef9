namespace QuaveMex.App.Services;

/// <summary>
/// Interpretation of a cleanup run.  The key point is that NOTHING of the
/// clean pass is known until it has finished: one tick of the bar does not
/// change which categories the result reduces to.  Everything is computed
/// from the list of step ends and from the ended SUMMARY block.
/// </summary>
internal sealed record CleanOutcome(
    CleanOutcomeKind Kind,
    string Mode,
    IReadOnlyList<CleanCategoryResult> Categories,
    bool SummaryKnown,
    int Reported,
    int Expected,
    IReadOnlyList<LightStageResult> Stages,
    int ExitCode)
{
    /// <summary>
    /// Counts only exact matches of one state; the grouped counts below fold several states into
    /// one bucket.
    /// </summary>
    public int Count(CleanState s) => Categories.Count(c => c.State == s);

    /// <summary>Bytes actually returned by the pass, as the task itself measured them.</summary>
    public long FreedBytes => Categories.Where(c => c.FreedKnown).Sum(c => c.FreedBytes);
    /// <summary>
    /// False on an empty list, so a run with no categories never claims a complete freed total.
    /// </summary>
    public bool FreedComplete => Categories.Count > 0 && Categories.All(c => c.FreedKnown);
    public bool FreedAnything => Categories.Any(c => c.FreedKnown && c.FreedBytes > 0);

    /// <summary>
    /// Partial counts as cleaned because some space came back; it is also counted again in
    /// LimitedCount.
    /// </summary>
    public int CleanedCount => Categories.Count(c => c.State is CleanState.Cleaned or CleanState.Partial);
    public int AttentionCount => Categories.Count(c => c.State is CleanState.Failed or CleanState.Unknown);
    public int LimitedCount => Categories.Count(c => c.State is CleanState.Partial or CleanState.Skipped);
    public int FullyCleanedCount => Count(CleanState.Cleaned);
    public int PartiallyCleanedCount => Count(CleanState.Partial);
    public int SkippedCount => Count(CleanState.Skipped);
    public int NothingToCleanCount => Categories.Count(c => c.State is CleanState.Empty or CleanState.NotFound or CleanState.Nothing);
    public int FailedCount => Count(CleanState.Failed);
    public int UnknownCount => Count(CleanState.Unknown);
    /// <summary>
    /// A category that was never reported stays Unknown, so it is subtracted here rather than
    /// counted as processed.
    /// </summary>
    public int ProcessedCount => Categories.Count - UnknownCount;
    public bool AllFullyCleaned => Categories.Count > 0 && FullyCleanedCount == Categories.Count;
}

internal static class CleanupClassifier
{
    public static CleanCategoryResult Classify(CleanEvent e)
    {
        // Clamped at zero, so a target that grew during the pass reports 0 freed instead of a
        // negative number.
        long Freed(long before, long after) => Math.Max(before - after, 0);

        // One place turning an event into a result.
        CleanCategoryResult R(CleanState s, string reason, bool freedKnown, long freed)
            => new(e.Id, s, reason, freedKnown, freed, e.BytesBefore, e.BytesAfter,
                e.FilesBefore, e.FilesAfter, e.Deleted ?? 0, e.Kept ?? 0, e.Failed ?? 0, e.Kind);

        // The recycle bin is checked before Existed, because it has no target folder that could be
        // missing.
        if (e.Kind == "recycle")
        {
            // An unmeasured recycle bin is judged by its result code alone.
            if (e.ResultCode == "already-empty")
                return R(CleanState.Empty, "", true, 0);
            // Without before/after counts, even "emptied" stays Unknown with no freed bytes rather
            // than claiming success.
            if (!e.Measured)
                return e.ResultCode switch
                {
                    "failed" => R(CleanState.Failed, "shell-failed", false, 0),
                    "emptied" => R(CleanState.Unknown, "not-measured", false, 0),
                    _ => R(CleanState.Unknown, "no-detail", false, 0)
                };
            if (e.FilesBefore == 0) return R(CleanState.Empty, "", true, 0);
            if (e.FilesAfter == 0) return R(CleanState.Cleaned, "", true, Freed(e.BytesBefore, e.BytesAfter));
            // Some files left but fewer than before means partial; the same or more files left
            // falls through to Failed.
            if (e.FilesAfter < e.FilesBefore)
                return R(CleanState.Partial, "files-in-use", true, Freed(e.BytesBefore, e.BytesAfter));
            return R(CleanState.Failed, e.ResultCode == "failed" ? "shell-failed" : "not-removed", true, 0);
        }

        // A target that does not exist has nothing to clean.
        if (!e.Existed) return R(CleanState.NotFound, "", true, 0);

        // Aged targets are judged by the component's own deleted/failed/kept counts, not by a
        // before/after measurement.
        if (e.Kind == "aged")
        {
            // Skip states come from the component itself.  installer-busy is not
            // a fault: a live install may be using that folder right now.
            switch (e.ResultCode)
            {
                case "skipped-installer-busy": return R(CleanState.Skipped, "installer-busy", true, 0);
                case "skipped-reparse-root": return R(CleanState.Skipped, "link", true, 0);
                case "not-found": return R(CleanState.NotFound, "", true, 0);
            }
            // Aged emits a non-null triple; absence or damage must NOT be treated
            // as success.
            if (e.ResultCode != "cleaned" || e.Deleted == null || e.Failed == null || e.Kept == null)
                return R(CleanState.Unknown, "no-detail", false, 0);
            // ??0 covers an old or partial event without the key, which then lands
            // in the same empty/nothing/cleaned split instead of unknown.
            var freed = e.DeletedBytes ?? 0;
            // Nothing deleted, nothing failed and nothing kept means the folder was empty;
            // anything kept means nothing was old enough to clean.
            if (e.Deleted == 0 && e.Failed == 0 && e.Kept <= 0) return R(CleanState.Empty, "", true, 0);
            if (e.Deleted == 0 && e.Failed == 0 && e.Kept > 0) return R(CleanState.Nothing, "", true, 0);
            // Failures with no deletions are a plain failure; failures alongside deletions are
            // partial and still report the freed bytes.
            if (e.Failed > 0 && e.Deleted == 0) return R(CleanState.Failed, "files-in-use", true, 0);
            if (e.Failed > 0) return R(CleanState.Partial, "files-in-use", true, freed);
            return R(CleanState.Cleaned, "", true, freed);
        }

        // Without a measurement, a generic target cannot be told apart from a failure, so it stays
        // Unknown.
        if (!e.Measured) return R(CleanState.Unknown, "not-measured", false, 0);
        // The cache WAS empty before the clean: that is "nothing to clean", not a failure.
        if (e.FilesBefore == 0) return R(CleanState.Empty, "", true, 0);
        if (e.FilesAfter == 0) return R(CleanState.Cleaned, "", true, Freed(e.BytesBefore, e.BytesAfter));
        // For example 10 files before and 10 after: nothing was removed, so it counts as a failure
        // even if the byte count changed.
        if (e.FilesAfter >= e.FilesBefore)
            return R(CleanState.Failed, "not-removed", true, 0);
        return R(CleanState.Partial, "files-in-use", true, Freed(e.BytesBefore, e.BytesAfter));
    }

}

/// <summary>
/// UI-free state for a cleanup operation.  The stage lines and the happening
/// categories need to be ingested in the SAME order they come out of the
/// stream: otherwise the total freed number is composited from pieces that
/// disagree with one another.
/// </summary>
internal sealed class CleanupOperationState
{
    private readonly string[] _stageIds;
    private readonly string[] _categoryIds;
    private readonly Dictionary<string, LightStageState> _states = new();
    private readonly Dictionary<string, LightStageResult> _results = new();
    /// <summary>
    /// Holds at most one result per id, because Ingest drops duplicate ids.
    /// </summary>
    private readonly List<CleanCategoryResult> _done = new();
    private CleanSummaryEvent? _summary;

    public CleanupOperationState(IEnumerable<string> stageIds, IEnumerable<string> categoryIds)
    {
        // Copied into arrays so that enumerating the caller's sequences later cannot change the
        // expected sets.
        _stageIds = stageIds.ToArray();
        _categoryIds = categoryIds.ToArray();
        foreach (var id in _stageIds)
            _states[id] = LightStageState.Waiting;
    }

    /// <summary>Whether the run reported anything at all.  A missing block is not a success.</summary>
    public bool EventsSeen { get; private set; }
    public IReadOnlyList<CleanCategoryResult> Done => _done;

    /// <summary>
    /// An id that was never registered reads as Waiting rather than throwing.
    /// </summary>
    public LightStageState StageState(string id) => _states.TryGetValue(id, out var s) ? s : LightStageState.Waiting;
    public long FreedSoFar => _done.Where(c => c.FreedKnown).Sum(c => c.FreedBytes);

    /// <summary>
    /// Ingests a single line of the stream.  Returns true when the state
    /// changed — so the caller does not recompute the total on each event.
    /// </summary>
    public bool Ingest(string line)
    {
        // Parsers are tried from the most specific to the most generic, so a clean or summary line
        // is never taken as a generic operation event.
        if (CleanupEventParser.TryParseClean(line, out var clean))
        {
            // Set before the id filter, so even an ignored line shows the stream produced output.
            EventsSeen = true;
            // A run may contain only part of the components; a foreign id or a
            // stray duplicate must not overwrite an already-measured slice.
            if (!_categoryIds.Contains(clean.Id) || _done.Any(c => c.Id == clean.Id))
                return false;
            _done.Add(CleanupClassifier.Classify(clean));
            return true;
        }
        if (CleanupEventParser.TryParseSummary(line, out var s))
        {
            EventsSeen = true;
            // A later summary replaces an earlier one; its mode is checked only in Complete.
            _summary = s;
            return true;
        }
        if (OperationEventParser.TryParse(line, out var ev) && ev.Type == OperationEventType.Stage)
        {
            EventsSeen = true;
            // Only the stages of this very operation commit the outcome.
            // An unknown stage id is a fragment of a foreign stream and must not
            // overwrite a slice that has already been read.
            if (!_states.ContainsKey(ev.Id)) return false;
            if (ev.State == "begin")
                _states[ev.Id] = LightStageState.Active;
            else
            {
                _states[ev.Id] = LightStageState.Done;
                // HasNumbers is true only when the end line carried numbers; an end with no
                // numbers is still Done.
                _results[ev.Id] = new(ev.Id, LightStageState.Done, ev.Numbers.Count > 0, ev.Numbers);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Computes the outcome only once the stream has closed.  A summary only
    /// counts when it belongs to the expected mode.
    /// </summary>
    public CleanOutcome Complete(int exitCode, string expectedMode)
    {
        // A failing exit code decides the kind before any category is looked at.
        var ok = RepairModuleExitCodes.IsBenign(exitCode);
        // A stage whose begin arrived but whose end was cut off goes back to
        // waiting instead of staying active.
        foreach (var id in _stageIds)
            if (_states[id] == LightStageState.Active)
                _states[id] = LightStageState.Waiting;
        // One stage result per expected id, in constructor order; stages that never ended keep
        // their state (Waiting) with no numbers.
        var stages = _stageIds
            .Select(id => _results.TryGetValue(id, out var r) ? r
                : new LightStageResult(id, _states[id], false, new Dictionary<string, int>()))
            .ToArray();
        // A summary from a different mode is dropped, so its category count cannot change the
        // expected total.
        var summary = _summary is not null && string.Equals(_summary.Mode, expectedMode, StringComparison.Ordinal)
            ? _summary : null;
        // Every expected category appears exactly once; any that were never reported become
        // Unknown with "not-reported".
        var results = _categoryIds
            .Select(id => _done.FirstOrDefault(c => c.Id == id) ?? new(id, CleanState.Unknown,
                "not-reported", false, 0, 0, 0, 0, 0, 0, 0, 0, ""))
            .ToArray();
        var reported = _done.Count(c => _categoryIds.Contains(c.Id));
        // The summary's count wins when present. For example, summary says 5 but 4 reported: the
        // summary is treated as unknown below.
        var expected = summary?.Categories ?? _categoryIds.Length;
        CleanOutcomeKind kind;
        if (!ok)
            kind = CleanOutcomeKind.Failed;
        // There were no per-category results at all.  This is not a
        // "nothing was removed" outcome — at this moment we simply do not know.
        else if (reported == 0)
            kind = CleanOutcomeKind.Unknown;
        else
        {
            var attention = results.Count(c => c.State is CleanState.Failed or CleanState.Unknown);
            var limited = results.Count(c => c.State is CleanState.Partial or CleanState.Skipped);
            var fullyCleaned = results.Count(c => c.State == CleanState.Cleaned);
            var cleaned = fullyCleaned + results.Count(c => c.State == CleanState.Partial);
            // Priority: attention first, then limited, then fully cleaned. A mix of Cleaned and
            // Failed gives Partial; only Empty or Nothing gives NothingToClean.
            kind = attention > 0
                ? cleaned > 0
                    ? CleanOutcomeKind.Partial
                    : CleanOutcomeKind.Failed
                : limited > 0
                    ? CleanOutcomeKind.Limited
                    : fullyCleaned > 0
                        ? CleanOutcomeKind.Success
                        : CleanOutcomeKind.NothingToClean;
        }
        return new CleanOutcome(
            kind,
            expectedMode,
            results,
            summary is not null && reported == expected,
            reported,
            expected,
            stages,
            exitCode);
    }

}
