/*
 * Reports whether Windows has a restart pending by checking three registry markers under HKLM:
 * either of two keys existing, or a non-empty PendingFileRenameOperations value. Any exception
 * while reading counts as no pending restart.
 */
using Microsoft.Win32;

namespace QuaveMex.App.Services;

public static class PendingRebootChecker
{
    public const string RecommendationText = "Windows ожидает перезагрузку. Чтобы изменения применились корректно, рекомендуется перезагрузить компьютер.";

    public static bool IsPendingReboot()
    {
        try
        {
            // The key only has to exist; its contents are not read.
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") is not null)
                return true;

            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") is not null)
                return true;

            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            var pending = key?.GetValue("PendingFileRenameOperations");
            // The value may be a multi-string or a plain string; other types or a missing value
            // count as no pending rename.
            return pending switch
            {
                string[] values => values.Length > 0,
                string value => !string.IsNullOrWhiteSpace(value),
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }
}
