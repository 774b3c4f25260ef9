using System.Management;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// Windows implementation of the adapter primitives, on Win32_NetworkAdapter (root\cimv2).
///
/// SELECTOR, NOT MATCHER. The WHERE clause only narrows the WMI enumeration; the candidates are
/// then checked with NetworkRepairIdentity, and anything but a single agreeing candidate ABORTS.
/// There is no fallback code path. Unobserved fields stay unobserved; null never becomes false.
///
/// The GUID is validated before it is placed in the query, so it can never inject into it.
/// ConfigManagerErrorCode is -1 when UNOBSERVED - never read as disabled.
/// Disabling an adapter that is already disabled returns success without invoking anything.
/// </summary>
public sealed class WindowsAdapterPrimitives : INetworkAdapterPrimitives
{
    /// <summary>
    /// A value of -1 below means the code was not read, never that the device is disabled.
    /// </summary>
    private const int DeviceDisabled = 22; // ConfigManagerErrorCode of a disabled device.

    public PrimitiveResult EnableAdapter(NetworkDhcpTarget target) => Change(target, true);
    public PrimitiveResult DisableAdapterAgain(NetworkDhcpTarget target) => Change(target, false);

    private static PrimitiveResult Change(NetworkDhcpTarget target, bool enable)
    {
        try
        {
            string guid = NetworkRepairIdentity.NormalizeGuid(target.InterfaceGuid);
            // Only hex digits and hyphens are allowed, so no quote or brace can reach the query
            // string.
            if (guid.Length == 0 || !guid.All(c => Uri.IsHexDigit(c) || c == '-'))
            {
                // Never built into the WMI query string: a guid that is not a strict GUID cannot be
                // the selector, and interpolating it would invite query injection.
                return new PrimitiveResult(false, PrimitiveResult.IdentityAmbiguous, "identity:bad-guid");
            }

            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT * FROM Win32_NetworkAdapter WHERE GUID = '{" + guid + "}'");

            // One WMI result set, read by the identity check; every object in it is disposed once
            // the operation is done.
            var candidates = new List<ManagementObject>();
            // All results are collected first so the identity check sees every candidate and each
            // one is disposed afterwards.
            foreach (ManagementObject item in searcher.Get()) candidates.Add(item);

            try
            {
                var adapters = candidates.Select(item => new AdapterConfigView(
                    item["InterfaceIndex"] is null ? -1 : Convert.ToInt32(item["InterfaceIndex"]),
                    item["GUID"] as string,
                    null,
                    item["MACAddress"] as string,
                    item["Description"] as string)).ToList();
                // Any result but Ok aborts before the adapter is touched; Ambiguous maps to
                // IdentityAmbiguous, other failures to IdentityMismatch.
                IdentityCheckResult identity = NetworkRepairIdentity.Check(target, adapters, false);
                if (identity != IdentityCheckResult.Match)
                {
                    return new PrimitiveResult(false, identity == IdentityCheckResult.Ambiguous ? PrimitiveResult.IdentityAmbiguous : PrimitiveResult.IdentityMismatch,
                        "identity:" + identity);
                }

                // Index 0 is used on the basis that a passing identity check leaves exactly one
                // candidate.
                ManagementObject adapter = candidates[0];

                // Observed before invoking.
                int errorCode = adapter["ConfigManagerErrorCode"] is null
                    ? -1 : Convert.ToInt32(adapter["ConfigManagerErrorCode"]);
                bool? netEnabled = adapter["NetEnabled"] as bool?;

                if (enable)
                {
                    // Enable runs only when the device reports the disabled code, so an unobserved
                    // (-1) or healthy adapter is left alone.
                    if (errorCode != DeviceDisabled)
                    {
                        return new PrimitiveResult(false, PrimitiveResult.IdentityMismatch, "adapter:not-disabled-now:error-code:" + errorCode);
                    }
                }
                else
                {
                    if (errorCode == DeviceDisabled) return new PrimitiveResult(true, 0, "adapter:already-disabled");
                    // Disable needs a healthy device code and NetEnabled observed false; a null
                    // NetEnabled does not count as false.
                    if (!(errorCode == 0 && netEnabled == false))
                    {
                        return new PrimitiveResult(false, PrimitiveResult.IdentityMismatch, "adapter:not-enabled-now:error-code:" + errorCode);
                    }
                }

                using var result = enable ? adapter.InvokeMethod("Enable", null, null) : adapter.InvokeMethod("Disable", null, null);
                // A missing result is reported as -1; any other return value is passed on, so 5 is
                // the AccessDenied code used below.
                int code = result is null ? -1 : Convert.ToInt32(result["ReturnValue"]);
                return code == 0
                    ? new PrimitiveResult(true, 0, "cim-return:0")
                    : new PrimitiveResult(false, code, "cim-return:" + code);
            }
            finally
            {
                foreach (var item in candidates) item.Dispose();
            }
        }
        catch (UnauthorizedAccessException)
        {
            return new PrimitiveResult(false, PrimitiveResult.AccessDenied, "cim:access-denied");
        }
        catch (ManagementException ex)
        {
            // Access denied from WMI maps to AccessDenied like UnauthorizedAccessException; other
            // WMI errors map to -4.
            return new PrimitiveResult(false, ex.ErrorCode == ManagementStatus.AccessDenied ? PrimitiveResult.AccessDenied : -4,
                "cim:" + ex.ErrorCode);
        }
    }
}
