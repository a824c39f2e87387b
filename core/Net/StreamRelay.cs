using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Quaverex.Core.Net.Resolvers;

namespace Quaverex.Core.Net;

/// <summary>
/// A local HTTP relay on 127.0.0.1 for streams the player cannot open itself: it sends the
/// upstream's headers on every request, maps its session folder onto the upstream folder, sends
/// a playlist's other addresses through itself, and asks for a fresh upstream once when the old
/// one is refused.
/// </summary>
public sealed class StreamRelay : IDisposable
{
    public static Action<string>? Diagnostic { get; set; }
    /// <summary>False: only failures are reported; true: every request.</summary>
    public static bool DiagnosticAll { get; set; }

    // No decompression: bodies pass through as the upstream sent them.
    static readonly HttpClient Client = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    static readonly Regex UriAttribute = new(@"URI=""([^""]+)""", RegexOptions.Compiled);

    readonly object _gate = new();
    TcpListener? _listener;
    CancellationTokenSource _stop = new();
    Session? _session;

    public void Prepare()
    {
        lock (_gate)
        {
            if (_listener != null) return;
            _stop = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _ = AcceptAsync(_listener, _stop.Token);
        }
    }

    /// <summary>Starts a new session, ending the one before; its local address ends with the upstream's file name.</summary>
    public string Open(string upstream, Func<CancellationToken, Task<string>> refresh)
    {
        Prepare();
        var session = new Session(Guid.NewGuid().ToString("N").Substring(0, 12), refresh);
        session.SetUpstream(upstream);
        lock (_gate) _session = session;
        int port = ((IPEndPoint)_listener!.LocalEndpoint).Port;
        session.LocalBase = "http://127.0.0.1:" + port + "/" + session.Id + "/";
        return session.LocalBase + session.FileName;
    }

    public void Close()
    {
        lock (_gate) _session = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _session = null;
            _stop.Cancel();
            _listener?.Stop();
            _listener = null;
        }
    }

    async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) { return; }   // stopped
            _ = ServeAsync(client, ct);
        }
    }

    async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        string target = "?";
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var (method, path, range) = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
                // In full, so that the log's mask takes it: the path carries the live address.
                target = "http://127.0.0.1:" + ((IPEndPoint)client.Client.LocalEndPoint!).Port + path;
                var session = _session;
                string prefix = session == null ? "" : "/" + session.Id + "/";
                if (session == null || !path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    await WriteHeadAsync(stream, 404, null, 0).ConfigureAwait(false);
                    Report(false, target + " → 404 (no such session)");
                    return;
                }
                string rest = path.Substring(prefix.Length);
                var (url, inFolder) = session.Map(rest);
                var response = await FetchAsync(session, url, range, ct).ConfigureAwait(false);
                if (session.IsMain(rest) && (int)response.StatusCode is 401 or 403 or 404 or 410)
                {
                    Report(false, "upstream " + (int)response.StatusCode + ", refreshing");
                    response.Dispose();
                    session.SetUpstream(await session.Refresh(ct).ConfigureAwait(false));
                    (url, inFolder) = session.Map(rest);
                    response = await FetchAsync(session, url, range, ct).ConfigureAwait(false);
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    Report(status < 400, method + " " + url + " → " + status);
                    await SendAsync(stream, method, response, session, url, inFolder).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Report(false, target + " failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    static void Report(bool ok, string line)
    {
        if (!ok || DiagnosticAll) Diagnostic?.Invoke(line);
    }

    static Task<HttpResponseMessage> FetchAsync(Session session, string url, string? range, CancellationToken ct)
        => Http.SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            StreamResolver.Apply(request, "", "", "", session.Headers);
            if (range != null) request.Headers.TryAddWithoutValidation("Range", range);
            return request;
        }, ct, Client);

    static async Task SendAsync(NetworkStream stream, string method, HttpResponseMessage response, Session session,
        string url, bool inFolder)
    {
        var content = response.Content;
        string type = content.Headers.ContentType?.ToString() ?? "";
        bool playlist = type.IndexOf("mpegurl", StringComparison.OrdinalIgnoreCase) >= 0
            || new Uri(url).AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
        if (playlist && response.IsSuccessStatusCode)
        {
            var body = Encoding.UTF8.GetBytes(session.Rewrite(await content.ReadAsStringAsync().ConfigureAwait(false), url, inFolder));
            await WriteHeadAsync(stream, (int)response.StatusCode, type, body.Length).ConfigureAwait(false);
            if (method != "HEAD") await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            return;
        }
        var extra = content.Headers.ContentRange is { } contentRange ? "Content-Range: " + contentRange + "\r\n" : "";
        await WriteHeadAsync(stream, (int)response.StatusCode, type, content.Headers.ContentLength, extra).ConfigureAwait(false);
        if (method == "HEAD") return;
        // Streamed as it arrives: a live stream never ends, so it is never held whole.
        using var upstream = await content.ReadAsStreamAsync().ConfigureAwait(false);
        await upstream.CopyToAsync(stream, 64 * 1024).ConfigureAwait(false);
    }

    static async Task WriteHeadAsync(NetworkStream stream, int status, string? type, long? length, string extra = "")
    {
        var head = new StringBuilder("HTTP/1.1 ").Append(status).Append(' ')
            .Append(status < 400 ? "OK" : "Error").Append("\r\n");
        if (!string.IsNullOrEmpty(type)) head.Append("Content-Type: ").Append(type).Append("\r\n");
        if (length != null) head.Append("Content-Length: ").Append(length).Append("\r\n");
        head.Append(extra).Append("Connection: close\r\n\r\n");
        var bytes = Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
    }

    /// <summary>The method, the path and query, and the Range header of one request.</summary>
    static async Task<(string, string, string?)> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        int filled = 0;
        string text;
        while (true)
        {
            int read = await stream.ReadAsync(buffer, filled, buffer.Length - filled, ct).ConfigureAwait(false);
            if (read == 0) throw new IOException("the request was cut short");
            filled += read;
            text = Encoding.ASCII.GetString(buffer, 0, filled);
            if (text.Contains("\r\n\r\n")) break;
            if (filled == buffer.Length) throw new IOException("the request head is too long");
        }
        var lines = text.Substring(0, text.IndexOf("\r\n\r\n", StringComparison.Ordinal)).Split(new[] { "\r\n" }, StringSplitOptions.None);
        var first = lines[0].Split(' ');
        string? range = lines.Skip(1).Where(l => l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.Substring(6).Trim()).FirstOrDefault();
        return (first[0], first.Length > 1 ? first[1] : "/", range);
    }

    /// <summary>One upstream stream and how local paths map onto it.</summary>
    sealed class Session
    {
        public Session(string id, Func<CancellationToken, Task<string>> refresh)
        {
            Id = id;
            Refresh = refresh;
        }

        public string Id { get; }
        public Func<CancellationToken, Task<string>> Refresh { get; }
        public string LocalBase { get; set; } = "";
        public string Url { get; private set; } = "";
        public string Folder { get; private set; } = "";
        public string FileName { get; private set; } = "";
        public IReadOnlyDictionary<string, string> Headers { get; private set; } = new Dictionary<string, string>();

        public void SetUpstream(string upstream)
        {
            var headers = StreamResolver.SplitHeaders(ref upstream);
            var uri = new Uri(upstream);
            Headers = headers.GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().Value);
            Url = uri.AbsoluteUri;
            Folder = uri.GetLeftPart(UriPartial.Path);
            Folder = Folder.Substring(0, Folder.LastIndexOf('/') + 1);
            FileName = uri.Segments.Last();
        }

        public bool IsMain(string rest) => rest == FileName || rest.StartsWith(FileName + "?", StringComparison.Ordinal);

        /// <summary>The upstream address of a local path, and whether it lies in the session folder.</summary>
        public (string, bool) Map(string rest)
        {
            if (IsMain(rest)) return (Url, true);
            if (rest.StartsWith("_/", StringComparison.Ordinal))
                return (Encoding.UTF8.GetString(Convert.FromBase64String(rest.Substring(2).Replace('-', '+').Replace('_', '/'))), false);
            return (Folder + rest, true);
        }

        /// <summary>Sends a playlist's addresses through the relay; relative ones already resolve to it.</summary>
        public string Rewrite(string playlist, string url, bool inFolder)
        {
            var from = new Uri(url);
            string Local(string address)
            {
                bool absolute = Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
                if (!absolute && inFolder) return address;
                string full = new Uri(from, address).AbsoluteUri;
                return full.StartsWith(Folder, StringComparison.Ordinal)
                    ? LocalBase + full.Substring(Folder.Length)
                    : LocalBase + "_/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(full)).Replace('+', '-').Replace('/', '_');
            }
            var lines = playlist.Split('\n').Select(line =>
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0) return line;
                return trimmed.StartsWith("#", StringComparison.Ordinal)
                    ? UriAttribute.Replace(line, m => "URI=\"" + Local(m.Groups[1].Value) + "\"")
                    : Local(trimmed);
            });
            return string.Join("\n", lines);
        }
    }
}
