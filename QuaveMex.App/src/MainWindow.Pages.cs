/*
 * Drives the main window's page switching, layout, language switching and module runs. The nav
 * handlers call ShowPage, which shows one page, sets the minimum width, scroll policy and nav
 * styles. Work-area changes and Loaded go through ApplyWindowWorkArea, which sizes the window and
 * picks the standard or laptop layout. CaptureViewState and RestoreViewState carry the page and
 * bounds across a language reload. RunModuleAsync shares _isModuleRunning with the language switch
 * and uses it to allow one guarded operation at a time, disabling all buttons while it runs.
 */
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Windows;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Views;
using MediaImaging = System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using WpfControls = System.Windows.Controls;
using WpfApp = System.Windows.Application;
using WpfDataObject = System.Windows.DataObject;

namespace QuaveMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles a language pick from the selector and rebuilds the window in the new culture, unless
    /// work is in progress.
    /// </summary>
    private void OnLanguageChosen(object? sender, string cultureName)
    {
        // Matching ignores case, so picking the culture already in effect does nothing.
        if (cultureName.Equals(LocalizationService.CurrentCultureName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Switching is refused while a module runs, Office work is busy or any owned window is
        // open.
        if (_isModuleRunning || OfficeBusy || OwnedWindows.Count > 0)
        {
            // The selector goes back to the language still in effect, as on a failed reload, so
            // the same language can be picked again once the window is free.
            LanguageSelector.SetCurrentCulture(LocalizationService.CurrentCultureName);
            LocalizedMessageBox.Show(
                this,
                LocalizationService.Get("Language_SwitchBusy_Message"),
                "LorvoLio Center",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // If the reload throws, the selector is put back to the current culture and the error text
        // is shown in a warning.
        try
        {
            ((App)WpfApp.Current).ReloadMainWindowForLanguage(this, cultureName);
        }
        catch (Exception ex)
        {
            LanguageSelector.SetCurrentCulture(LocalizationService.CurrentCultureName);
            LocalizedMessageBox.Show(
                this,
                LocalizationService.Format("Language_SwitchFailed_Message", ex.Message),
                "LorvoLio Center",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Records which page is visible and the window's normal bounds, so RestoreViewState can
    /// rebuild the same view.
    /// </summary>
    internal MainWindowViewState CaptureViewState()
    {
        // Pages are checked in a fixed order, and "diagnostics" is the fallback when none of the
        // other four is visible.
        var page = HelpPage.Visibility == Visibility.Visible ? "help"
            : ProgramsPage.Visibility == Visibility.Visible ? "programs"
            : LightPage.Visibility == Visibility.Visible ? "light"
            : RepairPage.Visibility == Visibility.Visible ? "repair"
            : "diagnostics";

        // When maximized or minimized, RestoreBounds supplies the normal-state rectangle, so the
        // saved size is the one the window returns to.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        return new MainWindowViewState(page, bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState);
    }

    /// <summary>
    /// Reapplies a captured state to a new window. Position is set at once, and size and maximized
    /// state are set once the window is shown.
    /// </summary>
    internal void RestoreViewState(MainWindowViewState state)
    {
        // The page that was shown before is shown again; "diagnostics" is already the first page.
        switch (state.Page)
        {
            case "help": ShowPage(HelpPage, NavHelp); break;
            case "programs": ShowPage(ProgramsPage, NavPrograms); break;
            case "light": ShowPage(LightPage, NavLight); break;
            case "repair": ShowPage(RepairPage, NavRepair); break;
        }

        // Setting position before load lets the window first appear at the saved spot, not at the
        // startup location.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = state.Left;
        Top = state.Top;

        // An already loaded window gets the full state at once. Otherwise it waits for
        // ContentRendered, which comes after MainWindow_Loaded has reset and recentred the window.
        if (IsLoaded)
        {
            ApplyViewState();
            return;
        }

        ContentRendered += OnContentRendered;
        return;

        void OnContentRendered(object? s, EventArgs e)
        {
            // The handler unsubscribes itself so the saved state is applied only once.
            ContentRendered -= OnContentRendered;
            ApplyViewState();
        }

        // Position is applied again because Loaded's adaptive sizing recentres the window.
        void ApplyViewState()
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = state.Left;
            Top = state.Top;
            // The normal size goes back too; Loaded has by now set the design size.
            Width = state.Width;
            Height = state.Height;
            // Maximizing comes after the normal size is set, so un-maximizing later returns to the
            // saved bounds.
            if (state.State == WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
    }

    /// <summary>
    /// Loads the header banner from the Assets folder beside the executable. If the file is
    /// missing, the image keeps whatever source it already has.
    /// </summary>
    private void ApplyHeaderBannerSource()
    {
        // The path is written with '/' and converted, so it resolves under any directory
        // separator.
        var bannerPath = Path.Combine(AppContext.BaseDirectory, "Assets/banner.png".Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(bannerPath))
        {
            return;
        }

        var bitmap = new MediaImaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(bannerPath, UriKind.Absolute);
        // OnLoad reads the whole file during EndInit, so the file is not held open after that.
        bitmap.CacheOption = MediaImaging.BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = MediaImaging.BitmapCreateOptions.PreservePixelFormat | MediaImaging.BitmapCreateOptions.IgnoreColorProfile;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from other threads.
        bitmap.Freeze();

        HeaderBannerImage.Source = bitmap;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(HeaderBannerImage, System.Windows.Media.BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// On load, the window is reset to its design size for the current work area, version labels
    /// are filled in and edition visuals are applied.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // One try covers all four calls, so an exception from sizing skips the ones after it.
        try { ApplyAdaptiveWindowSize(resetSize: true); UpdateHelpVersionText(); ProVisualApplier.ApplyFreeEditionVisuals(this); _ = CheckPendingNetworkRepairAsync(); }
        catch { /* Window remains usable even if display metrics are temporarily unavailable. */ }
    }

    private static Task CheckPendingNetworkRepairAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs once after the first render when the window was opened by the installer, bringing it to
    /// the front after a 300 ms delay.
    /// </summary>
    private void OnContentRenderedFromInstaller(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRenderedFromInstaller;

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        timer.Tick += (_, _) =>
        {
            // The timer stops in its first tick, so it fires only once.
            timer.Stop();
            WindowActivationHelper.BringToFrontAfterInstallerLaunch(this);
        };
        timer.Start();
    }

    private static bool ShouldUseNativeLaptopLayout()
    {
        return WindowLayoutHelper.IsLaptopCompactMode();
    }

    /// <summary>
    /// Reacts to work-area changes while the window is loaded, keeping the user's size and only
    /// clamping it and the position to the new area.
    /// </summary>
    private void OnDisplayWorkAreaChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsLoaded && e.PropertyName == "WorkArea")
        {
            // BeginInvoke defers the resize until the dispatcher has finished the current
            // notification.
            Dispatcher.BeginInvoke(() => ApplyAdaptiveWindowSize(resetSize: false));
        }
    }

    private void ApplyAdaptiveWindowSize(bool resetSize = true)
    {
        ApplyWindowWorkArea(WindowLayoutHelper.GetWorkArea(this), resetSize);
    }

    /// <summary>
    /// Sets size limits, size and position from a work area and chooses the layout. For example, a
    /// 1536×864 area is laptop layout (width 1536 ≤ 1600), MaxWidth 1512, MaxHeight 856, MinHeight
    /// 600.
    /// </summary>
    private void ApplyWindowWorkArea(Rect workArea, bool resetSize)
    {
        _useLaptopLayout = workArea.Height <= 900 || workArea.Width <= 1600;

        // Minimums are cleared first so the new maximums are set on their own, and the minimums
        // are then capped by them.
        MinWidth = 0;
        MinHeight = 0;
        MaxWidth = Math.Max(1, workArea.Width - 24);
        MaxHeight = Math.Max(1, workArea.Height - 8);
        // The Programs page needs at least 1040 wide, matching its four-column threshold, and no
        // minimum exceeds the maximum.
        MinWidth = Math.Min(ProgramsPage.Visibility == Visibility.Visible ? 1040 : DesignWidth, MaxWidth);
        MinHeight = Math.Min(600, MaxHeight);
        // With resetSize the design size is used, or the laptop height in laptop layout. Otherwise
        // the current size is kept, and in both cases it is clamped to the limits.
        Width = Math.Clamp(resetSize ? DesignWidth : Width, MinWidth, MaxWidth);
        Height = Math.Clamp(resetSize ? (_useLaptopLayout ? LaptopHeight : DesignHeight) : Height, MinHeight, MaxHeight);

        if (_useLaptopLayout)
        {
            ApplyLaptopNativeLayout(workArea);
        }
        else
        {
            ApplyStandardLayout(workArea);
        }

        // Position is touched only in the normal state. On reset the window is centred: a
        // 1200-wide window in a 1920-wide area at 0 gets Left = (1920 − 1200) / 2 = 360. Otherwise
        // it is clamped so its right edge stays inside.
        if (WindowState == WindowState.Normal)
        {
            Left = resetSize ? workArea.Left + ((workArea.Width - Width) / 2) : Math.Clamp(Left, workArea.Left, workArea.Right - Width);
            Top = resetSize ? workArea.Top + ((workArea.Height - Height) / 2) : Math.Clamp(Top, workArea.Top, workArea.Bottom - Height);
        }

        UpdateMainScrollPolicy();
    }

    /// <summary>
    /// Standard layout uses a 230 header, 44 footer and 42 side margins.
    /// </summary>
    private void ApplyStandardLayout(Rect workArea)
    {
        HeaderRow.Height = new GridLength(230);
        FooterRow.Height = new GridLength(44);
        HeaderBannerImage.Margin = new Thickness(42, 0, 42, 0);
        HeaderFadeLeft.Margin = new Thickness(42, 0, 0, 0);
        HeaderFadeRight.Margin = new Thickness(0, 0, 42, 0);
        HeaderFadeTop.Margin = new Thickness(42, 0, 42, 0);
        HeaderFadeBottom.Margin = new Thickness(42, 0, 42, 0);
        HeaderInfoCard.Width = 228;
        HeaderInfoCard.MinHeight = 82;
        HeaderInfoCard.Padding = new Thickness(16, 12, 16, 12);
        HeaderInfoCard.Margin = new Thickness(0, 32, 42, 0);
        NavGrid.Margin = new Thickness(42, 0, 42, 0);
        MainScroll.Margin = new Thickness(42, 10, 42, 10);
    }

    /// <summary>
    /// Laptop layout uses a 204 header, 38 footer and 34 side margins, with a smaller info card and
    /// a fixed 46-high nav bar.
    /// </summary>
    private void ApplyLaptopNativeLayout(Rect workArea)
    {
        HeaderRow.Height = new GridLength(204);
        FooterRow.Height = new GridLength(38);
        HeaderBannerImage.Margin = new Thickness(34, 0, 34, 0);
        HeaderFadeLeft.Margin = new Thickness(34, 0, 0, 0);
        HeaderFadeRight.Margin = new Thickness(0, 0, 34, 0);
        HeaderFadeTop.Margin = new Thickness(34, 0, 34, 0);
        HeaderFadeBottom.Margin = new Thickness(34, 0, 34, 0);
        HeaderInfoCard.Width = 210;
        HeaderInfoCard.MinHeight = 78;
        HeaderInfoCard.Padding = new Thickness(14, 10, 14, 10);
        HeaderInfoCard.Margin = new Thickness(0, 28, 34, 0);
        NavGrid.Height = 46;
        NavGrid.Margin = new Thickness(34, 0, 34, 0);
        MainScroll.Margin = new Thickness(34, 7, 34, 7);
    }

    /// <summary>
    /// Turns off horizontal scrolling and turns vertical scrolling on only where content may not
    /// fit.
    /// </summary>
    private void UpdateMainScrollPolicy()
    {
        // Returns early if either element is still null.
        if (MainScroll is null || ProgramsPage is null)
        {
            return;
        }

        MainScroll.HorizontalScrollBarVisibility = WpfControls.ScrollBarVisibility.Disabled;
        // Vertical scrolling is Auto on the Programs and Help pages, in laptop layout, or when the
        // window is under 959 high. Otherwise it is disabled.
        MainScroll.VerticalScrollBarVisibility = ProgramsPage.Visibility == Visibility.Visible || HelpPage.Visibility == Visibility.Visible || _useLaptopLayout || Height < 959
            ? WpfControls.ScrollBarVisibility.Auto
            : WpfControls.ScrollBarVisibility.Disabled;
    }

    /// <summary>
    /// Picks the number of program card columns from the width left after a vertical scrollbar. For
    /// example, 1100 − 17 = 1083 gives 4 columns, and 1050 − 17 = 1033 gives 2.
    /// </summary>
    private void ProgramsPage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var viewportWidth = MainScroll.ActualWidth - SystemParameters.VerticalScrollBarWidth;
        ProgramCards.Columns = viewportWidth >= 1040 ? 4 : 2;
    }

    private void ShowDiagnostics(object sender, RoutedEventArgs e) => ShowPage(DiagnosticsPage, NavDiagnostics);
    private void ShowRepair(object sender, RoutedEventArgs e) => ShowPage(RepairPage, NavRepair);
    private void ShowLight(object sender, RoutedEventArgs e) => ShowPage(LightPage, NavLight);
    private void ShowPrograms(object sender, RoutedEventArgs e) => ShowPage(ProgramsPage, NavPrograms);
    /// <summary>
    /// The version text is refreshed each time Help opens.
    /// </summary>
    private void ShowHelp(object sender, RoutedEventArgs e)
    {
        UpdateHelpVersionText();
        ShowPage(HelpPage, NavHelp);
    }

    private void UpdateHelpVersionText()
    {
        ApplyVersionLabels();
    }

    /// <summary>
    /// Fills the header, Help and footer version labels, skipping any element that is still null.
    /// </summary>
    private void ApplyVersionLabels()
    {
        if (HeaderVersionText is not null)
        {
            HeaderVersionText.Text = LocalizationService.LocalizeDisplayText("Free 1.5");
        }

        if (HelpCurrentVersionText is not null)
        {
            HelpCurrentVersionText.Text = LocalizationService.Format("Main_VersionLabel", BuildLabel);
        }

        if (FooterLeft is not null)
        {
            // The footer is replaced only when it still shows the ready text, has never been set,
            // or is blank, so a status left by an operation stays.
            if (FooterLeft.Text == _readyFooterText
                || _readyFooterText is null
                || string.IsNullOrWhiteSpace(FooterLeft.Text))
            {
                ShowReadyFooter("Free 1.5");
            }
        }
    }

    /// <summary>
    /// Stores the formatted ready text so ApplyVersionLabels can later tell whether the footer
    /// still shows it.
    /// </summary>
    private void ShowReadyFooter(string label)
    {
        _readyFooterText = LocalizationService.Format("Main_ReadyFooter", label);
        FooterLeft.Text = _readyFooterText;
    }

    private static string ExtractShortVersion(string buildLabel)
    {
        return string.IsNullOrWhiteSpace(buildLabel) ? "Free 1.5" : buildLabel;
    }

    /// <summary>
    /// Shows exactly one of the five pages and collapses the rest.
    /// </summary>
    private void ShowPage(WpfControls.StackPanel page, WpfControls.Button nav)
    {
        DiagnosticsPage.Visibility = Visibility.Collapsed;
        RepairPage.Visibility = Visibility.Collapsed;
        LightPage.Visibility = Visibility.Collapsed;
        ProgramsPage.Visibility = Visibility.Collapsed;
        HelpPage.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
        // Only the Programs page raises the minimum width to 1040, and the window is widened if it
        // is now narrower than the new minimum.
        MinWidth = Math.Min(page == ProgramsPage ? 1040 : DesignWidth, MaxWidth);
        if (Width < MinWidth)
        {
            Width = MinWidth;
        }
        UpdateMainScrollPolicy();
        // Each page switch starts at the top of the scroll area.
        MainScroll.ScrollToTop();
        SetActiveNav(nav);
    }

    /// <summary>
    /// Restores and activates the main window when a child window closes. Any exception, such as
    /// Show on a window already closed, is swallowed.
    /// </summary>
    private void BringMainWindowBack()
    {
        try
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Show();
            Activate();
            Focus();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gives the active nav button the active style and the other four the normal style.
    /// FindResource throws if a style key is missing.
    /// </summary>
    private void SetActiveNav(WpfControls.Button active)
    {
        foreach (var button in new[] { NavDiagnostics, NavRepair, NavLight, NavPrograms, NavHelp })
        {
            button.Style = (Style)FindResource(ReferenceEquals(button, active) ? "BeeNavActiveButton" : "BeeNavButton");
        }
    }

    private bool ConfirmOperation(OperationConfirmConfig config)
    {
        var dialog = new OperationConfirmWindow { Owner = this };
        // The dialog returns a nullable result, and only true counts as confirmation.
        return dialog.ShowDialog(config) == true;
    }

    /// <summary>
    /// Returns true if the edition allows the feature. Otherwise it shows the Pro-required dialog
    /// and returns false.
    /// </summary>
    private bool RequireProFeature(AppFeatureId feature)
    {
        if (EditionService.CanUseFeature(feature))
        {
            return true;
        }

        EditionService.ShowProRequiredDialog(this);
        return false;
    }

    private static bool ShouldAppendPendingRebootNote(string moduleId, string actionId)
    {
        // The module id is matched ignoring case, while the action id must be exactly "basic" or
        // "restore".
        return string.Equals(moduleId, "light-windows", StringComparison.OrdinalIgnoreCase)
            && actionId is "basic" or "restore";
    }

    private static void AppendPendingRebootNoteIfNeeded(ProgressWindow progressWindow)
    {
        // The fixed reboot note is added only when the checker reports a pending reboot.
        if (PendingRebootChecker.IsPendingReboot())
        {
            progressWindow.AppendCompletionNote("Windows ожидает перезагрузку. Чтобы изменения применились корректно, рекомендуется перезагрузить компьютер.");
        }
    }

    /// <summary>
    /// Runs a module action in a progress window and reports the outcome in the window and the
    /// footer. With useBusyGuard it refuses to start while another guarded run is active.
    /// </summary>
    private async Task RunModuleAsync(
        string moduleId,
        string actionId,
        string title,
        string subtitle,
        bool openReport = true,
        bool useBusyGuard = true)
    {
        if (useBusyGuard && _isModuleRunning)
        {
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_An_Operation_Is_Already_Running_Wait_For_It_To_Finish"));
            LocalizedMessageBox.Show(
                this,
                LocalizationService.Get("Msg_Another_Operation_Is_Already_Running_Wait_For_It_To_Finish_And_Try_Again"),
                "LorvoLio Center",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The flag is set and buttons disabled before the first await, so a second click cannot
        // start another guarded run.
        if (useBusyGuard)
        {
            _isModuleRunning = true;
            SetMainButtonsEnabled(false);
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Operation_In_Progress") + title);
        }
        var progressWindow = new ProgressWindow(title, subtitle, moduleId, actionId)
        {
            Owner = this
        };
        // Closing the progress window always brings the main window back.
        progressWindow.Closed += (_, _) => BringMainWindowBack();

        StagedModuleProgress? stagedProgress = null;
        IProgress<string> progress;
        // Staged modules report through StagedModuleProgress. Others send each status line to
        // AppendStatus through Progress<string>, which posts to the UI context it was created on.
        if (ModuleOperationStages.SupportsStagedMode(moduleId))
        {
            stagedProgress = new StagedModuleProgress(progressWindow, moduleId, actionId);
            progress = stagedProgress;
        }
        else
        {
            progress = new Progress<string>(progressWindow.AppendStatus);
        }
        progressWindow.Show();

        try
        {
            var result = await _runner.RunAsync(
                moduleId,
                actionId,
                progress,
                CancellationToken.None,
                false);
            progressWindow.SetLogPath(result.TechnicalLogPath);

            // For staged runs, success comes from the completion's calm-success flag. Otherwise it
            // comes from whether the exit code is benign.
            var completion = stagedProgress?.MarkCompleted(result.ExitCode);
            var succeeded = completion?.IsCalmSuccess ?? RepairModuleExitCodes.IsBenign(result.ExitCode);
            progressWindow.MarkFinished(succeeded);
            // Unstaged runs get a success or failure footer. Staged runs get one of four footers:
            // success, recommendations, error, or any other completion kind.
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(
                completion is null
                    ? (succeeded ? LocalizationService.Format("R12_Fmt_005", title) : LocalizationService.Format("R12_Fmt_006", title))
                    : completion.Kind switch
                    {
                        ModuleCompletionKind.Success => LocalizationService.Format("R12_Fmt_005", title),
                        ModuleCompletionKind.WithRecommendations => LocalizationService.Format("R12_Fmt_007", title),
                        ModuleCompletionKind.WithError => LocalizationService.Format("R12_Fmt_008", title),
                        _ => LocalizationService.Format("R12_Fmt_009", title)
                    });

            // A report opens only if requested, the action is not a measure action with its own
            // result view, and the report file exists.
            if (openReport && !IsMeasureFriendlyResultAction(moduleId, actionId) && !string.IsNullOrWhiteSpace(result.ExpectedReportPath) && File.Exists(result.ExpectedReportPath))
            {
                var reportWindow = new ReportWindow(LocalizationService.Get("R12_Ui_292"), result.ExpectedReportPath)
                {
                    Owner = this
                };
                reportWindow.Closed += (_, _) => BringMainWindowBack();
                reportWindow.Show();
            }

            // A successful measure "before" run appends the snapshot summary, if it loads, and
            // shows the friendly result. A "compare" run shows the compare result.
            if (string.Equals(moduleId, "measure", StringComparison.OrdinalIgnoreCase) && succeeded)
            {
                if (string.Equals(actionId, "before", StringComparison.OrdinalIgnoreCase))
                {
                    var beforeSummary = MeasureSummaryBuilder.TryLoadBeforeSnapshot(MeasureSnapshotHelper.GetBeforeJsonPath(_catalog));
                    if (beforeSummary is not null)
                    {
                        progressWindow.AppendCompletionNote(string.Join(Environment.NewLine, beforeSummary.ToBulletLines()));
                    }

                    ShowMeasureBeforeFriendlyResult();
                }
                else if (string.Equals(actionId, "compare", StringComparison.OrdinalIgnoreCase))
                {
                    ShowMeasureCompareFriendlyResult();
                }
            }

            // A compare is offered only after a light-windows basic, optimal or hardcore run whose
            // staged completion is overall OK. Unstaged runs never qualify.
            var canOfferMeasureCompare = string.Equals(moduleId, "light-windows", StringComparison.OrdinalIgnoreCase)
                && actionId is "basic" or "optimal" or "hardcore"
                && completion?.IsOverallOk == true;
            if (canOfferMeasureCompare)
            {
                if (MeasureSnapshotHelper.HasBeforeSnapshot(_catalog))
                {
                    // The compare button closes this progress window first, then starts the
                    // compare without awaiting it.
                    progressWindow.EnableCompareAction(true, () =>
                    {
                        progressWindow.Close();
                        _ = RunMeasureCompareAsync();
                    });
                }
                else
                {
                    progressWindow.AppendCompletionNote(LocalizationService.Get("R12_Ui_293"));
                }
            }

            if (succeeded && ShouldAppendPendingRebootNote(moduleId, actionId))
            {
                AppendPendingRebootNoteIfNeeded(progressWindow);
            }
        }
        catch (Exception ex)
        {
            progressWindow.AppendStatus(LocalizationService.Get("Msg_Error_37ECEB9F") + ex.Message);
            // On an exception a staged display is finished with exit code 1, the window is marked
            // failed and the message is also shown in a box.
            stagedProgress?.MarkCompleted(1);
            progressWindow.MarkFinished(false);
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Failed_To_Start_The_Module"));
            LocalizedMessageBox.Show(this, ex.Message, "LorvoLio Center", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag and buttons are reset only by guarded runs, because only they set them.
            if (useBusyGuard)
            {
                _isModuleRunning = false;
                SetMainButtonsEnabled(true);
            }
        }
    }

    /// <summary>
    /// Runs a module without the busy guard, leaving _isModuleRunning and button state alone, and
    /// by default opens no report.
    /// </summary>
    private async Task RunModuleStepAsync(
        string moduleId,
        string actionId,
        string title,
        string subtitle,
        bool openReport = false)
    {
        await RunModuleAsync(moduleId, actionId, title, subtitle, openReport, useBusyGuard: false);
    }

    /// <summary>
    /// Office actions get their availability set alongside the buttons.
    /// </summary>
    private void SetMainButtonsEnabled(bool enabled)
    {
        SetButtonsEnabled(RootGrid, enabled);
        UpdateOfficeActionAvailability(enabled);
    }

    /// <summary>
    /// Walks the visual tree depth-first, setting IsEnabled on every Button found, including
    /// buttons nested inside other buttons. Only elements already in the visual tree are reached.
    /// </summary>
    private static void SetButtonsEnabled(DependencyObject parent, bool enabled)
    {
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is WpfControls.Button button)
            {
                button.IsEnabled = enabled;
            }

            SetButtonsEnabled(child, enabled);
        }
    }
    private void RunDiagnosticsQuick(object sender, RoutedEventArgs e) => OpenQuickDiagnostics();
    private async void RunDiagnosticsPC(object sender, RoutedEventArgs e)
        => await RunHardwareDiagnosticsAsync("hardware",
            LocalizationService.Get("Ui_PC_Health"),
            LocalizationService.Get("R12_Ui_294"));
    private async void RunDiagnosticsServices(object sender, RoutedEventArgs e)
        => await RunModuleAsync("diagnostics", "services",
            LocalizationService.Get("R12_Ui_295"),
            LocalizationService.Get("R12_Ui_296"));
    /// <summary>
    /// Opens the stress test window without a dialog, sharing the live sensors, and notes it in the
    /// footer.
    /// </summary>
    private void RunDiagnosticsStressTest(object sender, RoutedEventArgs e)
    {
        var window = new StressTestSystemWindow(_liveSensors) { Owner = this };
        window.Closed += (_, _) => BringMainWindowBack();
        window.Show();
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Stress_Test_Setup_Window_Opened"));
    }

    private async void RunDiagnosticsDisks(object sender, RoutedEventArgs e)
        => await RunHardwareDiagnosticsAsync(
            "disks",
            LocalizationService.Get("Msg_Drives_And_SMART"),
            LocalizationService.Get("Msg_Checking_Physical_Drives_Free_Space_And_Available_SMART_Status"));
}
