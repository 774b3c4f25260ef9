using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// One HTTPS request through WinHTTP with its machine-wide default proxy setting (the one
/// "netsh winhttp" manages), which services and updaters use instead of the browser proxy.
/// Any HTTP status proves the WinHTTP path works.
/// </summary>
public static class WinHttpRequestProbe
{
    /// <summary>
    /// WinHTTP API constants. The names give their meaning.
    /// </summary>
    private const uint AccessTypeDefaultProxy = 0;
    private const uint FlagSecure = 0x00800000;
    private const uint QueryStatusCode = 19;
    private const uint QueryFlagNumber = 0x20000000;

    /// <summary>
    /// SetLastError is required on every call whose failure is read back through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr WinHttpOpen(string agent, uint accessType, string? proxy, string? bypass, uint flags);

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr WinHttpConnect(IntPtr session, string server, ushort port, uint reserved);

    [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr WinHttpOpenRequest(IntPtr connect, string verb, string path, string? version, string? referrer, IntPtr acceptTypes, uint flags);

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpSetTimeouts(IntPtr handle, int resolve, int connect, int send, int receive);

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpSendRequest(IntPtr request, IntPtr headers, uint headersLength, IntPtr optional, uint optionalLength, uint totalLength, UIntPtr context);

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpReceiveResponse(IntPtr request, IntPtr reserved);

    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpQueryHeaders(IntPtr request, uint infoLevel, IntPtr name, ref uint buffer, ref uint bufferLength, IntPtr index);

    [DllImport("winhttp.dll")]
    private static extern bool WinHttpCloseHandle(IntPtr handle);

    /// <summary>
    /// Network failures are mapped to outcomes rather than thrown. Only caller cancellation and
    /// exceptions other than a missing API propagate.
    /// </summary>
    public static async Task<ConnectivityProbeResult> GetAsync(string url, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The sanitised target is taken before parsing, so an invalid URL is still reported under
        // its sanitised form.
        var target = NetworkSanitizer.Url(url) ?? string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Result(ProbeOutcome.Failed, ProbeError.Other, clock, target, "invalid-url");
        }

        try
        {
            // WinHTTP calls block; they run on a worker thread and the wait is bounded like the
            // other probes, with the WinHTTP timeouts set to the same bound.
            var work = Task.Run(() => Send(uri, (int)timeout.TotalMilliseconds), cancellationToken);
            // The extra second lets the WinHTTP timeouts fire first and return a specific error
            // code. A Send that never returns is left running, and its handles close only when it
            // ends.
            var finished = await Task.WhenAny(work, Task.Delay(timeout + TimeSpan.FromSeconds(1), cancellationToken));
            if (finished != work)
            {
                // The delay also completes when the caller cancels. Rethrowing here keeps a
                // cancelled run from being reported as a timeout.
                cancellationToken.ThrowIfCancellationRequested();
                return Result(ProbeOutcome.TimedOut, ProbeError.Timeout, clock, target, null);
            }

            var (status, error) = await work;
            // Send returns status 0 on every failure path, so a positive status always means a
            // response arrived.
            if (status > 0)
            {
                return new ConnectivityProbeResult
                {
                    Kind = ProbeKind.HttpsViaWinHttp,
                    Target = target,
                    Outcome = ProbeOutcome.Success,
                    HttpStatus = status,
                    DurationMs = (int)clock.ElapsedMilliseconds,
                    Detail = "status:" + status
                };
            }

            // Known WinHTTP error codes map to the closest probe error. Every failure keeps its
            // raw code in the detail.
            return error switch
            {
                12002 => Result(ProbeOutcome.TimedOut, ProbeError.Timeout, clock, target, "winhttp-error:12002"),
                12007 => Result(ProbeOutcome.Failed, ProbeError.HostNotFound, clock, target, "winhttp-error:12007"),
                12029 => Result(ProbeOutcome.Failed, ProbeError.NetworkUnreachable, clock, target, "winhttp-error:12029"),
                12030 => Result(ProbeOutcome.Failed, ProbeError.ConnectionReset, clock, target, "winhttp-error:12030"),
                12175 or 12157 or 12045 or 12044 => Result(ProbeOutcome.Failed, ProbeError.TlsError, clock, target, "winhttp-error:" + error),
                _ => Result(ProbeOutcome.Failed, ProbeError.Other, clock, target, "winhttp-error:" + error)
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new ConnectivityProbeResult { Kind = ProbeKind.HttpsViaWinHttp, Target = target, Outcome = ProbeOutcome.NotRun, Detail = "api-unavailable" };
        }
    }

    /// <summary>Returns the HTTP status, or 0 and the Win32 error of the call that failed.</summary>
    private static (int Status, int Error) Send(Uri uri, int timeoutMs)
    {
        var session = IntPtr.Zero;
        var connect = IntPtr.Zero;
        var request = IntPtr.Zero;
        try
        {
            // AccessTypeDefaultProxy with null proxy and bypass makes the session use the
            // machine-wide WinHTTP setting.
            session = WinHttpOpen("LorvoLio-Center-Network-Check/1.0", AccessTypeDefaultProxy, null, null, 0);
            if (session == IntPtr.Zero) return (0, Marshal.GetLastWin32Error());
            // The result is ignored. If setting timeouts fails, WinHTTP's defaults stay in place
            // and the probe still runs.
            WinHttpSetTimeouts(session, timeoutMs, timeoutMs, timeoutMs, timeoutMs);
            // Uri fills in the scheme default when no port is given, for example 443 for https.
            connect = WinHttpConnect(session, uri.Host, (ushort)uri.Port, 0);
            if (connect == IntPtr.Zero) return (0, Marshal.GetLastWin32Error());
            // FlagSecure is set only for https, so an http URL is sent unencrypted.
            request = WinHttpOpenRequest(connect, "GET", uri.PathAndQuery, null, null, IntPtr.Zero,
                uri.Scheme == Uri.UriSchemeHttps ? FlagSecure : 0);
            if (request == IntPtr.Zero) return (0, Marshal.GetLastWin32Error());
            if (!WinHttpSendRequest(request, IntPtr.Zero, 0, IntPtr.Zero, 0, 0, UIntPtr.Zero)
                || !WinHttpReceiveResponse(request, IntPtr.Zero))
            {
                // The error is read right after the failing call, before CloseHandle in the
                // finally block can overwrite it.
                return (0, Marshal.GetLastWin32Error());
            }

            uint status = 0;
            // With QueryFlagNumber the status comes back as a number in the uint buffer. The
            // length is its size in bytes, 4.
            uint length = sizeof(uint);
            return WinHttpQueryHeaders(request, QueryStatusCode | QueryFlagNumber, IntPtr.Zero, ref status, ref length, IntPtr.Zero)
                ? ((int)status, 0)
                : (0, Marshal.GetLastWin32Error());
        }
        finally
        {
            // Handles are closed in reverse order of opening: request, then connect, then session.
            if (request != IntPtr.Zero) WinHttpCloseHandle(request);
            if (connect != IntPtr.Zero) WinHttpCloseHandle(connect);
            if (session != IntPtr.Zero) WinHttpCloseHandle(session);
        }
    }

    /// <summary>
    /// No address family is recorded for this probe, and a null detail becomes empty.
    /// </summary>
    private static ConnectivityProbeResult Result(ProbeOutcome outcome, ProbeError error, System.Diagnostics.Stopwatch clock, string target, string? detail)
        => new()
        {
            Kind = ProbeKind.HttpsViaWinHttp,
            Target = target,
            Family = AddressFamily.Unspecified,
            Outcome = outcome,
            Error = error,
            DurationMs = (int)clock.ElapsedMilliseconds,
            Detail = detail ?? string.Empty
        };
}
