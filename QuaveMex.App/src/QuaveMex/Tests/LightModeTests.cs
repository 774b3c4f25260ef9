/*
 * Checks the light-windows module without making any Windows changes. First it checks the
 * catalog's manifest and actions, the StageBegin calls in both scripts against their specs, and
 * the stage profile that RunModuleAsync shows. Then recorded basic.ps1 output is fed line by line
 * through ModuleRunner.HandleOutputLineAsync into LightOperationState, whose Complete gives the
 * outcome checked at the end. A theory then feeds single summary events with exit codes to show
 * how the outcome kind follows the summary's counts. The state has to see lines in output order,
 * because stage events move a stage from waiting to done as they arrive.
 */
using System.Text.RegularExpressions;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.Tests;

public sealed class LightModeTests
{
    /// <summary>
    /// Collects every line the runner reports, so after each output line the test can take the last
    /// one, the value the flow's progress handler would receive.
    /// </summary>
    private sealed class Lines : IProgress<string>
    {
        public List<string> All { get; } = [];

        public void Report(string value) => All.Add(value);
    }

    [Fact]
    public async Task BasicRunLinesOfTheShippedScriptReachTheOutcomeThroughTheFlowsState()
    {
        var catalog = new ModuleCatalog(new AppPaths());
        var spec = LightModeSpecs.Basic();
        var (manifest, action) = catalog.GetAction("light-windows", spec.ActionId);
        Assert.True(manifest.RequiresAdmin);
        Assert.Equal("restore", catalog.GetAction("light-windows", LightModeSpecs.Restore().ActionId).Action.Id);

        // Each script begins exactly the stages its spec lists, in that order; RunModuleAsync shows
        // the same stages, with the final "done" step.
        foreach (var each in new[] { spec, LightModeSpecs.Restore() })
        {
            var script = File.ReadAllText(catalog.GetScriptPath("light-windows", catalog.GetAction("light-windows", each.ActionId).Action));
            // The regex collects StageBegin ids in script order, and sequence equality makes both
            // the set and the order match the spec.
            Assert.Equal(each.StageIds, Regex.Matches(script, @"StageBegin '(\w+)'").Select(m => m.Groups[1].Value));
            // The shown profile is the spec's stages plus one final "done" step, e.g. snapshot,
            // policies, startup, done for basic.
            Assert.Equal(each.StageIds.Append("done"), ModuleOperationStages.GetProfile("light-windows", each.ActionId).Steps.Select(s => s.StageId));
        }

        // What basic.ps1 prints on a computer where every change holds and one startup entry is on
        // the list; it then exits with 0.
        string[] output =
        [
            "LorvoLio Light Windows: базовое облегчение", "[LORVOLIO_PROGRESS] 2",
            "[LORVOLIO_STAGE] snapshot|Снимок настроек",
            """[LORVOLIO_EVT] {"v":1,"t":"stage","s":"begin","id":"snapshot"}""",
            @"Снимок настроек сохранён: C:\LorvoLio\backups\light-windows\snapshot.json",
            """[LORVOLIO_EVT] {"v":1,"t":"stage","ok":1,"s":"end","id":"snapshot"}""",
            "[LORVOLIO_STEP_DONE] snapshot", "[LORVOLIO_PROGRESS] 15",
            "[LORVOLIO_STAGE] policies|Настройки и телеметрия",
            """[LORVOLIO_EVT] {"v":1,"t":"stage","s":"begin","id":"policies"}""",
            "Изменено: telemetry-level", "Служба отключена: DiagTrack",
            @"Задание отключено: \Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
            """[LORVOLIO_EVT] {"v":1,"tc":2,"err":0,"id":"policies","sc":1,"info":2,"s":"end","warn":0,"pc":11,"t":"stage","ok":14,"rs":0}""",
            "[LORVOLIO_STEP_DONE] policies", "[LORVOLIO_PROGRESS] 60",
            "[LORVOLIO_STAGE] startup|Автозагрузка",
            """[LORVOLIO_EVT] {"v":1,"t":"stage","s":"begin","id":"startup"}""",
            """[LORVOLIO_EVT] {"t":"item","r":"","s":"disabled","n":"Spotify","v":1,"b":true,"k":"run","l":"hkcu-run"}""",
            "Отключено в автозагрузке: Spotify",
            """[LORVOLIO_EVT] {"sf":0,"v":1,"id":"startup","err":0,"s":"end","warn":0,"so":1,"t":"stage","info":1,"ok":1}""",
            "[LORVOLIO_STEP_DONE] startup", "[LORVOLIO_PROGRESS] 95",
            "Изменено: 15, требуют внимания: 0, защищено системой: 0.",
            """[LORVOLIO_EVT] {"t":"summary","m":"basic","upd":"na","ok":15,"info":3,"warn":0,"err":0,"pol":11,"polc":11,"svc":1,"svcc":1,"task":2,"taskc":2,"appx":0,"appxf":0,"ps":0,"sod":1,"sf":0,"snap":1,"rs":0,"v":1}""",
            "[LORVOLIO_RESULT] LIGHT_BASIC:15-0", "[LORVOLIO_PROGRESS] 100",
        ];

        // The runner hands each line to the flow's progress, which feeds LightOperationState.
        var runner = new ModuleRunner(catalog, new LogService(catalog.Paths));
        // A unique temp log per run keeps parallel runs apart; the finally block deletes it.
        var logPath = Path.Combine(Path.GetTempPath(), $"light-test-{Guid.NewGuid():N}.log");
        var progress = new Lines();
        var signals = new List<string>();
        var state = new LightOperationState(spec.StageIds);
        try
        {
            foreach (var line in output)
            {
                await runner.HandleOutputLineAsync(line, false, logPath, progress, signals);
                // Reading progress.All[^1] relies on the runner reporting one line for each output
                // line; otherwise the state would be given the previous line again.
                state.Ingest(progress.All[^1]);
                // Right after the snapshot step's done marker, snapshot is Done while policies,
                // whose begin event has not arrived yet, is still Waiting.
                if (line.StartsWith("[LORVOLIO_STEP_DONE] snapshot"))
                {
                    Assert.Equal(LightStageState.Done, state.StageState("snapshot"));
                    Assert.Equal(LightStageState.Waiting, state.StageState("policies"));
                }
            }
        }
        finally
        {
            File.Delete(logPath);
        }

        // Exit 0 with a summary of ok 15, warn 0 and err 0 gives Success with 15 confirmed changes
        // and no problems or unconfirmed ones.
        var outcome = state.Complete(0, spec.Mode);
        Assert.Equal(LightOutcomeKind.Success, outcome.Kind);
        Assert.Equal(15, outcome.ConfirmedChanges);
        Assert.Equal(0, outcome.Problems + outcome.Unconfirmed);
        Assert.All(spec.StageIds, id => Assert.Equal(LightStageState.Done, outcome.Stage(id)!.State));
        // N reads a numeric field of the stage's end event: "pc" is 11 in the policies end event.
        Assert.Equal(11, outcome.Stage("policies")!.N("pc"));
        Assert.True(outcome.StartupVerified);
        // The item event with "s":"disabled" becomes the one done startup entry, and
        // StartupVerified comes from the startup stage having ended with its counts.
        Assert.Equal("Spotify", Assert.Single(outcome.Startup, i => i.Done).Name);
        // Only the RESULT marker line is collected as a signal; progress, stage and event lines
        // are not.
        Assert.Equal(["[LORVOLIO_RESULT] LIGHT_BASIC:15-0"], signals);
    }

    /// <summary>
    /// Each row gives mode, exit code, summary and expected kind. For example, "pol":4 with
    /// "polc":3 leaves one policy change unconfirmed, which gives Partial. A restore with warn 1 is
    /// also Partial, and exit 20 with err 1 is Failed.
    /// </summary>
    [Theory]
    // A setting Windows protects, the rest done: done with limitations.
    [InlineData("basic", 0, """{"v":1,"t":"summary","m":"basic","ok":3,"info":0,"warn":0,"err":0,"pol":3,"polc":3,"sod":0,"rs":1}""", "Limited")]
    // Everything already as wanted.
    [InlineData("basic", 0, """{"v":1,"t":"summary","m":"basic","ok":0,"info":17,"warn":0,"err":0,"pol":0,"polc":0,"rs":0}""", "NothingChanged")]
    // A change Windows did not keep leaves the run partly done.
    [InlineData("basic", 0, """{"v":1,"t":"summary","m":"basic","ok":3,"info":0,"warn":0,"err":0,"pol":4,"polc":3,"rs":0}""", "Partial")]
    // A restore counts its restored items against the ones it could not restore.
    [InlineData("restore", 0, """{"v":1,"t":"summary","m":"restore","ok":2,"info":5,"warn":1,"err":0,"snap":1}""", "Partial")]
    // The script gave up (snapshot not saved, exit 20).
    [InlineData("basic", 20, """{"v":1,"t":"summary","m":"basic","ok":0,"info":0,"warn":0,"err":1,"snap":0,"rs":0}""", "Failed")]
    public void OutcomeFollowsTheSummaryAndTheExitCode(string mode, int exitCode, string summary, string expected)
    {
        var spec = mode == "restore" ? LightModeSpecs.Restore() : LightModeSpecs.Basic();
        var state = new LightOperationState(spec.StageIds);
        // Rows whose summary has "rs":1 first get one restricted setting item, so the shown count
        // matches the summary. The last assertion checks that RestrictedVerified with
        // RestrictedShown == 1 holds exactly for those rows.
        if (summary.Contains("\"rs\":1"))
        {
            Assert.True(state.Ingest("""[LORVOLIO_EVT] {"v":1,"t":"item","k":"setting","s":"restricted","n":"consumer-features","l":"registry","r":"access-denied","b":true}"""));
        }

        Assert.True(state.Ingest("[LORVOLIO_EVT] " + summary));
        var outcome = state.Complete(exitCode, spec.Mode);

        Assert.Equal(Enum.Parse<LightOutcomeKind>(expected), outcome.Kind);
        Assert.Equal(summary.Contains("\"rs\":1"), outcome.RestrictedVerified && outcome.RestrictedShown == 1);
    }
}
