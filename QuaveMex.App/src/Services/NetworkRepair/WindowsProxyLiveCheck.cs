using System.Net.Sockets;
using Microsoft.Win32;
using QuaveMex.App.Services.Network;

namespace QuaveMex.App.Services.NetworkRepair;

/// <summary>
/// The live proof, taken right before a proxy change, that the configured proxy or PAC address
/// still does not answer.
/// </summary>
public sealed class WindowsProxyLiveCheck : IProxyLiveCheck
{
    public async Task<bool> EndpointAcceptsConnectionAsync(string endpoint, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!NetworkProxyAddress.TrySplit(endpoint, out var host, out var port)) return false;
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bound.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, bound.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when no http(s) PAC address is set now; true when it serves the file, false when it
    /// does not.
    /// </summary>
    public async Task<bool?> PacAddressAnswersAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        string? url;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
        {
            url = key?.GetValue("AutoConfigURL") as string;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var pac) || pac.Scheme is not ("http" or "https")) return null;

        using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = timeout };
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bound.CancelAfter(timeout);
        try
        {
            using var response = await client.GetAsync(pac, HttpCompletionOption.ResponseHeadersRead, bound.Token);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}
