/*
 * Decides which features need the Pro edition and sends blocked users toward purchase.
 * CanUseFeature combines the fixed current edition with the IsProFeature list. UI code can then
 * call ShowProRequiredDialog, which opens the purchase link only if the dialog returns true.
 * OpenProPurchaseUrl shows a localized warning if the browser launch throws.
 */
using QuaveMex.App.Models;
using QuaveMex.App.Localization;
using System.Diagnostics;
using System.Windows;

namespace QuaveMex.App.Services;

public static class EditionService
{
    public static AppEdition CurrentEdition => AppEdition.Free;

    /// <summary>
    /// With CurrentEdition returning Free, this evaluates to false.
    /// </summary>
    public static bool IsPro => CurrentEdition == AppEdition.Pro;

    public static bool IsProFeature(AppFeatureId feature)
    {
        // Listed features require Pro; any value not listed falls to the default arm and counts as
        // free.
        return feature switch
        {
            AppFeatureId.DiagnosticsCriticalErrors => true,
            AppFeatureId.DiagnosticsStartupBackground => true,
            AppFeatureId.DiagnosticsStressStandard => true,
            AppFeatureId.DiagnosticsStressMaximum => true,
            AppFeatureId.DiagnosticsTechnicalReport => true,
            AppFeatureId.RepairInternetDeep => true,
            AppFeatureId.RepairCleanExtended => true,
            AppFeatureId.RepairCleanPro => true,
            AppFeatureId.RepairQuickRestore => true,
            AppFeatureId.RepairSystemSafe => true,
            AppFeatureId.RepairSystemPro => true,
            AppFeatureId.LightOptimal => true,
            AppFeatureId.LightHardcore => true,
            AppFeatureId.LightStartup => true,
            AppFeatureId.HelpAskQuestion => true,
            AppFeatureId.HelpTelegramSupport => true,
            _ => false
        };
    }

    /// <summary>
    /// Example: for RepairSystemPro in the Free edition, IsPro is false and IsProFeature is true,
    /// so the result is false.
    /// </summary>
    public static bool CanUseFeature(AppFeatureId feature) => IsPro || !IsProFeature(feature);

    public static void ShowProRequiredDialog(Window owner)
    {
        var result = new Views.ProRequiredWindow
        {
            Owner = owner
        }.ShowDialog();

        // ShowDialog returns bool?, so a false or null result skips the purchase step.
        if (result == true)
        {
            OpenProPurchaseUrl(owner);
        }
    }

    public static void OpenProPurchaseUrl(Window? owner = null)
    {
        try
        {
            var psi = new ProcessStartInfo("https://vendor.example/buy")
            {
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch (Exception)
        {
            // Owner may be null when the method is called without a window.
            LocalizedMessageBox.Show(owner, LocalizationService.Get("R12_Ui_451"), "LorvoLio Center",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
