/*
 * Joins a hardware report text, a smartctl JSON drive snapshot and a stress-run result into a
 * DiagnosticsCompositeResult the way Analyze does. The tests then check the ranked
 * recommendations, the stress conclusion text and the verdict from QuickDiagnosticsVerdictRules.
 * One test also drives QuickDiagnosticsRunState to see when a stop counts as made by the user.
 * Report, drives and stress input are all built in memory, so the tests need no hardware.
 */
using System.Globalization;
using System.Text.Json;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.Tests;

/// <summary>Quick diagnostics: report, drives and stress run to recommendations and the verdict.</summary>
public sealed class QuickDiagnosticsTests
{
    /// <summary>
    /// Has one remark under the recommendations heading; the first test also passes that line as a
    /// hardware recommendation, and the services group appears.
    /// </summary>
    private const string Report = """
        ==== Общие сведения ====
        Windows: Windows 11 Pro 23H2
        Диск C: свободно 120 ГБ (25%)
        ==== Рекомендации ====
        • Служба «Центр обновления Windows» отключена.
        """;

    /// <summary>
    /// A report whose recommendations section holds only the no-remarks line, so it adds no
    /// recommendation of its own.
    /// </summary>
    private const string CleanReport = """
        ==== Общие сведения ====
        Windows: Windows 11 Pro 23H2
        ==== Рекомендации ====
        Критичных замечаний не найдено.
        """;

    /// <summary>
    /// Builds smartctl JSON for one ATA drive: passed sets smart_status.passed and pending sets the
    /// raw value of attribute 197, the two inputs the storage tests vary.
    /// </summary>
    private static string Ata(bool passed, int pending) =>
        "{\"device\":{\"name\":\"/dev/sda\",\"type\":\"sat\",\"protocol\":\"ATA\"},\"model_name\":\"ST2000DM008\",\"rotation_rate\":7200,"
        + "\"smart_support\":{\"available\":true,\"enabled\":true},\"smart_status\":{\"passed\":" + (passed ? "true" : "false") + "},"
        + "\"ata_smart_attributes\":{\"table\":["
        + "{\"id\":5,\"name\":\"Reallocated_Sector_Ct\",\"value\":100,\"worst\":100,\"thresh\":10,\"raw\":{\"value\":0,\"string\":\"0\"}},"
        + "{\"id\":197,\"name\":\"Current_Pending_Sector\",\"value\":100,\"worst\":100,\"thresh\":0,\"raw\":{\"value\":" + pending + ",\"string\":\"" + pending + "\"}}]},"
        + "\"temperature\":{\"current\":38},\"power_on_time\":{\"hours\":21000}}";

    /// <summary>
    /// The null-forgiving operator assumes the parser returns a drive for this JSON.
    /// </summary>
    private static SmartctlDriveSnapshot Drives(bool passed, int pending) =>
        new([DriveDiagnosisFactory.FromSmartctlJson(JsonDocument.Parse(Ata(passed, pending)).RootElement)!], false, false);

    /// <summary>
    /// cpu is display text and may carry a prefix, as in "CPU 92 °C".
    /// </summary>
    private static DiagnosticsStressRunResult Stress(StressTestRunState state, string cpu = "71 °C") =>
        new() { State = state, CpuMaxTemperatureText = cpu, GpuMaxTemperatureText = "64 °C", DriveMaxTemperatureText = "41 °C" };

    /// <summary>The analysis step as MainWindow joins it (BuildSmartRecommendations, BuildDiagnosticsCompositeResult).</summary>
    private static DiagnosticsCompositeResult Analyze(string report, DiagnosticsStressRunResult stress,
        SmartctlDriveSnapshot? drives, IReadOnlyList<string>? reportRecommendations = null, string storageText = "")
    {
        // The stress input copies the run result field by field; the same instance feeds both the
        // builder and the assessment.
        var stressInput = new QuickDiagnosticsStressInput
        {
            State = stress.State, Headline = stress.Headline, CpuMaxTemperatureText = stress.CpuMaxTemperatureText,
            GpuMaxTemperatureText = stress.GpuMaxTemperatureText, DriveMaxTemperatureText = stress.DriveMaxTemperatureText,
            Recommendations = stress.Recommendations
        };
        var build = QuickDiagnosticsRecommendationBuilder.Build(new QuickDiagnosticsRecommendationInput
        {
            Drives = drives?.Drives, HardwareReportText = report, HardwareRecommendations = reportRecommendations ?? [],
            StorageDisplayText = storageText, StressResult = stressInput
        });
        var assessment = QuickDiagnosticsStressAssessment.Assess(stressInput);
        // Any state other than Completed or Stopped, Preparing for one, counts as a stress
        // problem; a stopped run counts only when the assessment finds an actionable concern.
        var stressProblem = stress.State is not (StressTestRunState.Completed or StressTestRunState.Stopped);
        // HasRecommendations follows the full list, while SmartRecommendations holds only the
        // builder's top entries for the UI.
        return new DiagnosticsCompositeResult
        {
            StressConclusionText = assessment.ConclusionText,
            HasProblems = stressProblem || (stress.State == StressTestRunState.Stopped && assessment.HasActionableConcern),
            HasRecommendations = build.All.Count > 0,
            SmartRecommendations = build.TopForUi.ToList(),
            AllSmartRecommendations = build.All.ToList()
        };
    }

    [Fact]
    public void ReportDrivesAndHotStressRunGiveRankedRecommendationsAndProblems()
    {
        // Trace: the 92 °C peak gives a serious processor temperature group pointing to the stress
        // test. Eight pending sectors give storage attention even with SMART passed, and the
        // report line gives services attention. The one serious entry makes the verdict Problems.
        var stress = Stress(StressTestRunState.Completed, "CPU 92 °C");
        var result = Analyze(Report, stress, Drives(passed: true, pending: 8), ["Служба «Центр обновления Windows» отключена."]);

        Assert.Equal(
            new[] { ("temperature_processor", QuickDiagnosticsRecommendationLevel.Serious, QuickDiagnosticsNavigationTarget.StressTest),
                    ("storage_health", QuickDiagnosticsRecommendationLevel.Attention, QuickDiagnosticsNavigationTarget.PcState),
                    ("services", QuickDiagnosticsRecommendationLevel.Attention, QuickDiagnosticsNavigationTarget.PcState) },
            result.SmartRecommendations.Select(r => (r.GroupKey, r.Level, r.Target)));
        Assert.Equal("CPU max: 92 °C", result.SmartRecommendations[0].Metric);
        Assert.Equal("Открыть Стресс-тест", result.SmartRecommendations[0].ButtonText);
        Assert.Contains("температура CPU достигла 92 °C", result.StressConclusionText);
        Assert.Equal(QuickDiagVerdict.Problems, QuickDiagnosticsVerdictRules.Of(result, stress, stoppedByUser: false));
    }

    [Fact]
    public void StoppedByUserCountsOnlyForARunThatDidNotComplete()
    {
        var state = new QuickDiagnosticsRunState();
        state.Begin(QuickDiagStage.Stress);
        var stopped = Stress(StressTestRunState.Stopped);
        // With the run stopped and a stop requested, StoppedByUser turns true and the stage still
        // ends Done; a user-stopped short run then gives Partial.
        state.StressDone(stopped, stopRequested: true);
        Assert.Equal((true, QuickDiagStageState.Done), (state.StoppedByUser, state.State(QuickDiagStage.Stress)));
        Assert.Equal(QuickDiagVerdict.Partial,
            QuickDiagnosticsVerdictRules.Of(Analyze(CleanReport, stopped, null), stopped, state.StoppedByUser));

        // The request came as the run ended on its own: the full result stands.
        var completed = Stress(StressTestRunState.Completed);
        // Each StressDone call sets StoppedByUser anew, so with a Completed run the same request
        // clears it.
        state.StressDone(completed, stopRequested: true);
        Assert.False(state.StoppedByUser);
        Assert.Equal(QuickDiagVerdict.Clean,
            QuickDiagnosticsVerdictRules.Of(Analyze(CleanReport, completed, Drives(true, 0)), completed, state.StoppedByUser));
    }

    [Fact]
    public void IncompleteOrShortStoppedStressRunIsPartialAndATemperatureStopIsAProblem()
    {
        // Preparing means the run never finished, so the verdict stays Partial even with a clean
        // report and no drives.
        var notFinished = Stress(StressTestRunState.Preparing);
        Assert.Equal(QuickDiagVerdict.Partial,
            QuickDiagnosticsVerdictRules.Of(Analyze(CleanReport, notFinished, null), notFinished, false));

        // A stopped run with no headline and no high temperature carries no actionable concern, so
        // it is Partial rather than Problems.
        var stoppedShort = Stress(StressTestRunState.Stopped);
        Assert.Equal(QuickDiagVerdict.Partial,
            QuickDiagnosticsVerdictRules.Of(Analyze(CleanReport, stoppedShort, null), stoppedShort, false));

        // The overheat headline marks a protective stop: with 96 °C the run counts as a problem
        // and yields one serious temperature recommendation.
        var protection = new DiagnosticsStressRunResult
        {
            State = StressTestRunState.Stopped, Headline = "Тест остановлен: перегрев процессора", CpuMaxTemperatureText = "96 °C"
        };
        var result = Analyze(CleanReport, protection, null);
        Assert.Equal(QuickDiagVerdict.Problems, QuickDiagnosticsVerdictRules.Of(result, protection, false));
        Assert.Equal("Серьёзное предупреждение по температуре", Assert.Single(result.AllSmartRecommendations).Title);
    }

    [Fact]
    public void HotCpuIsSeriousFromNinetyDegreesAndAdviceBelow()
    {
        // 86 °C gives an Attention entry with priority 82 and a Recommendations verdict. At 90 °C
        // the same run becomes Problems, so the serious level starts at 90 inclusive.
        var warm = Stress(StressTestRunState.Completed, "86 °C");
        var warmResult = Analyze(CleanReport, warm, Drives(true, 0));
        Assert.Equal((QuickDiagnosticsRecommendationLevel.Attention, 82),
            (warmResult.SmartRecommendations.Single().Level, warmResult.SmartRecommendations.Single().Priority));
        Assert.Equal(QuickDiagVerdict.Recommendations, QuickDiagnosticsVerdictRules.Of(warmResult, warm, false));

        var hot = Stress(StressTestRunState.Completed, "90 °C");
        Assert.Equal(QuickDiagVerdict.Problems, QuickDiagnosticsVerdictRules.Of(Analyze(CleanReport, hot, Drives(true, 0)), hot, false));
    }

    [Fact]
    public void FailingDriveIsSeriousAndNotesFoundCountInTheUiLanguage()
    {
        var stress = Stress(StressTestRunState.Completed);
        // A failed SMART status is Serious with priority 100, above the 82 of a warm CPU.
        var failing = Analyze(CleanReport, stress, Drives(passed: false, pending: 0));
        var storage = Assert.Single(failing.SmartRecommendations);
        Assert.Equal(("storage_health", QuickDiagnosticsRecommendationLevel.Serious, 100), (storage.GroupKey, storage.Level, storage.Priority));
        Assert.Equal(QuickDiagVerdict.Problems, QuickDiagnosticsVerdictRules.Of(failing, stress, false));

        // Without drive data the PC summary's "notes found" text, written in English, still flags storage.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            // The notes-found text is read in the current UI culture, and the builder still
            // recognizes it as a storage remark; the culture is restored in finally so later tests
            // keep theirs.
            var english = Analyze(CleanReport, stress, null, storageText: LocalizationService.Get("Msg_Notes_Found"));
            Assert.Equal("storage_health", Assert.Single(english.SmartRecommendations).GroupKey);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void NoRemarksGiveNoRecommendationsAndAClean()
    {
        var stress = Stress(StressTestRunState.Completed);
        var result = Analyze(CleanReport, stress, Drives(true, 0));
        Assert.Empty(result.AllSmartRecommendations);
        // With nothing to report, the conclusion is the fixed no-issues sentence and the verdict
        // is Clean.
        Assert.Equal("Быстрый стресс-тест завершён: критических температур и ошибок не обнаружено.", result.StressConclusionText);
        Assert.Equal(QuickDiagVerdict.Clean, QuickDiagnosticsVerdictRules.Of(result, stress, false));
    }
}
