namespace QuaveMex.App.Services.OfficeCleanup;

public sealed record OfficeCleanupResult(
    OfficeFinishKind Kind,
    string Message,
    OfficeAnalysis Verification,
    string LogPath,
    bool RestartRequired = false,
    OfficeRecoveryPlan? Recovery = null,
    InstallationReadinessResult? Readiness = null,
    bool OfficeRemoved = false,
    IReadOnlyList<OfficeEntityResult>? Entities = null,
    IReadOnlyList<OfficeInstallation>? RemainingOffice = null)
{
    /// <summary>
    /// Success or SuccessRestartRequired always rates Success. Otherwise any Failed or Unknown entity makes it
    /// Partial, and a Partial kind counts only when no entity results exist. Every other case,
    /// including Partial with only successful entities, rates Failed.
    /// </summary>
    public OfficeOverallOutcome Overall =>
        Kind is OfficeFinishKind.Success or OfficeFinishKind.SuccessRestartRequired
            ? OfficeOverallOutcome.Success
            : Entities?.Any(x => x.Outcome is OfficeEntityOutcome.Failed or OfficeEntityOutcome.Unknown) == true
                ? OfficeOverallOutcome.Partial
                : Kind == OfficeFinishKind.Partial && (Entities is null || Entities.Count <= 0) ? OfficeOverallOutcome.Partial : OfficeOverallOutcome.Failed;
}
