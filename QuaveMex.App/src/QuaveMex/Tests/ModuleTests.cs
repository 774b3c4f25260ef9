/*
 * Exercises the module pipeline from catalog lookup to completion grading. The shipped diagnostics
 * module is located and its services action resolved. Canned script output is then fed line by
 * line through ModuleRunner.HandleOutputLineAsync, and the step markers that reach the progress
 * sink are passed, with the exit code and collected signals, to ModuleCompletionEvaluator. Other
 * tests write a throwaway manifest to see its defaults and an unelevated refusal, check that
 * unknown modules or actions throw, and map exit codes to completion kinds.
 */
using System.Text.RegularExpressions;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

public sealed class ModuleTests
{
    /// <summary>
    /// Progress sink that records every reported line in order. Unlike Progress&lt;T&gt;, which
    /// invokes its handler through a captured synchronization context, Report appends at once, so
    /// the list is complete as soon as each awaited call returns.
    /// </summary>
    private sealed class Lines : IProgress<string>
    {
        public List<string> All { get; } = [];

        public void Report(string value) => All.Add(value);
    }

    [Fact]
    public async Task ServicesCheckLinesReachTheCompletionKindThroughTheShippedModule()
    {
        // The catalog as MainWindow builds it finds the module copied beside the app.
        var catalog = new ModuleCatalog(new AppPaths());
        Assert.Contains(catalog.LoadAll(), m => m.Id == "diagnostics");
        // Resolves the manifest and the named action together; both flags asserted below come from
        // the shipped manifest.
        var (manifest, action) = catalog.GetAction("diagnostics", "services");
        Assert.False(manifest.RequiresAdmin);
        Assert.True(action.WritesReport);

        // What services.ps1 prints when one service is disabled; it then exits with 10.
        string[] output =
        [
            "[LORVOLIO_STAGE] prep", "[LORVOLIO_PROGRESS] 5", "[LORVOLIO_STEP_DONE] prep",
            "[LORVOLIO_STAGE] services",
            "Удалённый вызов процедур (RPC) (RpcSs): работает, запуск: автоматически", "[LORVOLIO_PROGRESS] 16",
            "[WARN] Центр обновления Windows (wuauserv): остановлена, запуск: отключён", "[LORVOLIO_PROGRESS] 85",
            "[LORVOLIO_STEP_DONE] services",
            "[LORVOLIO_STAGE] summary", "", "Проверено служб: 13, требуют внимания: 1.", "[LORVOLIO_STEP_DONE] summary",
            "[LORVOLIO_PROGRESS] 100", "[LORVOLIO_RESULT] SERVICES:13-1",
        ];
        var runner = new ModuleRunner(catalog, new LogService(catalog.Paths));
        // A fresh GUID per run keeps repeated or parallel runs from reading each other's log text.
        var logPath = Path.Combine(Path.GetTempPath(), $"module-test-{Guid.NewGuid():N}.log");
        var progress = new Lines();
        var signals = new List<string>();
        try
        {
            foreach (var line in output)
            {
                // The false argument marks stdout. Lines are awaited one by one, so progress and
                // signals keep the script's order.
                await runner.HandleOutputLineAsync(line, false, logPath, progress, signals);
            }

            // True marks stderr: the assertions show it is written to the log with a [stderr]
            // prefix and is neither reported to progress nor collected as a signal.
            await runner.HandleOutputLineAsync("Get-CimInstance : access denied", true, logPath, progress, signals);

            // Every non-blank stdout line reaches the progress in order; stderr only the log.
            Assert.Equal(output.Where(l => l.Length > 0), progress.All);
            // Only the RESULT marker is collected as a signal; STAGE, PROGRESS and STEP_DONE lines
            // are only forwarded to progress.
            Assert.Equal(new[] { "[LORVOLIO_RESULT] SERVICES:13-1" }, signals);
            Assert.Contains("[stderr] Get-CimInstance : access denied", File.ReadAllText(logPath));
        }
        finally
        {
            File.Delete(logPath);
        }

        // Staged mode: every stage the shipped script names is a stage of the profile, and the
        // work stages (all but the last, "done") are the ones the run reports done.
        Assert.True(ModuleOperationStages.SupportsStagedMode("diagnostics"));
        var profile = ModuleOperationStages.GetProfile("diagnostics", "services");
        var script = File.ReadAllText(catalog.GetScriptPath("diagnostics", action));
        // Captures the stage name after any of the three marker kinds; \w+ stops at the first
        // non-word character.
        var named = Regex.Matches(script, @"\[LORVOLIO_(?:STAGE|STEP_DONE|STEP_SKIPPED)\] (\w+)");
        Assert.NotEmpty(named);
        Assert.All(named, m => Assert.Contains(profile.Steps, s => s.StageId == m.Groups[1].Value));
        // Lines that are not markers, or are markers of another kind, map to null and are dropped
        // by OfType<string>, leaving the ids prep, services and summary.
        var done = progress.All
            .Select(l => LorvolioUiMarkerParser.TryParse(l, out var m) && m.Kind == LorvolioMarkerKind.StepDone ? m.StageId : null)
            .OfType<string>()
            .ToHashSet();
        Assert.Equal(profile.Steps.SkipLast(1).Select(s => s.StageId).ToHashSet(), done);

        // Exit code 10, the done stages and the SERVICES:13-1 signal must grade as
        // WithRecommendations rather than an error.
        var result = ModuleCompletionEvaluator.Evaluate("diagnostics", "services", 10, done, profile.Steps.Count - 2, signals);
        Assert.Equal(ModuleCompletionKind.WithRecommendations, result.Kind);
    }

    [Fact]
    public async Task AManifestWithoutRequiresAdminNeedsElevationAndTheRunIsRefused()
    {
        var catalog = new ModuleCatalog(new AppPaths());
        var moduleId = "test-" + Guid.NewGuid().ToString("N");
        var dir = catalog.GetModuleDirectory(moduleId);
        Directory.CreateDirectory(dir);
        try
        {
            // The manifest gives only an id and one action with a script, so requiresAdmin,
            // writesReport and arguments take their defaults. With $$ single braces stay literal
            // JSON and only {{moduleId}} is interpolated.
            File.WriteAllText(Path.Combine(dir, ModuleCatalog.ManifestFileName), $$"""{"id":"{{moduleId}}","actions":[{"id":"run","script":"run.ps1"}]}""");
            var (manifest, action) = catalog.GetAction(moduleId, "run");
            Assert.True(manifest.RequiresAdmin);
            Assert.False(action.WritesReport);
            Assert.Empty(action.Arguments);

            // Not elevated here: nothing starts, the run ends with Windows' "elevation required".
            var progress = new Lines();
            var result = await new ModuleRunner(catalog, new LogService(catalog.Paths)).RunAsync(moduleId, "run", progress);
            Assert.Equal(RepairModuleExitCodes.ElevationRequired, result.ExitCode);
            Assert.Null(result.ExpectedReportPath);
            // The refused run reports exactly one progress line.
            Assert.Single(progress.All);
            Assert.Contains("administrator", File.ReadAllText(result.TechnicalLogPath));
            // The log path is only known from the result, so it is removed here instead of in
            // finally.
            File.Delete(result.TechnicalLogPath);
        }
        finally
        {
            // The recursive delete also removes the manifest written above.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task AMissingModuleOrActionFailsBeforeAnythingRuns()
    {
        var catalog = new ModuleCatalog(new AppPaths());
        var runner = new ModuleRunner(catalog, new LogService(catalog.Paths));

        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync("no-such-module", "services", new Lines()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync("diagnostics", "no-such-action", new Lines()));
    }

    [Theory]
    [InlineData(0, ModuleCompletionKind.Success)]
    [InlineData(RepairModuleExitCodes.RebootRequired, ModuleCompletionKind.WithRecommendations)]
    [InlineData(RepairModuleExitCodes.CompletedWithWarnings, ModuleCompletionKind.WithRecommendations)]
    [InlineData(RepairModuleExitCodes.CompletedWithErrors, ModuleCompletionKind.WithError)]
    [InlineData(RepairModuleExitCodes.ElevationRequired, ModuleCompletionKind.WithError)]
    public void ExitCodesAreBenignOrFailingAsRepairModuleExitCodesSays(int exitCode, ModuleCompletionKind expected)
    {
        // An empty done set, -1 and no signals leave the exit code as the only input that varies
        // between cases.
        var result = ModuleCompletionEvaluator.Evaluate("diagnostics", "services", exitCode, new HashSet<string>(), -1, []);

        Assert.Equal(expected, result.Kind);
    }
}
