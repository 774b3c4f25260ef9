/*
 * Builds a set of concurrent network probes from a snapshot of adapter, proxy and NCSI settings
 * plus caller options, and returns one ConnectivityProbeResult per probe. RunAsync decides which
 * probes apply, starts each as a task and awaits them all together, so results come back in the
 * order the tasks were added. In the DNS, TCP and HTTP probes, a linked cancellation source
 * enforces each probe's own timeout. Expiry becomes a TimedOut result, while cancellation of the
 * caller's token propagates out. Shared helpers fold socket and HTTP failures into ProbeError
 * values and record the elapsed time. Each HTTP probe creates and disposes its own handler and
 * client, so probes share only their read-only inputs.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaveMex.App.Services.Network;

/// <summary>
/// Runs a bounded set of connectivity checks (DNS, TCP, HTTPS, NCSI, proxy, gateway)
/// for the network diagnostic.
/// </summary>
public sealed class WindowsNetworkProbe : INetworkProbe
{
    /// <summary>
    /// Sent as the User-Agent only by HttpsAsync; the NCSI web probe sets its own header and the
    /// PAC probe sends none.
    /// </summary>
    private const string UserAgent = "LorvoLio-Center-Network-Check/1.0";

    /// <summary>
    /// Win32 ARP request for an IPv4 destination in network byte order; ArpAsync treats any return
    /// value other than 0 as failure and ignores the returned MAC bytes.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destinationIp, uint sourceIp, byte[] macAddress, ref uint macAddressLength);

    /// <summary>
    /// Probes are only started here, not awaited one by one, so the whole run takes about as long
    /// as the slowest probe rather than the sum of them all.
    /// </summary>
    public async Task<IReadOnlyList<ConnectivityProbeResult>> RunAsync(
        NetworkSnapshot snapshot,
        PrimaryInterfaceSelection selection,
        NetworkProbeOptions options,
        CancellationToken cancellationToken)
    {
        // The same timeout bounds every probe individually; it is not a budget for the whole run.
        var timeout = options.Timeout;
        var tasks = new List<Task<ConnectivityProbeResult>>();

        // One resolver lookup per configured name, going through the operating system's resolver
        // and cache.
        foreach (var name in options.DnsNames)
        {
            tasks.Add(SystemDnsAsync(name, timeout, cancellationToken));
        }

        // Query up to three DNS servers of the IPv4 adapter directly on UDP port 53;
        // IPv6 link-local servers are excluded.
        var primary = selection.IPv4.Primary ?? selection.IPv4.Expected;

        // The direct server queries reuse the first configured DNS name; the literal host is used
        // only when DnsNames is empty.
        var dnsName = options.DnsNames.FirstOrDefault() ?? "www.msftconnecttest.com";
        // Servers that fail to parse are dropped along with IPv6 link-local ones, and Take(3) is
        // applied after that filter. With five servers where the second is link-local, the first,
        // third and fourth are queried.
        foreach (var server in (primary?.Dns.Servers ?? Array.Empty<string>())
            .Where(s => NetworkAddressRules.TryParse(s, out var a) && !a.IsIPv6LinkLocal)
            .Take(3))
        {
            tasks.Add(DnsServerAsync(server, dnsName, timeout, cancellationToken));
        }

        // IPv4 and general TCP targets run regardless of address family; each target must be a
        // host:port string or TcpAsync reports invalid-target.
        foreach (var target in options.TcpTargets)
        {
            tasks.Add(TcpAsync(target, ProbeKind.Tcp, timeout, cancellationToken));
        }

        // IPv6 TCP targets run only if the IPv6 primary interface has at least one address that is
        // neither IPv4 nor link-local, since otherwise they could not route.
        if (selection.IPv6.Primary is { IpAddresses.Count: > 0 } ipv6Primary &&
            ipv6Primary.IpAddresses.Any(a => !a.IsIpv4 && !a.IsLinkLocal))
        {
            foreach (var target in options.Ipv6TcpTargets)
            {
                tasks.Add(TcpAsync(target, ProbeKind.Tcp, timeout, cancellationToken));
            }
        }

        // Direct HTTPS probes bypass any proxy (CreateHandler with useSystemProxy false).
        foreach (var url in options.HttpsUrls)
        {
            tasks.Add(HttpsAsync(url, ProbeKind.Https, false, timeout, cancellationToken));
        }

        // A second request through the system proxy is added only when some proxy or PAC is
        // configured, and only for the first URL. Comparing it with the direct result shows
        // whether the proxy path behaves differently.
        if (snapshot.Proxy.AnyProxyOrPacConfigured && options.HttpsUrls.Count > 0)
        {
            tasks.Add(HttpsAsync(options.HttpsUrls[0], ProbeKind.HttpsViaSystemProxy, true, timeout, cancellationToken));
        }

        // Both NCSI probes always run, using the host, path and expected values read into the
        // snapshot.
        tasks.Add(NcsiWebAsync(snapshot.Ncsi, timeout, cancellationToken));
        tasks.Add(NcsiDnsAsync(snapshot.Ncsi, timeout, cancellationToken));

        // Unparseable gateways map to null, and the null-conditional check then skips them along
        // with IPv6 entries, so the first parseable IPv4 gateway is chosen or null if there is
        // none.
        var gateway = primary?.Gateways.Select(g => NetworkAddressRules.TryParse(g, out var a) ? a : null)
            .FirstOrDefault(a => a?.AddressFamily == AddressFamily.InterNetwork);
        if (gateway is not null)
        {
            // ARP runs whenever an IPv4 gateway exists, even when ICMP is disabled, because ARP
            // needs no echo reply from the gateway.
            tasks.Add(ArpAsync(gateway, timeout, cancellationToken));
            if (options.UseIcmp)
            {
                tasks.Add(IcmpAsync(gateway, ProbeKind.GatewayIcmp, timeout, cancellationToken));
            }
        }

        // The external ICMP probe is independent of the gateway and runs only when the options
        // allow ICMP.
        if (options.UseIcmp)
        {
            // 1.1.1.1 is only a raw reachability marker; hostname HTTPS/NCSI provide identity.
            tasks.Add(IcmpAsync(IPAddress.Parse("1.1.1.1"), ProbeKind.ExternalIcmp, timeout, cancellationToken));
        }

        // Returns null when no proxy server is set or its first entry does not reduce to
        // host:port, so the endpoint probe needs both a usable endpoint and an active WinInet
        // proxy.
        var proxyEndpoint = ProxyEndpointOf(snapshot.Proxy.WinInet);
        if (snapshot.Proxy.WinInet.ProxyActive && proxyEndpoint is not null)
        {
            tasks.Add(TcpAsync(proxyEndpoint, ProbeKind.ProxyEndpoint, timeout, cancellationToken));
        }

        // Only absolute http or https PAC URLs are fetched; file or relative values are skipped.
        var pacUrl = snapshot.Proxy.WinInet.AutoConfigUrl;
        if (!string.IsNullOrWhiteSpace(pacUrl) &&
            Uri.TryCreate(pacUrl, UriKind.Absolute, out var pac) &&
            (pac.Scheme is "http" or "https"))
        {
            tasks.Add(PacAsync(pac, timeout, cancellationToken));
        }

        // The WinHTTP endpoint is probed only in explicit proxy mode, using the same reduction as
        // the WinInet value.
        if (snapshot.Proxy.WinHttp.Mode == WinHttpProxyMode.Proxy)
        {
            var proxyServer = ProxyEndpointOf(snapshot.Proxy.WinHttp.Server);
            if (proxyServer is not null)
            {
                tasks.Add(TcpAsync(proxyServer, ProbeKind.WinHttpProxyEndpoint, timeout, cancellationToken));
            }
        }

        // The WinHTTP request runs for any mode that was read (direct and auto-detection included),
        // while the endpoint TCP probe above needs an explicit proxy server.
        if (snapshot.Proxy.WinHttp.Mode != WinHttpProxyMode.Unknown && options.HttpsUrls.Count > 0)
        {
            // The probe uses the first HTTPS URL, so it needs at least one URL in the options.
            tasks.Add(WinHttpRequestProbe.GetAsync(options.HttpsUrls[0], timeout, cancellationToken));
        }

        // Task.WhenAll yields results in the order the tasks were added. If the caller's token is
        // cancelled, the cancellation surfaces here.
        return await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Resolves through the system resolver. An empty address list counts as HostNotFound rather
    /// than an exception.
    /// </summary>
    private static async Task<ConnectivityProbeResult> SystemDnsAsync(string host, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Linking to the caller token lets the filter below tell a local timeout (only cts
        // cancelled) from caller cancellation (ct cancelled), which is left to propagate.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token);
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.SystemDns,
                Target = host,
                Outcome = addresses.Length > 0 ? ProbeOutcome.Success : ProbeOutcome.Failed,
                Error = addresses.Length > 0 ? ProbeError.None : ProbeError.HostNotFound,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = $"addresses:{addresses.Length}"
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when our CancelAfter fired and the caller's token is still live.
            return Failure(ProbeKind.SystemDns, host, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (SocketException ex)
        {
            // The raw socket error code is kept in Detail alongside the mapped ProbeError so
            // distinct codes that map to the same category remain distinguishable.
            return Failure(ProbeKind.SystemDns, host, ProbeOutcome.Failed, MapSocketError(ex.SocketErrorCode), clock, "socket-error:" + ex.SocketErrorCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Catch-all for other resolver errors, recording only the exception type name; the
            // filter keeps caller cancellation from being swallowed here.
            return Failure(ProbeKind.SystemDns, host, ProbeOutcome.Failed, ProbeError.Other, clock, ex.GetType().Name);
        }
    }

    // Direct DNS query (RFC 1035) of one configured server on UDP port 53. Sends a single
    // A query and validates the header of the reply; the local name cache is not involved.
    private static async Task<ConnectivityProbeResult> DnsServerAsync(
        string server, string name, TimeSpan timeout, CancellationToken ct)
    {
        // The server string already passed TryParse in RunAsync, so the result is not checked
        // again here.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        NetworkAddressRules.TryParse(server, out var ip);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            // The socket family follows the server address, so an IPv6 server gets an IPv6 UDP
            // socket.
            using var udp = new UdpClient(ip.AddressFamily);
            // The ID range is 1 to 65534. The reply must echo it in its first two bytes; for
            // example ID 0x1234 expects reply[0] 0x12 and reply[1] 0x34.
            var id = (ushort)Random.Shared.Next(1, 65535);
            var query = BuildDnsQuery(id, name);
            await udp.SendAsync(query, new IPEndPoint(ip, 53), cts.Token);
            // Takes the first datagram that arrives; a datagram with a different ID is reported as
            // malformed rather than waited past.
            var result = await udp.ReceiveAsync(cts.Token);
            var reply = result.Buffer;
            // Rejects replies shorter than the 12-byte header, replies with a mismatched ID, and
            // messages whose QR bit (0x80 in byte 2) is clear, meaning they are not responses.
            if (reply.Length < 12 || ((reply[0] << 8) | reply[1]) != id || (reply[2] & 0x80) == 0)
            {
                return Failure(ProbeKind.DnsServer, server, ProbeOutcome.Failed, ProbeError.Other, clock, "malformed-reply");
            }

            // Any well-formed response with rcode 0 (success) or 3 (NXDOMAIN) proves the
            // server is answering; NXDOMAIN means the test name does not exist.
            var rcode = reply[3] & 0x0F;
            // Any other rcode, such as server failure or refused, means the server replied but
            // would not answer, so it is reported as Failed with the rcode in Detail.
            var answered = rcode is 0 or 3;
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.DnsServer,
                Target = server,
                Outcome = answered ? ProbeOutcome.Success : ProbeOutcome.Failed,
                Error = answered ? ProbeError.None : ProbeError.Other,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = "rcode:" + rcode
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Covers both a lost query and a server that never replies, because the receive waits
            // on the same timeout source.
            return Failure(ProbeKind.DnsServer, server, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (SocketException ex)
        {
            return Failure(ProbeKind.DnsServer, server, ProbeOutcome.Failed, MapSocketError(ex.SocketErrorCode), clock, "socket-error:" + ex.SocketErrorCode);
        }
    }

    /// <summary>
    /// Header bytes: ID high and low, flags 0x01 0x00 (recursion desired), question count 1, and
    /// zero answer, authority and additional counts.
    /// </summary>
    private static byte[] BuildDnsQuery(ushort id, string name)
    {
        var bytes = new List<byte> { (byte)(id >> 8), (byte)(id & 0xFF), 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        // Each dot-separated label is written as its length followed by its ASCII bytes. For
        // example "a.example" becomes 1 'a' 7 'example'. Empty labels from doubled or trailing
        // dots are dropped.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var encoded = Encoding.ASCII.GetBytes(label);
            bytes.Add((byte)encoded.Length);
            bytes.AddRange(encoded);
        }

        // Root terminator 0x00, then QTYPE 1 (A record) and QCLASS 1 (IN), each as two bytes.
        bytes.AddRange([0x00, 0x00, 0x01, 0x00, 0x01]);
        return bytes.ToArray();
    }

    /// <summary>
    /// Opens and immediately closes a TCP connection; success means only that the handshake
    /// completed within the timeout.
    /// </summary>
    private static async Task<ConnectivityProbeResult> TcpAsync(string target, ProbeKind kind, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        if (!TrySplitHostPort(target, out var host, out var port))
        {
            // The target is passed through NetworkSanitizer here only, since it failed to parse as
            // host:port.
            return Failure(kind, NetworkSanitizer.Evidence(target), ProbeOutcome.Failed, ProbeError.Other, clock, "invalid-target");
        }

        // Starts as Unspecified so failures report the family only when it was known before
        // connecting.
        AddressFamily family = AddressFamily.Unspecified;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            // For an address literal, the family is known before connecting, so a timeout or
            // refusal still reports it; for a hostname, it is known only after a successful
            // connect.
            if (IPAddress.TryParse(host, out var ip))
            {
                family = ip.AddressFamily;
                await client.ConnectAsync(ip, port, cts.Token);
            }
            else
            {
                await client.ConnectAsync(host, port, cts.Token);
                family = client.Client.RemoteEndPoint is IPEndPoint remote ? remote.AddressFamily : AddressFamily.Unspecified;
            }

            return new ConnectivityProbeResult
            {
                Kind = kind,
                Target = target,
                Family = family,
                Outcome = ProbeOutcome.Success,
                DurationMs = (int)clock.ElapsedMilliseconds
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failure(kind, target, ProbeOutcome.TimedOut, ProbeError.Timeout, clock, family: family);
        }
        catch (SocketException ex)
        {
            return Failure(kind, target, ProbeOutcome.Failed, MapSocketError(ex.SocketErrorCode), clock, "socket-error:" + ex.SocketErrorCode, family);
        }
    }

    /// <summary>
    /// Any HTTP response, including 4xx, 5xx or a redirect, counts as Success because the probe
    /// measures reachability and TLS, not the status; the status is recorded separately.
    /// </summary>
    private static async Task<ConnectivityProbeResult> HttpsAsync(
        string url,
        ProbeKind kind,
        bool useSystemProxy,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A fresh handler per call keeps connections from being reused across probes, so each
        // measurement includes connect and TLS setup.
        using var handler = CreateHandler(useSystemProxy, timeout);
        // The client timeout is disabled so that the linked cancellation source is the only
        // deadline and expiry maps to TimedOut.
        using var client = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            // ResponseHeadersRead returns as soon as headers arrive; the body is never read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var status = (int)response.StatusCode;
            // A redirect is a real but unexpected response: report only the generalised
            // target and the redirect target host, never a destination URL value.
            var redirectHost = response.Headers.Location is { } location
                ? ";redirect-host:" + (location.IsAbsoluteUri ? location.Host : "relative")
                : string.Empty;
            // The recorded target is the sanitized URL, never the raw one.
            return new ConnectivityProbeResult
            {
                Kind = kind,
                Target = NetworkSanitizer.Url(url),
                Outcome = ProbeOutcome.Success,
                HttpStatus = status,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = "status:" + status + redirectHost
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failure(kind, NetworkSanitizer.Url(url), ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (HttpRequestException ex)
        {
            // Detail keeps the framework's HttpRequestError category, while MapHttpError gives the
            // finer ProbeError.
            return Failure(kind, NetworkSanitizer.Url(url), ProbeOutcome.Failed, MapHttpError(ex), clock, "http-error:" + ex.HttpRequestError);
        }
    }

    private static async Task<ConnectivityProbeResult> NcsiWebAsync(NcsiConfigSnapshot config, TimeSpan timeout, CancellationToken ct)
    {
        var url = "http://" + config.WebProbeHost + "/" + config.WebProbePath.TrimStart('/');
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var handler = CreateHandler(false, timeout);
        using var client = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The NCSI probe sends its own user agent rather than the diagnostic one, unlike
            // HttpsAsync.
            request.Headers.UserAgent.ParseAdd("Microsoft NCSI");
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var status = (int)response.StatusCode;
            // With auto-redirect disabled, a 3xx arrives here; it is classed as unexpected
            // content, which typically indicates interception before the real host answered.
            if (status is >= 300 and < 400)
            {
                // A redirect is unexpected, but the Location is only safe to log by its host.
                var location = response.Headers.Location is { } l ? (l.IsAbsoluteUri ? l.Host : "relative") : "none";
                return new ConnectivityProbeResult
                {
                    Kind = ProbeKind.NcsiWeb,
                    Target = url,
                    Outcome = ProbeOutcome.UnexpectedContent,
                    Error = ProbeError.Redirect,
                    HttpStatus = status,
                    DurationMs = (int)clock.ElapsedMilliseconds,
                    Detail = "status:" + status + ";redirect-host:" + location
                };
            }
            // Performs a single read of at most 512 bytes; the comparison uses whatever that one
            // read returned.
            var body = await ReadLimitedAsync(response.Content, cts.Token);
            // Both sides are trimmed and compared ordinally, so surrounding whitespace or a
            // trailing newline does not cause a mismatch but any case difference does.
            var matches = status == 200 && string.Equals(body.Trim(), config.WebProbeExpectedContent.Trim(), StringComparison.Ordinal);
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.NcsiWeb,
                Target = url,
                Outcome = matches ? ProbeOutcome.Success : (status == 200 ? ProbeOutcome.UnexpectedContent : ProbeOutcome.Failed),
                Error = matches ? ProbeError.None : (status == 200 ? ProbeError.UnexpectedContent : ProbeError.HttpError),
                HttpStatus = status,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = matches ? "content:match" : $"status:{status};content:mismatch;length:{body.Length}"
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failure(ProbeKind.NcsiWeb, url, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (HttpRequestException ex)
        {
            return Failure(ProbeKind.NcsiWeb, url, ProbeOutcome.Failed, MapHttpError(ex), clock, "http-error:" + ex.HttpRequestError);
        }
    }

    private static async Task<ConnectivityProbeResult> NcsiDnsAsync(NcsiConfigSnapshot config, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(config.DnsProbeHost, cts.Token);
            // Compares the textual form of each resolved address with the configured string, so
            // the expected value must use the same notation that IPAddress.ToString produces.
            var matches = addresses.Any(a => a.ToString() == config.DnsProbeExpectedAddress);
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.NcsiDns,
                Target = config.DnsProbeHost,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Outcome = matches ? ProbeOutcome.Success : ProbeOutcome.UnexpectedContent,
                Error = matches ? ProbeError.None : ProbeError.UnexpectedContent,
                Detail = $"addresses:{addresses.Length};expected:{matches}"
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failure(ProbeKind.NcsiDns, config.DnsProbeHost, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (SocketException ex)
        {
            return Failure(ProbeKind.NcsiDns, config.DnsProbeHost, ProbeOutcome.Failed, MapSocketError(ex.SocketErrorCode), clock, "socket-error:" + ex.SocketErrorCode);
        }
    }

    private static async Task<ConnectivityProbeResult> PacAsync(Uri pac, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The query and fragment are cut off before sanitizing, so only scheme, host and path can
        // reach the recorded target.
        var target = NetworkSanitizer.Url(pac.GetLeftPart(UriPartial.Path));
        using var handler = CreateHandler(false, timeout);
        using var client = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var response = await client.GetAsync(pac, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Only a 2xx status counts as success; since redirects are not followed, a 3xx is
            // Failed with HttpError.
            var success = response.IsSuccessStatusCode;
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.PacFile,
                Target = target,
                Outcome = success ? ProbeOutcome.Success : ProbeOutcome.Failed,
                Error = success ? ProbeError.None : ProbeError.HttpError,
                HttpStatus = (int)response.StatusCode,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = "status:" + (int)response.StatusCode
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failure(ProbeKind.PacFile, target, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (HttpRequestException ex)
        {
            return Failure(ProbeKind.PacFile, target, ProbeOutcome.Failed, MapHttpError(ex), clock, "http-error:" + ex.HttpRequestError);
        }
    }

    /// <summary>
    /// Shared by the HTTPS, NCSI and PAC probes. Only the system-proxy variant uses
    /// HttpClient.DefaultProxy; all others connect directly.
    /// </summary>
    private static SocketsHttpHandler CreateHandler(bool useSystemProxy, TimeSpan timeout)
    {
        return new SocketsHttpHandler
        {
            UseProxy = useSystemProxy,
            Proxy = useSystemProxy ? HttpClient.DefaultProxy : null,
            AllowAutoRedirect = false,
            ConnectTimeout = timeout,
            PooledConnectionLifetime = TimeSpan.FromSeconds(5),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions()
        };
    }

    /// <summary>
    /// Caps how much of a response body is read into memory, whatever its declared length.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        var buffer = new byte[512];
        var read = await stream.ReadAsync(buffer, ct);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>
    /// Checks that the gateway answers address resolution at layer 2, which can work even when it
    /// drops ICMP.
    /// </summary>
    private static async Task<ConnectivityProbeResult> ArpAsync(IPAddress gateway, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var target = gateway.ToString();
        // SendARP is synchronous (no overlapped API); run it on a worker thread and bound
        // the wait like the other probes so a stuck call cannot hold up the run.
        try
        {
            int code;
            var work = Task.Run(() => {
                var mac = new byte[6];
                uint macLen = (uint)mac.Length;
                // GetAddressBytes returns bytes in network order and BitConverter reads them in
                // machine order, giving the uint layout that SendARP receives. A source address of
                // 0 lets the system choose the interface.
                return SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes(), 0), 0, mac, ref macLen);
            }, ct);
            // The wait allows one extra second beyond the timeout. If the delay wins, the worker
            // call is abandoned but keeps running on its thread.
            var finished = await Task.WhenAny(work, Task.Delay(timeout + TimeSpan.FromSeconds(1), ct));
            if (finished != work)
            {
                return Failure(ProbeKind.GatewayArp, target, ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
            }
            // Awaiting the finished task rethrows any exception from the worker, including the DLL
            // or entry-point errors caught below.
            code = await work;
            if (code != 0)
            {
                // Any nonzero SendARP result is mapped to NetworkUnreachable with the raw code
                // kept in Detail.
                return Failure(ProbeKind.GatewayArp, target, ProbeOutcome.Failed, ProbeError.NetworkUnreachable, clock, "sendarp-code:" + code);
            }
            return new ConnectivityProbeResult
            {
                Kind = ProbeKind.GatewayArp,
                Target = target,
                Family = AddressFamily.InterNetwork,
                Outcome = ProbeOutcome.Success,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = "arp:reply"
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // When the native API cannot be loaded, the probe is marked NotRun rather than failed,
            // and no duration or error is set.
            return new ConnectivityProbeResult { Kind = ProbeKind.GatewayArp, Target = target, Outcome = ProbeOutcome.NotRun, Detail = "api-unavailable" };
        }
    }

    private static async Task<ConnectivityProbeResult> IcmpAsync(IPAddress address, ProbeKind kind, TimeSpan timeout, CancellationToken ct)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var ping = new Ping();
            // Two limits apply: the ping's own timeout in milliseconds, and WaitAsync, which
            // throws TimeoutException one second later if the ping never completes. Cancelling the
            // caller's token throws OperationCanceledException, which is not caught here.
            var reply = await ping.SendPingAsync(address, (int)timeout.TotalMilliseconds).WaitAsync(timeout + TimeSpan.FromSeconds(1), ct);
            if (reply.Status != IPStatus.Success)
            {
                // Every non-success ICMP status is reported as Blocked. The outcome is TimedOut
                // for an echo timeout and Failed otherwise, with the status name in Detail.
                return Failure(kind, address.ToString(), reply.Status == IPStatus.TimedOut ? ProbeOutcome.TimedOut : ProbeOutcome.Failed,
                    ProbeError.Blocked, clock, "icmp:" + reply.Status);
            }
            return new ConnectivityProbeResult
            {
                Kind = kind,
                Target = address.ToString(),
                Family = address.AddressFamily,
                Outcome = ProbeOutcome.Success,
                DurationMs = (int)clock.ElapsedMilliseconds,
                Detail = "icmp:reply"
            };
        }
        catch (TimeoutException)
        {
            return Failure(kind, address.ToString(), ProbeOutcome.TimedOut, ProbeError.Timeout, clock);
        }
        catch (PingException ex)
        {
            // Detail records only the inner exception's type name, or a fixed marker when there is
            // none.
            return Failure(kind, address.ToString(), ProbeOutcome.Failed, ProbeError.Other, clock, ex.InnerException?.GetType().Name ?? "ping-exception");
        }
    }

    /// <summary>
    /// Builds every failure result; DurationMs is read from the probe's stopwatch at the moment of
    /// this call.
    /// </summary>
    private static ConnectivityProbeResult Failure(
        ProbeKind kind,
        string target,
        ProbeOutcome outcome,
        ProbeError error,
        System.Diagnostics.Stopwatch clock,
        string? detail = null,
        AddressFamily family = AddressFamily.Unspecified)
    {
        return new ConnectivityProbeResult
        {
            Kind = kind,
            Target = target,
            Outcome = outcome,
            Error = error,
            DurationMs = (int)clock.ElapsedMilliseconds,
            Detail = detail,
            Family = family
        };
    }

    /// <summary>
    /// Folds socket error codes into probe categories; codes not listed, including ones that reach
    /// here via MapHttpError, become Other.
    /// </summary>
    private static ProbeError MapSocketError(SocketError error) => error switch
    {
        SocketError.HostNotFound or SocketError.NoData => ProbeError.HostNotFound,
        SocketError.TryAgain => ProbeError.TemporaryDnsFailure,
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => ProbeError.NetworkUnreachable,
        SocketError.ConnectionRefused => ProbeError.ConnectionRefused,
        SocketError.ConnectionAborted or SocketError.ConnectionReset => ProbeError.ConnectionReset,
        SocketError.TimedOut => ProbeError.Timeout,
        SocketError.AccessDenied => ProbeError.Blocked,
        (SocketError)10106 => ProbeError.WinsockProviderFailed,
        _ => ProbeError.Other
    };

    /// <summary>
    /// TLS is checked first: an authentication exception anywhere in the inner chain wins over the
    /// request error category.
    /// </summary>
    private static ProbeError MapHttpError(HttpRequestException ex)
    {
        Exception? current = ex;
        while (current is not null)
        {
            if (current is System.Security.Authentication.AuthenticationException)
            {
                return ProbeError.TlsError;
            }
            current = current.InnerException;
        }

        // For connection errors the inner socket code gives a finer category when present, and
        // plain NetworkUnreachable otherwise. Any other category also falls back to the socket
        // code if one is attached.
        return ex.HttpRequestError switch
        {
            HttpRequestError.SecureConnectionError => ProbeError.TlsError,
            HttpRequestError.NameResolutionError => ProbeError.HostNotFound,
            HttpRequestError.ConnectionError when ex.InnerException is SocketException socketEx => MapSocketError(socketEx.SocketErrorCode),
            HttpRequestError.ConnectionError => ProbeError.NetworkUnreachable,
            HttpRequestError.ProxyTunnelError => ProbeError.Blocked,
            _ when ex.InnerException is SocketException socketEx => MapSocketError(socketEx.SocketErrorCode),
            _ => ProbeError.Other
        };
    }

    /// <summary>
    /// Accepts "[v6addr]:port" or "host:port" and splits at the last colon. For example,
    /// "[::1]:443" gives host "::1" and port 443, and "example.org:8080" gives port 8080. The port
    /// must be 1 to 65535.
    /// </summary>
    private static bool TrySplitHostPort(string target, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var text = target.Trim();
        if (text.StartsWith('['))
        {
            var end = text.IndexOf(']');
            // Rejects a missing closing bracket or a closing bracket not followed by ':'. The
            // length test keeps text[end + 1] in range, as for "[::1]".
            if (end < 0 || end + 2 > text.Length || text[end + 1] != ':')
            {
                return false;
            }
            host = text[1..end];
            return int.TryParse(text[(end + 2)..], out port) && port is > 0 and < 65536;
        }

        var separator = text.LastIndexOf(':');
        // A target with no colon, or one that starts with a colon such as ":80", has no host and
        // is rejected.
        if (separator <= 0)
        {
            return false;
        }
        host = text[..separator];
        return int.TryParse(text[(separator + 1)..], out port) && port is > 0 and < 65536;
    }

    /// <summary>
    /// WinInet form: delegates to the string overload using the configured proxy server value.
    /// </summary>
    private static string? ProxyEndpointOf(WinInetProxySnapshot proxy) => ProxyEndpointOf(proxy.ProxyServer);

    // Reduce a configured proxy value (WinInet or WinHTTP): the first entry of a
    // per-protocol list, without its scheme, credentials or path, if it looks like host:port.
    private static string? ProxyEndpointOf(string? proxyServer)
    {
        if (string.IsNullOrWhiteSpace(proxyServer))
        {
            return null;
        }
        // Only the first non-empty entry of a ';'-separated list is used.
        var first = proxyServer.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (first is null)
        {
            return null;
        }
        var equals = first.IndexOf('=');
        if (equals >= 0)
        {
            // Removes a "protocol=" prefix, so "http=proxy:8080" becomes "proxy:8080".
            first = first[(equals + 1)..];
        }
        if (first.Contains("://", StringComparison.Ordinal))
        {
            first = first[(first.IndexOf("://", StringComparison.Ordinal) + 3)..];
        }
        first = first.TrimEnd('/');
        // The last '@' is used, so credentials containing '@' are dropped too. For example,
        // "u:p@host:8080" gives "host:8080".
        var at = first.LastIndexOf('@');
        if (at >= 0)
        {
            first = first[(at + 1)..];
        }
        // The reduced value is returned whole only if it parses as host:port; otherwise null, and
        // no endpoint probe is added.
        return TrySplitHostPort(first, out _, out _) ? first : null;
    }
}
