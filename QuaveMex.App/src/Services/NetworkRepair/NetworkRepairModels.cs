using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Repair plan derived from a <see cref="NetworkDiagnosticReport"/>.
/// </summary>
public sealed record NetworkRepairPlan
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID per plan; with-expressions copy it unchanged.
    /// </summary>
    public string PlanId { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to the creation instant in UTC, not local time.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public required NetworkDiagnosticReport SourceReport { get; init; }
    public IReadOnlyList<NetworkRepairAction> Actions { get; init; } = Array.Empty<NetworkRepairAction>();
    public IReadOnlyList<NetworkRepairNotPlanned> NotPlanned { get; init; } = Array.Empty<NetworkRepairNotPlanned>();

    /// <summary>Readiness gate at the time of the plan: how to weigh the repairs.</summary>
    public NetworkRepairPlanStatus Status { get; init; } = NetworkRepairPlanStatus.RepairPlanned;

    /// <summary>
    /// False for an empty plan, even when NotPlanned lists entries or Status is not RepairPlanned.
    /// </summary>
    public bool HasActions => Actions.Count > 0;
}

/// <summary>The "what to apply" list: the technician must explicitly choose actions before executing.</summary>
public sealed record NetworkRepairApproval
{
    /// <summary>
    /// Defaults to an empty set, so an approval with no ids selects nothing rather than everything.
    /// </summary>
    public IReadOnlySet<string> ApprovedActionIds { get; init; } = new HashSet<string>();

    public static NetworkRepairApproval None { get; } = new();

    /// <summary>
    /// Matches by ActionId only, so an approval built from one plan also approves any action in
    /// another plan that reuses the same id.
    /// </summary>
    public bool IsApproved(NetworkRepairAction action) => ApprovedActionIds.Contains(action.ActionId);

    /// <summary>
    /// Snapshot of the plan's ids at call time; actions added to a later plan are not included.
    /// </summary>
    public static NetworkRepairApproval All(NetworkRepairPlan plan)
        => new() { ApprovedActionIds = plan.Actions.Select(a => a.ActionId).ToHashSet() };

    /// <summary>Selects only actions that do not require confirmation; confirmation ones stay out.</summary>
    public static NetworkRepairApproval WithoutConfirmationOnly(NetworkRepairPlan plan)
        => new() { ApprovedActionIds = plan.Actions.Where(a => !a.RequiresConfirmation).Select(a => a.ActionId).ToHashSet() };
}

/// <summary>A DNS change's rollback state.</summary>
/// <param name="Mode">Static or DHCP at execution time.</param>
/// <param name="ManualServers">DNS servers in order if <paramref name="Mode"/> is Static; empty otherwise.</param>
/// <param name="DhcpEnabled">Null if it was not explicitly known.</param>
public sealed record DnsRollbackState(
    string InterfaceGuid,
    int InterfaceIndex,
    string Name,
    string Description,
    string MacAddress,
    DnsOrigin Mode,
    IReadOnlyList<string> ManualServers,
    bool? DhcpEnabled,
    DateTime CapturedUtc);

/// <summary>The rollback state for proxy/WinHTTP changes.</summary>
/// <param name="ProxyEnableWas">Registry <c>ProxyEnable</c> prior to the change.</param>
public sealed record ProxyRollbackState(
    ProxyRepairKind Kind,
    bool? ProxyEnableWas,
    string? ProxyServer,
    string? AutoConfigUrl,
    string? WinHttpServer,
    string? WinHttpBypass,
    DateTime CapturedUtc);
