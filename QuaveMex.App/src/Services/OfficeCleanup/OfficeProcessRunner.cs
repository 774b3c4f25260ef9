/*
 * Runs an external process with redirected output, a hard timeout and cancellation, and logs
 * structured start and exit events for it. RunAsync builds the child through a factory, starts
 * reading both streams, and waits under a token linked to the timeout and, for non-critical
 * requests, the caller's token. On expiry a non-critical process is killed, but a critical one is
 * awaited until it exits on its own. The helpers build PowerShell requests and literals, and
 * NativeProcess wraps System.Diagnostics.Process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuaveMex.App.Services.OfficeCleanup;

/// <summary>
/// Critical changes behaviour in RunAsync: the caller's token cannot interrupt the wait, and a
/// timed-out process is waited for rather than killed.
/// </summary>
public sealed record OfficeProcessRequest(string FileName, IReadOnlyList<string> Arguments, TimeSpan Timeout, bool Critical = false, string Label = "Office process", string? WorkingDirectory = null, string? OperationId = null);
public sealed record OfficeProcessResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut);

public sealed class OfficeProcessRunner : IOfficeProcessRunner
{
    private readonly IOfficeCleanupLogger logger;
    private readonly Func<OfficeProcessRequest, IOfficeChildProcess> factory;
    private readonly TimeProvider clock;

    public OfficeProcessRunner(IOfficeCleanupLogger logger)
        : this(logger, request => new NativeProcess(request), TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes the process factory and clock as parameters, so both the child process and the time
    /// source can be substituted.
    /// </summary>
    internal OfficeProcessRunner(IOfficeCleanupLogger logger, Func<OfficeProcessRequest, IOfficeChildProcess> factory, TimeProvider clock)
    {
        this.logger = logger;
        this.factory = factory;
        this.clock = clock;
    }

    public async Task<OfficeProcessResult> RunAsync(OfficeProcessRequest request, CancellationToken token, IProgress<OfficeCleanupProgress> progress = null)
    {
        // The operation id ties together every log event written by this run; without one, a new
        // GUID is generated.
        string operation = request.OperationId ?? Guid.NewGuid().ToString("N");
        (OfficeProcessTool tool, OfficeProcessStage stage) = Identity(request.Label);
        long start = clock.GetTimestamp();
        bool started = false;
        bool timeout = false;
        bool cancelled = false;
        int? exit = null;
        int? nativeError = null;
        string category = "None";
        string result = "Completed";
        try
        {
            token.ThrowIfCancellationRequested();
            if (request.Timeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(request.Timeout));
            // Marked required, so a logger failure here propagates, and the run ends as
            // StartFailed before any process is created.
            Log("Process", "StartRequested", true);
            using IOfficeChildProcess process = factory(request);
            if (!process.Start())
                throw new InvalidOperationException("Process did not start");
            started = true;
            Log("Process", "Started");
            // Both streams are drained concurrently, starting before the wait, so a child that
            // fills a redirected pipe does not block waiting for a reader.
            Task<string> stdout = process.ReadOutputAsync();
            Task<string> stderr = process.ReadErrorAsync();
            using CancellationTokenSource limit = new CancellationTokenSource(request.Timeout, clock);
            using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(limit.Token, request.Critical ? CancellationToken.None : token);
            try
            {
                await process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                // The flags record which source fired; both can be true if the timeout and the
                // caller cancel together.
                timeout = limit.IsCancellationRequested;
                cancelled = token.IsCancellationRequested;
                if (request.Critical)
                {
                    category = "Timeout";
                    Log("Timeout", "WaitingForSafeExit");
                    try
                    {
                        progress?.Report(new OfficeCleanupProgress("Waiting", QuaveMex.App.Localization.LocalizationService.Get("R12_Office_165"), null, null, null));
                    }
                    catch
                    {
                    }
                    await process.WaitForExitAsync(CancellationToken.None);
                }
                else
                {
                    // Kill targets the whole process tree. InvalidOperationException is swallowed
                    // for a process that exits between the HasExited check and the kill.
                    try
                    {
                        if (!process.HasExited)
                            process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    await process.WaitForExitAsync(CancellationToken.None);
                }
            }
            // Exit code and output are read even after a timeout, because the process has been
            // awaited to completion in every branch.
            exit = process.ExitCode;
            string output = await stdout;
            string error = await stderr;
            // A non-critical run cancelled by the caller throws here after cleanup. A critical run
            // returns its result even when the token is cancelled.
            if (!request.Critical)
                token.ThrowIfCancellationRequested();
            // Example: a timed-out run is "Timeout" whatever its exit code, exit code 0 gives
            // "None", and exit code 3 gives "NonZeroExit".
            category = timeout ? "Timeout" : exit is 0 ? "None" : "NonZeroExit";
            result = timeout ? "TimedOut" : "Completed";
            return new OfficeProcessResult(exit.Value, output, error, timeout);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            cancelled = true;
            category = "Cancelled";
            result = "Cancelled";
            throw;
        }
        catch (Exception ex)
        {
            nativeError = (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode;
            // Failures before Start succeeded are categorised as StartFailed, and later ones are
            // categorised by OfficeDiagnosticCategories.From.
            category = started ? OfficeDiagnosticCategories.From(ex) : "StartFailed";
            result = "Failed";
            throw;
        }
        finally
        {
            // Written on every path, including rethrows; it is non-required, so a logger error
            // cannot replace the original exception.
            Log("Exit", result);
        }

        // Reads the surrounding locals at call time, so each event shows the current category,
        // exit code, flags and elapsed milliseconds since start.
        void Log(string @event, string eventResult, bool required = false)
        {
            OfficeLogEvent evt = new OfficeLogEvent(operation, @event, null, null, null, null, null, null, category, eventResult, null, tool, stage, started, clock.GetElapsedTime(start).TotalMilliseconds, request.Timeout.TotalMilliseconds, exit, timeout, cancelled || token.IsCancellationRequested, nativeError);
            if (required) logger.Write(evt);
            else
            {
                try { logger.Write(evt); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Labels are matched exactly, and any unknown or null label maps to Other/Other.
    /// </summary>
    internal static (OfficeProcessTool, OfficeProcessStage) Identity(string? label) => label switch
    {
        "AppX inventory" => (OfficeProcessTool.PowerShell, OfficeProcessStage.Inventory),
        "Authenticode verification" => (OfficeProcessTool.PowerShell, OfficeProcessStage.Signature),
        "Extract official ODT" => (OfficeProcessTool.OdtPackage, OfficeProcessStage.Extract),
        "ODT Office removal" => (OfficeProcessTool.OdtSetup, OfficeProcessStage.Remove),
        "MSI Office uninstall" => (OfficeProcessTool.WindowsInstaller, OfficeProcessStage.Remove),
        "Office Desktop AppX uninstall" => (OfficeProcessTool.PowerShell, OfficeProcessStage.Remove),
        "Microsoft Get Help OfficeScrub" => (OfficeProcessTool.GetHelp, OfficeProcessStage.Remove),
        _ => (OfficeProcessTool.Other, OfficeProcessStage.Other)
    };

    /// <summary>
    /// Reads the stream to its end in 4096-char chunks, so the pipe keeps emptying even after the
    /// size cap is reached.
    /// </summary>
    private static async Task<string> DrainAsync(System.IO.StreamReader reader)
    {
        System.Text.StringBuilder builder = new();
        char[] buffer = new char[4096];
        bool truncated = false;
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory())) > 0)
        {
            // A chunk is appended only if the total stays within 2,000,000 chars. Example: at
            // 1,998,000 chars, a 4096-char chunk (2,002,096) is dropped whole, and [TRUNCATED] is
            // appended at the end.
            if (builder.Length + count <= 2_000_000)
                builder.Append(buffer, 0, count);
            else truncated = true;
        }
        return builder + (truncated ? "[TRUNCATED]" : "");
    }

    public static string PowerShellPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

    public static OfficeProcessRequest PowerShell(string script, string label, bool critical = false)
    {
        // The preamble makes errors terminate the script and sets UTF-8 output, matching the UTF-8
        // decoding in NativeProcess. -EncodedCommand expects base64 of UTF-16LE, which is
        // Encoding.Unicode.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.UTF8Encoding]::new(); " + script));
        // Critical scripts get 30 minutes and others 2 minutes; the label also selects the logged
        // tool and stage through Identity.
        return new OfficeProcessRequest(PowerShellPath, new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", encoded }, TimeSpan.FromMinutes(critical ? 30 : 2), critical, label);
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal by doubling embedded quotes; for example, it's
    /// becomes 'it''s'.
    /// </summary>
    public static string Literal(string value) => "'" + value.Replace("'", "''") + "'";

    private sealed class NativeProcess : IOfficeChildProcess
    {
        private readonly System.Diagnostics.Process process;

        public NativeProcess(OfficeProcessRequest request)
        {
            // UseShellExecute must be false for stream redirection, and ArgumentList passes each
            // argument without manual quoting.
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(request.FileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            foreach (string argument in request.Arguments)
                info.ArgumentList.Add(argument);
            if (request.WorkingDirectory is not null)
                info.WorkingDirectory = request.WorkingDirectory;
            process = new System.Diagnostics.Process { StartInfo = info };
        }

        public bool Start() => process.Start();

        public int ExitCode => process.ExitCode;

        public bool HasExited => process.HasExited;

        public Task<string> ReadOutputAsync() => DrainAsync(process.StandardOutput);

        public Task<string> ReadErrorAsync() => DrainAsync(process.StandardError);

        public Task WaitForExitAsync(CancellationToken token) => process.WaitForExitAsync(token);

        public void Kill() => process.Kill(true);

        public void Dispose() => process.Dispose();
    }
}
