/*
 * Provides the rules this Office cleanup uses to decide what counts as Office, whether a leftover
 * uninstall registry entry may be removed, and how a finished run is classified. Registry entries,
 * MSI records and path checks from an injected environment feed `CanCleanOrphan`, which clears an
 * entry only when the whole inventory snapshot is empty and each path test passes. Failures are
 * turned into short category strings for diagnostics. A separate provider downloads a size-limited
 * zip of the Get Help command-line tool, unpacks it with path and size limits, and checks the
 * executable's signature before handing its path back.
 */
using QuaveMex.App.Localization;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuaveMex.App.Services.OfficeCleanup;

public static class OfficeCleanupSafety
{
    /// <summary>
    /// Three tests must all pass: the publisher matches exactly (ignoring case), no excluded word
    /// appears anywhere in the name, and the name starts, after an optional "Microsoft ", with an
    /// Office product word. For example, "Microsoft Excel 2019" passes, while "Microsoft Office
    /// Update" fails on "Update". The dot in "Add.in" matches any character, so both "Add-in" and
    /// "Add in" are excluded.
    /// </summary>
    public static bool IsOfficeName(string name, string publisher) =>
        publisher.Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) &&
        !Regex.IsMatch(name, @"OneDrive|Teams|WebView|Outlook for Windows|Add.in|Update|Hotfix|Visual Studio|Interop|File Validation", RegexOptions.IgnoreCase) &&
        Regex.IsMatch(name, @"^(Microsoft\s+)?(Office\b|365\b|Visio\b|Project\b|Access\b|Word\b|Excel\b|PowerPoint\b|Outlook\b|Publisher\b|Proofing\b)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Built by splitting one space-separated literal, so adding a product ID only means appending
    /// a word; lookups ignore case.
    /// </summary>
    public static readonly IReadOnlySet<string> OdtProducts = new HashSet<string>(
        "O365ProPlusRetail O365BusinessRetail O365ProPlusEEANoTeamsRetail O365BusinessEEANoTeamsRetail O365HomePremRetail ProPlus2019Volume Standard2019Volume ProPlus2021Volume Standard2021Volume ProPlus2024Volume Standard2024Volume ProPlusSPLA2021Volume StandardSPLA2021Volume ProfessionalRetail Professional2019Retail Professional2021Retail Professional2024Retail ProPlus2019Retail ProPlus2021Retail ProPlus2024Retail Personal2019Retail Personal2021Retail HomeBusinessRetail HomeBusiness2019Retail HomeBusiness2021Retail HomeStudentRetail HomeStudent2019Retail HomeStudent2021Retail HomeBusiness2024Retail Home2024Retail VisioProRetail VisioStdRetail ProjectProRetail ProjectStdRetail VisioProXVolume VisioStdXVolume ProjectProXVolume ProjectStdXVolume VisioPro2019Retail VisioStd2019Retail ProjectPro2019Retail ProjectStd2019Retail VisioPro2019Volume VisioStd2019Volume ProjectPro2019Volume ProjectStd2019Volume VisioPro2021Volume VisioStd2021Volume ProjectPro2021Volume ProjectStd2021Volume VisioPro2024Volume VisioStd2024Volume ProjectPro2024Volume ProjectStd2024Volume VisioPro2021Retail VisioStd2021Retail ProjectPro2021Retail ProjectStd2021Retail VisioPro2024Retail VisioStd2024Retail ProjectPro2024Retail ProjectStd2024Retail OutlookRetail AccessRuntimeRetail OneNoteFreeRetail OneNoteRetail OneNote2021Volume OneNote2024Volume AccessRetail Access2019Retail Access2021Retail Access2024Retail Access2019Volume Access2021Volume Access2024Volume ExcelRetail Excel2019Retail Excel2021Retail Excel2024Retail Excel2019Volume Excel2021Volume Excel2024Volume Outlook2019Retail Outlook2021Retail Outlook2024Retail Outlook2019Volume Outlook2021Volume Outlook2024Volume PowerPointRetail PowerPoint2019Retail PowerPoint2021Retail PowerPoint2024Retail PowerPoint2019Volume PowerPoint2021Volume PowerPoint2024Volume WordRetail Word2019Retail Word2021Retail Word2024Retail Word2019Volume Word2021Volume Word2024Volume PublisherRetail Publisher2019Retail Publisher2021Retail Publisher2019Volume Publisher2021Volume LanguagePack ProofingTools"
            .Split(' ', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.OrdinalIgnoreCase);
    static readonly Regex SupportComponentName = new(@"Database\s+Engine|Access\s+Runtime|\bViewer\b|Web\s+Components|SharePoint\s+Designer|Project\s+Server|Compatibility\s+Pack", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The pattern is anchored only at the start, so any product ID that begins with the runtime
    /// prefix matches, whatever follows it.
    /// </summary>
    static readonly Regex SupportComponentProductId = new(@"^(AccessRuntime|AccessRuntimeRetail)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public static bool IsSupportComponentName(string name) => !string.IsNullOrWhiteSpace(name) && SupportComponentName.IsMatch(name);
    public static bool IsSupportComponentProductId(string? productId) => !string.IsNullOrWhiteSpace(productId) && SupportComponentProductId.IsMatch(productId);
    /// <summary>
    /// `Guid.TryParse` must succeed and the text must end with the suffix, including the closing
    /// brace, so only the braced GUID form can match.
    /// </summary>
    public static bool OfficeMsiCode(string code) => Guid.TryParse(code, out _) && code.EndsWith("0FF1CE}", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only MSI installations qualify, and a match in any one of the three names is enough; null
    /// names are skipped.
    /// </summary>
    public static bool IsC2rAuxiliary(OfficeInstallation product) => product.InstallationType == OfficeInstallationType.MSI && new[] { product.DisplayName, product.Msi?.Name, product.Registration?.DisplayName }.Any(name => name?.Contains("Click-to-Run", StringComparison.OrdinalIgnoreCase) == true);
    /// <summary>
    /// Patterns are tried in order and the first hit wins, so a name containing both "Visio" and
    /// "Project" is classed as "Visio".
    /// </summary>
    public static string Kind(string text) => Regex.IsMatch(text, "Visio", RegexOptions.IgnoreCase) ? "Visio" : Regex.IsMatch(text, "Project", RegexOptions.IgnoreCase) ? "Project" : Regex.IsMatch(text, "Language|Proofing|язык", RegexOptions.IgnoreCase) ? "Language component" : "Office / standalone";
    public static string Executable(string command)
    {
        // Takes either a quoted path ending in .exe, or the shortest unquoted prefix ending in
        // .exe and followed by whitespace or the end. For `"C:\X\setup.exe" /uninstall`, group 1
        // yields C:\X\setup.exe. Environment variables are expanded, and an empty string comes
        // back when nothing matches.
        var match = Regex.Match(command.Trim(), @"^(?:""([^""]+\.exe)""|([^""]+?\.exe))(?:\s|$)", RegexOptions.IgnoreCase);
        return match.Success ? Environment.ExpandEnvironmentVariables(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : "";
    }
    public const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// The subkey must sit directly under the uninstall root, with no further backslash, and its
    /// name must itself be an Office MSI product code. A nested key such as
    /// `...\Uninstall\{code}\Sub` is rejected.
    /// </summary>
    public static bool IsExactUninstallKey(OfficeRegistryEntry r) => r.Hive is "HKLM" or "HKCU" && r.View is "Registry32" or "Registry64"
        && r.Key.StartsWith(UninstallRoot + @"\", StringComparison.OrdinalIgnoreCase) && !r.Key[(UninstallRoot.Length + 1)..].Contains('\\')
        && OfficeMsiCode(r.Key[(UninstallRoot.Length + 1)..]);
    /// <summary>
    /// The product code is the last segment of the key path, and the target is the uninstaller
    /// executable parsed from the entry's command.
    /// </summary>
    public static bool CanCleanOrphan(OfficeRegistryEntry r, OfficeSnapshot snapshot, IOfficeEnvironment environment)
    {
        var target = Executable(r.UninstallString);
        var code = r.Key.Split('\\')[^1];
        // True only when no MSI product shares the key's product code,
        // every MSI product has a non-empty install location, and none of those locations overlaps
        // the entry's install location or uninstaller path. An empty MSI list gives true.
        var notReferencedByMsi = snapshot.Msi.All(m => !m.ProductCode.Equals(code, StringComparison.OrdinalIgnoreCase) && m.InstallLocation.Length > 0 && !PathsOverlap(m.InstallLocation, r.InstallLocation) && !PathsOverlap(m.InstallLocation, target));
        // Because `&&` short-circuits, the environment path checks run only after every snapshot
        // collection is empty and the key and name checks pass. Both the install location and the
        // uninstaller must be approved paths that no longer exist on disk.
        return snapshot.Errors.Count == 0 && snapshot.ClickToRun.Count == 0 && notReferencedByMsi && snapshot.Store.Count == 0 && snapshot.Markers.Count == 0 && snapshot.RunningApps.Count == 0
            && IsExactUninstallKey(r) && IsOfficeName(r.DisplayName, r.Publisher) && environment.IsApprovedOfficePath(r.InstallLocation) && !environment.PathExists(r.InstallLocation)
            && environment.IsApprovedOfficePath(target) && target.EndsWith(@"Office Setup Controller\Setup.exe", StringComparison.OrdinalIgnoreCase) && !environment.PathExists(target);
    }
    /// <summary>
    /// Treats two paths as overlapping when either one contains the other.
    /// </summary>
    static bool PathsOverlap(string a, string b)
    {
        // A relative or empty path counts as overlapping. In `CanCleanOrphan`, an entry with no
        // install location is then refused whenever any MSI product exists.
        if (!Path.IsPathFullyQualified(a) || !Path.IsPathFullyQualified(b)) return true;
        // Adding one trailing separator makes the prefix test match whole folder names only, so
        // C:\Office and C:\Office2 do not overlap.
        a = Path.GetFullPath(a).TrimEnd('\\') + "\\"; b = Path.GetFullPath(b).TrimEnd('\\') + "\\";
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }
}

public static class OfficeCleanupVerifier
{
    /// <summary>
    /// Cancellation takes priority over every other outcome. Otherwise the run is Partial if the
    /// verification scan was incomplete, found any installation left, or the caller flagged doubt.
    /// Only the success branch sets OfficeRemoved, and the restart flag is passed into every
    /// result.
    /// </summary>
    public static OfficeCleanupResult Evaluate(OfficeAnalysis verification, bool restart, bool cancelled, string log, bool uncertain = false) => cancelled
        ? new(OfficeFinishKind.Cancelled, LocalizationService.Get("R12_Office_138"), verification, log, restart)
        : !verification.IsComplete || verification.Installations.Count != 0 || uncertain
            ? new(OfficeFinishKind.Partial, LocalizationService.Get("R12_Office_139"), verification, log, restart)
            : new(restart ? OfficeFinishKind.SuccessRestartRequired : OfficeFinishKind.Success, restart ? LocalizationService.Get("R12_Office_035") : LocalizationService.Get("R12_Office_034"), verification, log, restart, OfficeRemoved: true);
}

public static class OfficeDiagnosticCategories
{
    /// <summary>
    /// Checks run in order and the first match wins. A preparation exception keeps its own
    /// category, and a Win32 error with native code 5 maps to AccessDenied. `HttpRequestException`
    /// is tested before the generic `IOException` fallback.
    /// </summary>
    public static string From(Exception exception) => exception is OfficeToolPreparationException item ? item.Category
        : exception is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode == 5 ? "AccessDenied" : "NativeProcessFailure"
        : exception is UnauthorizedAccessException ? "AccessDenied"
        : exception is HttpRequestException ? "DownloadFailed"
        : exception is IOException ? "IoFailure"
        : exception is TimeoutException ? "Timeout"
        : exception is InvalidDataException ? "InvalidData"
        : "UnexpectedFailure";
    /// <summary>
    /// The first substring found decides, so text containing both "Access" and "MSI" is reported as
    /// AccessDenied.
    /// </summary>
    public static string From(string text) => text.Contains("Access", StringComparison.OrdinalIgnoreCase) ? "AccessDenied"
        : text.Contains("AppX", StringComparison.OrdinalIgnoreCase) ? "AppxInventory"
        : text.Contains("MSI", StringComparison.OrdinalIgnoreCase) ? "MsiInventory"
        : text.Contains("Click-to-Run", StringComparison.OrdinalIgnoreCase) ? "ClickToRunInventory"
        : "IncompleteInventory";
}

public sealed class OfficeGetHelpProvider(OfficeToolProvider signatures, IOfficeCleanupLogger logger) : IOfficeGetHelpProvider
{
    public const string DownloadUrl = "https://aka.ms/SaRA_EnterpriseVersionFiles";
    /// <summary>
    /// Download and extraction each run as a traced stage. Extraction must leave exactly one
    /// GetHelpCmd.exe anywhere under the workspace, and that file must pass Microsoft signature
    /// validation before its path is returned.
    /// </summary>
    public async Task<string> PrepareAsync(string workspace, CancellationToken token)
    {
        var trace = new OfficeToolDiagnostics(logger, OfficeProcessTool.GetHelp);
        var bytes = await trace.RunAsync(OfficeProcessStage.Download, () => DownloadArchiveAsync(token), token);
        var executable = await trace.RunAsync(OfficeProcessStage.Extract, () =>
        {
            Extract(bytes, workspace);
            var files = Directory.GetFiles(workspace, "GetHelpCmd.exe", SearchOption.AllDirectories);
            if (files.Length != 1) throw new InvalidDataException(LocalizationService.Get("R12_Office_140"));
            return Task.FromResult(files[0]);
        }, token);
        await ValidateAsync(executable, token);
        return executable;
    }
    static async Task<byte[]> DownloadArchiveAsync(CancellationToken token)
    {
        // A linked source adds a three-minute limit on top of the caller's token, covering every
        // request and read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        // Automatic redirects are turned off so each hop can be checked by hand before it is
        // requested.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var uri = new Uri(DownloadUrl);
        byte[]? archive = null;
        // Allows at most six requests. If the sixth is still a redirect, the loop ends with a null
        // archive and the method throws.
        for (int redirects = 0; redirects < 6; redirects++)
        {
            // Every hop must use HTTPS, and must either be the exact starting URL or point to the
            // download.microsoft.com host.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "download.microsoft.com" && uri.AbsoluteUri != DownloadUrl)
                throw new InvalidDataException(LocalizationService.Get("R12_Office_141"));
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Relative Location headers are resolved against the current URI. A 3xx response with
            // no Location falls through to `EnsureSuccessStatusCode`, which throws.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is not null) { uri = new Uri(uri, response.Headers.Location); continue; }
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using MemoryStream data = new(); byte[] buffer = new byte[81920]; int count;
            // The 150,000,000-byte cap is checked before each chunk is written, so an oversized
            // body fails without being buffered in full.
            while ((count = await input.ReadAsync(buffer, timeout.Token)) != 0) { if (data.Length + count > 150_000_000L) throw new InvalidDataException("Get Help package too large"); await data.WriteAsync(buffer.AsMemory(0, count), timeout.Token); }
            archive = data.ToArray(); break;
        }
        return archive ?? throw new InvalidDataException("Get Help download redirects exceeded");
    }
    /// <summary>
    /// Uses the declared entry sizes to cap the total expanded size, and the bytes actually read to
    /// catch entries that exceed their declared length.
    /// </summary>
    public static void Extract(byte[] bytes, string workspace)
    {
        using ZipArchive archive = new(new MemoryStream(bytes), ZipArchiveMode.Read);
        if (archive.Entries.Count > 5000) throw new InvalidDataException("Too many package entries");
        // The root ends with a separator, so the prefix check rejects sibling folders such as
        // workspace2.
        long expanded = 0; var root = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            expanded += entry.Length; if (expanded > 400_000_000L) throw new InvalidDataException("Expanded package too large");
            var file = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // Rejects entries that resolve outside the root, names containing a colon, and entries
            // whose Unix file-type bits in the high 16 bits of ExternalAttributes mark a symbolic
            // link.
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(':') || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe archive path");
            // An empty Name means the entry is a directory, so only its folder is created.
            if (entry.Name.Length == 0) { Directory.CreateDirectory(file); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // `FileMode.CreateNew` throws if the file already exists, so a duplicate entry or a
            // file left over in the workspace stops extraction.
            using var source = entry.Open(); using FileStream output = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920]; int read; long wrote = 0; while ((read = source.Read(buffer)) != 0) { wrote += read; if (wrote > entry.Length) throw new InvalidDataException("Invalid expanded entry length"); output.Write(buffer, 0, read); }
        }
    }
    /// <summary>
    /// Delegates to the signature provider. `PrepareAsync` calls this last, after extraction.
    /// </summary>
    public Task ValidateAsync(string executable, CancellationToken token) => signatures.ValidateMicrosoftAsync(executable, token);
}
