/*
 * Enumerations for office cleanup: installation readiness, per-entity and overall outcomes, how a
 * run finished, registration health, installation type, recovery method and removal strategy, plus
 * the stage and tool of a child-process run.
 */
using System.Text.Json.Serialization;

namespace QuaveMex.App.Services.OfficeCleanup;

public enum InstallationReadinessStatus
{
    NoDetectedBlockers,
    PotentialBlockers,
    Incomplete,
    RestartRequired
}

public enum OfficeEntityOutcome
{
    Removed,
    PartiallyRemoved,
    StillPresent,
    Failed,
    Unknown
}

public enum OfficeFinishKind
{
    Success,
    SuccessRestartRequired,
    Partial,
    Failed,
    Cancelled
}

public enum OfficeHealth
{
    Registered,
    Broken,
    Orphaned,
    Uncertain
}

public enum OfficeInstallationType
{
    ClickToRun,
    MSI,
    MicrosoftStore,
    Unknown
}

public enum OfficeOverallOutcome
{
    Success,
    Partial,
    Failed
}

/// <summary>
/// Serialized by member name through JsonStringEnumConverter rather than as a number, so renaming a
/// member changes the JSON text and stops older written values from reading back.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OfficeProcessStage>))]
public enum OfficeProcessStage
{
    Other,
    Inventory,
    Signature,
    Extract,
    Remove,
    Download,
    Identity,
    Configuration,
    Prepare,
    Validate,
    Interpret
}

/// <summary>
/// Also serialized by name, so the same renaming rule applies.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OfficeProcessTool>))]
public enum OfficeProcessTool
{
    Other,
    PowerShell,
    WindowsInstaller,
    OdtPackage,
    OdtSetup,
    GetHelp
}

public enum OfficeRecoveryMethod
{
    GuidedMsiRecovery,
    GetHelpScrub,
    DiagnosticOnly
}

public enum OfficeRemovalStrategy
{
    Odt,
    OdtAll,
    Msi,
    Appx,
    OrphanRegistration,
    Unsupported,
    OdtRefresh,
    OdtAllRefresh,
    C2rManagedComponent
}
