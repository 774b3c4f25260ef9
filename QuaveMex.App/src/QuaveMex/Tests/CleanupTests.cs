using System.Text.RegularExpressions;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.Tests;

public sealed class CleanupTests
{
    private const string Evt = "[LORVOLIO_EVT] ";

    private static string Stage(string id, string state) => Evt + $$"""{"v":1,"t":"stage","id":"{{id}}","s":"{{state}}"}""";

    /// <summary>The lines through the flow's own state, as CleanupFlow feeds them, for the Basic spec.</summary>
    private static CleanOutcome Run(int exitCode, params string[] lines)
    {
        var spec = CleanupSpecs.Basic();
        var state = new CleanupOperationState(spec.StageIds, spec.CategoryIds);
        foreach (var line in lines)
        {
            state.Ingest(line);
        }

        return state.Complete(exitCode, spec.Mode);
    }

    [Fact]
    public void TheSafeCleanupLinesOfTheShippedModuleGiveTheCleanedOutcomeWithTheFreedSpace()
    {
        // The catalog as MainWindow builds it finds the module CleanupFlow runs, with the spec's action.
        var catalog = new ModuleCatalog(new AppPaths());
        var spec = CleanupSpecs.Basic();
        var (manifest, action) = catalog.GetAction("clean-system", spec.ActionId);
        Assert.True(manifest.RequiresAdmin);

        // The script cleans exactly the spec's categories, each in the spec's stage.
        var script = File.ReadAllText(catalog.GetScriptPath("clean-system", action));
        var named = Regex.Matches(script, @"Id = '([a-z-]+)';\s+Stage = '(\w+)'")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value));
        Assert.Equal(CleanupSpecs.SafeCategories().Select(c => (c.Id, c.StageId)), named);

        // What safe.ps1 prints on a machine with old temp files (one locked in Windows Temp), a
        // full Recycle Bin, a thumbnail cache and no crash dumps; it then exits with 0.
        var outcome = Run(0,
            Stage("prep", "begin"), @"user-temp: C:\Users\u\AppData\Local\Temp", Stage("prep", "end"),
            Stage("temp_files", "begin"),
            "user-temp: files before 8 (9000 bytes), left 2 (1000 bytes); deleted 6, newer than 7 days: 2, in use: 0",
            Evt + """{"v":1,"t":"clean","c":"user-temp","k":"aged","ex":1,"fb":9000,"ab":1000,"fc":8,"ac":2,"m":1,"rc":"cleaned","d":6,"kp":2,"fl":0,"db":8000}""",
            Evt + """{"v":1,"t":"clean","c":"win-temp","k":"aged","ex":1,"fb":5010,"ab":10,"fc":4,"ac":2,"m":1,"rc":"cleaned","d":2,"kp":1,"fl":1,"db":5000}""",
            Stage("temp_files", "end"),
            Stage("recycle_cache", "begin"),
            Evt + """{"v":1,"t":"clean","c":"recycle","k":"recycle","ex":1,"fb":100000,"ab":0,"fc":4,"ac":0,"m":1,"rc":"emptied"}""",
            Evt + """{"v":1,"t":"clean","c":"thumbs","k":"files","ex":1,"fb":2000,"ab":0,"fc":3,"ac":0,"m":1,"rc":"cleaned"}""",
            Evt + """{"v":1,"t":"clean","c":"crashdumps","k":"files","ex":1,"fb":0,"ab":0,"fc":0,"ac":0,"m":1,"rc":"cleaned"}""",
            Stage("recycle_cache", "end"),
            Stage("summary", "begin"), "Bytes freed: 115000",
            Evt + """{"v":1,"t":"clean-summary","m":"safe","cats":5}""", Stage("summary", "end"));

        // The locked file leaves Windows Temp partly cleaned: done with limitations, not a failure.
        Assert.Equal(CleanOutcomeKind.Limited, outcome.Kind);
        Assert.Equal(
            new[] { CleanState.Cleaned, CleanState.Partial, CleanState.Cleaned, CleanState.Cleaned, CleanState.Empty },
            outcome.Categories.Select(c => c.State));
        Assert.Equal("files-in-use", outcome.Categories[1].Reason);
        Assert.Equal(115_000, outcome.FreedBytes);
        Assert.True(outcome.FreedComplete);
        Assert.True(outcome.SummaryKnown);
        Assert.All(outcome.Stages, s => Assert.Equal(LightStageState.Done, s.State));
    }

    [Fact]
    public void NothingToCleanIsNeitherSuccessNorUnknown()
    {
        var outcome = Run(0,
            Evt + """{"v":1,"t":"clean","c":"user-temp","k":"aged","ex":1,"fb":50,"ab":50,"fc":3,"ac":3,"m":1,"rc":"cleaned","d":0,"kp":3,"fl":0,"db":0}""",
            Evt + """{"v":1,"t":"clean","c":"win-temp","k":"aged","ex":0,"fb":0,"ab":0,"fc":0,"ac":0,"m":0,"rc":"not-found"}""",
            Evt + """{"v":1,"t":"clean","c":"recycle","k":"recycle","ex":1,"fb":0,"ab":0,"fc":0,"ac":0,"m":1,"rc":"already-empty"}""",
            Evt + """{"v":1,"t":"clean","c":"thumbs","k":"files","ex":1,"fb":0,"ab":0,"fc":0,"ac":0,"m":1,"rc":"cleaned"}""",
            Evt + """{"v":1,"t":"clean","c":"crashdumps","k":"files","ex":1,"fb":0,"ab":0,"fc":0,"ac":0,"m":1,"rc":"cleaned"}""");

        Assert.Equal(CleanOutcomeKind.NothingToClean, outcome.Kind);
        Assert.Equal(new[] { CleanState.Nothing, CleanState.NotFound, CleanState.Empty, CleanState.Empty, CleanState.Empty },
            outcome.Categories.Select(c => c.State));
        Assert.Equal(0, outcome.FreedBytes);

        // No category reported at all is not "nothing to clean": the result is unknown.
        Assert.Equal(CleanOutcomeKind.Unknown, Run(0, Stage("prep", "begin")).Kind);
    }

    [Fact]
    public void AFailedCategoryBesideCleanedOnesIsPartlyCleanedAndAFailingExitCodeFailsTheRun()
    {
        string[] lines =
        [
            Evt + """{"v":1,"t":"clean","c":"user-temp","k":"aged","ex":1,"fb":900,"ab":0,"fc":2,"ac":0,"m":1,"rc":"cleaned","d":2,"kp":0,"fl":0,"db":900}""",
            Evt + """{"v":1,"t":"clean","c":"recycle","k":"recycle","ex":1,"fb":700,"ab":700,"fc":2,"ac":2,"m":1,"rc":"failed"}""",
        ];

        var outcome = Run(0, lines);

        Assert.Equal(CleanOutcomeKind.Partial, outcome.Kind);
        Assert.Equal(CleanState.Failed, outcome.Categories[2].State);
        Assert.Equal("shell-failed", outcome.Categories[2].Reason);
        // win-temp, thumbs and crashdumps never reported: unknown, and the freed total is a lower bound.
        Assert.Equal(4, outcome.AttentionCount);
        Assert.Equal(900, outcome.FreedBytes);
        Assert.False(outcome.FreedComplete);

        Assert.Equal(CleanOutcomeKind.Failed, Run(RepairModuleExitCodes.CompletedWithErrors, lines).Kind);
    }

    [Fact]
    public void LockedTempFilesGiveAPartialCategoryOrAFailedOneWhenNothingCouldBeDeleted()
    {
        CleanCategoryResult Category(string json)
        {
            Assert.True(CleanupEventParser.TryParseClean(Evt + json, out var e));
            return CleanupClassifier.Classify(e!);
        }

        var partial = Category("""{"v":1,"t":"clean","c":"win-temp","k":"aged","ex":1,"fb":3000,"ab":1000,"fc":3,"ac":1,"m":1,"rc":"cleaned","d":2,"kp":0,"fl":1,"db":2000}""");
        Assert.Equal(CleanState.Partial, partial.State);
        Assert.Equal(("files-in-use", 2000L), (partial.Reason, partial.FreedBytes));

        var failed = Category("""{"v":1,"t":"clean","c":"win-temp","k":"aged","ex":1,"fb":3000,"ab":3000,"fc":3,"ac":3,"m":1,"rc":"cleaned","d":0,"kp":0,"fl":3,"db":0}""");
        Assert.Equal(CleanState.Failed, failed.State);
        Assert.Equal(("files-in-use", 0L), (failed.Reason, failed.FreedBytes));

        // A file cache still holding every file it had is not cleaned, even if its size changed.
        Assert.Equal(CleanState.Failed, Category("""{"v":1,"t":"clean","c":"thumbs","k":"files","ex":1,"fb":3000,"ab":2500,"fc":3,"ac":3,"m":1,"rc":"cleaned"}""").State);
        // The installer's skip is a limitation, not a fault.
        Assert.Equal(CleanState.Skipped, Category("""{"v":1,"t":"clean","c":"win-temp","k":"aged","ex":1,"fb":3000,"ab":3000,"fc":3,"ac":3,"m":0,"rc":"skipped-installer-busy"}""").State);
    }
}
