/*
 * Serves a fixed installer from an HttpListener on a free loopback port and drives
 * AppInstallManager.InstallAsync with catalog items pointing at it. The tests check the finish
 * kind, the downloaded file, the size floor, fallback to a second URL and the log line. Each test
 * instance gets its own server and temp downloads folder, both closed in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using QuaveMex.App.Data;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.Tests;

/// <summary>Program installs through AppInstallManager, downloading from an HTTP server on 127.0.0.1.</summary>
public sealed class ProgramInstallTests : IDisposable
{
    /// <summary>
    /// (byte)i wraps at 256, so the 4096 bytes repeat 0 to 255 sixteen times; the log assertion
    /// checks that byte count.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
    private readonly string _dir = Directory.CreateTempSubdirectory("programs-").FullName;
    private readonly HttpListener _server = new();
    private readonly string _baseUrl;
    private readonly AppInstallManager _manager;

    public ProgramInstallTests()
    {
        // Binding port 0 lets the OS pick a free port; the probe listener is stopped so
        // HttpListener can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        // The serve loop runs in the background for the life of the test; its task is discarded.
        _ = Task.Run(ServeAsync);
        _manager = new AppInstallManager(new AppPaths()) { DownloadsDir = Path.Combine(_dir, "downloads") };
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which ends ServeAsync.
        _server.Close();
        Directory.Delete(_dir, true);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // Only this path has content; any other URL gets a 404 with an empty body, which the
            // fallback test relies on.
            if (context.Request.Url!.AbsolutePath == "/tool-setup.exe")
            {
                await context.Response.OutputStream.WriteAsync(Installer);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    /// <summary>
    /// The default minimum of 1024 bytes lets the 4096-byte installer pass; 8192 makes it too
    /// small.
    /// </summary>
    private ProgramInstallItem Item(string[] paths, bool canAutoInstall = false, long minSize = 1024) => new()
    {
        Id = "tool",
        DisplayName = "LorvoLio Test Tool",
        DirectInstallerUrls = paths.Select(p => _baseUrl + p).ToArray(),
        FileName = "ToolSetup.exe",
        SilentInstallArgs = "/S",
        MinExpectedSizeBytes = minSize,
        CanAutoInstall = canAutoInstall,
    };

    [Fact]
    public async Task DownloadsChecksTheSizeAndLeavesTheInstallerForTheUser()
    {
        var (kind, download) = await _manager.InstallAsync(Item(["tool-setup.exe"]));

        Assert.Equal(InstallFinishKind.InstallerDownloaded, kind);
        Assert.True(download!.Success);
        // The file is saved under the item's FileName, not the name in the URL.
        Assert.Equal(Path.Combine(_manager.DownloadsDir, "ToolSetup.exe"), download.FilePath);
        Assert.Equal(Installer, File.ReadAllBytes(download.FilePath!));
        Assert.Equal(Installer.Length, download.FileSizeBytes);
        Assert.Contains($"tool: downloaded 4096 bytes from {_baseUrl}tool-setup.exe", File.ReadAllText(_manager.LogPath));
    }

    [Fact]
    public async Task AFileUnderTheMinimumSizeIsRejectedAndDeleted()
    {
        var (kind, download) = await _manager.InstallAsync(Item(["tool-setup.exe"], minSize: 8192));

        Assert.Equal(InstallFinishKind.DownloadFailed, kind);
        Assert.False(download!.Success);
        Assert.Contains("too small", download.ErrorMessage);
        // The downloads folder still exists, but the rejected download has been deleted from it.
        Assert.Empty(Directory.GetFiles(_manager.DownloadsDir));
    }

    [Fact]
    public async Task AFailedDownloadFallsBackToTheNextUrl()
    {
        // missing.exe answers 404, so the manager moves on to the second URL.
        var (kind, download) = await _manager.InstallAsync(Item(["missing.exe", "tool-setup.exe"]));

        Assert.Equal(InstallFinishKind.InstallerDownloaded, kind);
        Assert.Equal(Installer, File.ReadAllBytes(download!.FilePath!));
    }

    [Fact]
    public async Task OnlyAnItemThatCanAutoInstallHasItsInstallerRun()
    {
        // The served bytes are no program, so running them fails; an item that can't auto-install
        // (the first test) keeps its installer instead.
        var (kind, download) = await _manager.InstallAsync(Item(["tool-setup.exe"], canAutoInstall: true));

        Assert.Equal(InstallFinishKind.InstallFailed, kind);
        Assert.True(download!.Success);
    }

    [Fact]
    public void CatalogFindIgnoresCase()
    {
        Assert.Equal("chrome", ProgramCatalog.Find("CHROME")?.Id);
        Assert.Equal("7zip", ProgramCatalog.Find("7Zip")?.Id);
        Assert.Null(ProgramCatalog.Find("unknown"));
    }
}
