/*
 * Shows the Office recovery and cleanup confirmations as modal dialogs owned by one window, and
 * turns each user choice into a completed Task<bool>. Each method checks the cancellation token
 * once, before any dialog opens, and then runs synchronously on the calling thread. The guided
 * methods open a help page in the default browser and then ask follow-up Yes/No questions.
 * GuideMsiAsync also records in RestartRequired whether the user asked for a restart, so callers
 * should read that property after it returns.
 */
using QuaveMex.App.Localization;
using QuaveMex.App.Services.OfficeCleanup;
using System.Diagnostics;
using System.Windows;

namespace QuaveMex.App.Views;

/// <summary>
/// One instance serves both recovery interaction interfaces, and every dialog it opens is owned by
/// the window given here.
/// </summary>
public sealed class OfficeRecoveryInteraction(Window owner) : IOfficeRecoveryInteraction, IOfficeDiagnosticRecoveryInteraction {
    private readonly Window _owner = owner;

    /// <summary>
    /// Only GuideMsiAsync sets this, and each of its calls overwrites the previous answer, so it
    /// stays false until that method has finished once.
    /// </summary>
    public bool RestartRequired { get; private set; }

    public Task<bool> ConfirmAsync(
        OfficeRecoveryPlan plan,
        CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // ShowDialog returns a nullable bool, so comparing with true treats a closed or dismissed
        // window the same as Cancel. Each plan step becomes one section whose title is the product
        // name joined to a label for its recovery method.
        return Task.FromResult(new OperationConfirmWindow { Owner = _owner }.ShowDialog(
            new OperationConfirmConfig {
                Title = LocalizationService.Get("R12_Office_052"),
                Subtitle = LocalizationService.Get("R12_Office_053"),
                IntroText = LocalizationService.Get("R12_Office_054"),
                WarningText = LocalizationService.Get("R12_Office_055") + LocalizationService.Get("R12_Office_056"),
                ConfirmButtonText = LocalizationService.Get("R12_Office_057"),
                CancelButtonText = LocalizationService.Get("Ui_Cancel"),
                Sections = [.. plan.Steps.Select(s => new HelpInfoSection {
                    Title = s.Product.DisplayName + " • " + (s.Method == OfficeRecoveryMethod.GetHelpScrub ? "Microsoft Get Help" : s.Method == OfficeRecoveryMethod.GuidedMsiRecovery ? LocalizationService.Get("R12_Office_058") : LocalizationService.Get("R12_Office_059")),
                    Description = s.Reason
                })]
            }) == true);
    }


    public Task<bool> ConfirmScrubAsync(OfficeScrubScope scope, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // In the second section, the list of potentially affected products comes first and the
        // additional component lines follow after a newline. When that list is empty, the fallback
        // text from ProductList stands in its place.
        var sections = new List<HelpInfoSection> {
            new() { Title = LocalizationService.Get("R12_Office_060"), Description = ProductList(scope.Selected) },
            new() { Title = LocalizationService.Get("R12_Office_061"), Description = ProductList(scope.PotentiallyAffected) + "\n" + string.Join("\n", scope.AdditionalComponents) },
            new() { Title = LocalizationService.Get("R12_Office_062"), Description = ProductList(scope.Preserved) },
            new() { Title = LocalizationService.Get("R12_Office_063"), Description = ProductList(scope.Uncertain) }
        };
        var ok = new OperationConfirmWindow { Owner = _owner }.ShowDialog(new OperationConfirmConfig {
            Title = LocalizationService.Get("R12_Office_064"),
            Subtitle = LocalizationService.Get("R12_Office_065") + scope.Version,
            IntroText = LocalizationService.Get("R12_Office_066"),
            WarningText = scope.CanRunAutomatically ? LocalizationService.Get("R12_Office_067") : LocalizationService.Get("R12_Office_068"),
            ConfirmButtonText = scope.CanRunAutomatically ? LocalizationService.Get("R12_Office_069") : LocalizationService.Get("R12_Office_070"),
            CancelButtonText = LocalizationService.Get("Ui_Cancel"),
            Sections = sections
        }) == true;
        // When automatic removal is not possible, confirming opens the manual-removal page in the
        // browser, and the method still returns false. The caller therefore proceeds only when the
        // user confirmed and the scrub can run automatically.
        if (ok && !scope.CanRunAutomatically)
            Process.Start(
                new ProcessStartInfo(
                        "https://learn.microsoft.com/en-us/troubleshoot/microsoft-365/admin/miscellaneous/get-help-office-uninstall")
                    { UseShellExecute = true });
        return Task.FromResult(ok && scope.CanRunAutomatically);
    }

    /// <summary>
    /// Explicit implementation keeps this overload apart from the public ConfirmAsync, which takes
    /// a different plan type. The limitation lines are appended directly after the intro text.
    /// </summary>
    Task<bool> IOfficeDiagnosticRecoveryInteraction.ConfirmAsync(
        OfficeDiagnosticRecoveryPlan plan,
        CancellationToken token) {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(new OperationConfirmWindow { Owner = _owner }.ShowDialog(new OperationConfirmConfig {
            Title = LocalizationService.Get("R12_Office_071"),
            Subtitle = LocalizationService.Get("R12_Office_072"),
            IntroText = LocalizationService.Get("R12_Office_073") + string.Join("\n", plan.Limitations),
            WarningText = LocalizationService.Get("R12_Office_074"),
            ConfirmButtonText = LocalizationService.Get("R12_Office_075"),
            CancelButtonText = LocalizationService.Get("Ui_Cancel"),
            Sections =
            [
                new HelpInfoSection { Title = LocalizationService.Get("R12_Office_076"), Description = ProductList(plan.ReliableProducts) },
                new HelpInfoSection { Title = LocalizationService.Get("R12_Office_077"), Description = ProductList(plan.UncertainComponents) }
            ]
        }) == true);
    }
    public Task<bool> GuideAsync(OfficeRecoveryStep step, string instructions, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        // A Method other than GuidedMsiRecovery selects the second title.
        bool confirmed = new OperationConfirmWindow { Owner = _owner }.ShowDialog(new OperationConfirmConfig {
            Title = step.Method == OfficeRecoveryMethod.GuidedMsiRecovery
                ? LocalizationService.Get("R12_Office_078")
                : LocalizationService.Get("R12_Office_079"),
            Subtitle = step.Product.DisplayName,
            IntroText = instructions,
            WarningText = LocalizationService.Get("R12_Office_080"),
            ConfirmButtonText = LocalizationService.Get("R12_Office_081"),
            CancelButtonText = LocalizationService.Get("R12_Office_082")
        }) == true;
        if (!confirmed) {
            return Task.FromResult(false);
        }
        // The browser opens only after the user confirms, and the return value comes solely from
        // the Yes/No question that follows.
        Process.Start(
            new ProcessStartInfo(
                    "https://support.microsoft.com/en-us/windows/deployment/install-upgrade/fix-problems-that-block-programs-from-being-installed-or-removed")
                { UseShellExecute = true });
        return Task.FromResult(MessageBox.Show(
            _owner,
            LocalizationService.Get("R12_Office_083"),
            LocalizationService.Get("R12_Office_084"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes);
    }

    public Task<bool> GuideMsiAsync(OfficeInstallation product, string instructions, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var options = new OperationConfirmConfig {
            Title = LocalizationService.Get("R12_Office_085"),
            Subtitle = LocalizationService.Get("R12_Office_086"),
            IntroText = instructions,
            ConfirmButtonText = LocalizationService.Get("R12_Office_081"),
            CancelButtonText = LocalizationService.Get("Ui_Cancel")
        };
        // GetValueOrDefault turns a null dialog result into false, so dismissing the window ends
        // the method before anything is opened.
        if (!new OperationConfirmWindow { Owner = _owner }.ShowDialog(options).GetValueOrDefault()) {
            return Task.FromResult(false);
        }
        Process.Start(
            new ProcessStartInfo(
                    "https://support.microsoft.com/en-us/windows/deployment/install-upgrade/fix-problems-that-block-programs-from-being-installed-or-removed")
                { UseShellExecute = true });
        bool done;
        // The progress dialog and the Yes/No question repeat until the user answers Yes. Because
        // done keeps only the last dialog result, cancelling on the final round returns false even
        // after earlier confirmations.
        do {
            done = new OperationConfirmWindow { Owner = _owner }.ShowDialog(new OperationConfirmConfig {
                Title = LocalizationService.Get("R12_Office_087"),
                Subtitle = product.DisplayName,
                IntroText = instructions,
                WarningText = LocalizationService.Get("R12_Office_088"),
                ConfirmButtonText = LocalizationService.Get("R12_Office_089"),
                CancelButtonText = LocalizationService.Get("Ui_Cancel")
            }).GetValueOrDefault();
        }
        while (MessageBox.Show(
            _owner,
            LocalizationService.Get("R12_Office_090"),
            LocalizationService.Get("R12_Office_091"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes);
        // This question is asked only after the loop ends, and its answer replaces any earlier
        // value of RestartRequired.
        RestartRequired = MessageBox.Show(
            _owner,
            LocalizationService.Get("R12_Office_092"),
            LocalizationService.Get("R12_Office_093"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
        return Task.FromResult(done);
    }

    /// <summary>
    /// Each product becomes one line of its name, installation type, version and architecture,
    /// joined by bullets. A sequence with no products yields an empty string, and the localized
    /// fallback text is used instead.
    /// </summary>
    private static string ProductList(IEnumerable<OfficeInstallation> products) =>
        string.Join("\n", products.Select(p => $"{p.DisplayName} • {p.InstallationType} • {p.Version} • {p.Architecture}")) is { Length: > 0 } s
            ? s
            : LocalizationService.Get("R12_Office_094");
}
