using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quaverex.Core.Net;

/// <summary>
/// The one HTTP client Core's requests share. A plain-http host that the system resolver cannot
/// find is looked up over DNS-over-HTTPS and asked by address, with its name in the Host header.
/// </summary>
internal static class Http
{
    internal static readonly HttpClient Client = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Sends a request that <paramref name="make"/> builds (twice when the fallback runs, since a
    /// sent request cannot be sent again). The caller disposes the response.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct,
        HttpClient? client = null)
    {
        client ??= Client;
        var request = make();
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            var uri = request.RequestUri!;
            if (uri.Scheme != "http" || uri.HostNameType != UriHostNameType.Dns || await ResolvesAsync(uri.Host).ConfigureAwait(false))
                throw;
            var address = await Doh.Shared.ResolveAsync(uri.Host, ct).ConfigureAwait(false);
            if (address == null) throw;
            var again = make();
            again.RequestUri = new UriBuilder(uri) { Host = address.ToString() }.Uri;
            again.Headers.Host = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
            return await client.SendAsync(again, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
    }

    static async Task<bool> ResolvesAsync(string host)
    {
        try { return (await Dns.GetHostAddressesAsync(host).ConfigureAwait(false)).Length > 0; }
        catch (SocketException) { return false; }
    }

    internal static Task<HttpResponseMessage> PostJsonAsync(string url, object body, CancellationToken ct)
        => SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
        }, ct);

    /// <summary>GET as text; a non-success status throws <see cref="PanelHttpException"/>.</summary>
    internal static async Task<string> GetStringAsync(string url, CancellationToken ct, Action<HttpRequestMessage>? prepare = null)
    {
        using var response = await SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            prepare?.Invoke(request);
            return request;
        }, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new PanelHttpException((int)response.StatusCode);
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    internal static async Task<JToken> GetJsonAsync(string url, CancellationToken ct, Action<HttpRequestMessage>? prepare = null)
        => JToken.Parse(await GetStringAsync(url, ct, prepare).ConfigureAwait(false));
}
