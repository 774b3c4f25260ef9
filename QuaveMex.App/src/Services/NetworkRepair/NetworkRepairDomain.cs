/*
 * Enumerations for network repair: plan status, rollback kind, final outcome and result kind,
 * per-action disposition, executor status, why a repair was not planned, risk level,
 * pending-reboot state and which proxy setting a repair targets.
 */
namespace QuaveMex.App.Services.NetworkRepair;

public enum NetworkRepairPlanStatus
{
    NoProblems,
    RepairPlanned,
    UserActionRequired,
    RepairNotSafeAutomatically,
    Unknown
}

public enum NetworkRepairRollbackKind
{
    NotNeeded,
    NotApplicable,
    StateRecordedOnly,
    Targeted
}

/// <summary>
/// Overlaps NetworkRepairResultKind, but the member order differs, so converting by numeric cast is
/// wrong: Cancelled is 6 here and 5 there, so ResultKind.Cancelled cast to this type becomes
/// Inconclusive. Inconclusive has no counterpart there, and PreviousOperationPending none here.
/// </summary>
public enum NetworkRepairOutcome
{
    Resolved,
    Improved,
    StillPresent,
    Failed,
    Worse,
    Inconclusive,
    Cancelled,
    Unsafe,
    PreconditionChanged,
    UserActionRequired,
    CompletionUnknown,
    PendingReboot
}

public enum NetworkRepairResultKind
{
    Success,
    Improved,
    NoChange,
    Failed,
    Worse,
    Cancelled,
    PreconditionChanged,
    Unsafe,
    RequiresUserAction,
    CompletionUnknown,
    PreviousOperationPending,
    PendingReboot
}

public enum InternetStandardOutcome
{
    NothingToRepair,
    RepairReady,
    NotSafeAutomatically,
    UserActionRequired,
    Unknown
}

/// <summary>
/// Executed is the one value recording that the action ran; each Skipped value gives the reason an
/// action was passed over.
/// </summary>
public enum NetworkRepairActionDisposition
{
    Executed,
    SkippedNoLongerNeeded,
    SkippedNotApproved,
    SkippedPreconditionChanged,
    SkippedUnsafe,
    SkippedPreviousOperationPending,
    SkippedAfterEarlierStop,
    Cancelled
}

public enum NetworkRepairExecutorStatus
{
    Completed,
    TimedOut,
    Cancelled,
    AccessDenied,
    ApiFailed,
    NotSupported,
    CompletionUnknown,
    PreviousOperationPending,
    IdentityMismatch,
    IdentityAmbiguous,
    SafetyChanged
}

public enum NetworkRepairNotPlannedReason
{
    NoRepairInThisPhase,
    UserActionRequired,
    ExternalCause,
    VirtualOrTunnelInterface,
    LowClassificationConfidence,
    ManualConfiguration,
    ManualDnsOnDhcp,
    ServiceDisabled,
    CorporateOrPolicyDns,
    CorporateOrPolicyProxy,
    CorporateOrPolicyAdapter,
    StandardNotExhausted,
    ThirdPartyNetworkProvider,
    DisplayOnlyProblem,
    AmbiguousTarget,
    DhcpAssignedDnsUnreachable,
    ConditionsNotMet
}

/// <summary>
/// Only two grades exist, Low and Medium, so no plan can carry a higher risk level.
/// </summary>
public enum NetworkRepairRisk
{
    Low,
    Medium
}

public enum PendingRebootStatus
{
    None,
    NotRebootedYet,
    Verified
}

public enum ProxyRepairKind
{
    WinInetProxy,
    WinInetPac,
    WinHttpProxy
}
