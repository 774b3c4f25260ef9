/*
 * Builds an OfficeSnapshot of Office on this machine. It gathers registry data through
 * OfficeRegistryReader, a health diagnosis for each Click-to-Run entry, MSI products enumerated
 * through msi.dll, running Office processes, executable and Click-to-Run leftover markers, and
 * Store packages queried through PowerShell. Most probes catch their own failures and append a
 * short message to an errors list, so one failing source does not abort the snapshot, while
 * cancellation is rethrown. IsApprovedOfficePath limits which install locations count as Office
 * folders.
 */
using QuaveMex.App.Localization;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace QuaveMex.App.Services.OfficeCleanup;

public sealed class WindowsOfficeEnvironment(IOfficeProcessRunner runner) : IOfficeEnvironment
{
    /// <summary>
    /// Process names without extension, used both to match running processes and to build ".EXE"
    /// file paths.
    /// </summary>
    public static readonly string[] AppNames =
        ["WINWORD", "EXCEL", "POWERPNT", "OUTLOOK", "MSACCESS", "VISIO", "WINPROJ", "ONENOTE", "MSPUB"];

    /// <summary>
    /// AllContexts combines the three MSI install contexts, and MachineContext is the per-machine
    /// one; NoMoreItems and MoreData are the Windows status codes for the end of enumeration and a
    /// too-small buffer.
    /// </summary>
    private const uint AllContexts = 7;
    private const uint MachineContext = 4;
    private const uint NoMoreItems = 259;
    private const uint MoreData = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiEnumProductsEx(string? product, string? sid, uint context, uint index, StringBuilder code, out uint installedContext, StringBuilder owner, ref uint ownerLength);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetProductInfoEx(string code, string sid, uint context, string property, StringBuilder? value, ref uint length);
    /// <summary>
    /// GetAttributes works for both files and directories; only not-found errors map to false, so
    /// other failures such as access denied propagate.
    /// </summary>
    public bool PathExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Rejects empty, relative and UNC paths. The normalized path must equal, or lie beneath, one
    /// of six Office folders under any of the four Program Files roots. Example: ...\Microsoft
    /// Office\root passes, while ...\Microsoft Office Tools fails because the prefix test requires
    /// a separator.
    /// </summary>
    public bool IsApprovedOfficePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal)) return false;
        var normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var root in new[] {Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)})
            if (!string.IsNullOrWhiteSpace(root) && new[] {"Microsoft Office", "Microsoft Office 15", "Microsoft Office 16", @"Microsoft Shared\OFFICE16", @"Microsoft Shared\OFFICE15", @"Microsoft Shared\OFFICE14"}.Select(i => Path.GetFullPath(Path.Combine(root, i))).Any(allowed => normalized.Equals(allowed, StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }
    /// <summary>
    /// Three independent probes, each with its own try, add at most three messages; their failures
    /// are silently skipped. The parameters replace the default roots and the service-registry
    /// check.
    /// </summary>
    internal static IEnumerable<string> FindClickToRunLeftovers(
        string? systemRoot = null,
        string? commonFiles = null,
        string? commonFilesX86 = null,
        Func<bool>? serviceRegistered = null)
    {
        var found = new List<string>();
        try
        {
            if (serviceRegistered?.Invoke() ?? ServiceKeyExists("ClickToRunSvc"))
                found.Add("ClickToRun service registered");
        }
        catch { }
        try
        {
            if (DirectoryHasEntries(Path.Combine(systemRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\Tasks\Microsoft\Office")))
                found.Add("Office scheduled tasks present");
        }
        catch { }
        // Distinct avoids probing the same folder twice when both common-files roots are equal,
        // and break stops after the first hit so the message appears only once.
        foreach (var folder in new[] {commonFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), commonFilesX86 ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)}.Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (DirectoryHasEntries(Path.Combine(folder, @"Microsoft Shared\ClickToRun")))
                {
                    found.Add("ClickToRun shared files present");
                    break;
                }
            }
            catch { }
        }

        return found;
    }
    /// <summary>
    /// False for a missing or an empty directory.
    /// </summary>
    private static bool DirectoryHasEntries(string path) =>
        Directory.Exists(path) &&
        Directory.EnumerateFileSystemEntries(path).Any();
    private static bool ServiceKeyExists(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{name}");
        return key is not null;
    }
    /// <summary>
    /// The synchronous probes run on a thread-pool task, then the Store query runs through the
    /// process runner; markers and app names are deduplicated in the result.
    /// </summary>
    public async Task<OfficeSnapshot> CaptureAsync(CancellationToken token)
    {
        var entries = new List<OfficeRegistryEntry>(); var c2r = new List<OfficeC2rEntry>(); var markers = new List<string>(); var errors = new List<string>(); var msi = new List<OfficeMsiEntry>(); var apps = new List<string>(); var store = new List<OfficeStoreEntry>();
        await Task.Run(() =>
        {
            new OfficeRegistryReader().Read(entries, c2r, markers, errors, token);
            // Each entry is replaced by a copy carrying its diagnosis; if one entry fails, an
            // error is recorded and that entry is left unchanged.
            for (var i = 0; i < c2r.Count; i++) try { c2r[i] = c2r[i] with {Diagnostic = DiagnoseC2r(c2r[i])}; } catch (Exception ex) { errors.Add("Click-to-Run files: " + ex.GetType().Name); }
            try { ReadMsi(msi, errors, token); } catch (OperationCanceledException) { throw; } catch (Exception ex) { errors.Add("MSI: " + (ex is Win32Exception win ? "Windows error " + win.NativeErrorCode : ex.GetType().Name)); }
            try
            {
                // Each Process is disposed, and a process whose name can no longer be read is
                // skipped.
                foreach (var process in Process.GetProcesses()) using (process) try { if (AppNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)) apps.Add(process.ProcessName); } catch (InvalidOperationException) { }
                foreach (var folder in new[] {Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.Where(p => p.Length > 0).Distinct())
                    foreach (var office in new[] {@"Microsoft Office\root\Office16", @"Microsoft Office\Office16", @"Microsoft Office\Office15"})
                        if (AppNames.Any(app => PathExists(Path.Combine(folder, office, app + ".EXE"))))
                            markers.Add("Office executable marker: " + folder + "\\" + office);
            }
            catch (Exception ex) { errors.Add("Office markers/processes: " + ex.GetType().Name); }
            // FindClickToRunLeftovers handles its own errors, so it sits outside the try above.
            foreach (var leftover in FindClickToRunLeftovers())
            {
                markers.Add(leftover);
            }
        }, token);
        try
        {
            // Lists Microsoft.Office.Desktop packages for all users and sets CurrentUser when the
            // current SID has an Installed record. Wrapping the items in @() and passing them
            // through -InputObject keeps the JSON an array even with zero or one package, which
            // matches the array deserialization below.
            var r = await runner.RunAsync(OfficeProcessRunner.PowerShell("$sid=[Security.Principal.WindowsIdentity]::GetCurrent().User.Value; $items=@(Get-AppxPackage -AllUsers -Name Microsoft.Office.Desktop | ForEach-Object { [pscustomobject]@{PackageFullName=$_.PackageFullName;Version=$_.Version.ToString();Architecture=$_.Architecture.ToString();CurrentUser=(@($_.PackageUserInformation | Where-Object { $_.UserSecurityId.ToString() -eq $sid -and $_.InstallState -eq 'Installed' }).Count -gt 0)} }); ConvertTo-Json -InputObject $items -Compress", "AppX inventory", false), token);
            // A nonzero exit or a timeout becomes a localized error; JSON that deserializes to
            // null throws and is recorded by the catch below.
            if (r.ExitCode != 0 || r.TimedOut)
            {
                errors.Add(LocalizationService.Get("R12_Office_202"));
            }
            else store.AddRange(JsonSerializer.Deserialize<OfficeStoreEntry[]>(r.StandardOutput.Trim()) ?? throw new InvalidDataException("Missing AppX result"));
        }
        catch (OperationCanceledException) { throw; } catch (Exception ex) { errors.Add("AppX: " + ex.GetType().Name); }
        return new OfficeSnapshot(entries, c2r, msi, store, markers.Distinct().ToArray(), errors, apps.Distinct().ToArray());
    }
    /// <summary>
    /// An empty result means healthy. An unapproved path and a missing path each return their own
    /// localized message. Otherwise it lists the expected executables that cannot be found and adds
    /// the runtime if OfficeClickToRun.exe is absent under both common-files roots.
    /// </summary>
    private string DiagnoseC2r(OfficeC2rEntry entry)
    {
        if (!IsApprovedOfficePath(entry.InstallLocation))
        {
            return LocalizationService.Get("R12_Office_203");
        }
        if (!PathExists(entry.InstallLocation))
        {
            return LocalizationService.Get("R12_Office_204");
        }
        var missing = new List<string>();
        // Suite product names expect WINWORD and EXCEL, and Visio or Project add VISIO or WINPROJ.
        // Example: "O365ProPlusRetail,VisioProRetail" expects WINWORD, EXCEL and VISIO, each
        // searched in the root, Office16 and Office15 folders with and without root.
        var apps = Regex.IsMatch(entry.Products, "ProPlus|Standard|O365|HomeBusiness|HomeStudent|Professional", RegexOptions.IgnoreCase) ? new[] {"WINWORD","EXCEL"} : [];
        if (entry.Products.Contains("Visio", StringComparison.OrdinalIgnoreCase)) apps = apps.Concat(["VISIO"]).ToArray(); if (entry.Products.Contains("Project", StringComparison.OrdinalIgnoreCase)) apps = apps.Concat(["WINPROJ"]).ToArray();
        foreach (var app in apps) if (!new[] {"", "Office16", @"root\Office16", "Office15", @"root\Office15"}.Any(folder => PathExists(Path.Combine(entry.InstallLocation, folder, app + ".EXE")))) missing.Add(app);
        if (!new[] {Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)}.Where(p => p.Length > 0).Any(folder => PathExists(Path.Combine(folder, @"Microsoft Shared\ClickToRun\OfficeClickToRun.exe")))) missing.Add("Click-to-Run runtime");
        return missing.Count == 0 ? "" : LocalizationService.Get("R12_Office_205") + string.Join(", ", missing) + LocalizationService.Get("R12_Office_206");
    }
    /// <summary>
    /// Enumerates by increasing index until NoMoreItems; any other nonzero status throws
    /// Win32Exception, which CaptureAsync records as a Windows error code. The Everyone SID
    /// combined with AllContexts asks MSI for products of every user as well as per-machine
    /// installs.
    /// </summary>
    private void ReadMsi(List<OfficeMsiEntry> items, List<string> errors, CancellationToken token)
    {
        var currentUserSid = WindowsIdentity.GetCurrent().User?.Value ?? "";
        for (uint index = 0; ; index++)
        {
            // 39 characters hold a braced 38-character product GUID plus the terminator.
            token.ThrowIfCancellationRequested(); var code=new StringBuilder(39);var owner=new StringBuilder(256);var ownerLength=256u;
            var status=MsiEnumProductsEx(null,"S-1-1-0",AllContexts,index,code,out var installedContext,owner,ref ownerLength); if (status==NoMoreItems) break; if(status!=0) throw new Win32Exception((int)status);
            // Machine installs have no owner SID; a per-user install counts as current only when
            // its owner SID matches the running user's.
            var productCode=code.ToString();var sid=installedContext==MachineContext?null:owner.ToString();var isCurrent=installedContext==MachineContext||sid==currentUserSid;
            // Per-user scope reads like "OtherUser/2/<hex>", where the hex is a SHA-256 of the
            // owner SID, so each user's entries stay distinct without the raw SID in the text.
            var scope=installedContext==MachineContext?"Machine":((isCurrent?"CurrentUser":"OtherUser")+"/"+installedContext+"/"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sid??""))));
            var displayName="";var publisher="";var version="";var installLocation="";try
            {
                displayName=Info(productCode,sid,installedContext,"InstalledProductName");publisher=Info(productCode,sid,installedContext,"Publisher");
                // Non-Office products are skipped before their remaining properties are read.
                if(!OfficeCleanupSafety.IsOfficeName(displayName,publisher))continue;
                version=Info(productCode,sid,installedContext,"VersionString");installLocation=Info(productCode,sid,installedContext,"InstallLocation");
                var localPackage=Info(productCode,sid,installedContext,"LocalPackage");
                // The missing-package flag is true when LocalPackage is empty or its file does not
                // exist.
                items.Add(new OfficeMsiEntry(productCode,displayName,publisher,version,installLocation,isCurrent,scope,string.IsNullOrEmpty(localPackage)||!PathExists(localPackage),localPackage,Info(productCode,sid,installedContext,"PackageCode"),""));
            }
            catch(Exception ex) when(ex is not OperationCanceledException)
            {
                errors.Add($"MSI {productCode} / {scope}: {ex.Message}");
                // After a failed property read, the entry is still kept if its name or publisher
                // looks like Office or its product code matches an Office code. It gets
                // placeholder text, the missing-package flag set, and the MsiMetadataUnavailable
                // status.
                if(OfficeCleanupSafety.IsOfficeName(displayName,publisher)||OfficeCleanupSafety.OfficeMsiCode(productCode))items.Add(new OfficeMsiEntry(productCode,string.IsNullOrWhiteSpace(displayName)?LocalizationService.Get("R12_Office_207"):displayName,string.IsNullOrWhiteSpace(publisher)?"Microsoft Corporation":publisher,version,installLocation,isCurrent,scope,true,"","","MsiMetadataUnavailable"));
            }
        }
    }
    /// <summary>
    /// Uses two calls: the first, with a null buffer, returns the needed length, and the second
    /// reads into a buffer one character larger for the terminator. Example: a length of 10 gives
    /// an 11-character buffer with length passed as 11. A result of 1608 yields an empty string.
    /// </summary>
    private static string Info(string code,string? sid,uint context,string property)
    {
        var length=0u;var result=MsiGetProductInfoEx(code,sid!,context,property,null,ref length);
        if(result==1608)return "";
        if(result is not (0 or MoreData))throw new InvalidOperationException("MSI property query "+result);var value=new StringBuilder((int)length+1);length++;result=MsiGetProductInfoEx(code,sid!,context,property,value,ref length);
        if(result!=0)throw new InvalidOperationException("MSI property query "+result);
        return value.ToString();
    }
}
