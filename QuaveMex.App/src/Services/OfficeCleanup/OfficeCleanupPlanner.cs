/*
 * Builds Office removal plans from an analysis of installed products and narrows them for
 * execution. Build maps each installation to a removal step with a strategy and a localized
 * reason, and fingerprints the inventory with a SHA-256 hash. CompleteRemoval and Select copy the
 * analysis's stored plan with chosen ids and options, and reject empty or unmatched selections.
 * ExecutionSteps filters that stored plan by the selection. For complete removal it may fold the
 * Click-to-Run steps into one OdtAll step.
 */
using QuaveMex.App.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace QuaveMex.App.Services.OfficeCleanup;
public sealed record OfficeLogEvent(
    string OperationId, string Stage, string? InstallationType = null, string? ProductName = null,
    string? Version = null, string? Architecture = null, string? Health = null, string? Strategy = null,
    string? ErrorCategory = null, string? Result = null, bool? RestartRequired = null, OfficeProcessTool? Tool = null,
    OfficeProcessStage? ProcessStage = null, bool? ProcessStarted = null, double? DurationMs = null, double? TimeoutMs = null,
    Int32? ExitCode = null, bool? TimedOut = null, bool? Cancelled = null, int? NativeErrorCode = null);
public interface IOfficeCleanupLogger
{
    string LogPath { get; }
    void Write(string stage, string message);
    /// <summary>
    /// The default body reduces a structured event to its stage plus Result, else ErrorCategory,
    /// else a fixed marker text.
    /// </summary>
    void Write(OfficeLogEvent entry) => Write(entry.Stage, entry.Result ?? entry.ErrorCategory ?? "NormalizedEvent");
}
public static class OfficeCleanupPlanner
{
    public static OfficeCleanupPlan CompleteRemoval(OfficeAnalysis analysis, OfficeCleanupOptions? options = null)
    {
        // The with expression forces CompleteRemoval to true even if the caller passed false, and
        // keeps the other option values.
        var effective = (options ?? new OfficeCleanupOptions()) with { CompleteRemoval = true };
        var scoped = analysis.Installations.Where(effective.InScope).ToArray();
        // Throws when the analysis is incomplete or no installation passes InScope.
        if (!analysis.IsComplete || scoped.Length == 0) throw new ArgumentException(LocalizationService.Get("R12_Office_133"));
        return analysis.Plan with { SelectedIds = scoped.Select(p => p.Id).ToArray(), Options = effective };
    }
    public static OfficeCleanupPlan Select(OfficeAnalysis analysis, IEnumerable<string> selectedIds, OfficeCleanupOptions? options = null)
    {
        // Duplicates are removed ordinally, and an empty result throws.
        var ids = selectedIds.Distinct(StringComparer.Ordinal).ToArray();
        // Each id must equal an installation id exactly, because == on strings is ordinal.
        if (ids.Length == 0 || ids.Any(id => !analysis.Installations.Any(p => p.Id == id))) throw new ArgumentException(LocalizationService.Get("R12_Office_134"));
        // Options may stay null here, and ExecutionSteps then returns the selection without
        // collapsing.
        return analysis.Plan with { SelectedIds = ids, Options = options };
    }
    public static OfficeCleanupPlan Build(IReadOnlyList<OfficeInstallation> products)
    {
        var steps = products.Select(p =>
        {
            // Precedence: an auxiliary Click-to-Run component wins, then CanRemove false gives
            // Unsupported, then the installation type decides, and an unknown type becomes
            // OrphanRegistration only when orphaned.
            var strategy = OfficeCleanupSafety.IsC2rAuxiliary(p) ? OfficeRemovalStrategy.C2rManagedComponent : !p.CanRemove ? OfficeRemovalStrategy.Unsupported : p.InstallationType switch
            { OfficeInstallationType.ClickToRun => OfficeRemovalStrategy.Odt, OfficeInstallationType.MSI => OfficeRemovalStrategy.Msi, OfficeInstallationType.MicrosoftStore => OfficeRemovalStrategy.Appx, _ => p.Health == OfficeHealth.Orphaned ? OfficeRemovalStrategy.OrphanRegistration : OfficeRemovalStrategy.Unsupported };
            return new OfficeRemovalStep(p, strategy, OfficeCleanupSafety.IsC2rAuxiliary(p) ? LocalizationService.Get("R12_Man_007") : p.IsSupportComponent ? LocalizationService.Get("R12_Man_023") : p.CanRemove ? LocalizationService.Get("R12_Office_135") : LocalizationService.Get("R12_Office_136"));
        }).OrderBy(s => s.Strategy == OfficeRemovalStrategy.OrphanRegistration ? 1 : 0).ToArray();
        // Sorting by Id makes the hash independent of input order, and null fields join as empty
        // text.
        string content = string.Join("\n", products.OrderBy(p => p.Id, StringComparer.Ordinal).Select(p => string.Join("|", p.Id, p.Version, p.ProductId, p.InstallationType, p.Architecture, p.Source, p.InstallLocation, p.UninstallString, p.CanRemove, p.Health, p.Msi?.LocalPackage, p.Msi?.PackageCode, p.Msi?.Context, p.Msi?.Diagnostic, p.Diagnostic, p.IsSupportComponent, p.Language)));
        return new OfficeCleanupPlan(steps, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))));
    }
    public static IReadOnlyList<OfficeRemovalStep> ExecutionSteps(OfficeAnalysis analysis, OfficeCleanupPlan plan)
    {
        // A null SelectedIds keeps every step.
        var selectedSteps = analysis.Plan.Steps.Where(s => plan.SelectedIds is null || plan.SelectedIds.Contains(s.Product.Id)).ToList();
        if (plan.Options?.CompleteRemoval != true) return selectedSteps;
        var c2r = selectedSteps.Where(s => s.Product.InstallationType == OfficeInstallationType.ClickToRun).ToArray();
        // Collapsing requires every selected Click-to-Run product to be removable and listed in
        // OdtProducts.
        if (c2r.Length == 0 || c2r.Any(s => !s.Product.CanRemove || !OfficeCleanupSafety.OdtProducts.Contains(s.Product.ProductId))) return selectedSteps;
        var chosen = c2r.Select(s => s.Product.Id).ToHashSet(StringComparer.Ordinal);
        // Every installed Click-to-Run product must be selected: with two installed and one
        // selected, the steps return unchanged.
        if (analysis.Installations.Any(p => p.InstallationType == OfficeInstallationType.ClickToRun && !chosen.Contains(p.Id))) return selectedSteps;
        // The first Click-to-Run product represents the combined step, and the covered ids are
        // sorted ordinally.
        var collapsed = new OfficeRemovalStep(c2r[0].Product, OfficeRemovalStrategy.OdtAll, LocalizationService.Get("R12_Office_137"), "", c2r.Select(s => s.Product.Id).Order(StringComparer.Ordinal).ToArray());
        return new[] { collapsed }.Concat(selectedSteps.Where(s => s.Product.InstallationType != OfficeInstallationType.ClickToRun)).ToArray();
    }
}
