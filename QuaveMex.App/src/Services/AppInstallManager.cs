using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using QuaveMex.App.Models;

namespace QuaveMex.App.Services;

/// <summary>
/// Installs one catalog program: skips it when Windows already lists it, downloads its installer
/// from the catalog's URLs in order (or installs through winget where the item says so), checks
/// the file against MinExpectedSizeBytes and runs it silently where the item allows; otherwise the
/// installer is left in DownloadsDir for the user. Every step goes to the downloads log.
/// </summary>
public sealed class AppInstallManager
{
    private static readonly HttpClient Http = CreateHttpClient();
    private readonly DownloadLogger _logger;

    public AppInstallManager(AppPaths paths)
    {
        _logger = new DownloadLogger(paths);
        DownloadsDir = Path.Combine(paths.BaseDir, "downloads");
    }

    /// <summary>The folder downloaded installers are saved to and left in.</summary>
    public string DownloadsDir { get; init; }

    public string LogPath => _logger.LogPath;

    /// <summary>
    /// Download is null when nothing was fetched (already installed, cancelled before a download);
    /// a winget install reports MethodUsed "winget" and no file.
    /// </summary>
    public async Task<(InstallFinishKind Kind, ProgramDownloadResult? Download)> InstallAsync(
        ProgramInstallItem item,
        CancellationToken cancellationToken = default)
    {
        await _logger.InfoAsync($"{item.Id}: start ({item.DisplayName}, source {item.SourceType}).").ConfigureAwait(false);
        if (IsInstalled(item))
        {
            await _logger.OkAsync($"{item.Id}: already installed.").ConfigureAwait(false);
            return (InstallFinishKind.AlreadyInstalled, null);
        }

        try
        {
            ProgramDownloadResult? download = null;
            if (item.SourceType != InstallSourceType.Winget)
            {
                download = await DownloadAsync(item, cancellationToken).ConfigureAwait(false);
            }

            // Auto falls back to winget when no direct URL gave a good file.
            if (download?.Success != true && item.SourceType != InstallSourceType.DirectDownload
                && !string.IsNullOrWhiteSpace(item.WingetId) && item.CanAutoInstall)
            {
                download = await InstallWithWingetAsync(item, cancellationToken).ConfigureAwait(false);
                return (download.Success ? InstallFinishKind.Installed : InstallFinishKind.InstallFailed, download);
            }

            if (download?.Success != true)
            {
                return (InstallFinishKind.DownloadFailed, download);
            }

            if (item.InstallerType == ProgramInstallerType.Zip)
            {
                return (InstallFinishKind.ArchiveDownloaded, download);
            }

            // Silent arguments belong to the catalog's installer type, so a file of another type
            // (such as an .msi fallback of an .exe item) is left for the user.
            var expectedExtension = item.InstallerType == ProgramInstallerType.Msi ? ".msi" : ".exe";
            if (!item.CanAutoInstall || string.IsNullOrWhiteSpace(item.SilentInstallArgs)
                || !Path.GetExtension(download.FilePath!).Equals(expectedExtension, StringComparison.OrdinalIgnoreCase))
            {
                await _logger.InfoAsync($"{item.Id}: installer left for the user: {download.FilePath}").ConfigureAwait(false);
                return (InstallFinishKind.InstallerDownloaded, download);
            }

            var installed = await RunInstallerAsync(item, download.FilePath!).ConfigureAwait(false);
            return (installed ? InstallFinishKind.Installed : InstallFinishKind.InstallFailed, download);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await _logger.WarnAsync($"{item.Id}: cancelled.").ConfigureAwait(false);
            return (InstallFinishKind.Cancelled, null);
        }
    }

    /// <summary>
    /// Tries each direct installer URL in turn; a failed request or a file under
    /// MinExpectedSizeBytes is deleted and the next URL is tried.
    /// </summary>
    private async Task<ProgramDownloadResult> DownloadAsync(ProgramInstallItem item, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(DownloadsDir);
        var error = "No installer URL in the catalog.";
        foreach (var url in item.DirectInstallerUrls)
        {
            var urlPath = new Uri(url).AbsolutePath;
            var fileName = string.IsNullOrWhiteSpace(item.FileName) ? Path.GetFileName(urlPath) : item.FileName;
            // A fallback URL of another type keeps its own extension, so an .msi is not saved as .exe.
            var urlExtension = Path.GetExtension(urlPath);
            if (urlExtension.Length > 0 && !fileName.EndsWith(urlExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = Path.ChangeExtension(fileName, urlExtension);
            }

            var filePath = Path.Combine(DownloadsDir, fileName);
            await _logger.InfoAsync($"{item.Id}: downloading {url} -> {filePath}").ConfigureAwait(false);
            try
            {
                using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    await using var target = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                    await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                }

                var size = new FileInfo(filePath).Length;
                if (size >= item.MinExpectedSizeBytes)
                {
                    await _logger.OkAsync($"{item.Id}: downloaded {size} bytes from {url}").ConfigureAwait(false);
                    return new ProgramDownloadResult { Success = true, FilePath = filePath, MethodUsed = "direct", FileSizeBytes = size };
                }

                error = $"File too small: {size} bytes, expected at least {item.MinExpectedSizeBytes}.";
                File.Delete(filePath);
                await _logger.WarnAsync($"{item.Id}: {error} ({url})").ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                error = ex.Message;
                TryDelete(filePath);
                await _logger.WarnAsync($"{item.Id}: download failed from {url}: {ex.Message}").ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryDelete(filePath);
                throw;
            }
        }

        await _logger.ErrorAsync($"{item.Id}: no usable installer: {error}").ConfigureAwait(false);
        return new ProgramDownloadResult { Success = false, MethodUsed = "direct", ErrorMessage = error };
    }

    /// <summary>
    /// Looks for the program's display name at the start of a DisplayName under the Uninstall keys
    /// (HKLM and HKCU, 64- and 32-bit views). A hive that cannot be read counts as not listing it.
    /// </summary>
    private static bool IsInstalled(ProgramInstallItem item)
    {
        if (string.IsNullOrWhiteSpace(item.DisplayName))
        {
            return false;
        }

        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var keys = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    foreach (var name in keys?.GetSubKeyNames() ?? [])
                    {
                        using var key = keys!.OpenSubKey(name);
                        if (key?.GetValue("DisplayName") is string displayName
                            && displayName.StartsWith(item.DisplayName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                    // An unreadable hive or view does not list the program.
                }
            }
        }

        return false;
    }

    private async Task<bool> RunInstallerAsync(ProgramInstallItem item, string filePath)
    {
        var start = item.InstallerType == ProgramInstallerType.Msi
            ? new ProcessStartInfo("msiexec.exe", $"/i \"{filePath}\" {item.SilentInstallArgs}")
            : new ProcessStartInfo(filePath, item.SilentInstallArgs!);
        start.UseShellExecute = false;
        await _logger.InfoAsync($"{item.Id}: running {start.FileName} {start.Arguments}").ConfigureAwait(false);
        try
        {
            using var process = Process.Start(start)!;
            // The installer is waited for to its end: stopping it halfway could leave a broken install.
            await process.WaitForExitAsync().ConfigureAwait(false);
            // 3010 and 1641 are Windows Installer's "installed, restart required / started".
            var installed = process.ExitCode is 0 or 3010 or 1641;
            await (installed ? _logger.OkAsync($"{item.Id}: installed (exit code {process.ExitCode}).")
                : _logger.ErrorAsync($"{item.Id}: installer exit code {process.ExitCode}.")).ConfigureAwait(false);
            return installed;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{item.Id}: installer could not run: {ex.Message}").ConfigureAwait(false);
            return false;
        }
    }

    private async Task<ProgramDownloadResult> InstallWithWingetAsync(ProgramInstallItem item, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("winget.exe",
            $"install --id {item.WingetId} --exact --silent --accept-package-agreements --accept-source-agreements")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        await _logger.InfoAsync($"{item.Id}: winget {start.Arguments}").ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var process = Process.Start(start)!;
            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode == 0)
            {
                await _logger.OkAsync($"{item.Id}: installed by winget.").ConfigureAwait(false);
                return new ProgramDownloadResult { Success = true, MethodUsed = "winget" };
            }

            var error = $"winget exit code {process.ExitCode}.";
            await _logger.ErrorAsync($"{item.Id}: {error}").ConfigureAwait(false);
            return new ProgramDownloadResult { Success = false, MethodUsed = "winget", ErrorMessage = error };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _logger.ErrorAsync($"{item.Id}: winget could not run: {ex.Message}").ConfigureAwait(false);
            return new ProgramDownloadResult { Success = false, MethodUsed = "winget", ErrorMessage = ex.Message };
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // A partial file that cannot be deleted is overwritten by the next download.
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LorvoLioCenter/1.5");
        return client;
    }
}
