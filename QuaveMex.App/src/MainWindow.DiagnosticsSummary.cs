/*
 * Runs the quick stress test while polling live sensor snapshots and reporting progress. It then
 * turns a plain-text hardware report and the stress outcome into display summaries, a merged
 * recommendation list and a final headline. The stress run opens a live sensor session and feeds
 * the execution service a fresh snapshot about once a second until it stops. A finally block stops
 * the sensor session whenever the stress try block is left. The report text is searched for fixed
 * Russian marker phrases: one helper counts critical lines and another collects bullet lines from
 * the recommendations section. BuildPcDiagnosticsSummary combines both with optional smartctl
 * drive data, and BuildDiagnosticsCompositeResult merges that summary, the stress assessment and
 * the builder's recommendations into one result.
 */
using System;

using System.Collections.Generic;




using System.Linq;

using System.Net.Http;

using System.Security.Principal;

using System.Security.Cryptography;



using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;


using Microsoft.Win32;

using QuaveMex.App.Models;

using QuaveMex.App.Localization;

using QuaveMex.App.Services;

using QuaveMex.App.Services.Smart;

using QuaveMex.App.Views;



namespace QuaveMex.App;



public partial class MainWindow

{

    /// <summary>
    /// Always returns a result built from the last update the execution service produced. That
    /// includes the early exit, when the first update is already outside the active states.
    /// </summary>
    private async Task<DiagnosticsStressRunResult> RunQuickStressDiagnosticsAsync(IProgress<string> progress, ProgressWindow progressWindow)

    {

        // Called before the try, so the finally below covers StartAsync, the polling loop and the
        // result building, but not this call itself.
        await _liveSensors.InitializeStressLiveSessionAsync();



        try

        {

            // Disposed when the try block ends, which happens before the finally stops the live
            // sensor session.
            using var execution = new StressTestExecutionService(_paths);

            progress.Report(LocalizationService.Get("R12_Ui_358"));

            // The bar starts at 22, the same base the polling loop adds execution progress to, so
            // the first loop update continues from this value.
            progressWindow.SetDiagnosticsProgress(

                LocalizationService.Get("R12_Ui_302"),

                LocalizationService.Get("R12_Ui_303"),

                22,

                LocalizationService.Get("R12_Ui_359"));



            var currentSnapshot = _liveSensors.GetLatestStressSnapshot();

            var update = await execution.StartAsync(StressTestModeCatalog.Quick, currentSnapshot);



            // Skips polling only when the service reports not running and the start update is
            // neither Preparing nor Running. For example, a start that returns Completed or
            // Stopped at once goes straight to the result.
            if (!execution.IsRunning && update.State is not (StressTestRunState.Preparing or StressTestRunState.Running))

            {

                progress.Report(LocalizationService.Get("R12_Ui_360") + BuildStressTechnicalStatus(update));

                return DiagnosticsStressRunResult.FromUpdate(update);

            }



            // Starts empty, so the first non-empty status is reported. After that a line is
            // reported only when the text changes, not on every one-second pass.
            string lastTechnicalStatus = string.Empty;

            // Keeps polling while either the service says it is running or the latest update is
            // still Preparing or Running. Each pass waits one second before reading a new
            // snapshot.
            while (execution.IsRunning || update.State is StressTestRunState.Preparing or StressTestRunState.Running)

            {

                await Task.Delay(TimeSpan.FromSeconds(1));

                currentSnapshot = _liveSensors.GetLatestStressSnapshot();

                update = await execution.ProcessSnapshotAsync(currentSnapshot);



                // Scales execution progress onto the bar above the base of 22; for example, a
                // ProgressPercent of 50 gives 22 + 31 = 53.
                var executionProgress = 22 + execution.ProgressPercent * 0.62;

                // Remaining time is zero when no planned duration is set. Otherwise it is planned
                // minus elapsed, clamped below; for example, 60 s planned and 63 s elapsed gives
                // -3 s, which becomes 0.
                var remaining = execution.PlannedDuration > TimeSpan.Zero

                    ? execution.PlannedDuration - execution.Elapsed

                    : TimeSpan.Zero;

                if (remaining < TimeSpan.Zero)

                {

                    remaining = TimeSpan.Zero;

                }



                // The stage text switches to the preparation string while the update is Preparing.
                // The detail shows the remaining seconds rounded up, so 12.3 s shows as 13, and a
                // fallback string once nothing remains.
                progressWindow.SetDiagnosticsProgress(

                    LocalizationService.Get("R12_Ui_302"),

                    update.State == StressTestRunState.Preparing

                        ? LocalizationService.Get("R12_Ui_361")

                        : LocalizationService.Get("R12_Ui_303"),

                    executionProgress,

                    remaining.TotalSeconds > 0

                        ? LocalizationService.Format("R12_Fmt_018", Math.Ceiling(remaining.TotalSeconds))

                        : LocalizationService.Get("R12_Ui_362"));



                var technicalStatus = BuildStressTechnicalStatus(update);

                if (!string.Equals(lastTechnicalStatus, technicalStatus, StringComparison.Ordinal))

                {

                    lastTechnicalStatus = technicalStatus;

                    progress.Report(LocalizationService.Get("R12_Ui_363") + technicalStatus);

                }

            }



            // Reached only after the loop sees both a stopped service and an inactive state, so
            // the result reflects the final processed update.
            progress.Report(LocalizationService.Get("R12_Ui_364"));

            return DiagnosticsStressRunResult.FromUpdate(update);

        }

        finally

        {

            _liveSensors.StopStressLiveSession();

        }

    }



    /// <summary>
    /// Picks the most specific text available: UserMessage first, then StatusText, then a localized
    /// label for the state. Whitespace-only messages count as missing, and any state other than the
    /// four listed gets the no-data label.
    /// </summary>
    private static string BuildStressTechnicalStatus(StressExecutionUpdate update)

    {

        if (!string.IsNullOrWhiteSpace(update.UserMessage))

        {

            return update.UserMessage;

        }



        if (!string.IsNullOrWhiteSpace(update.StatusText))

        {

            return update.StatusText;

        }



        return update.State switch

        {

            StressTestRunState.Preparing => LocalizationService.Get("Ui_Preparation"),

            StressTestRunState.Running => LocalizationService.Get("R12_Ui_365"),

            StressTestRunState.Completed => LocalizationService.Get("R12_Ui_366"),

            StressTestRunState.Stopped => LocalizationService.Get("R12_Ui_367"),

            _ => LocalizationService.Get("Ui_No_Data")

        };

    }



    private async Task<QuickDiagnosticsSupplementalData> TryGatherQuickDiagnosticsSupplementalDataAsync(IProgress<string> progress)

    {

        return new QuickDiagnosticsSupplementalData();

    }



    /// <summary>
    /// Copies six fields of the stress result into the input type that
    /// QuickDiagnosticsStressAssessment.Assess and the recommendation builder both take. The remark
    /// check and the composite result therefore assess the same values.
    /// </summary>
    private static QuickDiagnosticsStressInput CreateQuickDiagnosticsStressInput(DiagnosticsStressRunResult stressResult)

    {

        return new QuickDiagnosticsStressInput

        {

            State = stressResult.State,

            Headline = stressResult.Headline,

            CpuMaxTemperatureText = stressResult.CpuMaxTemperatureText,

            GpuMaxTemperatureText = stressResult.GpuMaxTemperatureText,

            DriveMaxTemperatureText = stressResult.DriveMaxTemperatureText,

            Recommendations = stressResult.Recommendations

        };

    }



    /// <summary>
    /// When no drive snapshot is passed, Drives stays null. The storage and SMART texts always come
    /// from pcSummary, which already reflects drive data if BuildPcDiagnosticsSummary received the
    /// same snapshot.
    /// </summary>
    private static QuickDiagnosticsRecommendationBuildResult BuildSmartRecommendations(

        string hardwareReportText,

        PcDiagnosticsSummary pcSummary,

        DiagnosticsStressRunResult stressResult,

        QuickDiagnosticsSupplementalData supplementalData,

        SmartctlDriveSnapshot? drives = null)

    {

        return QuickDiagnosticsRecommendationBuilder.Build(new QuickDiagnosticsRecommendationInput

        {

            Drives = drives?.Drives,

            HardwareReportText = hardwareReportText,

            HardwareRecommendations = pcSummary.Recommendations,

            StorageDisplayText = pcSummary.StorageDisplayText,

            SmartDisplayText = pcSummary.SmartDisplayText,

            PcCriticalRemarksCount = pcSummary.CriticalRemarksCount,

            StressResult = CreateQuickDiagnosticsStressInput(stressResult),

            Supplemental = supplementalData

        });

    }



    private static string ReadUtf8Text(string path) => ReportTextEncoding.ReadText(path);



    /// <summary>
    /// A blank report counts as having remarks, matching ExtractCriticalIssuesCount returning 1 for
    /// it. Otherwise any counted critical line or any collected recommendation line is enough.
    /// </summary>
    private static bool HasHardwareRemarks(string hardwareReportText)

    {

        if (string.IsNullOrWhiteSpace(hardwareReportText))

        {

            return true;

        }



        if (ExtractCriticalIssuesCount(hardwareReportText) > 0)

        {

            return true;

        }



        return ExtractHardwareRecommendationLines(hardwareReportText).Count > 0;

    }



    /// <summary>
    /// Any state other than Completed or Stopped counts as a remark without assessing temperatures.
    /// For those two states the assessment's actionable-concern flag decides.
    /// </summary>
    private static bool HasStressRemarks(DiagnosticsStressRunResult stressResult)

    {

        if (stressResult.State is not (StressTestRunState.Completed or StressTestRunState.Stopped))

        {

            return true;

        }



        var assessment = QuickDiagnosticsStressAssessment.Assess(CreateQuickDiagnosticsStressInput(stressResult));

        return assessment.HasActionableConcern;

    }



    private static PcDiagnosticsSummary BuildPcDiagnosticsSummary(string hardwareReportText, SmartctlDriveSnapshot? drives = null)

    {

        var text = hardwareReportText ?? string.Empty;

        var generalLine = ExtractLineStartingWith(text, "Windows:");

        var criticalCount = ExtractCriticalIssuesCount(text);

        var recommendations = ExtractHardwareRecommendationLines(text);

        var hasRemarks = HasHardwareRemarks(text);



        string windowsDisplay = LocalizationService.Get("R12_Ui_373");

        // Searches the whole text, not single lines. A "windows" in one section and an error word
        // stem in an unrelated section are enough to switch to the notes-found text.
        if (text.Contains("не актив", StringComparison.OrdinalIgnoreCase)

            || (text.Contains("ошиб", StringComparison.OrdinalIgnoreCase)

                && text.Contains("windows", StringComparison.OrdinalIgnoreCase)))

        {

            windowsDisplay = LocalizationService.Get("Msg_Notes_Found");

        }



        // Also matches across the whole report, so a risk word anywhere, even outside the storage
        // section, marks storage as having notes.
        string storageDisplay = text.Contains("мало места", StringComparison.OrdinalIgnoreCase)

                             || text.Contains("критично", StringComparison.OrdinalIgnoreCase)

                             || text.Contains("риск", StringComparison.OrdinalIgnoreCase)

            ? LocalizationService.Get("Msg_Notes_Found")

            : LocalizationService.Get("R12_Ui_374");



        // Only lines holding "HealthStatus:" feed the SMART text, and the branches below are tried
        // in order. For example, one no-data line and one "Warning" line give notes-found, because
        // not all lines lack data.
        var smartLines = text

            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)

            .Where(line => line.Contains("HealthStatus:", StringComparison.OrdinalIgnoreCase))

            .ToList();



        string smartDisplay;

        if (smartLines.Count == 0)

        {

            smartDisplay = LocalizationService.Get("Ui_No_Data");

        }

        else if (smartLines.All(line => line.Contains("нет данных", StringComparison.OrdinalIgnoreCase)))

        {

            smartDisplay = LocalizationService.Get("R12_Ui_375");

        }

        else if (smartLines.Any(line =>

                     line.Contains("warning", StringComparison.OrdinalIgnoreCase)

                     || line.Contains("bad", StringComparison.OrdinalIgnoreCase)

                     || line.Contains("critical", StringComparison.OrdinalIgnoreCase)))

        {

            smartDisplay = LocalizationService.Get("Msg_Notes_Found");

        }

        else

        {

            smartDisplay = LocalizationService.Get("R12_Ui_376");

        }



        string L(string key) => LocalizationService.Get(key);



        // A drive snapshot overrides both texts derived from the report. The low-space marker from
        // the report matters only when the verdict falls to the default arm. The guarded Notice
        // arm must stay above the plain one: Notice with Notice = 0 and WithoutData = 2 gives the
        // incomplete-data label.
        if (drives is not null)

        {

            var driveSummary = drives.Summary;

            var tightSpace = text.Contains("мало места", StringComparison.OrdinalIgnoreCase);

            storageDisplay = driveSummary.Verdict switch

            {

                DriveVerdict.Critical => L("Drv_Quick_Storage_Critical"),

                DriveVerdict.Problem => L("Drv_Quick_Storage_Problems"),

                DriveVerdict.Notice when driveSummary.Notice == 0 && driveSummary.WithoutData > 0

                    => L("DrvSec_Incomplete"),

                DriveVerdict.Notice => L("Msg_Notes_Found"),

                DriveVerdict.NoData => L("Ui_No_Data"),

                _ => tightSpace

                    ? L("Msg_Notes_Found")

                    : L("R12_Ui_374"),

            };

            smartDisplay = drives.SmartLine switch

            {

                SmartLineKind.Problems => L("Drv_Quick_Smart_Problems"),

                SmartLineKind.Partial => L("R12_Ui_375"),

                SmartLineKind.Unavailable => L("Drv_Quick_Smart_Unavailable"),

                _ => L("R12_Ui_376")

            };

        }



        // The Windows text becomes no-data whenever generalLine is blank, even if the marker
        // phrases matched. HasRemarks and the critical count come from the report text alone and
        // ignore drive data.
        return new PcDiagnosticsSummary

        {

            WindowsDisplayText = string.IsNullOrWhiteSpace(generalLine) ? LocalizationService.Get("Ui_No_Data") : windowsDisplay,

            StorageDisplayText = storageDisplay,

            SmartDisplayText = smartDisplay,

            CriticalRemarksCount = criticalCount,

            RecommendationCount = recommendations.Count,

            Recommendations = recommendations,

            HasRemarks = hasRemarks,

            WindowsLine = generalLine

        };

    }



    /// <summary>
    /// A blank report returns 1, so it is treated as one critical issue. If either of the two
    /// phrases below appears anywhere, the count is 0 regardless of what other lines contain.
    /// </summary>
    private static int ExtractCriticalIssuesCount(string hardwareReportText)

    {

        if (string.IsNullOrWhiteSpace(hardwareReportText))

        {

            return 1;

        }



        if (hardwareReportText.Contains("Критичных замечаний не найдено.", StringComparison.OrdinalIgnoreCase)

            || hardwareReportText.Contains("РљСЂРёС‚РёС‡РЅС‹С… Р·Р°РјРµС‡Р°РЅРёР№ РЅРµ РЅР°Р№РґРµРЅРѕ.", StringComparison.OrdinalIgnoreCase))

        {

            return 0;

        }



        // Counts every line holding any of these markers, except lines stating that nothing was
        // found. A line with several markers counts once, and duplicate lines each count.
        var criticalLines = hardwareReportText

            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)

            .Where(line => !QuickDiagnosticsRecommendationBuilder.IsNegatedFinding(line))

            .Where(line => line.Contains("критич", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("smart-проблем", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("SMART-проблем", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("не активирована", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("не выполнена", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("требует внимания", StringComparison.OrdinalIgnoreCase)

                        || line.Contains("риск", StringComparison.OrdinalIgnoreCase))

            .ToList();



        return criticalLines.Count;

    }



    /// <summary>
    /// The stress counts as a problem for any state other than Completed or Stopped. Stress
    /// concerns raise hasProblems only for Stopped, so concerns from a Completed run affect neither
    /// the headline nor the problem flag. The headline checks in priority order: stress problem,
    /// then problems, then recommendations, then the all-clear text.
    /// </summary>
    private DiagnosticsCompositeResult BuildDiagnosticsCompositeResult(

        PcDiagnosticsSummary pcSummary,

        DiagnosticsStressRunResult stressResult,

        string reportPath,

        bool hasRemarks,

        QuickDiagnosticsRecommendationBuildResult smartRecommendationResult)

    {

        var hardwareRecommendations = pcSummary.Recommendations;

        var stressAssessment = QuickDiagnosticsStressAssessment.Assess(CreateQuickDiagnosticsStressInput(stressResult));



        // Hardware lines come first, followed by the builder items formatted as "Title:
        // Description". Blank entries are dropped and duplicates are removed ignoring case,
        // keeping the first occurrence and its order.
        var displayRecommendations = hardwareRecommendations

            .Concat(smartRecommendationResult.All.Select(item => $"{item.Title}: {item.Description}"))

            .Where(item => !string.IsNullOrWhiteSpace(item))

            .Distinct(StringComparer.OrdinalIgnoreCase)

            .ToList();



        var stressProblem = !(stressResult.State is StressTestRunState.Completed or StressTestRunState.Stopped);



        var hasProblems = pcSummary.CriticalRemarksCount > 0

                          || (stressResult.State == StressTestRunState.Stopped && stressAssessment.HasActionableConcern);



        var hasSmartRecommendations = smartRecommendationResult.All.Count > 0;

        var hasRecommendations = hardwareRecommendations.Count > 0 || hasSmartRecommendations;



        var overallHeadline = stressProblem

            ? LocalizationService.Get("R12_Ui_313")

            : hasProblems

                ? LocalizationService.Get("R12_Ui_377")

                : hasRecommendations

                    ? LocalizationService.Get("R12_Ui_378")

                    : LocalizationService.Get("R12_Ui_379");






        // The first arm applies only to a Completed run with no problems and no recommendations,
        // and it picks a text by whether CPU temperature was checked. A Stopped run with nothing
        // found falls through to the last arm and gets R12_Ui_380 whatever the temperature check
        // says.
        var recommendationText = !hasProblems && !hasRecommendations && stressResult.State == StressTestRunState.Completed

            ? LocalizationService.Get(stressAssessment.CpuTemperatureChecked

                ? "R12_Ui_380"

                : "Qd_Final_NoTemp")

            : hasProblems

                ? LocalizationService.Get("R12_Ui_381")

                : stressProblem

                    ? LocalizationService.Get("R12_Ui_382")

                    : hasSmartRecommendations

                        ? LocalizationService.Get("R12_Ui_383")

                        : hasRecommendations

                            ? LocalizationService.Get("R12_Ui_384")

                            : LocalizationService.Get("R12_Ui_380");



        // The result's HasProblems also includes the stress problem, unlike the local hasProblems
        // used for the texts. The duration falls back from actual to planned to no-data.
        return new DiagnosticsCompositeResult

        {

            OverallHeadline = overallHeadline,

            TechnicalReportPath = reportPath,

            PcSummary = pcSummary,

            StressStatusText = stressResult.State switch

            {

                StressTestRunState.Completed => LocalizationService.Get("R12_Ui_366"),

                StressTestRunState.Stopped => LocalizationService.Get("R12_Ui_367"),

                _ => LocalizationService.Get("R12_Ui_385")

            },

            StressDurationText = string.IsNullOrWhiteSpace(stressResult.ActualDurationText)

                ? (string.IsNullOrWhiteSpace(stressResult.PlannedDurationText) ? LocalizationService.Get("Ui_No_Data") : stressResult.PlannedDurationText)

                : stressResult.ActualDurationText,

            StressConclusionText = stressAssessment.ConclusionText,

            CpuMaxTemperatureText = string.IsNullOrWhiteSpace(stressResult.CpuMaxTemperatureText) ? LocalizationService.Get("Ui_No_Data") : stressResult.CpuMaxTemperatureText,

            GpuMaxTemperatureText = string.IsNullOrWhiteSpace(stressResult.GpuMaxTemperatureText) ? LocalizationService.Get("Ui_No_Data") : stressResult.GpuMaxTemperatureText,

            DriveMaxTemperatureText = string.IsNullOrWhiteSpace(stressResult.DriveMaxTemperatureText) ? LocalizationService.Get("Ui_No_Data") : stressResult.DriveMaxTemperatureText,

            RecommendationText = recommendationText,

            FinalMessage = recommendationText,

            Recommendations = displayRecommendations,

            SmartRecommendations = smartRecommendationResult.TopForUi.ToList(),

            AllSmartRecommendations = smartRecommendationResult.All.ToList(),

            HasMoreSmartRecommendations = smartRecommendationResult.HasMoreThanUiLimit,

            CpuTemperatureChecked = stressAssessment.CpuTemperatureChecked,

            HasRemarks = hasProblems || hasRecommendations || stressProblem,

            HasProblems = hasProblems || stressProblem,

            HasRecommendations = hasRecommendations

        };

    }



    /// <summary>
    /// A kind not listed here is shown as its enum name.
    /// </summary>
    private static string FormatRecommendationKind(QuickDiagnosticsRecommendationKind kind)

    {

        return kind switch

        {

            QuickDiagnosticsRecommendationKind.Storage => LocalizationService.Get("Ui_Drives"),

            QuickDiagnosticsRecommendationKind.Temperature => LocalizationService.Get("R12_Ui_386"),

            QuickDiagnosticsRecommendationKind.CriticalErrors => LocalizationService.Get("Ui_Critical_Windows_Errors"),

            QuickDiagnosticsRecommendationKind.BackgroundStartup => LocalizationService.Get("Ui_Background_And_Startup"),

            QuickDiagnosticsRecommendationKind.Services => LocalizationService.Get("R12_Ui_295"),

            _ => kind.ToString()

        };

    }



    /// <summary>
    /// A line starting with "====" opens a section. Lines are collected only while the latest
    /// header contains the Russian word for recommendations, and the next header ends collection.
    /// Lines before any header are ignored. For example, "  • Обновите драйверы " is stored as
    /// "Обновите драйверы".
    /// </summary>
    private static List<string> ExtractHardwareRecommendationLines(string hardwareReportText)

    {

        if (string.IsNullOrWhiteSpace(hardwareReportText))

        {

            return new List<string>();

        }



        var lines = hardwareReportText

            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);



        var recommendations = new List<string>();

        var inRecommendationsBlock = false;



        foreach (var originalLine in lines)

        {

            var line = originalLine.Trim();



            if (line.StartsWith("====", StringComparison.Ordinal))

            {

                inRecommendationsBlock = line.Contains("Рекомендации", StringComparison.OrdinalIgnoreCase);

                continue;

            }



            if (!inRecommendationsBlock || string.IsNullOrWhiteSpace(line))

            {

                continue;

            }



            // Inside the recommendations block, the "no critical remarks found" sentence is
            // skipped and not taken as advice.
            if (line.Contains("Критичных замечаний не найдено", StringComparison.OrdinalIgnoreCase))

            {

                continue;

            }



            // Removes only one leading marker character, so "--x" becomes "-x".
            if (line.StartsWith("•", StringComparison.Ordinal) || line.StartsWith("-", StringComparison.Ordinal))

            {

                line = line.Substring(1).Trim();

            }



            if (!string.IsNullOrWhiteSpace(line))

            {

                recommendations.Add(line);

            }

        }



        // Drops lines with the "normal" or "not detected" phrases after collection, then removes
        // duplicates ignoring case, keeping the first occurrence.
        return recommendations

            .Where(line => !line.Contains("в норме", StringComparison.OrdinalIgnoreCase))

            .Where(line => !line.Contains("не обнаружено", StringComparison.OrdinalIgnoreCase))

            .Distinct(StringComparer.OrdinalIgnoreCase)

            .ToList();

    }

}
