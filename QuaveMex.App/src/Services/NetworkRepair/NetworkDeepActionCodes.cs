namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Deep actions (adapter restart, Winsock reset ...) carry the "DEEP_" prefix; the standard repair
/// codes in NetworkRepairActionCodes carry "REPAIR_".
/// </summary>
public static class NetworkDeepActionCodes
{
    public static bool IsDeep(string code) => code.StartsWith("DEEP_", StringComparison.Ordinal);
}
