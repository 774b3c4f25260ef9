/*
 * Builds recovery plans from Office analyses: per-entry guided MSI or diagnostic-only steps, plus
 * scrub steps keyed by Office generation. Matches ties entries of a later analysis back to the
 * user's selection. Generation supplies the generation label that ScrubVersion, Build and
 * BuildScrubScope compare. BuildDiagnostic hashes the plan fingerprint together with the sorted
 * problem list to form the plan's identifier.
 */
using System.Security.Cryptography;
using System.Text;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Services.OfficeCleanup;

public static class OfficeBrokenRegistrationRecovery {
    public const string TroubleshooterUrl = "https://support.microsoft.com/en-us/windows/deployment/install-upgrade/fix-problems-that-block-programs-from-being-installed-or-removed";
    public const string OfficeScrubDocumentationUrl = "https://learn.microsoft.com/en-us/troubleshoot/microsoft-365/admin/miscellaneous/get-help-office-uninstall";
    /// <summary>
    /// 1605 and 1614 share a message, and null or any unlisted code gets the fallback text.
    /// </summary>
    public static string ExplainMsi(int? code) => code switch { 1612 => LocalizationService.Get("R12_Office_175"), 1610 => LocalizationService.Get("R12_Office_176"), 1603 => LocalizationService.Get("R12_Office_177"), 1605 or 1614 => LocalizationService.Get("R12_Office_178"), 1618 => LocalizationService.Get("R12_Office_179"), _ => LocalizationService.Get("R12_Office_180") };

    public static string Instructions(OfficeInstallation p) => LocalizationService.Format("R12_Fmt_004", p.DisplayName, p.ProductId, p.Msi?.Context ?? p.Source, p.Version) + LocalizationService.Format("R12_Fmt_034", p.Msi?.CacheMissing == true ? LocalizationService.Get("R12_Fmt_035") : LocalizationService.Get("R12_Office_181")) + LocalizationService.Get("R12_Office_182") + LocalizationService.Get("R12_Office_183") + LocalizationService.Get("R12_Office_184") + LocalizationService.Get("R12_Office_185") + LocalizationService.Get("R12_Office_186") + LocalizationService.Get("R12_Office_187") + LocalizationService.Get("R12_Office_188");

    /// <summary>
    /// Besides identical Ids, an orphaned unknown-type entry matches when its product ID (ignoring
    /// case), hive, view and key all equal the selected entry's. A missing registration on either
    /// side means no match.
    /// </summary>
    public static bool Matches(OfficeInstallation remaining, OfficeInstallation selected) =>
        remaining.Id == selected.Id
        || (remaining.InstallationType == OfficeInstallationType.Unknown
            && remaining.Health == OfficeHealth.Orphaned
            && remaining.ProductId.Equals(selected.ProductId, StringComparison.OrdinalIgnoreCase)
            && remaining.Registration is not null && selected.Registration is not null
            && remaining.Registration.Hive == selected.Registration.Hive
            && remaining.Registration.View == selected.Registration.View
            && remaining.Registration.Key == selected.Registration.Key);

    /// <summary>
    /// Each related entry's MSI exit code is looked up by its Id in outcomes, and the returned plan
    /// keeps the post-cleanup analysis fingerprint.
    /// </summary>
    public static OfficeRecoveryPlan Build(OfficeAnalysis after, IReadOnlyList<OfficeInstallation> selected, IReadOnlyDictionary<string, OfficeStepResult>? outcomes = null, OfficeCleanupOptions? options = null) {
        var steps = new List<OfficeRecoveryStep>();
        var related = after.Installations.Where(p => selected.Any(s => Matches(p, s))).ToArray();
        foreach (var p in related) {
            int? msiExit = outcomes is not null && outcomes.TryGetValue(p.Id, out var outcome) ? outcome.ExitCode : null;
            // Guided MSI recovery needs a finished analysis and a removable, non-auxiliary Office
            // MSI product; any other entry gets a diagnostic-only step with generic text.
            var fixable = after.IsComplete && p.InstallationType == OfficeInstallationType.MSI && !OfficeCleanupSafety.IsC2rAuxiliary(p) && p.CanRemove && OfficeCleanupSafety.OfficeMsiCode(p.ProductId);
            steps.Add(new(fixable ? OfficeRecoveryMethod.GuidedMsiRecovery : OfficeRecoveryMethod.DiagnosticOnly, p, fixable ? ExplainMsi(msiExit) : LocalizationService.Get("R12_Office_189")));
        }
        // Complete removal scrubs each distinct non-null generation among the related entries, and
        // adds none if nothing related remains. Otherwise ScrubVersion gives one generation or
        // null, and OfType drops the null below.
        var scrubVersions = options?.CompleteRemoval == true
            ? related.Select(Generation).Where(v => v is not null).Cast<string>().Distinct(StringComparer.Ordinal).ToArray()
            : [ScrubVersion(after, selected)];
        // A related installation of that generation is the step's subject when one exists. Every
        // version here came from related entries or from the selected ones, so a selected entry
        // of that generation is used otherwise.
        foreach (var version in scrubVersions.OfType<string>()) steps.Add(new(OfficeRecoveryMethod.GetHelpScrub, related.FirstOrDefault(p => Generation(p) == version) ?? selected.First(p => Generation(p) == version), LocalizationService.Get("R12_Office_190") + LocalizationService.Get("R12_Office_191"), version));
        return new(after.Plan.Fingerprint, selected, steps, options);
    }

    public static OfficeDiagnosticRecoveryPlan BuildDiagnostic(OfficeAnalysis analysis) {
        var selected = analysis.Installations
            .Where(p => p.InstallationType != OfficeInstallationType.Unknown && (!string.IsNullOrWhiteSpace(p.ProductId) || p.Registration is not null))
            .ToArray();
        // Uncertain-health entries are preserved even when they were also selected, and DistinctBy
        // keeps one entry per Id.
        var toPreserve = analysis.Installations
            .Except(selected)
            .Concat(analysis.Installations.Where(p => p.Health == OfficeHealth.Uncertain))
            .DistinctBy(p => p.Id)
            .ToArray();
        // A missing cache reuses the 1612 text. With no MSI data the Length comparison is false,
        // so the last text is used.
        var steps = selected
            .Where(p => p.InstallationType == OfficeInstallationType.MSI && !OfficeCleanupSafety.IsC2rAuxiliary(p) && OfficeCleanupSafety.OfficeMsiCode(p.ProductId))
            .Select(p => new OfficeRecoveryStep(
                OfficeRecoveryMethod.GuidedMsiRecovery,
                p,
                p.Msi?.CacheMissing == true ? ExplainMsi(1612) : p.Msi?.Diagnostic.Length > 0 ? LocalizationService.Get("R12_Office_192") : LocalizationService.Get("R12_Office_193")))
            .ToArray();
        // Sorting makes the hash ignore problem order: fingerprint F with problems b, a hashes
        // F|a|b, and no problems hashes F|. The SHA-256 digest is returned as uppercase hex.
        var fingerprint = analysis.Plan.Fingerprint + "|" + string.Join("|", analysis.Problems.Order(StringComparer.Ordinal));
        return new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))), selected, toPreserve, analysis.Problems, steps);
    }

    public static OfficeScrubScope BuildScrubScope(OfficeAnalysis analysis, IReadOnlyList<OfficeInstallation> selected, string? version) {
        // When version is null this collects the entries that have no generation, while preserved
        // spans all generations.
        var sameGeneration = analysis.Installations.Where(p => Generation(p) == version).ToArray();
        var targets = sameGeneration.Where(p => selected.Any(s => Matches(p, s))).ToArray();
        var preserved = analysis.Installations.Where(p => !selected.Any(s => Matches(p, s))).ToArray();
        // An entry blocks the scrub when its generation is unknown, its health uncertain, it
        // cannot be removed, or it is neither Click-to-Run nor MSI. It also blocks when it matches
        // a selected entry whose product ID (compared exactly here), version, location or type has
        // changed since selection.
        var blockers = analysis.Installations
            .Where(p => Generation(p) is null || p.Health == OfficeHealth.Uncertain || !p.CanRemove
                || p.InstallationType is not (OfficeInstallationType.ClickToRun or OfficeInstallationType.MSI)
                || selected.Any(s => Matches(p, s) && (p.ProductId != s.ProductId || p.Version != s.Version || p.InstallLocation != s.InstallLocation || p.InstallationType != s.InstallationType)))
            .ToArray();
        return new(version, targets, sameGeneration, preserved, blockers, [LocalizationService.Get("R12_Man_008"), LocalizationService.Get("R12_Office_194")]);
    }

    public static string? ScrubVersion(OfficeAnalysis analysis, IReadOnlyList<OfficeInstallation> selected) {
        // An unfinished analysis, a running Office app or an empty selection rules out a scrub. So
        // does any selected entry that is unremovable, of another type, or not found again with
        // the same version and location.
        if (!analysis.IsComplete || analysis.RunningApps.Count != 0 || selected.Count == 0
            || selected.Any(s => !analysis.Installations.Any(p => Matches(p, s) && p.Version == s.Version && p.InstallLocation == s.InstallLocation)
                || !s.CanRemove
                || s.InstallationType is not (OfficeInstallationType.ClickToRun or OfficeInstallationType.MSI)))
            return null;
        // Two 2016 selections give 2016, while 2016 with M365 gives null.
        var versions = selected.Select(Generation).Distinct().ToArray();
        return versions.Length == 1 ? versions[0] : null;
    }

    public static string? Generation(OfficeInstallation p) {
        // IDs must be in OdtProducts. An O365 prefix wins, then the first of 2024, 2021, 2019
        // found in the ID, and only generic legacy IDs use the version: ProfessionalRetail at 15.x
        // gives 2013 and at 16.x gives 2016.
        if (p.InstallationType == OfficeInstallationType.ClickToRun) {
            if (!OfficeCleanupSafety.OdtProducts.Contains(p.ProductId)) return null;
            if (p.ProductId.StartsWith("O365", StringComparison.OrdinalIgnoreCase)) return "M365";
            var namedYear = new[] { "2024", "2021", "2019" }.FirstOrDefault(p.ProductId.Contains);
            if (namedYear is not null) return namedYear;
            if (LegacyGenericC2rProducts.Contains(p.ProductId) && p.Version.StartsWith("15.", StringComparison.Ordinal)) return "2013";
            if (LegacyGenericC2rProducts.Contains(p.ProductId) && p.Version.StartsWith("16.", StringComparison.Ordinal)) return "2016";
            return null;
        }
        if (p.InstallationType != OfficeInstallationType.MSI || !OfficeCleanupSafety.OfficeMsiCode(p.ProductId)) return null;
        // Years are tried newest first. A name containing 2013 with version 15.0 gives 2013, but
        // the same name with 16.0 gives null.
        foreach (var (year, prefix) in new[] { ("2016", "16."), ("2013", "15."), ("2010", "14."), ("2007", "12.") })
            if (p.DisplayName.Contains(year) && p.Version.StartsWith(prefix, StringComparison.Ordinal)) return year;
        return null;
    }

    /// <summary>
    /// Click-to-Run IDs that name no year, matched ignoring case.
    /// </summary>
    private static readonly IReadOnlySet<string> LegacyGenericC2rProducts = new HashSet<string>("ProfessionalRetail HomeBusinessRetail HomeStudentRetail PersonalRetail AccessRuntimeRetail AccessRetail ExcelRetail OutlookRetail PowerPointRetail WordRetail PublisherRetail OneNoteRetail OneNoteFreeRetail VisioProRetail VisioStdRetail ProjectProRetail ProjectStdRetail".Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
}
