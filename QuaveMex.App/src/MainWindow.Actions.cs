/*
 * Holds the main window's handlers that start diagnostics, network checks, cleanup, light-mode,
 * measure and program-install operations, most of them by opening a child window owned by this one
 * whose Closed event calls BringMainWindowBack. The full diagnostics flow runs in a fixed order:
 * hardware report, drive read, quick stress test, supplemental data, then recommendations and a
 * composite result, while a progress window walks through four stage markers. The two diagnostics
 * methods share the _isModuleRunning flag and SetMainButtonsEnabled to refuse a second run; they
 * set the flag when starting and clear it in finally. Program installs collect IDs from four
 * checkboxes, resolve them through ProgramCatalog and pass the result to a sequential installer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Data;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.App
{
    public partial class MainWindow : Window
    {
        private async Task RunDiagnosticsFullFlowAsync()
        {
            // The busy check comes before the confirmation prompt, so a second request while one
            // is running never shows that prompt and gets an informational box instead.
            if (_isModuleRunning)
            {
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_An_Operation_Is_Already_Running_Wait_For_It_To_Finish"));
                LocalizedMessageBox.Show(this, LocalizationService.Get("Msg_Another_Operation_Is_Already_Running_Wait_For_It_To_Finish_And_Try_Again"), "LorvoLio Center", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ShowDiagnosticsLaunchConfirmation())
            {
                return;
            }

            // Created outside the try block so the catch handler can still write the error into
            // this window and mark its stages failed.
            var progressWindow = new ProgressWindow(
                title: LocalizationService.Get("R12_Ui_297"),
                subtitle: LocalizationService.Get("Msg_Checking_Windows_Hardware_Drives_And_Stability_Under_A_Short_Load"))
            {
                Owner = this
            };
            progressWindow.Closed += (_, _) => BringMainWindowBack();

            // Progress<T> captures the current synchronization context, so reports made on worker
            // code are posted back to the UI thread before AppendStatus runs.
            IProgress<string> progress = new Progress<string>(progressWindow.AppendStatus);
            progressWindow.EnableDiagnosticsMode();
            // Each stage is a marker and label pair: "●" is the active stage, "○" is pending, "✓"
            // is done, "!" is a warning and "✕" is failed. The same four labels are rewritten at
            // every step.
            progressWindow.SetDiagnosticsStages("●", LocalizationService.Get("Msg_Checking_PC_Health"), "○", LocalizationService.Get("Msg_Quick_Stress_Test_Pending"), "○", LocalizationService.Get("Msg_Technical_Report_Pending"), "○", LocalizationService.Get("Ui_Done"));
            progressWindow.SetDiagnosticsProgress(LocalizationService.Get("Ui_PC_Health"), LocalizationService.Get("R12_Ui_298"), 8, LocalizationService.Get("R12_Ui_299"));
            progressWindow.Show();

            try
            {
                // Set only after the confirmation, so a cancelled prompt leaves the flag
                // untouched. The finally block resets the flag and buttons whether the steps
                // succeed or throw.
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Quick_Diagnostics_Checking"));
                progress.Report(LocalizationService.Get("R12_Ui_300"));
                progress.Report(LocalizationService.Get("R12_Ui_301"));

                // ConfigureAwait(true) keeps each continuation on the UI thread, which the later
                // updates to FooterLeft and progressWindow depend on.
                string hardwareReportPath = await _hardwareDiagnostics.RunAsync("hardware", progress).ConfigureAwait(true);
                string hardwareReportText = ReadUtf8Text(hardwareReportPath);
                // Stored in a field as well as used here, and the same snapshot feeds both the PC
                // summary and the recommendations below.
                _quickDriveSnapshot = await SmartctlDriveReader.ReadAsync(_paths).ConfigureAwait(true);
                PcDiagnosticsSummary pcSummary = BuildPcDiagnosticsSummary(hardwareReportText, _quickDriveSnapshot);

                progressWindow.SetDiagnosticsStages("✓", LocalizationService.Get("Msg_PC_Health_Checked"), "●", LocalizationService.Get("Msg_Running_Quick_Stress_Test"), "○", LocalizationService.Get("Msg_Technical_Report_Pending"), "○", LocalizationService.Get("Ui_Done"));
                progressWindow.SetDiagnosticsProgress(LocalizationService.Get("R12_Ui_302"), LocalizationService.Get("R12_Ui_303"), 22, LocalizationService.Get("R12_Ui_304"));

                progress.Report(LocalizationService.Get("R12_Ui_305"));
                // The returned State decides the stress stage marker. Anything other than
                // Completed shows "!" rather than failing the whole flow.
                DiagnosticsStressRunResult stressResult = await RunQuickStressDiagnosticsAsync(progress, progressWindow).ConfigureAwait(true);

                progressWindow.SetDiagnosticsStages("✓", LocalizationService.Get("Msg_PC_Health_Checked"), stressResult.State == StressTestRunState.Completed ? "✓" : "!", stressResult.State == StressTestRunState.Completed ? LocalizationService.Get("Msg_Quick_Stress_Test_Completed") : LocalizationService.Get("R12_Ui_306"), "●", LocalizationService.Get("Msg_Creating_Technical_Report"), "○", LocalizationService.Get("Ui_Done"));
                progressWindow.SetDiagnosticsProgress(LocalizationService.Get("Ui_Technical_Report"), LocalizationService.Get("R12_Ui_307"), 90, LocalizationService.Get("R12_Ui_299"));
                progress.Report(LocalizationService.Get("R12_Ui_308"));

                QuickDiagnosticsSupplementalData supplemental = await TryGatherQuickDiagnosticsSupplementalDataAsync(progress).ConfigureAwait(true);
                QuickDiagnosticsRecommendationBuildResult recommendations = BuildSmartRecommendations(hardwareReportText, pcSummary, stressResult, supplemental, _quickDriveSnapshot);
                // Left empty here, so the composite result gets an empty support report path.
                string supportReportPath = string.Empty;
                // Any one of three sources sets the flag. For example, clean hardware text and no
                // stress remarks with two recommendations still make hasRemarks true.
                bool hasRemarks = HasHardwareRemarks(hardwareReportText) || HasStressRemarks(stressResult) || recommendations.All.Count > 0;
                DiagnosticsCompositeResult compositeResult = BuildDiagnosticsCompositeResult(pcSummary, stressResult, supportReportPath, hasRemarks, recommendations);

                progress.Report(LocalizationService.Get("R12_Ui_309"));
                progressWindow.SetDiagnosticsStages("✓", LocalizationService.Get("Msg_PC_Health_Checked"), stressResult.State == StressTestRunState.Completed ? "✓" : "!", stressResult.State == StressTestRunState.Completed ? LocalizationService.Get("Msg_Quick_Stress_Test_Completed") : LocalizationService.Get("R12_Ui_306"), "✓", LocalizationService.Get("R12_Ui_310"), "✓", LocalizationService.Get("Ui_Done"));
                // Both finish calls pass true for success. hasRemarks only chooses how the
                // diagnostics finish is shown.
                progressWindow.MarkDiagnosticsFinished(true, hasRemarks);
                progressWindow.MarkFinished(true);

                FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Quick_Diagnostics_Done"));
                ShowDiagnosticsResultWindow(compositeResult);
            }
            catch (Exception ex)
            {
                progressWindow.AppendStatus(LocalizationService.Get("Msg_Error_37ECEB9F") + ex.Message);
                // Whichever step threw, the first stage stays "✓", the stress and report stages
                // become "✕" and the final stage becomes "!".
                progressWindow.SetDiagnosticsStages("✓", LocalizationService.Get("Msg_PC_Health_Checked"), "✕", LocalizationService.Get("R12_Ui_311"), "✕", LocalizationService.Get("R12_Ui_312"), "!", LocalizationService.Get("R12_Ui_313"));
                progressWindow.SetDiagnosticsProgress(LocalizationService.Get("Msg_Error_BF22DFEE"), LocalizationService.Get("Msg_Comprehensive_Diagnostics_Ended_Early_You_Can_Open_The_Details_Below"), 100, LocalizationService.Get("R12_Ui_314"));
                // Passes true for remarks so a failed run is never presented as clean.
                progressWindow.MarkDiagnosticsFinished(false, true);
                progressWindow.MarkFinished(false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Quick_Diagnostics_Error"));
                LocalizedMessageBox.Show(this, ex.Message, LocalizationService.Get("Msg_Quick_PC_Diagnostics"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isModuleRunning = false;
                SetMainButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Nothing here is awaited. The method builds a report path and opens a non-modal window,
        /// so any report work belongs to that window.
        /// </summary>
        private async Task RunHardwareDiagnosticsAsync(string mode, string title, string subtitle)
        {
            if (_isModuleRunning)
            {
                // Unlike the full flow, a busy state here only updates the footer and shows no
                // message box.
                FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_An_Operation_Is_Already_Running_Wait_For_It_To_Finish"));
                return;
            }

            try
            {
                _isModuleRunning = true;
                SetMainButtonsEnabled(false);
                LogPcStateTiming("PCState_Open_Click", 0L, false);
                LogPcStateTiming("HardwareDiagnostics_RunAsync_Total", 0L, false);
                FooterLeft.Text = LocalizationService.LocalizeDisplayText($"{title}{LocalizationService.Get("Msg_Opening_Visual_Report")}");

                // Only "disks", compared without case, keeps the disks view. For example, "DISKS"
                // gives "disks", while "hardware" or any other mode gives "summary".
                string visualMode = mode.Equals("disks", StringComparison.OrdinalIgnoreCase) ? "disks" : "summary";
                string reportPath = BuildHardwareReportPath(mode);
                var window = new HardwareVisualReportWindow(
                    $"{title}{LocalizationService.Get("R12_Ui_315")}",
                    reportPath,
                    visualMode)
                {
                    Owner = this
                };
                window.Closed += (_, _) => BringMainWindowBack();
                // Show does not block, so the finally block clears the flag and re-enables the
                // buttons as soon as the window appears, not when it closes.
                window.Show();
            }
            catch (Exception ex)
            {
                FooterLeft.Text = LocalizationService.LocalizeDisplayText($"{title}{LocalizationService.Get("Msg_Error")}");
                LocalizedMessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isModuleRunning = false;
                SetMainButtonsEnabled(true);
            }
        }

        private void ShowNetworkDiagnostics(object sender, RoutedEventArgs e)
        {
            var window = new NetworkDiagnosticsWindow
            {
                Owner = this
            };
            window.Closed += (_, _) => BringMainWindowBack();
            window.Show();
            // The task is discarded, so this handler returns at once and does not observe how the
            // run ends.
            _ = window.RunAsync();
        }

        private void RunInternetSafe(object sender, RoutedEventArgs e)
        {
            // Same launch as ShowNetworkDiagnostics except that StandardMode is set before the
            // window is shown.
            var window = new NetworkDiagnosticsWindow
            {
                Owner = this,
                StandardMode = true
            };
            window.Closed += (_, _) => BringMainWindowBack();
            window.Show();
            _ = window.RunAsync();
        }

        private void RunCleanSafe(object sender, RoutedEventArgs e)
        {
            OpenCleanupOperation(CleanupSpecs.Basic());
        }

        private void RunLightBasic(object sender, RoutedEventArgs e)
        {
            OpenLightOperation(LightModeSpecs.Basic());
        }

        private void RunLightRestore(object sender, RoutedEventArgs e)
        {
            OpenLightOperation(LightModeSpecs.Restore());
        }

        private void RunMeasureBefore(object sender, RoutedEventArgs e)
        {
            OpenMeasureOperation(MeasureSpecs.Before());
        }

        private void RunMeasureCompare(object sender, RoutedEventArgs e)
        {
            OpenMeasureOperation(MeasureSpecs.Compare());
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, which lets the before-result window
        /// call it as a compare callback.
        /// </summary>
        private Task RunMeasureCompareAsync()
        {
            OpenMeasureOperation(MeasureSpecs.Compare());
            return Task.CompletedTask;
        }

        private static bool IsMeasureFriendlyResultAction(string moduleId, string actionId)
        {
            // moduleId is compared without case but actionId is ordinal. ("MEASURE", "compare")
            // returns true, while ("measure", "Compare") returns false.
            return string.Equals(moduleId, "measure", StringComparison.OrdinalIgnoreCase)
                && (actionId == "before" || actionId == "compare");
        }

        private void ShowMeasureBeforeFriendlyResult()
        {
            var check = MeasureSummaryBuilder.TryLoadBeforeSnapshot(
                MeasureSnapshotHelper.GetBeforeJsonPath(_catalog));
            // When the before snapshot does not load, the null result falls back to five fixed
            // localized lines, so the window always gets content.
            var lines = check?.ToBulletLines().ToList() ?? new System.Collections.Generic.List<string>
            {
                LocalizationService.Get("R12_Ui_336"),
                LocalizationService.Get("R12_Ui_337"),
                LocalizationService.Get("R12_Ui_338"),
                LocalizationService.Get("R12_Ui_339"),
                LocalizationService.Get("R12_Ui_340")
            };

            var window = new MeasureFriendlyResultWindow
            {
                Owner = this
            };
            window.ConfigureBefore(
                MeasureSnapshotHelper.GetBeforeTxtPath(_catalog),
                MeasureSnapshotHelper.GetMeasureLogsDir(_catalog),
                lines,
                MeasureSnapshotHelper.HasAfterSnapshot(_catalog),
                () =>
                {
                    _ = RunMeasureCompareAsync();
                });
            window.Closed += (_, _) => BringMainWindowBack();
            // Modal, so the Closed handler runs before ShowDialog returns control to this method.
            window.ShowDialog();
        }

        private void ShowMeasureCompareFriendlyResult()
        {
            var summary = MeasureSummaryBuilder.TryLoadCompareSummary(
                MeasureSnapshotHelper.GetCompareJsonPath(_catalog));
            // The two lists fall back independently. A null summary gives one placeholder metric
            // line and two interpretation lines.
            var metrics = summary?.MetricLines.ToList() ?? new System.Collections.Generic.List<string>
            {
                LocalizationService.Get("R12_Ui_341")
            };
            var interpretation = summary?.InterpretationLines.ToList() ?? new System.Collections.Generic.List<string>
            {
                LocalizationService.Get("R12_Ui_342"),
                LocalizationService.Get("R12_Ui_343")
            };

            var window = new MeasureFriendlyResultWindow
            {
                Owner = this
            };
            window.ConfigureCompare(
                MeasureSnapshotHelper.GetCompareTxtPath(_catalog),
                MeasureSnapshotHelper.GetMeasureLogsDir(_catalog),
                metrics,
                interpretation);
            window.Closed += (_, _) => BringMainWindowBack();
            window.ShowDialog();
        }

        /// <summary>
        /// async void is required for an event handler signature, so exceptions from the install
        /// are not returned to any caller.
        /// </summary>
        private async void InstallProgramByButton(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string starts an install. Any other sender or tag type
            // is ignored silently.
            if (sender is not Button { Tag: string programId })
            {
                return;
            }

            await RunProgramInstallAsync(programId);
        }

        private async void InstallSelectedPrograms(object sender, RoutedEventArgs e)
        {
            var ids = GetSelectedProgramIds();
            if (ids.Count == 0)
            {
                LocalizedMessageBox.Show(
                    this,
                    LocalizationService.Get("Msg_Select_One_Or_More_Apps_Then_Click_Install_Selected"),
                    LocalizationService.Get("Ui_Apps"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Find may return null for an ID the catalog does not know. Those are dropped before
            // the cast, so the list keeps the checkbox order and may be shorter than ids, or even
            // empty.
            var orderedItems = ids
                .Select(id => ProgramCatalog.Find(id))
                .Where(item => item is not null)
                .Cast<ProgramInstallItem>()
                .ToList();

            await RunSelectedProgramsSequentialAsync(orderedItems);
        }

        private void ClearSelectedPrograms(object sender, RoutedEventArgs e)
        {
            // Must stay in step with GetSelectedProgramIds: a new program checkbox needs handling
            // in both methods.
            ProgramChromeCheck.IsChecked = false;
            ProgramSteamCheck.IsChecked = false;
            ProgramWizTreeCheck.IsChecked = false;
            Program7ZipCheck.IsChecked = false;
        }

        private List<string> GetSelectedProgramIds()
        {
            var ids = new List<string>();
            // IsChecked is bool?, so "== true" counts an indeterminate (null) box as unchecked.
            // IDs are added in this fixed order, so checking Steam and 7-Zip gives ["steam",
            // "7zip"].
            if (ProgramChromeCheck.IsChecked == true) ids.Add("chrome");
            if (ProgramSteamCheck.IsChecked == true) ids.Add("steam");
            if (ProgramWizTreeCheck.IsChecked == true) ids.Add("wiztree");
            if (Program7ZipCheck.IsChecked == true) ids.Add("7zip");
            return ids;
        }
    }
}
