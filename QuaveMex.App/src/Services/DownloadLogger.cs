/*
 * Appends timestamped, level-tagged lines to one text file in the logs directory. The four level
 * methods all pass through WriteAsync, which serializes writes with a shared lock and swallows any
 * failure, so callers never see logging errors.
 */
using System.IO;
using System.Text;

namespace QuaveMex.App.Services;

public sealed class DownloadLogger
{
    /// <summary>
    /// Static, so every logger instance in the process shares one lock and concurrent lines do not
    /// interleave.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);

    public string LogPath { get; }

    public DownloadLogger(AppPaths paths)
    {
        // Creates the folder before any append; it does nothing if the folder already exists.
        Directory.CreateDirectory(paths.LogsDir);
        LogPath = Path.Combine(paths.LogsDir, "LorvoLio_Downloads_Log.txt");
    }

    public Task InfoAsync(string message) => WriteAsync("INFO", message);
    public Task OkAsync(string message) => WriteAsync("OK", message);
    public Task WarnAsync(string message) => WriteAsync("WARN", message);
    public Task ErrorAsync(string message) => WriteAsync("ERROR", message);

    private async Task WriteAsync(string level, string message)
    {
        // The timestamp is taken before waiting on the lock, so under contention the file order
        // can differ from timestamp order.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
        try
        {
            await WriteLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The file is opened and disposed for each line, and FileShare.ReadWrite lets
                // other handles open it meanwhile.
                await using var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, true);
                var bytes = Encoding.UTF8.GetBytes(line);
                await stream.WriteAsync(bytes.AsMemory(0, bytes.Length)).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                WriteLock.Release();
            }
        }
        catch
        {
            // Диагностический лог не должен влиять на основной сценарий.
        }
    }
}
