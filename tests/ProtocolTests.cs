using System.Text;
using GalvoVel.Core.Models;
using Xunit;
using static GalvoVel.Tests.TestRun;

namespace GalvoVel.Tests;

public class ProtocolTests
{
    private static byte[] Socks4Request(int port, byte[] ip, string user, string? host = null) =>
        new byte[] { 4, 1, (byte)(port >> 8), (byte)port }.Concat(ip).Concat(Encoding.ASCII.GetBytes(user)).Append((byte)0)
            .Concat(host == null ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(host).Append((byte)0)).ToArray();

    /// <summary>Mail and NNTP relays start after the CONNECT line has been read: wait for their RELAY entry.</summary>
    private static async Task Relaying(GalvoVel.Core.ProxyHost host)
    {
        for (int i = 0; i < 100 && !host.Context.Logger.Recent().Any(e => e.Action == "RELAY"); i++) await Task.Delay(50);
        await Task.Delay(200);
    }

    [Fact]
    public async Task Socks4_and_Socks4a_relay_to_echo_server()
    {
        using var host = Start(Settings());
        using (var c = new Client(host.Context.Settings.Ports.Socks4))
        {
            await c.Send(Socks4Request(EchoServer.Port, new byte[] { 127, 0, 0, 1 }, "u"));
            Assert.Equal(90, (await c.ReadBytes(8))[1]);
            await Echoes(c);
        }
        using (var c = new Client(host.Context.Settings.Ports.Socks4))
        {
            await c.Send(Socks4Request(EchoServer.Port, new byte[] { 0, 0, 0, 1 }, "u", "localhost"));
            Assert.Equal(90, (await c.ReadBytes(8))[1]);
            await Echoes(c);
        }
    }

    [Fact]
    public async Task Socks5_without_auth_relays_by_ipv4_and_domain()
    {
        using var host = Start(Settings());
        using (var c = await Socks5(host.Context.Settings.Ports.Socks5)) await Echoes(c);
        using (var c = await Socks5(host.Context.Settings.Ports.Socks5, host: "localhost")) await Echoes(c);
    }

    [Fact]
    public async Task Socks5_user_password_relays_right_account_and_refuses_wrong_password()
    {
        using var host = Start(Settings(s => { s.AuthMode = AuthMode.UserPassword; s.Accounts.Add(Account("ali", "s3cret")); }));
        using (var c = await Socks5(host.Context.Settings.Ports.Socks5, "ali", "s3cret")) await Echoes(c);
        using (await Socks5(host.Context.Settings.Ports.Socks5, "ali", "wrong", expectReply: 1)) { }
        Assert.Contains(host.Context.Logger.Recent(), e => e.Action == "REJECT: Geçersiz kullanıcı/şifre");
    }

    [Fact]
    public async Task Http_get_reaches_origin_then_is_answered_from_cache_and_post_forwards_body()
    {
        var origin = Server.Http();
        using var host = Start(Settings());
        var port = host.Context.Settings.Ports.Http;
        using (var c = new Client(port))
        {
            await c.Send($"GET http://127.0.0.1:{origin.Port}/page HTTP/1.1\r\nHost: 127.0.0.1:{origin.Port}\r\n\r\n");
            Assert.EndsWith("GET /page ", await c.ReadUntil("until the proxy closes"));
        }
        using (var c = new Client(port))
        {
            await c.Send($"GET /page HTTP/1.1\r\nHost: 127.0.0.1:{origin.Port}\r\n\r\n");
            var answer = await c.ReadUntil("GET /page ");
            Assert.Contains("Content-Type: text/x-test", answer);
        }
        Assert.Equal(1, origin.Hits);
        Assert.Equal(1, host.GetStats().CacheHits);
        using (var c = new Client(port))
        {
            await c.Send($"POST /form HTTP/1.1\r\nHost: 127.0.0.1:{origin.Port}\r\nContent-Length: 5\r\n\r\na=b&c");
            Assert.EndsWith("POST /form a=b&c", await c.ReadUntil("a=b&c"));
        }
    }

    [Fact]
    public async Task Http_asks_for_credentials_then_lets_the_account_through()
    {
        var origin = Server.Http();
        using var host = Start(Settings(s => { s.AuthMode = AuthMode.UserPassword; s.Accounts.Add(Account("ali", "s3cret")); }));
        var request = $"GET http://127.0.0.1:{origin.Port}/x HTTP/1.1\r\nHost: 127.0.0.1\r\n";
        using (var c = new Client(host.Context.Settings.Ports.Http))
        {
            await c.Send(request + "\r\n");
            var answer = await c.ReadUntil("\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 407", answer);
            Assert.Contains("Proxy-Authenticate: Basic realm=\"GalvoVel\"", answer);
        }
        using (var c = new Client(host.Context.Settings.Ports.Http))
        {
            await c.Send(request + "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ali:s3cret")) + "\r\n\r\n");
            Assert.StartsWith("HTTP/1.0 200", await c.ReadUntil("GET /x "));
        }
    }

    [Fact]
    public async Task Http_refuses_a_filtered_host_with_403()
    {
        using var host = Start(Settings(s => { s.WebFilter.Enabled = true; s.WebFilter.Domains.Add("blocked.test"); }));
        using var c = new Client(host.Context.Settings.Ports.Http);
        await c.Send("GET http://www.blocked.test/ HTTP/1.1\r\nHost: www.blocked.test\r\n\r\n");
        var answer = await c.ReadUntil("kara listede");
        Assert.StartsWith("HTTP/1.1 403", answer);
    }

    [Fact]
    public async Task Http_connect_tunnels_bytes_both_ways()
    {
        using var host = Start(Settings());
        using var c = new Client(host.Context.Settings.Ports.Http);
        await c.Send($"CONNECT 127.0.0.1:{EchoServer.Port} HTTP/1.1\r\nHost: 127.0.0.1:{EchoServer.Port}\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 200", await c.ReadUntil("\r\n\r\n"));
        await Echoes(c, "tunnel");
    }

    [Fact]
    public async Task Parent_proxy_carries_outgoing_connections()
    {
        using var parent = Start(Settings());
        using var child = Start(Settings(s =>
        {
            s.ParentProxy.Enabled = true;
            s.ParentProxy.Host = "127.0.0.1";
            s.ParentProxy.Port = parent.Context.Settings.Ports.Http;
        }));
        using var c = new Client(child.Context.Settings.Ports.Socks4);
        await c.Send(Socks4Request(EchoServer.Port, new byte[] { 127, 0, 0, 1 }, ""));
        Assert.Equal(90, (await c.ReadBytes(8))[1]);
        await Echoes(c);
        Assert.Contains(parent.Context.Logger.Recent(), e => e.Target == $"127.0.0.1:{EchoServer.Port}" && e.Action == "CONNECT");
    }

    [Fact]
    public async Task Ftp_user_at_host_logs_in_and_list_is_logged()
    {
        using var host = Start(Settings());
        using var c = new Client(host.Context.Settings.Ports.Ftp);
        Assert.StartsWith("220", await c.ReadUntil("\r\n"));
        await c.Send("USER bob@ftp.test\r\n");
        Assert.StartsWith("331", await c.ReadUntil("\r\n"));
        await c.Send("PASS x\r\n");
        Assert.StartsWith("230", await c.ReadUntil("\r\n"));
        await c.Send("LIST\r\n");
        Assert.StartsWith("425", await c.ReadUntil("\r\n"));
        Assert.Contains(host.Context.Logger.Recent(), e => e.Protocol == "FTP" && e.Target == "ftp.test LIST" && e.Username == "bob");
    }

    [Fact]
    public async Task Smtp_connect_relays_to_host_and_port()
    {
        using var host = Start(Settings());
        using var c = new Client(host.Context.Settings.Ports.Smtp);
        Assert.StartsWith("220 GalvoVel SMTP", await c.ReadUntil("\r\n"));
        await c.Send($"CONNECT 127.0.0.1 {EchoServer.Port}\r\n");
        await Relaying(host);
        await Echoes(c, "EHLO relay");
    }

    [Fact]
    public async Task Nntp_connect_relays_and_needs_authinfo_when_users_are_required()
    {
        using (var host = Start(Settings()))
        using (var c = new Client(host.Context.Settings.Ports.Nntp))
        {
            await c.ReadUntil("\r\n");
            await c.Send($"CONNECT 127.0.0.1 {EchoServer.Port}\r\n");
            await Relaying(host);
            await Echoes(c, "GROUP test");
        }
        using (var host = Start(Settings(s => { s.AuthMode = AuthMode.UserPassword; s.Accounts.Add(Account("ali", "s3cret")); })))
        using (var c = new Client(host.Context.Settings.Ports.Nntp))
        {
            await c.ReadUntil("\r\n");
            await c.Send($"CONNECT 127.0.0.1 {EchoServer.Port}\r\n");
            Assert.StartsWith("480", await c.ReadUntil("\r\n"));
            Assert.DoesNotContain(host.Context.Logger.Recent(), e => e.Action == "RELAY");
        }
    }

    [Fact]
    public async Task Telnet_asks_login_and_target_then_relays()
    {
        using var host = Start(Settings(s => { s.AuthMode = AuthMode.UserPassword; s.Accounts.Add(Account("ali", "s3cret")); }));
        using var c = new Client(host.Context.Settings.Ports.Telnet);
        await c.ReadUntil("Kullanıcı adı: ");
        await c.Send("ali\r\n");
        await c.ReadUntil("Şifre: ");
        await c.Send("s3cret\r\n");
        await c.ReadUntil("Hedef (host [port]): ");
        await c.Send($"127.0.0.1 {EchoServer.Port}\r\n");
        Assert.Contains("bağlanıldı", await c.ReadUntil("bağlanıldı\r\n"));
        await Echoes(c, "login: ");
    }
}
