/*
 * Builds the diagnostics dialogs of the main window. A confirmation asks before the full check
 * runs. A result window shows a DiagnosticsCompositeResult as a banner, an attention card with one
 * button per smart recommendation, PC and stress cards, and an optional list of recommendations.
 * Each recommendation button goes through NavigateFromDiagnosticsRecommendation to the Diagnostics
 * page and the view it names. The technical-report action either opens the report file or offers
 * Pro, depending on the edition. Two helpers build a per-run report path and pull one line out of
 * report text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Asks before the full diagnostics flow: what is read, the short load, what the check does not
    /// do, and that the technical report belongs to Pro.
    /// </summary>
    private bool ShowDiagnosticsLaunchConfirmation()
    {
        // Looks each key up in the current language at the moment the dialog is built.
        static string L(string key) => LocalizationService.Get(key);
        // Returns ConfirmOperation's answer unchanged.
        return ConfirmOperation(new OperationConfirmConfig
        {
            WindowTitle = L("R12_Ui_297"),
            IconAssetPath = "QuickDiagnostics/summary.png",
            Title = L("R12_Ui_297"),
            Subtitle = L("Qd_Sub1"),
            IntroText = L("Qd_Before_Banner"),
            Sections = new[]
            {
                new HelpInfoSection { Title = L("Qd_St_Pc_T"), Description = L("Qd_Pc_What") },
                new HelpInfoSection { Title = L("Qd_St_Stress_T"), Description = L("Qd_Stress_What") + " " + L("Qd_Stress_Care") },
                new HelpInfoSection { Title = L("Qd_St_Analysis_T"), Description = L("Qd_Analysis_Free") },
                new HelpInfoSection { Title = L("Qd_Free_Title"), Description = L("Qd_Free_Text") },
                new HelpInfoSection
                {
                    Title = L("Qd_Not_Title"),
                    Description = string.Join(" ", L("Qd_Not_Fix"), L("Qd_Not_Delete"), L("Qd_Not_Settings"), L("Qd_Not_Report"))
                }
            },
            WarningText = L("Qd_Run_Note"),
            ConfirmButtonText = L("Ui_Run_Diagnostics")
        });
    }

    /// <summary>
    /// The full flow's result: headline and final message, what requires attention with a button
    /// per recommendation that opens the section it names, the PC and stress summary, the maximum
    /// temperatures. The technical report is a Pro feature and its button offers Pro.
    /// </summary>
    private void ShowDiagnosticsResultWindow(DiagnosticsCompositeResult result)
    {
        static string L(string key) => LocalizationService.Get(key);
        // L takes a resource key, while D localizes text that already comes built inside the
        // result.
        static string D(string text) => LocalizationService.LocalizeDisplayText(text);

        var shell = new OperationShellWindow { Owner = this };
        // Whatever way the result window closes, the main window is brought back.
        shell.Closed += (_, _) => BringMainWindowBack();
        shell.SetHeader(L("R12_Ui_297"), L("Qd_Sub3"), "QuickDiagnostics/summary.png");

        var body = new StackPanel();
        // Problems outrank recommendations: Warn when there are problems, Info when there are only
        // recommendations, Ok otherwise.
        body.Children.Add(OperationParts.Banner(
            result.HasProblems ? OpTone.Warn : result.HasRecommendations ? OpTone.Info : OpTone.Ok,
            D(result.OverallHeadline),
            D(result.FinalMessage)));

        var attention = new List<UIElement> { OperationParts.CardTitle(L("Ui_Items_Requiring_Attention")) };
        // A placeholder line keeps the attention card from being empty.
        if (result.SmartRecommendations.Count == 0)
        {
            attention.Add(OperationParts.Label(L("R12_Ui_398"), 13.5));
        }

        foreach (var recommendation in result.SmartRecommendations)
        {
            attention.Add(OperationParts.Label(D(recommendation.Title) + " · " + D(recommendation.LevelDisplayText), 14,
                weight: FontWeights.SemiBold, margin: new Thickness(0, 10, 0, 0)));
            attention.Add(OperationParts.Label(D(recommendation.Description), 13, margin: new Thickness(0, 4, 0, 0)));
            // Each button's handler captures its own recommendation's target.
            var target = recommendation.Target;
            var open = new Button
            {
                Content = D(recommendation.ButtonText),
                Style = (Style)FindResource("BeeSecondaryButton"),
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            open.Click += (_, _) => NavigateFromDiagnosticsRecommendation(target);
            attention.Add(open);
        }

        // Notes that more smart recommendations exist than are listed here.
        if (result.HasMoreSmartRecommendations)
        {
            attention.Add(OperationParts.Muted12(L("R12_Ui_399"), new Thickness(0, 8, 0, 0)));
        }

        // The card turns Warn when at least one smart recommendation is listed.
        body.Children.Add(OperationParts.Card(attention, result.SmartRecommendations.Count > 0 ? OpTone.Warn : OpTone.Ok));

        var pc = result.PcSummary;
        body.Children.Add(OperationParts.Card(new UIElement[]
        {
            OperationParts.CardTitle(L("Ui_PC_Health")),
            OperationParts.LabelRow("Windows", D(pc.WindowsDisplayText)),
            OperationParts.LabelRow(L("R12_Ui_389").TrimEnd(' ', ':'), D(pc.StorageDisplayText)),
            OperationParts.LabelRow("SMART", D(pc.SmartDisplayText)),
            OperationParts.LabelRow(L("R12_Ui_390").TrimEnd(' ', ':'), pc.CriticalRemarksCount.ToString(CultureInfo.InvariantCulture)),
            OperationParts.LabelRow(L("R12_Ui_391").TrimEnd(' ', ':'), pc.RecommendationCount.ToString(CultureInfo.InvariantCulture))
        }));
        body.Children.Add(OperationParts.Card(new UIElement[]
        {
            OperationParts.CardTitle(L("R12_Ui_302")),
            OperationParts.LabelRow(L("R12_Ui_393").TrimEnd(' ', ':'), result.StressStatusText),
            OperationParts.LabelRow(L("Msg_Duration").TrimEnd(' ', ':'), result.StressDurationText),
            OperationParts.LabelRow(L("Qd_Row_Conclusion"), D(result.StressConclusionText)),
            OperationParts.LabelRow("CPU max", result.CpuMaxTemperatureText),
            OperationParts.LabelRow("GPU max", result.GpuMaxTemperatureText),
            OperationParts.LabelRow(L("R12_Ui_395").TrimEnd(' ', ':'), result.DriveMaxTemperatureText)
        }));

        // This card appears only when the result holds plain recommendation lines.
        if (result.Recommendations.Count > 0)
        {
            var lines = new List<UIElement> { OperationParts.CardTitle(L("Qd_Tile_Recs")) };
            lines.AddRange(result.Recommendations.Select(line => OperationParts.Bullet(D(line), 13)));
            body.Children.Add(OperationParts.Card(lines));
        }

        shell.SetBody(body, true);

        // Without the technical-report entitlement the action offers Pro; otherwise it opens the
        // report once it exists.
        var technicalAllowed = EditionService.CanUseFeature(AppFeatureId.DiagnosticsTechnicalReport);
        var technicalPath = result.TechnicalReportPath;
        shell.SetActions(new[]
        {
            new OperationAction(L(technicalAllowed ? "R12_Ui_396" : "R12_Ui_397"), OpButtonKind.Secondary, () =>
            {
                if (!technicalAllowed)
                {
                    EditionService.ShowProRequiredDialog(shell);
                    return;
                }

                // Shell execution opens the report with the application Windows associates with
                // its file type.
                Process.Start(new ProcessStartInfo(technicalPath) { UseShellExecute = true });
            }, !technicalAllowed || File.Exists(technicalPath)),
            new OperationAction(L("Ui_Reports_Folder"), OpButtonKind.Secondary, () =>
            {
                // The folder is created first, so Explorer always opens an existing folder.
                Directory.CreateDirectory(_paths.ReportsDir);
                Process.Start(new ProcessStartInfo("explorer.exe", _paths.ReportsDir) { UseShellExecute = true });
            }),
            new OperationAction(L("Op15_Btn_Close"), OpButtonKind.Primary, () => shell.Close())
        });
        shell.Show();
        // Activate brings the result window to the front after the work that produced it.
        shell.Activate();
    }

    /// <summary>
    /// A recommendation opens the section it names from the Diagnostics page: the PC state report,
    /// the stress test window, or the Pro offer for the Pro-only critical errors and startup views.
    /// </summary>
    private void NavigateFromDiagnosticsRecommendation(QuickDiagnosticsNavigationTarget target)
    {
        // The Diagnostics page is shown first, so the view opened below appears over it. A target
        // not listed in the switch only shows that page.
        ShowPage(DiagnosticsPage, NavDiagnostics);
        switch (target)
        {
            case QuickDiagnosticsNavigationTarget.PcState:
                RunDiagnosticsPC(this, new RoutedEventArgs());
                break;
            case QuickDiagnosticsNavigationTarget.StressTest:
                RunDiagnosticsStressTest(this, new RoutedEventArgs());
                break;
            case QuickDiagnosticsNavigationTarget.CriticalErrors:
                OpenCriticalErrorsWindow();
                break;
            case QuickDiagnosticsNavigationTarget.StartupBackground:
                OpenStartupBackgroundWindow();
                break;
        }
    }

    /// <summary>
    /// A new file per run in the reports folder, named by mode and time, so an earlier report is
    /// never overwritten.
    /// </summary>
    private string BuildHardwareReportPath(string mode)
    {
        // Invariant culture keeps the stamp's digits and layout the same whatever the interface
        // language.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(_paths.ReportsDir, $"pc-state-{mode}-{stamp}.txt");
    }

    /// <summary>
    /// The first line that starts with the prefix, leading blanks ignored, trimmed; empty when no
    /// line does.
    /// </summary>
    private static string ExtractLineStartingWith(string text, string prefix)
    {
        // Lines are split on both CRLF and LF and trimmed on both ends before a case-insensitive
        // prefix match. Example: the line "  Model: X" with the prefix "model:" gives "Model: X".
        return text
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
    }
}
