/*
 * Abstractions behind network repair: a planner turns a diagnostic report into a repair plan, an
 * orchestrator executes that plan under a given approval with optional progress and cancellation
 * and returns a transaction, and primitive interfaces perform single DNS, DHCP, service, adapter
 * and proxy changes, each returning a PrimitiveResult. A live-check interface and a process runner
 * supply the remaining system access.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

public interface INetworkRepairPrimitives
{
    PrimitiveResult FlushDnsCache();
    PrimitiveResult RenewDhcpLease(NetworkDhcpTarget target);
    ServiceStateInfo? GetService(string name);
    PrimitiveResult StartService(string name);
    PrimitiveResult SetDnsToDhcp(NetworkDhcpTarget target);
    PrimitiveResult RestoreDnsServers(NetworkDhcpTarget target, IReadOnlyList<string> servers);
}

/// <summary>
/// Disable and set-aside calls take the server or PAC URL expected to be in place;
/// RestoreWinHttpProxy takes the server and bypass list to write back, while RestoreWinInetPac
/// takes no arguments.
/// </summary>
public interface INetworkProxyPrimitives
{
    PrimitiveResult DisableWinInetProxy(string expectedServer);
    PrimitiveResult EnableWinInetProxy(string expectedServer);
    PrimitiveResult SetAsideWinInetPac(string expectedUrl);
    PrimitiveResult RestoreWinInetPac();
    PrimitiveResult SetWinHttpDirect(string expectedServer);
    PrimitiveResult RestoreWinHttpProxy(string server, string bypass);
}

public interface IProxyLiveCheck
{
    Task<bool> EndpointAcceptsConnectionAsync(string endpoint, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Nullable result, so a null answer is a third state besides true and false.
    /// </summary>
    Task<bool?> PacAddressAnswersAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public interface IProcessRunner
{
    /// <summary>
    /// Synchronous call bounded by the given timeout; arguments arrive as a list of separate items
    /// instead of one command-line string.
    /// </summary>
    ProcessRunResult Run(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout);
}

public interface INetworkRepairOrchestrator
{
    Task<NetworkRepairTransaction> ExecuteAsync(
        NetworkRepairPlan plan,
        NetworkRepairApproval approval,
        IProgress<NetworkRepairProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface INetworkRepairPlanner
{
    NetworkRepairPlan Plan(NetworkDiagnosticReport report);
}
