/*
 * Exercises the measure module's before and compare runs. The shipped script's stage and file
 * names are checked against the specs and the MeasureSnapshotHelper paths. Then synthetic event
 * lines are fed to MeasureOperationState, whose Complete also reads snapshot and compare JSON
 * files written into a per-test temp directory. The outcome depends on both sources: the end event
 * must arrive and match the run's mode, and the snapshot must be no older than the run's start.
 * xUnit creates a new instance for every test, so each test gets its own directory, which Dispose
 * deletes recursively.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.Tests;

public sealed class MeasureTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("measure-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A new MeasureFilePaths is built on every access, but its three paths always point into the
    /// same directory.
    /// </summary>
    private MeasureFilePaths Files => new(Path.Combine(_dir, "before.json"), Path.Combine(_dir, "after.json"), Path.Combine(_dir, "compare.json"));

    /// <summary>
    /// Local time in the snapshot format with invariant digits; a negative offset gives an earlier
    /// time, as Now(-600) does for the compare file's before time.
    /// </summary>
    private static string Now(int secondsLater = 0) => DateTime.Now.AddSeconds(secondsLater).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // The lines measure.ps1 prints: a begin and end event per stage, its human lines, then one end event.
    private static IEnumerable<string> Run(MeasureSpec spec, string end) =>
        spec.StageIds.SelectMany(id => new[] { $$"""[LORVOLIO_EVT] {"v":1,"t":"stage","id":"{{id}}","s":"begin"}""", "Процессы…", $$"""[LORVOLIO_EVT] {"v":1,"t":"stage","id":"{{id}}","s":"end"}""" })
            .Append("[LORVOLIO_EVT] " + end);

    // A snapshot as measure.ps1 writes it on Windows (no administrator: provisioned apps not measured).
    private static string Snapshot(string type, string taken, string boot, int processes, double ram, string unavailable = "\"appx-prov\"") => $$"""
        { "SnapshotType": "{{type}}", "DateTime": "{{taken}}", "IsAdmin": false, "BootTime": "{{boot}}", "UptimeMinutes": 6,
          "WindowsCaption": "Microsoft Windows 11 Pro", "WindowsBuild": "22631.4460", "RamUsedGB": {{ram.ToString(CultureInfo.InvariantCulture)}}, "RamUsedPercent": 19.6,
          "ProcessesTotal": {{processes}}, "ServicesRunning": 112, "ServicesAutoStart": 98, "TrackedServicesRunning": 6, "StartupItems": 7,
          "AppxCurrentUserTotal": 74, "TrackedAppxCurrentUser": 9, "TrackedScheduledTasksEnabled": 9, "CpuIdleAveragePercent": 3.4,
          "CpuSampleSeconds": 60, "CpuSamples": 20, "CpuMethod": "counter", "CpuMinPercent": 0.8, "CpuMaxPercent": 9.1, "Unavailable": [ {{unavailable}} ] }
        """;

    /// <summary>
    /// Feeds every line in order and completes the run. Each Run sequence ends with the end event,
    /// and the per-stage human lines are ingested but do not count as events.
    /// </summary>
    private static MeasureOutcome Complete(MeasureSpec spec, IEnumerable<string> lines, int exitCode, DateTime startedAt, MeasureFilePaths files)
    {
        var state = new MeasureOperationState(spec.StageIds);
        foreach (var line in lines) state.Ingest(line);
        return state.Complete(exitCode, spec.Mode, startedAt, files);
    }

    [Fact]
    public void BeforeThenCompareGivesTheSnapshotAndTheJudgedComparison()
    {
        // The shipped module as MainWindow's catalog finds it; its stages are the flow's stages and its
        // files are the ones the app reads.
        var catalog = new ModuleCatalog(new AppPaths());
        // Before and compare share one script, checked on the line after next, so its stage list
        // must cover every stage the compare spec lists.
        var (manifest, before) = catalog.GetAction("measure", "before");
        Assert.False(manifest.RequiresAdmin);
        var script = File.ReadAllText(catalog.GetScriptPath("measure", before));
        Assert.Equal(catalog.GetAction("measure", "compare").Action.Script, before.Script);
        // A set comparison, because the script may name stages in any order or more than once.
        Assert.Equal(MeasureSpecs.Compare().StageIds.ToHashSet(), Regex.Matches(script, @"Stage '(\w+)'").Select(m => m.Groups[1].Value).ToHashSet());
        // Each file the app reads must be named in quotes in the script, so renaming one side
        // alone breaks the test.
        Assert.All(new[] { MeasureSnapshotHelper.GetBeforeJsonPath(catalog), MeasureSnapshotHelper.GetAfterJsonPath(catalog), MeasureSnapshotHelper.GetCompareJsonPath(catalog),
                           MeasureSnapshotHelper.GetBeforeTxtPath(catalog), MeasureSnapshotHelper.GetCompareTxtPath(catalog) },
            path => Assert.Contains("'" + Path.GetFileName(path) + "'", script));

        // Before: the stages advance as the events come, and the saved snapshot is the result.
        var spec = MeasureSpecs.Before();
        var state = new MeasureOperationState(spec.StageIds);
        var lines = Run(spec, """{"v":1,"t":"measure","m":"snapshot","ok":1,"na":1}""").ToList();
        var startedAt = DateTime.Now;
        // Ingest returns true for an event and false for a human line; the begin event alone makes
        // the system stage Active.
        Assert.True(state.Ingest(lines[0]));
        Assert.False(state.Ingest(lines[1]));
        Assert.Equal(LightStageState.Active, state.StageState("system"));
        // Writing the snapshot after startedAt keeps it from being rejected as older than the run.
        File.WriteAllText(Files.Before, Snapshot("before", Now(), "2026-03-02 08:10:04", 142, 3.1));
        foreach (var line in lines.Skip(2)) state.Ingest(line);
        var outcome = state.Complete(0, spec.Mode, startedAt, Files);
        // With one metric unavailable ("na":1 and appx-prov listed), the run is Limited rather
        // than Success.
        Assert.Equal(MeasureOutcomeKind.Limited, outcome.Kind);
        Assert.Equal("snapshot", outcome.Mode);
        Assert.All(outcome.Stages, s => Assert.Equal(LightStageState.Done, s.State));
        Assert.Equal(142, outcome.Snapshot!.Value(MeasureMetrics.ByKey("ProcessesTotal")!));
        // A metric named in Unavailable reads as null, not 0.
        Assert.Null(outcome.Snapshot.Value(MeasureMetrics.ByKey("AppxProvisionedTotal")!));
        // One bullet line per metric in the table, plus one more line.
        Assert.Equal(MeasureMetrics.All.Count + 1, MeasureSummaryBuilder.TryLoadBeforeSnapshot(Files.Before)!.ToBulletLines().Count());

        // Compare after a restart: the rows are judged by the metric table's thresholds.
        spec = MeasureSpecs.Compare();
        startedAt = DateTime.Now;
        // The after snapshot has a different boot time from the before one, which produces the
        // "restarted" note.
        File.WriteAllText(Files.After, Snapshot("after", Now(), "2026-03-02 09:40:11", 118, 3.0));
        File.WriteAllText(Files.Compare, $$"""
            { "CompareDateTime": "{{Now()}}", "BeforeDateTime": "{{Now(-600)}}", "AfterDateTime": "{{Now()}}",
              "BeforeBootTime": "2026-03-02 08:10:04", "AfterBootTime": "2026-03-02 09:40:11", "SecondsBetween": 600,
              "Metrics": [ { "Key": "ProcessesTotal", "Before": 142.0, "After": 118.0, "Delta": -24.0, "Comparable": true },
                           { "Key": "RamUsedGB", "Before": 3.1, "After": 3.0, "Delta": -0.1, "Comparable": true },
                           { "Key": "StartupItems", "Before": 7.0, "After": 9.0, "Delta": 2.0, "Comparable": true },
                           { "Key": "AppxCurrentUserTotal", "Before": 74.0, "After": 61.0, "Delta": -13.0, "Comparable": true },
                           { "Key": "AppxProvisionedTotal", "Before": null, "After": null, "Delta": null, "Comparable": false } ],
              "BeforeUnavailable": [ "appx-prov" ], "AfterUnavailable": [ "appx-prov" ] }
            """);
        outcome = Complete(spec, Run(spec, """{"v":1,"t":"measure","m":"compare","ok":1,"na":1}"""), 0, startedAt, Files);
        Assert.Equal(MeasureOutcomeKind.Limited, outcome.Kind);
        // Verdicts follow row order. Processes 142 → 118 is Better, RAM −0.1 GB is Same, startup
        // items +2 is Worse, and apps −13 is only Changed. The null row is NotComparable.
        Assert.Equal(new[] { MeasureVerdict.Better, MeasureVerdict.Same, MeasureVerdict.Worse, MeasureVerdict.Changed, MeasureVerdict.NotComparable },
            outcome.Compare!.Rows.Select(r => r.Verdict));
        // Changed and NotComparable rows count toward none of the three totals.
        Assert.Equal((1, 1, 1), (outcome.Compare.BetterCount, outcome.Compare.SameCount, outcome.Compare.WorseCount));
        Assert.Equal(new[] { "restarted" }, outcome.Notes);
        Assert.Equal(142, outcome.BeforeSnapshot!.Value(MeasureMetrics.ByKey("ProcessesTotal")!));
        var summary = MeasureSummaryBuilder.TryLoadCompareSummary(Files.Compare)!;
        Assert.Equal(5, summary.MetricLines.Count);
        Assert.Equal(2, summary.InterpretationLines.Count);
    }

    [Fact]
    public void WithoutAReadableBeforeSnapshotThereIsNothingToCompare()
    {
        // No before file: the compare run ends with no-before, which is its own outcome.
        var spec = MeasureSpecs.Compare();
        // Exit 20 with reason no-before is its own kind, NoBefore, not Failed.
        var outcome = Complete(spec, ["[LORVOLIO_EVT] {\"v\":1,\"t\":\"measure\",\"m\":\"compare\",\"ok\":0,\"na\":0,\"r\":\"no-before\"}"], 20, DateTime.Now, Files);
        Assert.Equal(MeasureOutcomeKind.NoBefore, outcome.Kind);
        Assert.Null(MeasureSummaryBuilder.TryLoadBeforeSnapshot(Files.Before));

        // A broken file, or one without a known number, is no snapshot either; a run that leaves one is Unknown.
        foreach (var broken in new[] { "{ \"SnapshotType\": \"before\", \"DateTime\": \"" + Now() + "\", \"ProcessesTotal\": 1", "{ \"Unavailable\": [], \"ProcessesTotal\": \"many\" }", "[142]" })
        {
            // The loop tries a truncated object, a non-number value and an array root; each loads
            // as no snapshot, and a run that otherwise ends well still completes as Unknown.
            File.WriteAllText(Files.Before, broken);
            Assert.Null(MeasureSummaryBuilder.TryLoadBeforeSnapshot(Files.Before));
            spec = MeasureSpecs.Before();
            // startedAt is a second in the past, so the outcome turns on the file's content, not
            // on its age.
            outcome = Complete(spec, Run(spec, """{"v":1,"t":"measure","m":"snapshot","ok":1,"na":0}"""), 0, DateTime.Now.AddSeconds(-1), Files);
            Assert.Equal(MeasureOutcomeKind.Unknown, outcome.Kind);
        }
        // No compare file was written in this test, so there is no summary.
        Assert.Null(MeasureSummaryBuilder.TryLoadCompareSummary(Files.Compare));
    }

    [Fact]
    public void OnlyARunReadToItsEndWithFilesOfItsOwnIsTrusted()
    {
        var spec = MeasureSpecs.Before();
        var startedAt = DateTime.Now;
        // The empty Unavailable argument leaves nothing unmeasured, and with "na":0 this is the
        // case that reaches Success.
        File.WriteAllText(Files.Before, Snapshot("before", Now(), "2026-03-02 08:10:04", 142, 3.1, ""));
        var ended = Run(spec, """{"v":1,"t":"measure","m":"snapshot","ok":1,"na":0}""").ToList();

        // The whole output: success.
        Assert.Equal(MeasureOutcomeKind.Success, Complete(spec, ended, 0, startedAt, Files).Kind);
        // Output cut before the end event, or an end event of the other run: not trusted, whatever the exit code.
        var cut = Complete(spec, ended.SkipLast(1), 0, startedAt, Files);
        // Without the end event the outcome is Unknown, even though the save stage already
        // completed from its own events.
        Assert.Equal(MeasureOutcomeKind.Unknown, cut.Kind);
        Assert.Equal(LightStageState.Done, cut.Stages.Single(s => s.Id == "save").State);
        // An end event naming the compare mode does not close a before run, and a snapshot written
        // before a start two minutes later is treated as a previous run's file.
        Assert.Equal(MeasureOutcomeKind.Unknown, Complete(spec, ended.SkipLast(1).Append(ended[^1].Replace("snapshot", "compare")), 0, startedAt, Files).Kind);
        // A snapshot older than the run is a previous one, not this run's result.
        Assert.Equal(MeasureOutcomeKind.Unknown, Complete(spec, ended, 0, startedAt.AddMinutes(2), Files).Kind);
        // A failing exit, or a run that said it failed, is Failed with its reason.
        var crashed = Complete(spec, ended.Take(4), -1, startedAt, Files);
        // The first four lines with exit −1 give Failed with reason "exit".
        Assert.Equal(("exit", MeasureOutcomeKind.Failed), (crashed.Reason, crashed.Kind));
        // When the end event carries "r", that text becomes the reason, here save-failed with exit
        // 20.
        var saveFailed = Complete(spec, ["[LORVOLIO_EVT] {\"v\":1,\"t\":\"measure\",\"m\":\"snapshot\",\"ok\":0,\"r\":\"save-failed\"}"], 20, startedAt, Files);
        Assert.Equal(("save-failed", MeasureOutcomeKind.Failed), (saveFailed.Reason, saveFailed.Kind));
    }
}
