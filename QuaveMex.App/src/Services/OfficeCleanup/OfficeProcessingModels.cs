/*
 * Records for Office cleanup options, a readiness check over an OfficeAnalysis, and a recovery
 * plan made of per-product steps. Evaluate narrows the analysis's installations using the options,
 * sorts them into residual, uncertain and conflict lists, and picks one status, which Summary
 * turns into localized text.
 */
namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// InScope matters only when CompleteRemoval is set; then support components are dropped unless
/// IncludeSupportComponents is true.
/// </summary>
public sealed record OfficeCleanupOptions(string? TargetOfficeVersion=null,string? TargetArchitecture=null,bool CompleteRemoval=false,bool IncludeSupportComponents=false){public bool InScope(OfficeInstallation product)=>IncludeSupportComponents||!product.IsSupportComponent;}
/// <summary>
/// Status checks run in order: an incomplete analysis wins even when a restart is pending, and an
/// empty scope gives NoDetectedBlockers only without a restart. Every scoped product is listed as a
/// conflict. It gets the mismatch text only when a target architecture is set and the product is
/// x86 or x64 but differs. So with target x64, an x86 product is flagged and an ARM64 one is not.
/// </summary>
public sealed record InstallationReadinessResult(InstallationReadinessStatus Status,IReadOnlyList<string> PotentialConflicts,IReadOnlyList<string> ResidualRegistrations,IReadOnlyList<string> UncertainComponents,bool RestartRequired,IReadOnlyList<string> Limitations){public string Summary=>Status switch{InstallationReadinessStatus.Incomplete=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_166"),InstallationReadinessStatus.RestartRequired=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_167"),InstallationReadinessStatus.PotentialBlockers=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_168"),_=>QuaveMex.App.Localization.LocalizationService.Get("R12_Office_169")};public static InstallationReadinessResult Evaluate(OfficeAnalysis analysis,bool restart=false,OfficeCleanupOptions? options=null){var scope=options?.CompleteRemoval==true?analysis.Installations.Where(options.InScope).ToArray():analysis.Installations;var residual=scope.Where(p=>p.Health!=OfficeHealth.Registered).Select(p=>p.DisplayName+" • "+p.Source).ToArray();var uncertain=scope.Where(p=>!p.CanRemove||p.Health==OfficeHealth.Uncertain).Select(p=>p.DisplayName).ToArray();var conflicts=scope.Select(p=>p.DisplayName+(options?.TargetArchitecture is {} target&&p.Architecture is "x86"or"x64"&&p.Architecture!=target?QuaveMex.App.Localization.LocalizationService.Get("R12_Office_170"):QuaveMex.App.Localization.LocalizationService.Get("R12_Office_171"))).ToArray();var status=!analysis.IsComplete?InstallationReadinessStatus.Incomplete:!restart&&scope.Count==0?InstallationReadinessStatus.NoDetectedBlockers:restart?InstallationReadinessStatus.RestartRequired:InstallationReadinessStatus.PotentialBlockers;var limitations=analysis.Problems.Concat([options?.TargetOfficeVersion is null?QuaveMex.App.Localization.LocalizationService.Get("R12_Office_172"):QuaveMex.App.Localization.LocalizationService.Get("R12_Office_173") + options.TargetOfficeVersion,QuaveMex.App.Localization.LocalizationService.Get("R12_Office_174")]).ToArray();return new(status,conflicts,residual,uncertain,restart,limitations);}}
public sealed record OfficeRecoveryStep(OfficeRecoveryMethod Method,OfficeInstallation Product,string Reason,string Version="");
/// <summary>
/// If a null Options is passed to Evaluate, every installation stays in scope and no target version
/// or architecture is checked.
/// </summary>
public sealed record OfficeRecoveryPlan(string Fingerprint,IReadOnlyList<OfficeInstallation> SelectedProducts,IReadOnlyList<OfficeRecoveryStep> Steps,OfficeCleanupOptions? Options=null);
