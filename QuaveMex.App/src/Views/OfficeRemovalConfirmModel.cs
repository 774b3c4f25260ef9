/*
 * Builds the data shown in the Office removal confirmation from an analysis result. Build scans
 * the plan steps three times: once for the headline list of installations, once for a note about
 * Visio or Project, and once for per-step detail entries. It adds detected problems as an extra
 * detail and lists support components separately as preserved items.
 */
using QuaveMex.App.Localization;
using QuaveMex.App.Services.OfficeCleanup;

namespace QuaveMex.App.Views;

public sealed record OfficeDetailItem(string Title, string Text);

public sealed record OfficeRemovalConfirmModel(
    IReadOnlyList<string> Installations,
    string ExtraProducts,
    IReadOnlyList<OfficeDetailItem> Details,
    IReadOnlyList<string> Preserved) {

    /// <summary>
    /// This counts only the headline lines, which leave out support components and C2R-managed
    /// components.
    /// </summary>
    public int Count => Installations.Count;

    public static OfficeRemovalConfirmModel Build(OfficeAnalysis analysis) {
        // Steps for support components and C2R-managed components are left out of the headline
        // list and the extra-products note, but they still appear in the details.
        var steps = analysis.Plan.Steps.Where(s => !s.Product.IsSupportComponent && s.Strategy != OfficeRemovalStrategy.C2rManagedComponent).ToArray();
        var lines = steps.Select(s => Line(s.Product)).ToArray();
        var extraKinds = steps
            .Select(s => s.Product.ProductKind)
            .Where(k => k is "Visio" or "Project")
            .Distinct()
            .ToArray();
        // For example, if the steps hold both kinds, the note is the localized prefix followed by
        // "Visio, Project.".
        string extra = extraKinds.Length == 0
            ? ""
            : LocalizationService.Get("R12_Office_226") + string.Join(", ", extraKinds) + ".";
        List<OfficeDetailItem> details = [];
        foreach (var s in analysis.Plan.Steps) {
            var p = s.Product;
            details.Add(new(
                p.DisplayName,
                LocalizationService.Format("R12_Office_232", Type(p), p.ProductId, p.Language.Length == 0 ? "—" : p.Language, p.Architecture, p.Health, Method(s))));
        }
        if (analysis.Problems.Count > 0) {
            details.Add(new(LocalizationService.Get("R12_Office_240"), string.Join("\n", analysis.Problems)));
        }
        // Names come from every installation in the analysis, not only from plan steps, and
        // duplicates are removed case-insensitively.
        var preserved = analysis.Installations
            .Where(p => p.IsSupportComponent)
            .Select(p => p.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new(lines, extra, details, preserved);
    }

    /// <summary>
    /// The architecture is appended only when there is no language, the architecture is x86 or x64,
    /// and the name does not already contain it. For example, "Office" with x64 and no language
    /// becomes "Office — x64".
    /// </summary>
    private static string Line(OfficeInstallation p) => p.Language.Length == 0 && p.Architecture is "x86" or "x64" && !p.DisplayName.Contains(p.Architecture, StringComparison.OrdinalIgnoreCase) ? p.DisplayName + " — " + p.Architecture : p.DisplayName;
    /// <summary>
    /// Any installation type not listed here is shown as Registry.
    /// </summary>
    private static string Type(OfficeInstallation p) => p.InstallationType switch {
        OfficeInstallationType.ClickToRun => "Click-to-Run",
        OfficeInstallationType.MSI => "MSI",
        OfficeInstallationType.MicrosoftStore => "AppX",
        _ => "Registry"
    };
    /// <summary>
    /// Support components always get their own key, whatever their strategy. All four ODT
    /// strategies share one key, and any unlisted strategy falls back to the last key.
    /// </summary>
    private static string Method(OfficeRemovalStep s) => LocalizationService.Get(s.Product.IsSupportComponent ? "R12_Office_242" : s.Strategy switch {
        OfficeRemovalStrategy.Odt or OfficeRemovalStrategy.OdtAll or OfficeRemovalStrategy.OdtRefresh or OfficeRemovalStrategy.OdtAllRefresh => "R12_Office_233",
        OfficeRemovalStrategy.Msi => "R12_Office_234",
        OfficeRemovalStrategy.Appx => "R12_Office_235",
        OfficeRemovalStrategy.OrphanRegistration => "R12_Office_236",
        OfficeRemovalStrategy.C2rManagedComponent => "R12_Office_237",
        _ => "R12_Office_238"
    });
}
