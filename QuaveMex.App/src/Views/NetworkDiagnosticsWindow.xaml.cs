/*
 * Runs a network diagnostic on a worker task and shows the report as a health summary plus a
 * deduplicated list of findings. It also builds a repair plan from that report, previews it and
 * carries it out. RunAsync passes the engine to NetworkDiagnosticRunner, then ShowReport fills the
 * view and calls ShowRepairArea, which asks the InternetStandardFlow for a plan and keeps it in
 * CurrentPlan only when it has actions. The preview and execute buttons read CurrentPlan.
 * ExecuteRepairAsync runs that plan through the same flow, writes a before/done/after summary, and
 * then refreshes the report from the transaction's after-report or from a fresh diagnostic.
 * Diagnostics and repair each have their own cancellation source, and closing the window cancels
 * both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaveMex.App.Localization;
using QuaveMex.App.Services;
using QuaveMex.App.Services.Network;
using QuaveMex.App.Services.NetworkRepair;

namespace QuaveMex.App.Views
{
    public partial class NetworkDiagnosticsWindow : Window
    {
        private readonly INetworkDiagnosticEngine _engine;
        private readonly INetworkRepairPlanner _planner;
        private readonly INetworkRepairOrchestrator _repair;
        private readonly InternetStandardFlow _flow;
        private readonly string _logsDirectory;
        /// <summary>
        /// Token source for the current diagnostic run. RunAsync cancels the previous source before
        /// replacing it, while RunAndKeepResultAsync replaces it without cancelling.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// Token source for the current repair, replaced by each ExecuteRepairAsync call after the
        /// previous one is cancelled.
        /// </summary>
        private CancellationTokenSource? _repairCancellation;
        /// <summary>
        /// Log path of the last shown report. ExecuteRepairAsync passes it back into ShowReport
        /// when it shows an after-report, and OpenLog opens it.
        /// </summary>
        private string? _logPath;
        /// <summary>
        /// Formatted text of the last shown report, copied as-is by CopyReport.
        /// </summary>
        private string _reportText = string.Empty;

        /// <summary>
        /// Each dependency is optional and falls back to a default when null. The default
        /// orchestrator is built from the already resolved engine and logs directory, so _engine
        /// and _logsDirectory must be assigned before it. _flow shares the same engine, planner and
        /// orchestrator.
        /// </summary>
        public NetworkDiagnosticsWindow(
            INetworkDiagnosticEngine? engine = null,
            string? logsDirectory = null,
            INetworkRepairOrchestrator? repair = null,
            INetworkRepairPlanner? planner = null)
        {
            // Runs first because the handlers below attach to controls that the XAML creates.
            InitializeComponent();
            _engine = engine ?? NetworkDiagnosticEngine.CreateDefault();
            _logsDirectory = logsDirectory ?? new AppPaths().LogsDir;
            _planner = planner ?? new NetworkRepairPlanner();
            _repair = repair ?? NetworkRepairOrchestrator.CreateDefault(_engine, _logsDirectory);
            _flow = new InternetStandardFlow(_engine, _planner, _repair);

            // The handler is an async lambda; RunAsync itself catches only
            // OperationCanceledException.
            RunButton.Click += async (_, _) => await RunAsync();
            CopyButton.Click += (_, _) => CopyReport();
            LogButton.Click += (_, _) => OpenLog();
            CloseButton.Click += (_, _) => Close();
            RepairButton.Click += (_, _) => ShowRepairPreview();
            RepairCancelButton.Click += (_, _) => CancelRepairPreview();
            RepairExecuteButton.Click += async (_, _) => await ExecuteRepairAsync();
            // Cancelling both sources on close asks any diagnostic or repair still running to
            // stop.
            Closed += (_, _) =>
            {
                _cancellation?.Cancel();
                _repairCancellation?.Cancel();
            };
        }

        /// <summary>
        /// Init-only. When either mode is set, ApplyModeTitle replaces the window title and
        /// ShowRepairArea opens the preview at once. StandardMode wins the title if both are set.
        /// </summary>
        public bool StandardMode { get; init; }

        public bool DeepMode { get; init; }

        public NetworkDiagnosticReport? Report { get; private set; }

        /// <summary>
        /// Null unless the most recent plan had actions, because HideRepairArea clears it before
        /// each plan is built.
        /// </summary>
        public NetworkRepairPlan? CurrentPlan { get; private set; }

        public NetworkRepairTransaction? LastRepair { get; private set; }

        /// <summary>
        /// Returns an already completed task, so awaiting it in RunAsync does no further work.
        /// </summary>
        private static Task ShowPendingRebootVerificationAsync(CancellationToken token) => Task.CompletedTask;

        /// <summary>
        /// Ignores the report and collapses and clears every deep control each time a report is
        /// shown.
        /// </summary>
        private void ShowDeepArea(NetworkDiagnosticReport report)
        {
            DeepCard.Visibility = Visibility.Collapsed;
            DeepPreviewPanel.Children.Clear();
            DeepProText.Visibility = Visibility.Collapsed;
            DeepExecuteButton.Visibility = Visibility.Collapsed;
        }

        public async Task RunAsync()
        {
            // Cancels any earlier run still in flight, so its results are not shown over this one.
            _cancellation?.Cancel();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;

            // Resets the view before the run: the running text, a muted dot, an empty findings
            // list, and hidden repair and result cards.
            ApplyModeTitle();
            RunButton.IsEnabled = false;
            HealthText.Text = LocalizationService.Get("NetDx_Running");
            HealthDot.Fill = (Brush)FindResource("BeeMuted");
            InternetText.Text = string.Empty;
            FindingsPanel.Children.Clear();
            HideRepairArea();
            RepairResultCard.Visibility = Visibility.Collapsed;

            try
            {
                // The token goes both to Task.Run and to the runner, so a cancelled run ends in
                // the OperationCanceledException catch below.
                var (report, logPath) = await Task.Run(
                    () => NetworkDiagnosticRunner.RunAsync(_engine, _logsDirectory, token), token);
                ShowReport(report, logPath);
                await ShowPendingRebootVerificationAsync(token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Re-enabled on every exit. A cancelled run leaves the running text and the
                // cleared findings in place.
                RunButton.IsEnabled = true;
            }
        }

        private void ApplyModeTitle()
        {
            // With neither mode set, the title from the XAML stays.
            if (!StandardMode && !DeepMode)
            {
                return;
            }

            var title = LocalizationService.Get(StandardMode ? "NetDx_StandardTitle" : "NetDeep_WindowTitle");
            Title = title;
            HeaderTitleText.Text = title;
        }

        /// <summary>
        /// Used both after a diagnostic run and after a repair that produced an after-report.
        /// </summary>
        public void ShowReport(NetworkDiagnosticReport report, string? logPath = null)
        {
            ApplyModeTitle();
            Report = report;
            _logPath = logPath;
            _reportText = NetworkReportFormatter.Format(report);
            DetailsBox.Text = _reportText;

            // Resource keys are built from enum names, so Health value Healthy reads
            // "NetDx_Health_Healthy".
            HealthText.Text = LocalizationService.Get("NetDx_Health_" + report.Health.ToString());
            HealthDot.Fill = HealthBrush(report.Health);
            InternetText.Text = LocalizationService.Get("NetDx_Internet_" + report.Internet.ToString());

            FindingsPanel.Children.Clear();
            // Technical-only findings are dropped. Causes sort before symptoms (false before
            // true), then by highest severity and confidence. Symptoms are grouped by message key
            // and causes by code and interface, and First keeps the top-ranked entry of each group
            // in order. Example: two symptoms with the same message show once, while code C on
            // interfaces A and B gives keys "C|A" and "C|B", so both are kept.
            var findings = report.Findings
                .Where(f => !f.TechnicalOnly)
                .OrderBy(f => f.IsSymptom)
                .ThenByDescending(f => f.Severity)
                .ThenByDescending(f => f.Confidence)
                .GroupBy(f => f.IsSymptom ? f.UserMessageKey : f.Code + "|" + f.AffectedInterface)
                .Select(g => g.First())
                .ToList();

            // An empty list shows a single placeholder line, and the loop below then adds nothing.
            if (findings.Count == 0)
            {
                FindingsPanel.Children.Add(new TextBlock
                {
                    Text = LocalizationService.Get("NetDx_NoFindings"),
                    Foreground = (Brush)FindResource("BeeMuted")
                });
            }

            foreach (var finding in findings)
            {
                FindingsPanel.Children.Add(CreateRow(finding));
            }

            LogPathText.Text = logPath == null
                ? string.Empty
                : LocalizationService.Format("NetDx_LogSaved", logPath);
            // Enabled only when a path was supplied; OpenLog still checks that the file exists.
            LogButton.IsEnabled = logPath != null;

            // The repair area is rebuilt for every report, so a plan never outlives the report it
            // came from.
            ShowRepairArea(report);
            ShowDeepArea(report);
        }

        /// <summary>
        /// Clearing CurrentPlan makes the preview and execute paths return early until a new plan
        /// with actions is stored.
        /// </summary>
        private void HideRepairArea()
        {
            CurrentPlan = null;
            DeepCard.Visibility = Visibility.Collapsed;
            RepairButton.Visibility = Visibility.Collapsed;
            RepairHintText.Visibility = Visibility.Collapsed;
            RepairPreviewCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Three outcomes. A plan with actions shows the Repair button and its status, and opens
        /// the preview in standard or deep mode. A plan without actions whose status is the enum's
        /// default shows nothing. Any other status shows its status line followed by reasons why
        /// nothing was planned.
        /// </summary>
        private void ShowRepairArea(NetworkDiagnosticReport report)
        {
            HideRepairArea();
            var plan = _flow.Plan(report).Plan;

            if (plan.HasActions)
            {
                CurrentPlan = plan;
                RepairButton.IsEnabled = true;
                RepairButton.Visibility = Visibility.Visible;
                RepairHintText.Text = LocalizationService.Get("NetRep_Status_" + plan.Status.ToString());
                RepairHintText.Visibility = Visibility.Visible;
                if (StandardMode || DeepMode)
                {
                    ShowRepairPreview();
                }
                return;
            }

            if (plan.Status == default)
            {
                return;
            }

            var lines = new List<string>
            {
                LocalizationService.Get("NetRep_Status_" + plan.Status.ToString())
            };
            // Default reasons are skipped, duplicates removed and at most three bullets kept.
            // Example: reasons R1, R1, default, R2, R3, R4 give bullets R1, R2, R3.
            lines.AddRange(plan.NotPlanned
                .Select(n => n.Reason)
                .Where(r => r != default)
                .Distinct()
                .Take(3)
                .Select(r => "• " + LocalizationService.Get("NetRep_NotPlanned_" + r.ToString())));

            RepairHintText.Text = string.Join(Environment.NewLine, lines);
            RepairHintText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the preview from scratch on each call and disables the Repair button while the
        /// preview is open. CancelRepairPreview re-enables it.
        /// </summary>
        public void ShowRepairPreview()
        {
            var plan = CurrentPlan;
            if (plan == null || !plan.HasActions)
            {
                return;
            }

            RepairPreviewPanel.Children.Clear();
            foreach (var action in plan.Actions)
            {
                RepairPreviewPanel.Children.Add(BuildActionBlock(plan, action));
            }

            RepairPreviewCard.Visibility = Visibility.Visible;
            RepairButton.IsEnabled = false;
        }

        /// <summary>
        /// Builds one action's explanation in a fixed order: detected finding, optional reason,
        /// what will be tried, affected scope, optional safety note, expected change, reboot and
        /// rollback warnings, optional saved state, and what stays unchanged.
        /// </summary>
        private StackPanel BuildActionBlock(NetworkRepairPlan plan, NetworkRepairAction action)
        {
            var finding = plan.SourceReport.Find(action.ReasonFindingCode);
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

            block.Children.Add(Label("NetRep_Detected"));
            // When the source report has no finding with the action's reason code, the raw code is
            // shown instead of a message.
            var detected = finding == null
                ? action.ReasonFindingCode
                : LocalizationService.Get(finding.UserMessageKey);
            if (!string.IsNullOrWhiteSpace(finding?.AffectedInterface))
            {
                detected = detected + " (" + finding.AffectedInterface + ")";
            }
            block.Children.Add(Body(detected));

            // The target named in the texts is the interface, else the service name, else the
            // planned proxy value when it is non-empty, else the saved display value.
            var target = action.AffectedInterface
                         ?? action.TargetServiceName
                         ?? (action.PlannedProxyValue.Length > 0 ? action.PlannedProxyValue : action.SavedBeforeChangeDisplay);

            if (!string.IsNullOrEmpty(action.WhyPlannedKey))
            {
                block.Children.Add(Label("NetRep_WhyLabel"));
                block.Children.Add(Body(LocalizationService.Format(action.WhyPlannedKey, target)));
            }

            block.Children.Add(Label("NetRep_WillTry"));
            block.Children.Add(Body(LocalizationService.Get(action.DisplayNameKey), true));
            block.Children.Add(Body(LocalizationService.Format(action.DescriptionKey, target)));

            // The first match sets the scope line: interface, then service, then a proxy action
            // code, then the "hosts" or "winsock" resource, and otherwise the global text.
            block.Children.Add(Muted(
                action.AffectedInterface != null
                    ? LocalizationService.Format("NetRep_Affected", action.AffectedInterface)
                    : action.TargetServiceName != null
                        ? LocalizationService.Format("NetRep_AffectedService", action.TargetServiceName)
                        : NetworkRepairActionCodes.IsProxyAction(action.ActionCode)
                            ? LocalizationService.Get("NetRep_AffectedProxy")
                            : action.TargetResource == "hosts"
                                ? LocalizationService.Get("NetRep_AffectedHosts")
                                : action.TargetResource == "winsock"
                                    ? LocalizationService.Get("NetRep_AffectedWinsock")
                                    : LocalizationService.Get("NetRep_AffectedGlobal")));

            if (!string.IsNullOrEmpty(action.WhySafeKey))
            {
                block.Children.Add(Label("NetRep_SafeLabel"));
                block.Children.Add(Body(LocalizationService.Get(action.WhySafeKey)));
            }

            block.Children.Add(Label("NetRep_ExpectedLabel"));
            block.Children.Add(Body(LocalizationService.Get(action.ExpectedChangeKey)));

            if (action.RequiresReboot)
            {
                block.Children.Add(Body(LocalizationService.Get("NetRep_RebootRequired"), true));
            }

            // The no-rollback warning is shown only for deep actions that cannot be rolled back.
            if (action.IsDeep && !action.CanRollback)
            {
                block.Children.Add(Body(LocalizationService.Get("NetRep_NoAutoRollback"), true));
            }

            if (!string.IsNullOrEmpty(action.SavedBeforeChangeKey))
            {
                block.Children.Add(Label("NetRep_SavedLabel"));
                block.Children.Add(Body(LocalizationService.Format(action.SavedBeforeChangeKey, action.SavedBeforeChangeDisplay)));
            }

            block.Children.Add(Label("NetRep_WillNotChange"));
            block.Children.Add(Body(LocalizationService.Get(action.PreservedConfigurationKey)));
            return block;
        }

        public void CancelRepairPreview()
        {
            RepairPreviewCard.Visibility = Visibility.Collapsed;
            var plan = CurrentPlan;
            // Re-enabled only while a plan with actions is still current.
            RepairButton.IsEnabled = plan != null && plan.HasActions;
        }

        /// <summary>
        /// Runs the current plan with every action approved, then shows the result and refreshes
        /// the report. The result card stays visible because ShowReport never touches it.
        /// </summary>
        public async Task ExecuteRepairAsync()
        {
            var plan = CurrentPlan;
            if (plan == null || !plan.HasActions)
            {
                return;
            }

            // Cancels an earlier repair still in flight before starting this one.
            _repairCancellation?.Cancel();
            _repairCancellation = new CancellationTokenSource();
            var token = _repairCancellation.Token;

            // All three buttons stay disabled until the finally block, so the plan cannot be
            // started twice or replaced by a rerun mid-repair.
            RepairExecuteButton.IsEnabled = false;
            RepairCancelButton.IsEnabled = false;
            RunButton.IsEnabled = false;
            RepairHintText.Text = LocalizationService.Get("NetRep_Running");

            try
            {
                var transaction = await Task.Run(
                    () => _flow.ExecutePlanAsync(plan, StandardApproval.UserConfirmedAll, null, token), token);
                LastRepair = transaction;
                ShowRepairResult(transaction);
                RepairPreviewCard.Visibility = Visibility.Collapsed;

                var after = transaction.AfterReport;
                if (after != null)
                {
                    // Reuses the earlier log path, so the Log button keeps pointing at the last
                    // diagnostic log. ShowReport also builds a new plan from the after-report.
                    ShowReport(after, _logPath);
                    return;
                }

                // Without an after-report, a fresh diagnostic runs. Unlike RunAsync, it does not
                // reset the view or hide the result card.
                await RunAndKeepResultAsync();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                RepairExecuteButton.IsEnabled = true;
                RepairCancelButton.IsEnabled = true;
                RunButton.IsEnabled = true;
            }
        }

        private async Task RunAndKeepResultAsync()
        {
            // The new source is reachable by the Closed handler, so closing the window can cancel
            // this run.
            var token = (_cancellation = new CancellationTokenSource()).Token;
            var (report, logPath) = await Task.Run(
                () => NetworkDiagnosticRunner.RunAsync(_engine, _logsDirectory, token), token);
            ShowReport(report, logPath);
        }

        private void ShowRepairResult(NetworkRepairTransaction transaction)
        {
            // Uses the transaction's before-report when present, and the report the plan was built
            // from otherwise.
            var before = (transaction.BeforeReport ?? transaction.Plan.SourceReport).Findings;

            // Lists actions that ran or were skipped as no longer needed, each as "name — short
            // result". Skipped actions use the no-longer-needed text in place of their result.
            var done = transaction.ActionsExecuted
                .Where(r => r.Executed || r.Disposition == NetworkRepairActionDisposition.SkippedNoLongerNeeded)
                .Select(r => LocalizationService.Get(r.Action.DisplayNameKey) + " — " +
                             (r.Disposition == NetworkRepairActionDisposition.SkippedNoLongerNeeded
                                 ? LocalizationService.Get("NetRep_ResultShort_NoLongerNeeded")
                                 : LocalizationService.Get("NetRep_ResultShort_" + r.Result.ToString())))
                .ToList();

            // Line order is headline, a blank line, before, done and after, then notes, rollback
            // outcomes and the log path.
            var lines = new List<string>
            {
                Headline(transaction),
                string.Empty,
                LocalizationService.Get("NetRep_Before") + " " +
                    SummarizeFindings(before.Where(f => f.Severity != default)),
                LocalizationService.Get("NetRep_Done") + " " +
                    (done.Count == 0
                        ? LocalizationService.Get("NetRep_Nothing")
                        : string.Join(" ", done.Select(x => x + "."))),
                LocalizationService.Get("NetRep_After") + " " +
                    (transaction.AfterReport == null
                        ? LocalizationService.Get("NetRep_Nothing")
                        : SummarizeFindings(transaction.AfterReport.Findings
                            .Where(f => f.Severity != default || f.Code == "NET_OK")))
            };

            // The note is added once when either the whole transaction or any single action has an
            // unknown completion.
            var completionUnknown = transaction.Result is NetworkRepairResultKind.CompletionUnknown;
            if (completionUnknown || transaction.ActionsExecuted.Any(r => r.CompletionUnknown))
            {
                lines.Add(LocalizationService.Get("NetRep_CompletionUnknownNote"));
            }

            if (transaction.LateCompletionsObserved.Count > 0)
            {
                lines.Add(LocalizationService.Get("NetRep_LateCompletionNote"));
            }

            // For each attempted DNS rollback, lists the manual servers joined by ", ". A failed
            // rollback also gives the snapshot path, or "-" when there is none.
            foreach (var result in transaction.ActionsExecuted
                         .Where(r => r.Rollback != null && r.Rollback.Attempted && r.DnsRollback != null))
            {
                var servers = string.Join(", ", result.DnsRollback.ManualServers);
                lines.Add(result.Rollback.Restored
                    ? LocalizationService.Format("NetRep_Rollback_Restored", servers)
                    : LocalizationService.Format("NetRep_Rollback_Failed", servers, result.DnsSnapshotPath ?? "-"));
            }

            foreach (var result in transaction.ActionsExecuted
                         .Where(r => r.Rollback != null && r.Rollback.Attempted && r.ProxyRollback != null))
            {
                lines.Add(result.Rollback.Restored
                    ? LocalizationService.Get("NetRep_ProxyRollback_Restored")
                    : LocalizationService.Format("NetRep_ProxyRollback_Failed", result.ProxySnapshotPath ?? "-"));
            }

            // Adapter rollback lines are written only for actions with the REPAIR_ADAPTER_ENABLE
            // code.
            foreach (var result in transaction.ActionsExecuted
                         .Where(r => r.Rollback != null && r.Rollback.Attempted && r.AdapterRollback != null &&
                                     r.Action.ActionCode == "REPAIR_ADAPTER_ENABLE"))
            {
                lines.Add(result.Rollback.Restored
                    ? LocalizationService.Format("NetRep_AdapterRollback_Restored", result.AdapterRollback.Name)
                    : LocalizationService.Format("NetRep_AdapterRollback_Failed", result.AdapterRollback.Name,
                        result.AdapterSnapshotPath ?? "-"));
            }

            if (transaction.LogPath != null)
            {
                lines.Add(LocalizationService.Format("NetRep_LogSaved", transaction.LogPath));
            }

            RepairResultText.Text = string.Join(Environment.NewLine, lines);
            RepairResultCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any result other than Success shows its own result text. On success the distinct "fixed"
        /// texts of executed, successful actions are joined with "; " and followed by the
        /// connectivity text, for example "A; B, &lt;connectivity&gt;.". Two actions that map to
        /// the same fixed key appear once.
        /// </summary>
        private static string Headline(NetworkRepairTransaction transaction)
        {
            if (transaction.Result != NetworkRepairResultKind.Success)
            {
                return LocalizationService.Get("NetRep_Result_" + transaction.Result.ToString());
            }

            var fixedItems = transaction.ActionsExecuted
                .Where(r => r.Executed && r.Result == NetworkRepairResultKind.Success)
                .Select(r => LocalizationService.Get(NetworkRepairActionCodes.FixedKey(r.Action.ActionCode)))
                .Distinct()
                .ToList();

            // A success in which nothing ran successfully falls back to the plain success text.
            if (fixedItems.Count == 0)
            {
                return LocalizationService.Get("NetRep_Result_Success");
            }

            return string.Join("; ", fixedItems) + ", " +
                   LocalizationService.Get("NetRep_Conn_" + transaction.Connectivity.ToString()) + ".";
        }

        /// <summary>
        /// Label localizes a key, while Body and Muted take text that is already localized. Theme
        /// brushes are looked up with FindResource, which throws when a key is missing.
        /// </summary>
        private TextBlock Label(string key) => new()
        {
            Text = LocalizationService.Get(key),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = (Brush)FindResource("BeeText")
        };

        private TextBlock Body(string text, bool bold = false) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = (Brush)FindResource("BeeText")
        };

        private TextBlock Muted(string text) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = (Brush)FindResource("BeeMuted")
        };

        /// <summary>
        /// Two-column row: a fixed 132-pixel column for the severity badge and a star column for
        /// the text. The hint line appears only for causes, not symptoms, and the meta line reads
        /// "interface · confidence" when an interface is set.
        /// </summary>
        private UIElement CreateRow(NetworkFinding finding)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Background = SeverityBrush(finding.Severity),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = LocalizationService.Get("NetDx_Sev_" + finding.Severity.ToString()),
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                }
            };
            grid.Children.Add(badge);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = LocalizationService.Get(finding.UserMessageKey),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("BeeText")
            });

            if (!finding.IsSymptom)
            {
                text.Children.Add(new TextBlock
                {
                    Text = LocalizationService.Get(finding.UserHintKey),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = (Brush)FindResource("BeeMuted")
                });
            }

            var meta = LocalizationService.Format("NetDx_Confidence",
                LocalizationService.Get("NetDx_Conf_" + finding.Confidence.ToString()));
            if (!string.IsNullOrWhiteSpace(finding.AffectedInterface))
            {
                meta = finding.AffectedInterface + " · " + meta;
            }

            text.Children.Add(new TextBlock
            {
                Text = meta,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (Brush)FindResource("BeeMuted")
            });

            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// Healthy and IssueDetected use fixed colours, and IssueDetected shares its RGB with the
        /// Problem severity badge. External and user-action states use the theme's orange brush,
        /// and every other value is muted.
        /// </summary>
        private Brush HealthBrush(NetworkHealth health)
        {
            switch (health)
            {
                case NetworkHealth.Healthy:
                    return new SolidColorBrush(Color.FromRgb(27, 110, 58));
                case NetworkHealth.IssueDetected:
                    return new SolidColorBrush(Color.FromRgb(179, 38, 30));
                case NetworkHealth.ExternalIssueSuspected:
                case NetworkHealth.UserActionRequired:
                    return (Brush)FindResource("BeeOrangeDark");
                default:
                    return (Brush)FindResource("BeeMuted");
            }
        }

        /// <summary>
        /// Static and free of theme resources, so it returns a new brush on each call. Any severity
        /// other than Warning or Problem gets the neutral colour.
        /// </summary>
        private static Brush SeverityBrush(NetworkSeverity severity) => severity switch
        {
            NetworkSeverity.Warning => new SolidColorBrush(Color.FromRgb(178, 106, 0)),
            NetworkSeverity.Problem => new SolidColorBrush(Color.FromRgb(179, 38, 30)),
            _ => new SolidColorBrush(Color.FromRgb(96, 100, 107))
        };

        private void CopyReport()
        {
            try
            {
                // Any exception from the clipboard is discarded, so a failed copy shows nothing to
                // the user.
                Clipboard.SetText(_reportText);
            }
            catch
            {
            }
        }

        private void OpenLog()
        {
            // Does nothing when no log path was given or the file no longer exists.
            if (_logPath == null || !File.Exists(_logPath))
            {
                return;
            }

            try
            {
                // Shell execute opens the log with the system's associated application. Launch
                // errors are swallowed below.
                Process.Start(new ProcessStartInfo(_logPath) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Localizes each finding's message and removes duplicate texts, so findings that share a
        /// message key appear once. Empty input returns the "nothing" text.
        /// </summary>
        internal static string SummarizeFindings(IEnumerable<NetworkFinding> findings)
        {
            var messages = findings
                .Select(f => LocalizationService.Get(f.UserMessageKey))
                .Distinct()
                .ToList();

            if (messages.Count != 0)
            {
                return string.Join(" ", messages);
            }

            return LocalizationService.Get("NetRep_Nothing");
        }
    }
}
