/*
 * Records carrying Office scrub and diagnostic-recovery data, plus an interface through which
 * recovery code asks for user confirmation or guided MSI steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaveMex.App.Services.OfficeCleanup;

namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeScrubScope(string Version, IReadOnlyList<OfficeInstallation> Selected, IReadOnlyList<OfficeInstallation> PotentiallyAffected, IReadOnlyList<OfficeInstallation> Preserved, IReadOnlyList<OfficeInstallation> Uncertain, IReadOnlyList<string> AdditionalComponents)
{
    /// <summary>
    /// Automatic scrub needs a non-empty selection, nothing preserved or uncertain, and every
    /// potentially affected installation matching some selected one; an empty PotentiallyAffected
    /// list passes the All check.
    /// </summary>
    public bool CanRunAutomatically => Selected.Count > 0 && Preserved.Count == 0 && Uncertain.Count == 0 &&
        PotentiallyAffected.All(p => Selected.Any(s => OfficeBrokenRegistrationRecovery.Matches(p, s)));
}
public sealed record OfficeDiagnosticRecoveryPlan(
    string Fingerprint,
    IReadOnlyList<OfficeInstallation> ReliableProducts,
    IReadOnlyList<OfficeInstallation> UncertainComponents,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<OfficeRecoveryStep> GuidedSteps);
public sealed record OfficeDiagnosticRecoveryResult(
    OfficeAnalysis Analysis,
    bool UserCompletedGuidance,
    string Message);
public interface IOfficeRecoveryInteraction
{
    /// <summary>
    /// Default interface implementation returning false, so implementers override it only when they
    /// report a restart.
    /// </summary>
    bool RestartRequired => false;
    Task<bool> ConfirmAsync(OfficeRecoveryPlan plan, CancellationToken token);
    Task<bool> ConfirmScrubAsync(OfficeScrubScope scope, CancellationToken token);
    Task<bool> GuideMsiAsync(OfficeInstallation product, string instructions, CancellationToken token);
}
