/*
 * A record describing one planned network repair step: what it targets (an interface, service or
 * resource), localization keys for its texts, its risk and confirmation flags, and the values it
 * plans to touch. Derived properties such as IsDeep, SavedBeforeChangeDisplay and TargetKey are
 * recomputed from the init-only data on every read. The second record pairs a finding with the
 * reason no action was planned for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace QuaveMex.App.Services.NetworkRepair;
public sealed record NetworkRepairAction
{
    public required string ActionCode { get; init; }
    /// <summary>
    /// Unless set, each instance gets a fresh GUID as 32 hex digits without hyphens; a `with` copy
    /// keeps the source's id.
    /// </summary>
    public string ActionId { get; init; } = System.Guid.NewGuid().ToString("N");
    public required string DisplayNameKey { get; init; }
    public required string DescriptionKey { get; init; }
    public required string NotChangedKey { get; init; }
    public required string ExpectedResultKey { get; init; }
    public required string ReasonFindingCode { get; init; }
    public string? AffectedInterface { get; init; }
    public string? TargetInterfaceGuid { get; init; }
    public int? TargetInterfaceIndex { get; init; }
    public string? TargetInterfaceDescription { get; init; }
    public string? TargetInterfaceMac { get; init; }
    public string? TargetServiceName { get; init; }
    public string? TargetResource { get; init; }
    public IReadOnlyList<HostsRemovalTarget> PlannedHostsRemovals { get; init; } = System.Array.Empty<HostsRemovalTarget>();
    public string PlannedHostsHash { get; init; } = string.Empty;
    public IReadOnlyList<string> PlannedWinsockProblems { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// Computed from ActionCode on each read rather than stored.
    /// </summary>
    public bool IsDeep => NetworkDeepActionCodes.IsDeep(ActionCode);
    public NetworkRepairRisk Risk { get; init; }
    public bool RequiresConfirmation { get; init; } = true;
    public bool RequiresReboot { get; init; }
    public bool RequiresAdministrator { get; init; } = true;
    public bool CanRollback { get; init; }
    public NetworkRepairRollbackKind RollbackKind { get; init; }
    public IReadOnlyList<string> Preconditions { get; init; } = System.Array.Empty<string>();
    public NetworkRepairFingerprint TargetFingerprint { get; init; } = NetworkRepairFingerprint.Empty;
    public string WhyPlannedKey { get; init; } = string.Empty;
    public string WhySafeKey { get; init; } = string.Empty;
    public IReadOnlyList<string> PlannedManualDnsServers { get; init; } = System.Array.Empty<string>();
    public string PlannedProxyValue { get; init; } = string.Empty;
    public string PlannedAdapterState { get; init; } = string.Empty;
    public string SavedBeforeChangeDisplay =>
        PlannedManualDnsServers.Count > 0 ? string.Join(", ", PlannedManualDnsServers) :
        PlannedProxyValue.Length > 0 ? PlannedProxyValue :
        PlannedHostsRemovals.Count > 0 ? string.Join("; ", PlannedHostsRemovals.Select(r => r.RawLine.Trim())) :
        PlannedWinsockProblems.Count > 0 ? string.Join("; ", PlannedWinsockProblems.Take(3)) :
        AffectedInterface ?? string.Empty;
    public string SavedBeforeChangeKey { get; init; } = string.Empty;
    /// <summary>
    /// These two are aliases of the required keys above.
    /// </summary>
    public string ExpectedChangeKey => ExpectedResultKey;
    public string PreservedConfigurationKey => NotChangedKey;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The target part falls back from GUID to service name to resource, then to "-". For example,
    /// code "A" with no target gives "A|-".
    /// </summary>
    public string TargetKey => ActionCode + "|" + (TargetInterfaceGuid ?? TargetServiceName ?? TargetResource ?? "-");
}
public sealed record NetworkRepairNotPlanned(string FindingCode, string? AffectedInterface, NetworkRepairNotPlannedReason Reason);
