using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Protocols;

public partial class HttpProxyServer
{
    protected override async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        var ip = ClientIp(client);
        ConnectionInfo? conn = null;
        string? user = null;
        string target = "-";
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = await StreamRelay.ReadHeadAsync(stream, ct);
                if (head == null) return;
                var lines = head.Split("\r\n");
                var parts = lines[0].Split(' ');
                if (parts.Length < 3) { await Write(stream, 400, "Bad Request"); return; }
                var method = parts[0].ToUpperInvariant();
                var headers = lines.Skip(1).Where(l => l.IndexOf(':') > 0)
                    .Select(l => (Name: l[..l.IndexOf(':')].Trim(), Value: l[(l.IndexOf(':') + 1)..].Trim())).ToList();
                string? Header(string name) =>
                    headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

                string? pass = null;
                var proxyAuth = Header("Proxy-Authorization");
                if (proxyAuth != null && proxyAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(proxyAuth[6..].Trim()));
                    var sep = decoded.IndexOf(':');
                    if (sep >= 0) { user = decoded[..sep]; pass = decoded[(sep + 1)..]; }
                }

                bool isConnect = method == "CONNECT";
                Uri url;
                if (isConnect)
                    url = BuildHttpUri(parts[1], "/");
                else if (parts[1].StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    url = new Uri(parts[1]);
                else if (Header("Host") is { } hostHeader)
                    url = BuildHttpUri(hostHeader, parts[1]);
                else { await Write(stream, 400, "Bad Request"); return; }
                var host = url.DnsSafeHost;
                target = isConnect ? $"{host}:{url.Port}" : url.ToString();

                var auth = await Ctx.Auth.AuthenticateAsync(ip, null, user, pass, "HTTP");
                if (!auth.Success)
                {
                    Ctx.Logger.Log(ip, user, "HTTP", target, "REJECT: " + auth.Error, 0);
                    if (Ctx.Auth.NeedsUser())
                        await Write(stream, 407, "Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"GalvoVel\"\r\nContent-Length: 0\r\n");
                    else
                        await WriteText(stream, 403, "Forbidden", auth.Error);
                    return;
                }
                user = auth.Username;

                var filter = Ctx.Filter.Check(host, isConnect ? null : url.AbsolutePath);
                if (!filter.Allowed)
                {
                    Ctx.Logger.Log(ip, user, "HTTP", target, "BLOCK: " + filter.Reason, 0);
                    await WriteText(stream, 403, "Forbidden", filter.Reason);
                    return;
                }
                if (!Ctx.Connections.CanConnect(auth.Account, user))
                {
                    Ctx.Logger.Log(ip, user, "HTTP", target, "REJECT: Kullanıcı bağlantı limiti", 0);
                    await WriteText(stream, 429, "Too Many Requests", "Kullanıcı bağlantı limiti aşıldı");
                    return;
                }

                conn = Ctx.Connections.Register(ip, null, user, "HTTP", target);
                var owner = user ?? ip;
                Ctx.Bandwidth.SetLimit(owner, Ctx.Bandwidth.GetLimitKbps(auth.Account));

                if (!isConnect && method == "GET" && Ctx.Cache.TryGet(target, out var cached))
                {
                    await Write(stream, 200, "OK", $"Content-Type: {cached!.ContentType}\r\nContent-Length: {cached.Data.Length}\r\nConnection: close\r\n");
                    await stream.WriteAsync(cached.Data, ct);
                    Ctx.Connections.Traffic(conn.Id, 0, cached.Data.Length);
                    Ctx.Logger.Log(ip, user, "HTTP", target, "CACHE_HIT", cached.Data.Length);
                    return;
                }

                Socket remote;
                try { remote = await StreamRelay.ConnectAsync(host, url.Port, Ctx.Settings.ParentProxy, Ctx.Settings.Production, ct); }
                catch (Exception ex)
                {
                    Ctx.Logger.Log(ip, user, "HTTP", target, "ERR: " + ex.Message, 0);
                    await WriteText(stream, 502, "Bad Gateway", ex.Message);
                    return;
                }
                var remoteStream = new NetworkStream(remote, ownsSocket: true);

                if (isConnect)
                {
                    await Write(stream, 200, "Connection established");
                    Ctx.Logger.Log(ip, user, "HTTP", target, "CONNECT", 0);
                    await StreamRelay.RelayAsync(stream, remoteStream,
                        (s, r) => Ctx.Connections.Traffic(conn!.Id, s, r),
                        Ctx.Bandwidth, owner, Ctx.Settings.Production, ct);
                    return;
                }

                await using (remoteStream)
                {
                    // Kaynağa HTTP/1.0 + Connection: close: gövde bütün ve chunk'sız gelir.
                    var request = new StringBuilder($"{parts[0]} {url.PathAndQuery} HTTP/1.0\r\n");
                    foreach (var (name, value) in headers)
                        if (!name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) &&
                            !name.Equals("Connection", StringComparison.OrdinalIgnoreCase) &&
                            !name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                            request.Append($"{name}: {value}\r\n");
                    request.Append("Connection: close\r\n\r\n");
                    var requestBytes = Encoding.ASCII.GetBytes(request.ToString());
                    await remoteStream.WriteAsync(requestBytes, ct);
                    long sent = requestBytes.Length;

                    var buffer = new byte[Math.Max(1024, Ctx.Settings.Production.RelayBufferSize)];
                    long remaining = long.TryParse(Header("Content-Length"), out var len) ? len : 0;
                    while (remaining > 0)
                    {
                        int n = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct);
                        if (n == 0) break;
                        await remoteStream.WriteAsync(buffer.AsMemory(0, n), ct);
                        remaining -= n;
                        sent += n;
                    }

                    var capture = method == "GET" && Ctx.Settings.Cache.Enabled ? new MemoryStream() : null;
                    long received = 0;
                    int read;
                    while ((read = await remoteStream.ReadAsync(buffer, ct)) > 0)
                    {
                        await Ctx.Bandwidth.ThrottleAsync(owner, read, ct);
                        await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                        capture?.Write(buffer, 0, read);
                        received += read;
                    }
                    Ctx.Connections.Traffic(conn.Id, sent, received);
                    Ctx.Logger.Log(ip, user, "HTTP", target, method, received);
                    if (capture != null) StoreInCache(target, capture.ToArray());
                }
            }
        }
        catch (Exception ex)
        {
            Ctx.Logger.Log(ip, user, "HTTP", target, "ERR: " + ex.Message, 0);
        }
        finally
        {
            if (conn != null) Ctx.Connections.Remove(conn.Id);
        }
    }

    /// <summary>200 yanıtının gövdesini ve Content-Type'ını önbelleğe koyar.</summary>
    private void StoreInCache(string key, byte[] response)
    {
        var text = Encoding.ASCII.GetString(response, 0, Math.Min(response.Length, 16384));
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return;
        var lines = text[..end].Split("\r\n");
        var status = lines[0].Split(' ');
        if (status.Length < 2 || status[1] != "200") return;
        var contentType = lines.Skip(1).FirstOrDefault(l => l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))?[13..].Trim();
        Ctx.Cache.Put(key, response[(end + 4)..], contentType ?? "application/octet-stream");
    }

    private static async Task WriteText(Stream s, int code, string msg, string? text)
    {
        var body = Encoding.UTF8.GetBytes(text ?? msg);
        await Write(s, code, msg, $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n");
        await s.WriteAsync(body);
    }
}
