using System.Windows;
using QuaveMex.App.Data;
using QuaveMex.App.Localization;
using QuaveMex.App.Models;
using QuaveMex.App.Services;
using QuaveMex.App.Views;

namespace QuaveMex.App;

public partial class MainWindow
{
    /// <summary>
    /// A card's own Install button: the one program goes through the same run as a selection.
    /// An id the catalog does not hold is ignored, as InstallSelectedPrograms drops such ids.
    /// </summary>
    private async Task RunProgramInstallAsync(string programId)
    {
        var item = ProgramCatalog.Find(programId);
        if (item is null)
        {
            return;
        }

        await RunSelectedProgramsSequentialAsync([item]);
    }

    /// <summary>
    /// Installs the programs one after another in the given order, showing each one's state in a
    /// progress window and a summary at the end. Closing the window cancels the programs not yet
    /// finished; an installer already running is left to finish.
    /// </summary>
    private async Task RunSelectedProgramsSequentialAsync(IReadOnlyList<ProgramInstallItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        if (_isModuleRunning)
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

        var title = LocalizationService.Get("Ui_Apps");
        _isModuleRunning = true;
        SetMainButtonsEnabled(false);
        FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Get("Msg_Operation_In_Progress") + title);

        var progressWindow = new ProgressWindow(title: title, subtitle: LocalizationService.Get("Pi_Subtitle"))
        {
            Owner = this
        };
        // Not disposed: the window may still be closed after the run has ended. The window refuses
        // to close until the run has ended, so the cancel is asked for when closing is tried.
        var cancellation = new CancellationTokenSource();
        progressWindow.Closing += (_, _) => cancellation.Cancel();
        progressWindow.Closed += (_, _) => BringMainWindowBack();
        progressWindow.SetLogPath(_installManager.LogPath);
        progressWindow.Show();

        var outcomes = items.Select(_ => InstallProgramOutcome.Pending).ToArray();
        var summary = new List<string>();
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (cancellation.IsCancellationRequested)
                {
                    outcomes[i] = InstallProgramOutcome.Cancelled;
                    summary.Add(ProgramLine(item, outcomes[i], null));
                    continue;
                }

                outcomes[i] = InstallProgramOutcome.Running;
                progressWindow.AppendStatus($"{i + 1}/{items.Count} " + ProgramLine(item, outcomes[i], null));

                var (kind, download) = await _installManager.InstallAsync(item, cancellation.Token);
                outcomes[i] = kind switch
                {
                    InstallFinishKind.Installed => InstallProgramOutcome.Installed,
                    InstallFinishKind.AlreadyInstalled => InstallProgramOutcome.AlreadyInstalled,
                    InstallFinishKind.Cancelled => InstallProgramOutcome.Cancelled,
                    // Not installed yet: the saved installer waits for the user.
                    InstallFinishKind.InstallerDownloaded or InstallFinishKind.ArchiveDownloaded => InstallProgramOutcome.Pending,
                    _ => InstallProgramOutcome.Failed,
                };

                var line = ProgramLine(item, outcomes[i], kind switch
                {
                    InstallFinishKind.InstallerDownloaded => LocalizationService.Format("Pi_Fmt_InstallerSaved", download?.FilePath ?? ""),
                    InstallFinishKind.ArchiveDownloaded => LocalizationService.Format("Pi_Fmt_ArchiveSaved", download?.FilePath ?? ""),
                    InstallFinishKind.DownloadFailed => LocalizationService.Get("Pi_DownloadFailed"),
                    _ => null,
                });
                progressWindow.AppendStatus(line);
                summary.Add(line);
            }

            var allDone = outcomes.All(o => o is InstallProgramOutcome.Installed or InstallProgramOutcome.AlreadyInstalled);
            progressWindow.AppendCompletionNote(LocalizationService.Get("Pi_Summary") + Environment.NewLine + string.Join(Environment.NewLine, summary));
            progressWindow.MarkFinished(allDone);
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Format(allDone ? "R12_Fmt_005" : "R12_Fmt_008", title));
        }
        catch (Exception ex)
        {
            progressWindow.AppendStatus(LocalizationService.Get("Msg_Error_37ECEB9F") + ex.Message);
            progressWindow.MarkFinished(false);
            FooterLeft.Text = LocalizationService.LocalizeDisplayText(LocalizationService.Format("R12_Fmt_006", title));
        }
        finally
        {
            _isModuleRunning = false;
            SetMainButtonsEnabled(true);
        }
    }

    /// <summary>
    /// One program's line: a state mark, its name and the state text, or the given detail in its
    /// place (where the installer was saved, why it failed).
    /// </summary>
    private static string ProgramLine(ProgramInstallItem item, InstallProgramOutcome outcome, string? detail)
    {
        var (mark, key) = outcome switch
        {
            InstallProgramOutcome.Running => ("●", "Pi_Outcome_Running"),
            InstallProgramOutcome.Installed => ("✓", "Pi_Outcome_Installed"),
            InstallProgramOutcome.AlreadyInstalled => ("✓", "Pi_Outcome_AlreadyInstalled"),
            InstallProgramOutcome.Failed => ("✕", "Pi_Outcome_Failed"),
            InstallProgramOutcome.Cancelled => ("!", "Pi_Outcome_Cancelled"),
            _ => ("○", "Pi_Outcome_Pending"),
        };
        return $"{mark} {item.DisplayName} — {detail ?? LocalizationService.Get(key)}";
    }
}
