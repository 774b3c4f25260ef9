/*
 * Locates the bundled smartctl executable, formats its path for reports and extracts device names
 * from its scan output. FindExecutable tries six candidate paths and returns the first that
 * exists, or null. Each layout is checked under the app's RuntimeDir before a Runtime folder under
 * AppContext.BaseDirectory, starting with the nested smartmontools_local layout.
 * GetExpectedExecutablePath and GetSearchRelativePaths describe the same layouts as plain strings,
 * without touching the disk.
 */
using System.IO;

namespace QuaveMex.App.Services;

public static class SmartctlRuntime
{
    /// <summary>
    /// The path is only built here; its existence is not checked.
    /// </summary>
    public static string GetExpectedExecutablePath(AppPaths paths) =>
        Path.Combine(paths.RuntimeDir, "Tools", "smartctl", "smartmontools_local", "bin", "smartctl.exe");

    public static IReadOnlyList<string> GetSearchRelativePaths() =>
    [
        @"Runtime\Tools\smartctl\smartmontools_local\bin\smartctl.exe",
        @"Runtime\Tools\smartctl\smartctl.exe",
        @"Runtime\Tools\smartctl\bin\smartctl.exe"
    ];

    public static string? FindExecutable(AppPaths? paths = null)
    {
        // A null argument falls back to a default AppPaths.
        paths ??= new AppPaths();
        var candidates = new[]
        {
            Path.Combine(paths.RuntimeDir, "Tools", "smartctl", "smartmontools_local", "bin", "smartctl.exe"),
            Path.Combine(AppContext.BaseDirectory, "Runtime", "Tools", "smartctl", "smartmontools_local", "bin", "smartctl.exe"),
            Path.Combine(paths.RuntimeDir, "Tools", "smartctl", "smartctl.exe"),
            Path.Combine(AppContext.BaseDirectory, "Runtime", "Tools", "smartctl", "smartctl.exe"),
            Path.Combine(paths.RuntimeDir, "Tools", "smartctl", "bin", "smartctl.exe"),
            Path.Combine(AppContext.BaseDirectory, "Runtime", "Tools", "smartctl", "bin", "smartctl.exe")
        };
        // Stops at the first existing file.
        return candidates.FirstOrDefault(File.Exists);
    }

    public static string ToReportRelativePath(string? absolutePath)
    {
        // Null or blank input returns a fixed message instead of a path.
        if (string.IsNullOrWhiteSpace(absolutePath))
            return "не найден";

        var normalized = absolutePath.Replace('/', '\\');
        // Trimming the trailing backslash makes the slice start at the separator. With base
        // "C:\App\", "C:\App\Runtime\Tools\smartctl\smartctl.exe" becomes
        // "Runtime\Tools\smartctl\smartctl.exe", and "C:\App\x.exe" becomes "Runtime\x.exe".
        var baseDir = AppContext.BaseDirectory.TrimEnd('\\');
        if (normalized.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            var rel = normalized[baseDir.Length..].TrimStart('\\');
            return rel.StartsWith("Runtime\\", StringComparison.OrdinalIgnoreCase) ? rel : "Runtime\\" + rel;
        }

        // Outside the base directory, everything before the first Runtime segment is cut, so
        // "D:\Data\Runtime\Tools\a.exe" becomes "Runtime\Tools\a.exe".
        var idx = normalized.IndexOf("\\Runtime\\", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            return normalized[(idx + 1)..];

        return normalized;
    }

    /// <summary>
    /// Prefers JSON devices[].name; a JSON answer without devices lists none. Output that is not
    /// JSON falls back to the first space-separated token of each line. Duplicates are dropped
    /// case-insensitively, and the first occurrence keeps its position.
    /// </summary>
    public static List<string> ParseScanDevices(string output)
    {
        var devices = new List<string>();
        if (string.IsNullOrWhiteSpace(output))
            return devices;

        var trimmed = output.Trim();
        var isJson = false;
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(trimmed);
                // The flag is set only after a successful parse. If devices is not an array, or a
                // name is not a string, the exception is caught and the names gathered so far are
                // returned without the text parser.
                isJson = true;
                if (document.RootElement.TryGetProperty("devices", out var arr))
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        if (item.TryGetProperty("name", out var nameEl))
                        {
                            var name = nameEl.GetString();
                            if (!string.IsNullOrWhiteSpace(name))
                                devices.Add(name);
                        }
                    }
                }
            }
            catch
            {
                // fall through to text parser
            }
        }

        if (devices.Count > 0 || isJson)
            return devices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Leading spaces are skipped, so "/dev/sda -d ata" yields "/dev/sda".
            var first = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(first))
                devices.Add(first);
        }

        return devices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
