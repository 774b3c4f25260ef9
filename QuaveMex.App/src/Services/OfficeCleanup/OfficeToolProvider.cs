/*
 * Prepares a validated Office Deployment Tool setup.exe inside a caller-supplied workspace and
 * returns it as an OfficeTool. GetOdtAsync first tries a copy of the local tool given to the
 * constructor. If that copy fails the signature or identity checks, it deletes the copy and
 * downloads instead: it scrapes the download page for the package link, downloads the package with
 * size caps and a host check on every redirect hop, verifies the package signature, runs it to
 * extract setup.exe, and validates the result. Each stage runs inside an OfficeToolDiagnostics
 * trace, and signature checks go through a PowerShell script run by the injected process runner.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// localOdt is a path to an existing setup file that is tried before any download; the runner
/// executes PowerShell and the extractor, and the logger receives the result events.
/// </summary>
public sealed class OfficeToolProvider(
    IOfficeProcessRunner runner,
    IOfficeCleanupLogger logger,
    string localOdt) : IOfficeToolProvider
{
    /// <summary>
    /// The page scraped for the package link; its host must pass the allow-list in
    /// DownloadCoreAsync or the download throws.
    /// </summary>
    public const string DownloadPage =
        "https://www.microsoft.com/en-us/download/details.aspx?id=49117";

    /// <summary>
    /// The returned tool always points at workspace\setup.exe; the third OfficeTool argument is
    /// true when the local copy was used and false after a download, and forceDownload skips the
    /// local attempt.
    /// </summary>
    public async Task<OfficeTool> GetOdtAsync(
        string workspace,
        CancellationToken token,
        bool forceDownload = false)
    {
        var trace = new OfficeToolDiagnostics(logger, OfficeProcessTool.OdtPackage);
        var setup = Path.Combine(workspace, "setup.exe");
        if (!forceDownload && File.Exists(localOdt))
        {
            // Validation and the returned path both use this workspace copy rather than localOdt
            // itself.
            File.Copy(localOdt, setup);
            try
            {
                await ValidateOdtAsync(setup, token);
                var version = FileVersionInfo.GetVersionInfo(setup).FileVersion ?? "";
                logger.Write(new OfficeLogEvent(
                    trace.OperationId,
                    "ODT",
                    Version: version,
                    Result: "LocalPrepared",
                    Tool: OfficeProcessTool.OdtSetup));
                return new OfficeTool(setup, version, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it is not mistaken for a rejected local tool,
                // which would otherwise start a download.
                throw;
            }
            catch (Exception)
            {
                logger.Write(new OfficeLogEvent(
                    trace.OperationId,
                    "OdtRejected",
                    Result: "LocalFallback",
                    Tool: OfficeProcessTool.OdtSetup));
                // Deleting the rejected copy means the later existence check in
                // ExtractPackageAsync can only pass on a freshly extracted setup.exe.
                File.Delete(setup);
            }
        }

        // Automatic redirects are off, so DownloadCoreAsync sees each Location itself and can
        // check its host before following it.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            // This two-minute limit applies to each request; DownloadAsync adds a separate
            // two-minute deadline that covers all redirect hops together.
            Timeout = TimeSpan.FromMinutes(2)
        };
        // The page body is capped at 4,000,000 bytes.
        var page = await trace.RunAsync(OfficeProcessStage.Download, () =>
            DownloadAsync(http, new Uri(DownloadPage), 4_000_000, token), token);
        // HTML decoding plus turning "\/" into "/" converts escaped links such as
        // https:\/\/download.microsoft.com\/... into plain URLs that the regex can match.
        var html = WebUtility.HtmlDecode(Encoding.UTF8.GetString(page))
            .Replace("\\/", "/");
        // Lazily matches a download.microsoft.com URL without whitespace, quotes or angle brackets
        // that ends in officedeploymenttool_ followed by digits or hyphens and .exe; only the
        // first match is used.
        var matches = Regex.Matches(
            html,
            @"https://download\.microsoft\.com/[^\s""<>]+?officedeploymenttool_[0-9\-]+\.exe",
            RegexOptions.IgnoreCase);
        if (matches.Count == 0)
        {
            // The error is raised inside trace.RunAsync so it goes through the same Download-stage
            // diagnostics as a failed request.
            return await trace.RunAsync<OfficeTool>(OfficeProcessStage.Download, () =>
                throw new InvalidDataException("ODT download link missing"), token);
        }
        var uri = new Uri(matches[0].Value);
        var package = Path.Combine(workspace, "officedeploymenttool.exe");
        // The package is capped at 30,000,000 bytes and written to officedeploymenttool.exe before
        // anything runs it.
        await trace.RunAsync(OfficeProcessStage.Download, async () =>
        {
            var bytes = await DownloadAsync(
                http, uri, 30_000_000, token);
            await File.WriteAllBytesAsync(package, bytes, token);
            return true;
        }, token);
        // The order matters: the package's signature is checked before it is executed, and the
        // extracted setup.exe is then checked for both signature and identity.
        await ValidateMicrosoftAsync(package, token);
        await ExtractPackageAsync(package, workspace, token);
        await ValidateOdtAsync(setup, token);
        logger.Write(new OfficeLogEvent(
            trace.OperationId,
            "ODT",
            Version: FileVersionInfo.GetVersionInfo(setup).FileVersion,
            Result: "Prepared",
            Tool: OfficeProcessTool.OdtSetup));
        return new OfficeTool(
            setup,
            FileVersionInfo.GetVersionInfo(setup).FileVersion ?? "",
            false);
    }

    /// <summary>
    /// Runs the package with /quiet /extract:workspace under a two-minute limit. A timeout throws
    /// TimeoutException, a nonzero exit throws InvalidOperationException, and a missing setup.exe
    /// afterwards throws InvalidDataException.
    /// </summary>
    internal async Task ExtractPackageAsync(
        string package,
        string workspace,
        CancellationToken token)
    {
        var trace = new OfficeToolDiagnostics(logger, OfficeProcessTool.OdtPackage);
        await trace.RunAsync(OfficeProcessStage.Extract, async () =>
        {
            // The package stays open for reading with FileShare.Read while the extractor runs, so
            // other handles can read it but cannot open it for writing.
            using (new FileStream(
                package,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                var extract = await runner.RunAsync(new OfficeProcessRequest(
                    package,
                    ["/quiet", $"/extract:{workspace}"],
                    TimeSpan.FromMinutes(2),
                    false,
                    "Extract official ODT",
                    OperationId: trace.OperationId), token);
                if (extract.TimedOut)
                {
                    throw new TimeoutException("ODT extraction timed out");
                }
                if (extract.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "ODT extraction failed");
                }
            }
            // Only the file's presence is checked here; the caller validates its signature and
            // identity next.
            if (!File.Exists(Path.Combine(workspace, "setup.exe")))
            {
                throw new InvalidDataException("Extracted ODT missing");
            }
            return true;
        }, token);
    }

    /// <summary>
    /// Checks the Microsoft signature first, then the version-resource identity; an identity
    /// mismatch throws InvalidDataException with a localized message.
    /// </summary>
    public async Task ValidateOdtAsync(string path, CancellationToken token)
    {
        await ValidateMicrosoftAsync(path, token);
        var trace = new OfficeToolDiagnostics(logger, OfficeProcessTool.OdtSetup);
        await trace.RunAsync(OfficeProcessStage.Identity, () =>
        {
            var version = FileVersionInfo.GetVersionInfo(path);
            if (!IsOdtIdentity(
                version.FileDescription,
                version.ProductName,
                version.OriginalFilename))
            {
                throw new InvalidDataException(
                    LocalizationService.Get("R12_Office_200"));
            }
            return Task.FromResult(true);
        }, token);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true either when all three fields equal
    /// the exact strings (ignoring case) or when description and product joined contain both
    /// "Office" and "Deployment". Example: a null description with the product "Office Deployment
    /// Tool" joins to " Office Deployment Tool" and passes.
    /// </summary>
    internal static bool IsOdtIdentity(
        string? description,
        string? product,
        string? originalName)
    {
        return string.Equals(
                   description,
                   "Microsoft 365 and Office",
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(
                   product,
                   "Microsoft Office",
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(
                   originalName,
                   "Bootstrapper.exe",
                   StringComparison.OrdinalIgnoreCase)
               ||
               ((description + " " + product).Contains(
                   "Office",
                   StringComparison.OrdinalIgnoreCase) &&
                (description + " " + product).Contains(
                    "Deployment",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rejects a missing path or a reparse point such as a symlink or junction, then runs
    /// Get-AuthenticodeSignature. The script exits 11 unless the status is Valid and the signer's
    /// simple name is Microsoft Corporation.
    /// </summary>
    public async Task ValidateMicrosoftAsync(string path, CancellationToken token)
    {
        var trace = new OfficeToolDiagnostics(logger, OfficeProcessTool.PowerShell);
        await trace.RunAsync(OfficeProcessStage.Signature, async () =>
        {
            if (!File.Exists(path) || (File.GetAttributes(path) &
                FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Unsafe tool path");
            }
            var script =
                "$s=Get-AuthenticodeSignature -LiteralPath " +
                OfficeProcessRunner.Literal(path) +
                "; if ($s.Status -ne 'Valid' -or $null -eq $s.SignerCertificate -or $s.SignerCertificate.GetNameInfo([Security.Cryptography.X509Certificates.X509NameType]::SimpleName,$false) -ne 'Microsoft Corporation') { exit 11 }; 'VERIFIED_MICROSOFT'";
            var result = await runner.RunAsync(
                OfficeProcessRunner.PowerShell(
                    script,
                    "Authenticode verification",
                    false) with
                {
                    OperationId = trace.OperationId
                }, token);
            if (result.TimedOut)
            {
                throw new TimeoutException("Signature validation timed out");
            }
            // Both a zero exit code and the exact trimmed marker are required, so a script that
            // ends without printing VERIFIED_MICROSOFT fails.
            if (result.ExitCode != 0 ||
                result.StandardOutput.Trim() != "VERIFIED_MICROSOFT")
            {
                throw new InvalidDataException(
                    LocalizationService.Get("R12_Office_201"));
            }
            return true;
        }, token);
    }

    /// <summary>
    /// Adds a two-minute deadline linked to the caller's token. Any cancellation the caller did not
    /// request, including the deadline or HttpClient's own timeout, becomes a TimeoutException,
    /// while the caller's own cancellation propagates unchanged.
    /// </summary>
    private static async Task<byte[]> DownloadAsync(
        HttpClient http,
        Uri uri,
        int maximum,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            return await DownloadCoreAsync(http, uri, maximum, deadline.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("ODT download timed out");
        }
    }

    /// <summary>
    /// Makes at most five requests, each of which must be HTTPS to one of the two allowed hosts. A
    /// 3xx response with a Location is resolved against the current URI and followed. Example:
    /// page, then 302, then a 200 from download.microsoft.com uses two iterations; the fifth
    /// redirect ends with "Too many redirects".
    /// </summary>
    private static async Task<byte[]> DownloadCoreAsync(
        HttpClient http,
        Uri uri,
        int maximum,
        CancellationToken token)
    {
        for (var redirect = 0; redirect < 5; redirect++)
        {
            if (uri.Scheme != Uri.UriSchemeHttps ||
                uri.Host is not ("www.microsoft.com" or "download.microsoft.com"))
            {
                throw new InvalidDataException("Unofficial download origin");
            }
            using var response = await http.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is >= 300 and < 400 &&
                response.Headers.Location is not null)
            {
                uri = new Uri(uri, response.Headers.Location);
                continue;
            }
            // A 3xx response without a Location reaches this line and throws, like any other
            // non-success status.
            response.EnsureSuccessStatusCode();
            using var data = new MemoryStream();
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[81_920];
            int count;
            while ((count = await stream.ReadAsync(buffer, token)) > 0)
            {
                // The check runs before each write. With a cap of 4,000,000 and 3,990,000 bytes
                // already buffered, an 81,920-byte read gives 4,071,920 and throws, while a body
                // of exactly the cap is accepted.
                if (data.Length + count > maximum)
                {
                    throw new InvalidDataException("Download too large");
                }
                await data.WriteAsync(buffer.AsMemory(0, count), token);
            }
            return data.ToArray();
        }
        throw new InvalidDataException("Too many redirects");
    }

}
