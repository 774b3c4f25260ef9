/*
 * Creates a uniquely named working directory under the machine-wide application-data folder, with
 * access limited to Administrators and LocalSystem.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuaveMex.App.Services.OfficeCleanup;

internal static class OfficeWorkspace
{
    public static string Create()
    {
        var workspace = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "LorvoLio-Office-" + Guid.NewGuid().ToString("N"));
        var security = new DirectorySecurity();
        // Blocks inheritance and drops inherited rules, so only the two explicit full-control
        // rules apply, and they flow down to child folders and files.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[]
        {
            WellKnownSidType.BuiltinAdministratorsSid,
            WellKnownSidType.LocalSystemSid
        })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        // The access rules are applied as the directory is created, so it never exists with
        // inherited permissions.
        new DirectoryInfo(workspace).Create(security);
        return workspace;
    }
}
