/*
 * Collects drive health diagnoses by running smartctl as a child process. ReadAsync finds the
 * executable through SmartctlRuntime, runs a JSON device scan, then queries each device with at
 * most two processes at once. Each device's JSON becomes a DriveDiagnosis through the factory, or
 * a processingFailed diagnosis if it cannot be read. RunAsync serves both the scan and the
 * per-device runs, returning stdout together with a timed-out flag. The snapshot's two boolean
 * arguments are (true, true) when no executable is found, (false, true) after a failed or empty
 * scan, and (false, partial) otherwise.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Services;

public static class SmartctlDriveReader
{
    public static async Task<SmartctlDriveSnapshot> ReadAsync(AppPaths paths, CancellationToken cancellationToken = default)
    {
        var exe = SmartctlRuntime.FindExecutable(paths);
        // With no executable, an empty snapshot is returned and no process is launched.
        if (string.IsNullOrWhiteSpace(exe))
            return new SmartctlDriveSnapshot(Array.Empty<DriveDiagnosis>(), true, true);

        var scanResult = await RunAsync(exe, "--scan-open -j", TimeSpan.FromSeconds(8), cancellationToken);
        var devices = SmartctlRuntime.ParseScanDevices(scanResult.StdOut);
        // A timed-out scan gives empty stdout, which parses to zero devices, so both causes end in
        // the same empty snapshot.
        if (scanResult.TimedOut || devices.Count == 0)
            return new SmartctlDriveSnapshot(Array.Empty<DriveDiagnosis>(), false, true);

        var partial = false;
        var results = new List<DriveDiagnosis>();
        // With five devices, two run at once and the other three wait here.
        using var gate = new SemaphoreSlim(2, 2);
        await Task.WhenAll(devices.Select(device => Task.Run(async () =>
        {
            // Acquired outside the try, so Release runs only after a successful wait; cancellation
            // here propagates out of WhenAll.
            await gate.WaitAsync(cancellationToken);
            try
            {
                var result = await RunAsync(exe, $"-j -a {device}", TimeSpan.FromSeconds(5), cancellationToken);
                DriveDiagnosis diagnosis;
                // The device is still reported, as a processingFailed diagnosis, and the snapshot
                // is marked partial; partial is only ever set to true.
                if (result.TimedOut || string.IsNullOrWhiteSpace(result.StdOut))
                {
                    diagnosis = DriveDiagnosisBuilder.Evaluate(null, null, DriveKind.Unknown, processingFailed: true);
                    partial = true;
                }
                else
                {
                    try
                    {
                        // Only JsonException is caught here; any other exception from the factory
                        // fails the whole WhenAll.
                        using var document = JsonDocument.Parse(result.StdOut);
                        diagnosis = DriveDiagnosisFactory.FromSmartctlJson(document.RootElement);
                    }
                    catch (JsonException)
                    {
                        diagnosis = DriveDiagnosisBuilder.Evaluate(null, null, DriveKind.Unknown, processingFailed: true);
                        partial = true;
                    }
                }
                // Tasks finish in any order, so results follow completion order rather than scan
                // order, and adds to the List are serialized by the lock.
                lock (results) results.Add(diagnosis);
            }
            finally
            {
                gate.Release();
            }
        }, cancellationToken)));
        return new SmartctlDriveSnapshot(results, false, partial);
    }

    internal static async Task<(string StdOut, bool TimedOut)> RunAsync(string file, string arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            process.Start();
            // Reading starts before the wait, so a child that fills the stdout pipe is not left
            // blocked while its exit is awaited.
            var stdOutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires on either caller cancellation or the timeout.
            timeoutSource.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutSource.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates a timeout from caller cancellation, which propagates.
                // Kill's InvalidOperationException, raised when the process has already exited, is
                // ignored.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return (string.Empty, true);
            }
            return (await stdOutTask, false);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Start and I/O failures, such as a missing file, are reported like a timeout with
            // empty output.
            return (string.Empty, true);
        }
    }
}
