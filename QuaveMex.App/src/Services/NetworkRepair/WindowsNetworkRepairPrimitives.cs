using System.Management;
using System.Runtime.InteropServices;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Windows writes of the standard repair: DNS cache flush (DnsFlushResolverCache), DHCP renew
/// (ipconfig /renew on the one adapter), DNS servers of one interface by its index (netsh), and
/// service start (Win32_Service). Each returns a PrimitiveResult; nothing here decides whether a
/// write is safe, the executor has re-checked the target right before.
/// </summary>
public sealed class WindowsNetworkRepairPrimitives : INetworkRepairPrimitives
{
    private readonly IProcessRunner _runner;

    public WindowsNetworkRepairPrimitives(IProcessRunner? runner = null)
    {
        _runner = runner ?? new ProcessRunner();
    }

    [DllImport("dnsapi.dll", SetLastError = true)]
    private static extern bool DnsFlushResolverCache();

    private static string Tool(string name) => Path.Combine(Environment.SystemDirectory, name);

    public PrimitiveResult FlushDnsCache()
        => DnsFlushResolverCache()
            ? new PrimitiveResult(true, 0, "dns-cache-flushed")
            : new PrimitiveResult(false, Marshal.GetLastWin32Error(), "dns-flush-failed");

    public PrimitiveResult RenewDhcpLease(NetworkDhcpTarget target)
        => Run("ipconfig-renew", Tool("ipconfig.exe"), ["/renew", target.Name], TimeSpan.FromSeconds(40));

    public PrimitiveResult SetDnsToDhcp(NetworkDhcpTarget target)
        => Run("netsh-dns-dhcp", Tool("netsh.exe"),
            ["interface", "ipv4", "set", "dnsservers", "name=" + target.InterfaceIndex, "source=dhcp"], TimeSpan.FromSeconds(25));

    /// <summary>The first server is set as the static list, the others are added after it in order.</summary>
    public PrimitiveResult RestoreDnsServers(NetworkDhcpTarget target, IReadOnlyList<string> servers)
    {
        if (servers.Count == 0 || !servers.All(s => NetworkAddressRules.TryParse(s, out _)))
            return new PrimitiveResult(false, PrimitiveResult.IdentityMismatch, "netsh-dns-restore:bad-server-list");
        var result = Run("netsh-dns-restore", Tool("netsh.exe"),
            ["interface", "ipv4", "set", "dnsservers", "name=" + target.InterfaceIndex, "source=static", "address=" + servers[0], "register=primary", "validate=no"],
            TimeSpan.FromSeconds(25));
        for (var i = 1; i < servers.Count && result.Success; i++)
        {
            result = Run("netsh-dns-add", Tool("netsh.exe"),
                ["interface", "ipv4", "add", "dnsservers", "name=" + target.InterfaceIndex, "address=" + servers[i], "index=" + (i + 1), "validate=no"],
                TimeSpan.FromSeconds(25));
        }
        return result;
    }

    public ServiceStateInfo? GetService(string name)
    {
        if (!IsServiceName(name)) return null;
        using var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT State, StartMode FROM Win32_Service WHERE Name = '" + name + "'");
        using var results = searcher.Get();
        foreach (ManagementBaseObject service in results)
        {
            using (service)
            {
                return new ServiceStateInfo(WindowsNetworkSnapshotProvider.RunState(service["State"] as string),
                    WindowsNetworkSnapshotProvider.StartMode(service["StartMode"] as string));
            }
        }
        // A service that does not exist reads as null, which the executor reports as not found.
        return null;
    }

    public PrimitiveResult StartService(string name)
    {
        if (!IsServiceName(name)) return new PrimitiveResult(false, PrimitiveResult.IdentityMismatch, "service:bad-name");
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_Service WHERE Name = '" + name + "'");
            using var results = searcher.Get();
            foreach (ManagementObject service in results)
            {
                using (service)
                using (var result = service.InvokeMethod("StartService", null, null))
                {
                    // 10 is "already running"; 2 is access denied.
                    var code = result is null ? -1 : Convert.ToInt32(result["ReturnValue"]);
                    return code is 0 or 10
                        ? new PrimitiveResult(true, 0, "start-service-return:" + code)
                        : new PrimitiveResult(false, code == 2 ? PrimitiveResult.AccessDenied : code, "start-service-return:" + code);
                }
            }
            return new PrimitiveResult(false, PrimitiveResult.IdentityMismatch, "service-not-found:" + name);
        }
        catch (ManagementException ex)
        {
            return new PrimitiveResult(false, ex.ErrorCode == ManagementStatus.AccessDenied ? PrimitiveResult.AccessDenied : -4, "cim:" + ex.ErrorCode);
        }
    }

    /// <summary>Only plain service names reach the WMI query, so nothing can be injected into it.</summary>
    private static bool IsServiceName(string name) => name.Length > 0 && name.All(char.IsAsciiLetterOrDigit);

    private PrimitiveResult Run(string label, string tool, IReadOnlyList<string> arguments, TimeSpan timeout)
    {
        var run = _runner.Run(tool, arguments, timeout);
        if (!run.Started) return new PrimitiveResult(false, PrimitiveResult.ProcessFailedToStart, label + ":failed-to-start");
        if (run.TimedOut) return new PrimitiveResult(false, PrimitiveResult.ProcessTimedOut, label + ":timeout:" + (int)timeout.TotalSeconds + "s");
        return new PrimitiveResult(run.ExitCode == 0, run.ExitCode, label + ":exit:" + run.ExitCode);
    }
}
