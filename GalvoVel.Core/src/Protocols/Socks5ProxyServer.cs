using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;

namespace GalvoVel.Core.Protocols;

/// <summary>SOCKS5 (RFC 1928), kullanıcı/şifre alt görüşmesi (RFC 1929).</summary>
public class Socks5ProxyServer : ProxyListenerBase
{
    public Socks5ProxyServer(ProxyContext ctx) : base(ctx, "SOCKS5") { }

    protected override async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        var clientIp = ClientIp(client);
        ConnectionInfo? conn = null;
        string? user = null;
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var greeting = await ReadBytes(stream, 2, ct);
                if (greeting[0] != 5) return;
                var methods = await ReadBytes(stream, greeting[1], ct);

                byte method = Ctx.Auth.NeedsUser() ? (byte)2 : (byte)0;
                if (!methods.Contains(method)) { await stream.WriteAsync(new byte[] { 5, 0xFF }, ct); return; }
                await stream.WriteAsync(new byte[] { 5, method }, ct);

                string? pass = null;
                if (method == 2)
                {
                    if ((await ReadBytes(stream, 1, ct))[0] != 1) return;
                    user = await ReadString(stream, ct);
                    pass = await ReadString(stream, ct);
                }

                var auth = await Ctx.Auth.AuthenticateAsync(clientIp, null, user, pass, "SOCKS5");
                if (method == 2)
                {
                    await stream.WriteAsync(new byte[] { 1, (byte)(auth.Success ? 0 : 1) }, ct);
                    if (!auth.Success) { Ctx.Logger.Log(clientIp, user, "SOCKS5", "-", "REJECT: " + auth.Error, 0); return; }
                }

                var request = await ReadBytes(stream, 4, ct);
                if (request[0] != 5) return;
                string host;
                switch (request[3])
                {
                    case 1: host = new IPAddress(await ReadBytes(stream, 4, ct)).ToString(); break;
                    case 3: host = await ReadString(stream, ct); break;
                    case 4: host = new IPAddress(await ReadBytes(stream, 16, ct)).ToString(); break;
                    default: await Reply(stream, 8); return;
                }
                var portBytes = await ReadBytes(stream, 2, ct);
                int port = (portBytes[0] << 8) | portBytes[1];
                var target = $"{host}:{port}";

                if (!auth.Success)
                {
                    Ctx.Logger.Log(clientIp, user, "SOCKS5", target, "REJECT: " + auth.Error, 0);
                    await Reply(stream, 2);
                    return;
                }
                user = auth.Username;
                if (request[1] != 1) { await Reply(stream, 7); return; }
                var filter = Ctx.Filter.Check(host);
                if (!filter.Allowed)
                {
                    Ctx.Logger.Log(clientIp, user, "SOCKS5", target, "BLOCK: " + filter.Reason, 0);
                    await Reply(stream, 2);
                    return;
                }
                if (!Ctx.Connections.CanConnect(auth.Account, user))
                {
                    Ctx.Logger.Log(clientIp, user, "SOCKS5", target, "REJECT: Kullanıcı bağlantı limiti", 0);
                    await Reply(stream, 2);
                    return;
                }

                conn = Ctx.Connections.Register(clientIp, null, user, "SOCKS5", target);
                Ctx.Logger.Log(clientIp, user, "SOCKS5", target, "CONNECT", 0);

                Socket remote;
                try { remote = await StreamRelay.ConnectAsync(host, port, Ctx.Settings.ParentProxy, Ctx.Settings.Production, ct); }
                catch (SocketException ex)
                {
                    await Reply(stream, ex.SocketErrorCode switch
                    {
                        SocketError.ConnectionRefused => 5,
                        SocketError.HostNotFound or SocketError.HostUnreachable => 4,
                        SocketError.NetworkUnreachable => 3,
                        _ => 1
                    });
                    throw;
                }
                catch { await Reply(stream, 1); throw; }
                using (remote)
                {
                    await Reply(stream, 0);
                    var remoteStream = new NetworkStream(remote, ownsSocket: true);
                    var owner = user ?? clientIp;
                    Ctx.Bandwidth.SetLimit(owner, Ctx.Bandwidth.GetLimitKbps(auth.Account));
                    await StreamRelay.RelayAsync(stream, remoteStream,
                        (s, r) => Ctx.Connections.Traffic(conn!.Id, s, r),
                        Ctx.Bandwidth, owner, Ctx.Settings.Production, ct);
                }
            }
        }
        catch (Exception ex)
        {
            Ctx.Logger.Log(clientIp, user, "SOCKS5", "-", "ERR: " + ex.Message, 0);
        }
        finally
        {
            if (conn != null) Ctx.Connections.Remove(conn.Id);
        }
    }

    private static async Task<byte[]> ReadBytes(Stream s, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        await s.ReadExactlyAsync(buf, ct);
        return buf;
    }

    /// <summary>Uzunluk önekli dize (alan adı, kullanıcı adı, şifre).</summary>
    private static async Task<string> ReadString(Stream s, CancellationToken ct)
    {
        var len = await ReadBytes(s, 1, ct);
        return Encoding.UTF8.GetString(await ReadBytes(s, len[0], ct));
    }

    private static async Task Reply(Stream s, byte code)
    {
        await s.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 });
    }
}
