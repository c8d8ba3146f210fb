using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;

namespace GalvoVel.Core.Protocols;

/// <summary>Telnet proxy: giriş (gerekirse), "host [port]" hedefi, ardından tünel.</summary>
public class TelnetProxyServer : ProxyListenerBase
{
    public TelnetProxyServer(ProxyContext ctx) : base(ctx, "Telnet") { }

    protected override async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        var ip = ClientIp(client);
        ConnectionInfo? conn = null;
        string? user = null;
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                await Say(stream, "GalvoVel Telnet Proxy\r\n");

                string? pass = null;
                if (Ctx.Auth.NeedsUser())
                {
                    await Say(stream, "Kullanıcı adı: ");
                    user = await ReadLine(stream, ct);
                    await Say(stream, "Şifre: ");
                    pass = await ReadLine(stream, ct);
                }
                var auth = await Ctx.Auth.AuthenticateAsync(ip, null, user, pass, "Telnet");
                if (!auth.Success)
                {
                    Ctx.Logger.Log(ip, user, "Telnet", "-", "REJECT: " + auth.Error, 0);
                    await Say(stream, $"Giriş reddedildi: {auth.Error}\r\n");
                    return;
                }
                user = auth.Username;

                await Say(stream, "Hedef (host [port]): ");
                var rest = (await ReadLine(stream, ct) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (rest.Length == 0) return;
                var host = rest[0];
                var port = rest.Length > 1 && int.TryParse(rest[1], out var p) ? p : 23;
                var target = $"{host}:{port}";

                var filter = Ctx.Filter.Check(host);
                if (!filter.Allowed)
                {
                    Ctx.Logger.Log(ip, user, "Telnet", target, "BLOCK: " + filter.Reason, 0);
                    await Say(stream, $"Erişim engellendi: {filter.Reason}\r\n");
                    return;
                }
                if (!Ctx.Connections.CanConnect(auth.Account, user))
                {
                    Ctx.Logger.Log(ip, user, "Telnet", target, "REJECT: Kullanıcı bağlantı limiti", 0);
                    await Say(stream, "Bağlantı limiti aşıldı\r\n");
                    return;
                }

                conn = Ctx.Connections.Register(ip, null, user, "Telnet", target);
                Ctx.Logger.Log(ip, user, "Telnet", target, "CONNECT", 0);

                using var remote = await StreamRelay.ConnectAsync(host, port, Ctx.Settings.ParentProxy, Ctx.Settings.Production, ct);
                await Say(stream, $"{target} adresine bağlanıldı\r\n");
                var remoteStream = new NetworkStream(remote, ownsSocket: true);
                var owner = user ?? ip;
                Ctx.Bandwidth.SetLimit(owner, Ctx.Bandwidth.GetLimitKbps(auth.Account));
                await StreamRelay.RelayAsync(stream, remoteStream,
                    (s, r) => Ctx.Connections.Traffic(conn!.Id, s, r),
                    Ctx.Bandwidth, owner, Ctx.Settings.Production, ct);
            }
        }
        catch (Exception ex)
        {
            Ctx.Logger.Log(ip, user, "Telnet", "-", "ERR: " + ex.Message, 0);
            try { await Say(client.GetStream(), $"Bağlantı hatası: {ex.Message}\r\n"); } catch { /* ignored */ }
        }
        finally
        {
            if (conn != null) Ctx.Connections.Remove(conn.Id);
        }
    }

    private static Task Say(Stream s, string text) => s.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();

    /// <summary>Bayt bayt satır okur (röleye taşmadan); telnet IAC komutlarını atlar.</summary>
    private static async Task<string?> ReadLine(Stream s, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 1024)
        {
            if (await s.ReadAsync(one, ct) == 0) return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
            if (one[0] == 0xFF)
            {
                await s.ReadExactlyAsync(one, ct);
                if (one[0] >= 251 && one[0] <= 254) await s.ReadExactlyAsync(one, ct);
                continue;
            }
            if (one[0] == '\n') break;
            if (one[0] != '\r' && one[0] != 0) bytes.Add(one[0]);
        }
        return Encoding.UTF8.GetString(bytes.ToArray()).Trim();
    }
}
