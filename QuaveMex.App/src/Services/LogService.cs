/*
 * Builds timestamped log file paths under the logs directory; AppendAsync then adds one
 * timestamped UTF-8 line per call to the file at a given path.
 */
using System.IO;
using System.Text;

namespace QuaveMex.App.Services;

public class LogService
{
    private readonly AppPaths _paths;

    public LogService(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Uses local time to the second, so two calls in the same second with equal ids return the
    /// same path.
    /// </summary>
    public virtual string CreateModuleLogPath(string moduleId, string actionId)
    {
        var fileName = $"{moduleId}_{actionId}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
        return Path.Combine(_paths.LogsDir, fileName);
    }

    public string CreateQuickRestoreLogPath()
    {
        var fileName = $"quick_restore_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log";
        return Path.Combine(_paths.LogsDir, fileName);
    }

    /// <summary>
    /// Each line gets a local-time stamp and ends with the platform newline, and the file is
    /// created if absent.
    /// </summary>
    public virtual async Task AppendAsync(string path, string line, CancellationToken ct = default)
    {
        var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
        await File.AppendAllTextAsync(path, text, Encoding.UTF8, ct);
    }
}
