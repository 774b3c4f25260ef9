/*
 * Reads launch arguments once into static flags that report whether each known switch was present.
 */
using System;
using System.Linq;

namespace QuaveMex.App;

public static class StartupLaunchArgs
{
	public const string FromInstallerFlag = "--from-installer";
	public const string NetworkDiagnosticsFlag = "--network-diagnostics";
	public const string PcHealthDisksFlag = "--pc-health-disks";

	public static bool FromInstaller { get; private set; }
	public static bool OpenNetworkDiagnostics { get; private set; }
	public static bool OpenPcHealthDisks { get; private set; }

	/// <summary>
	/// Flags compare case-insensitively and ignore position, so "--FROM-INSTALLER" anywhere sets
	/// FromInstaller; unknown arguments are ignored.
	/// </summary>
	public static void Initialize(string[] args)
	{
		FromInstaller = args.Any(arg => string.Equals(arg, FromInstallerFlag, StringComparison.OrdinalIgnoreCase));
		OpenNetworkDiagnostics = args.Any(arg => string.Equals(arg, NetworkDiagnosticsFlag, StringComparison.OrdinalIgnoreCase));
		OpenPcHealthDisks = args.Any(arg => string.Equals(arg, PcHealthDisksFlag, StringComparison.OrdinalIgnoreCase));
	}
}
