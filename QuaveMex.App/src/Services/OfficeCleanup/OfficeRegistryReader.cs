/*
 * Scans the registry for Office installations, appending to the caller's lists without clearing
 * them. Each hive and view pair is scanned on its own, and uninstall entries whose name or
 * publisher pass IsOfficeName become entries. Click-to-Run configuration and InstallRoot markers
 * are read only from HKLM. A failing pair adds one error naming the exception type and the scan
 * goes on, while cancellation is rethrown.
 */
using Microsoft.Win32;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Services.OfficeCleanup;

public sealed class OfficeRegistryReader {
    public void Read(List<OfficeRegistryEntry> uninstall, List<OfficeC2rEntry> c2r, List<string> markers, List<string> errors, CancellationToken token) {
        // HKLM is read first, then HKCU. A 64-bit OS is read in both views, otherwise only in the
        // 32-bit view.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 }) {
                var viewLabel = (hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "/" + view.ToString();
                try {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var keys = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A missing Uninstall key yields no names, so keys is non-null wherever the
                    // loop body runs.
                    foreach (var name in keys?.GetSubKeyNames() ?? Array.Empty<string>()) {
                        token.ThrowIfCancellationRequested();
                        using var key = keys!.OpenSubKey(name);
                        // A subkey removed after enumeration opens as null and is skipped.
                        if (key is null) continue;
                            var dn = Text(key, "DisplayName"); var pub = Text(key, "Publisher");
                            if (OfficeCleanupSafety.IsOfficeName(dn, pub)) uninstall.Add(new(hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU", view.ToString(), @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name, dn, pub, Text(key, "DisplayVersion"), Text(key, "UninstallString"), Text(key, "InstallLocation"), Text(key, "WindowsInstaller") == "1"));
                    }
                    // HKCU stops after its uninstall scan.
                    if (hive != RegistryHive.LocalMachine) continue;
                    using var c2rKey = root.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
                    // The entry is recorded only when release IDs or the install path are
                    // non-blank, and its last field is left empty.
                    if (c2rKey is not null && (!string.IsNullOrWhiteSpace(Text(c2rKey, "ProductReleaseIds")) || !string.IsNullOrWhiteSpace(Text(c2rKey, "InstallationPath"))))
                        c2r.Add(new(viewLabel + @"/Office/ClickToRun/Configuration", Text(c2rKey, "ProductReleaseIds"), Text(c2rKey, "VersionToReport"), Text(c2rKey, "Platform"), Text(c2rKey, "InstallationPath"), ""));
                    foreach (var version in new[] { "16.0", "15.0", "14.0" }) {
                        using var marker = root.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + version + @"\Common\InstallRoot");
                        if (marker is not null && !string.IsNullOrWhiteSpace(Text(marker, "Path"))) markers.Add(viewLabel + @"/Office/" + version + "/InstallRoot");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { errors.Add(viewLabel + ": " + ex.GetType().Name); }
            }
    }

    /// <summary>
    /// Missing values become empty and environment references stay unexpanded. Non-string values
    /// are converted, so a DWORD WindowsInstaller of 1 reads as "1".
    /// </summary>
    internal static string Text(RegistryKey key, string name) => Convert.ToString(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "";
}
