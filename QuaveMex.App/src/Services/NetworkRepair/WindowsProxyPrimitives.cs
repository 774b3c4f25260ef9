using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Changes one proxy control at a time: the per-user WinINet proxy and PAC (registry, then WinINet
/// is told to reload) or the machine-wide WinHTTP proxy (netsh winhttp). Every write first checks
/// that the control still holds the value the plan saw; otherwise nothing is written.
/// </summary>
public sealed class WindowsProxyPrimitives : INetworkProxyPrimitives
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int OptionSettingsChanged = 39;
    private const int OptionRefresh = 37;

    private readonly IProcessRunner _runner;
    private string? _setAsidePac;

    public WindowsProxyPrimitives(IProcessRunner? runner = null)
    {
        _runner = runner ?? new ProcessRunner();
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);

    public PrimitiveResult DisableWinInetProxy(string expectedServer)
        => WithSettings(key => !Enabled(key) || (key.GetValue("ProxyServer") as string) != expectedServer
            ? Changed("wininet-proxy")
            : Write(() => key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord), "wininet-proxy:off"));

    public PrimitiveResult EnableWinInetProxy(string expectedServer)
        => WithSettings(key => Enabled(key) || (key.GetValue("ProxyServer") as string) != expectedServer
            ? Changed("wininet-proxy")
            : Write(() => key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord), "wininet-proxy:on"));

    /// <summary>The PAC address is kept by this instance, which the same repair run restores from.</summary>
    public PrimitiveResult SetAsideWinInetPac(string expectedUrl)
        => WithSettings(key =>
        {
            if ((key.GetValue("AutoConfigURL") as string) != expectedUrl) return Changed("wininet-pac");
            _setAsidePac = expectedUrl;
            return Write(() => key.DeleteValue("AutoConfigURL", false), "wininet-pac:set-aside");
        });

    public PrimitiveResult RestoreWinInetPac()
        => WithSettings(key => _setAsidePac is null || !string.IsNullOrWhiteSpace(key.GetValue("AutoConfigURL") as string)
            ? Changed("wininet-pac")
            : Write(() => key.SetValue("AutoConfigURL", _setAsidePac, RegistryValueKind.String), "wininet-pac:restored"));

    public PrimitiveResult SetWinHttpDirect(string expectedServer)
    {
        var current = WindowsNetworkSnapshotProvider.ReadWinHttpProxy();
        if (current.Mode != WinHttpProxyMode.Proxy || current.Server != expectedServer) return Changed("winhttp-proxy");
        return Netsh("netsh-winhttp-reset", ["winhttp", "reset", "proxy"]);
    }

    public PrimitiveResult RestoreWinHttpProxy(string server, string bypass)
    {
        var arguments = new List<string> { "winhttp", "set", "proxy", "proxy-server=" + server };
        if (!string.IsNullOrWhiteSpace(bypass)) arguments.Add("bypass-list=" + bypass);
        return Netsh("netsh-winhttp-set", arguments);
    }

    private static bool Enabled(RegistryKey key) => key.GetValue("ProxyEnable") is int enable && enable != 0;

    private static PrimitiveResult Changed(string control)
        => new(false, PrimitiveResult.IdentityMismatch, control + ":changed-since-plan");

    private static PrimitiveResult WithSettings(Func<RegistryKey, PrimitiveResult> change)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(SettingsKey, writable: true);
            return key is null ? new PrimitiveResult(false, -4, "wininet:settings-key-missing") : change(key);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return new PrimitiveResult(false, PrimitiveResult.AccessDenied, "wininet:access-denied");
        }
    }

    /// <summary>After the registry write WinINet is told to reload, so open programs see it.</summary>
    private static PrimitiveResult Write(Action write, string detail)
    {
        write();
        InternetSetOption(IntPtr.Zero, OptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, OptionRefresh, IntPtr.Zero, 0);
        return new PrimitiveResult(true, 0, detail);
    }

    private PrimitiveResult Netsh(string label, IReadOnlyList<string> arguments)
    {
        var run = _runner.Run(Path.Combine(Environment.SystemDirectory, "netsh.exe"), arguments, TimeSpan.FromSeconds(15));
        if (!run.Started) return new PrimitiveResult(false, PrimitiveResult.ProcessFailedToStart, label + ":failed-to-start");
        if (run.TimedOut) return new PrimitiveResult(false, PrimitiveResult.ProcessTimedOut, label + ":timeout");
        return new PrimitiveResult(run.ExitCode == 0, run.ExitCode, label + ":exit:" + run.ExitCode);
    }
}
