using System.Net.Sockets;
using System.Text;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;

namespace GalvoVel.Core.Infrastructure;

public static class StreamRelay
{
    /// <summary>Hedefe bağlanır; üst proxy etkinse HTTP CONNECT ile onun üzerinden.</summary>
    public static async Task<Socket> ConnectAsync(string host, int port, ParentProxySettings? parentProxy,
        ProductionSettings production, CancellationToken ct)
    {
        bool viaParent = parentProxy is { Enabled: true } && !string.IsNullOrWhiteSpace(parentProxy.Host);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, production.ConnectTimeoutSeconds)));
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            if (!viaParent)
            {
                await socket.ConnectAsync(host, port, timeout.Token);
                return socket;
            }

            await socket.ConnectAsync(parentProxy!.Host, parentProxy.Port, timeout.Token);
            var target = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
            await socket.SendAsync(Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n\r\n"), timeout.Token);

            using var parentStream = new NetworkStream(socket, ownsSocket: false);
            var head = await ReadHeadAsync(parentStream, timeout.Token) ?? throw new IOException("Üst proxy bağlantıyı kapattı");
            var status = head.Split(' ', 3);
            if (status.Length < 2 || status[1] != "200")
                throw new IOException($"Üst proxy bağlantıyı reddetti: {head.Split('\r')[0]}");
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>HTTP başlığını boş satıra kadar bayt bayt okur (gövdeye/tünele taşmadan); kapanırsa null.</summary>
    public static async Task<string?> ReadHeadAsync(Stream s, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (sb.Length < 65536)
        {
            if (await s.ReadAsync(one, ct) == 0) return null;
            sb.Append((char)one[0]);
            if (one[0] == '\n' && sb.Length >= 4 && sb[^2] == '\r' && sb[^3] == '\n' && sb[^4] == '\r')
                return sb.ToString(0, sb.Length - 4);
        }
        return null;
    }

    /// <summary>İki yönde de bir taraf kapanana kadar aktarır; baytları bildirir, bant genişliğini sınırlar.</summary>
    public static async Task RelayAsync(Stream client, Stream remote, Action<long, long> traffic,
        BandwidthLimiter bandwidth, string owner, ProductionSettings production, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var bufferSize = Math.Max(1024, production.RelayBufferSize);
        var up = Pump(client, remote, n => traffic(n, 0), bandwidth, owner, bufferSize, cts.Token);
        var down = Pump(remote, client, n => traffic(0, n), bandwidth, owner, bufferSize, cts.Token);
        await Task.WhenAny(up, down);
        cts.Cancel();
        try { await Task.WhenAll(up, down); } catch { /* diğer yön iptal edildi */ }
        await remote.DisposeAsync();
    }

    private static async Task Pump(Stream from, Stream to, Action<long> report, BandwidthLimiter bandwidth,
        string owner, int bufferSize, CancellationToken ct)
    {
        var buffer = new byte[bufferSize];
        int read;
        while ((read = await from.ReadAsync(buffer, ct)) > 0)
        {
            await bandwidth.ThrottleAsync(owner, read, ct);
            await to.WriteAsync(buffer.AsMemory(0, read), ct);
            report(read);
        }
    }
}
