using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using GalvoVel.Core;
using GalvoVel.Core.Models;
using Xunit;

namespace GalvoVel.Tests;

/// <summary>Test run: its own working folder (DataRoot) and the vendor API on loopback.</summary>
public static class TestRun
{
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("galvovel-run").FullName);
        Environment.SetEnvironmentVariable("GALVOVEL_API_URL", FakeVendor.Url);
    }

    public static readonly Server EchoServer = Server.Echo();

    /// <summary>A SOCKS5 client connected to the echo server (reply checked), with user/password when given.</summary>
    public static async Task<Client> Socks5(int proxyPort, string? user = null, string? pass = null, string host = "127.0.0.1", byte expectReply = 0)
    {
        var c = new Client(proxyPort);
        await c.Send(new byte[] { 5, 1, (byte)(user == null ? 0 : 2) });
        Assert.Equal(user == null ? 0 : 2, (await c.ReadBytes(2))[1]);
        if (user != null)
        {
            await c.Send(new byte[] { 1, (byte)user.Length }.Concat(Encoding.ASCII.GetBytes(user)).Append((byte)pass!.Length).Concat(Encoding.ASCII.GetBytes(pass)).ToArray());
            var status = (await c.ReadBytes(2))[1];
            if (status != 0) { Assert.Equal(expectReply, status); return c; }
        }
        var addr = host == "127.0.0.1" ? new byte[] { 1, 127, 0, 0, 1 } : new byte[] { 3, (byte)host.Length }.Concat(Encoding.ASCII.GetBytes(host)).ToArray();
        await c.Send(new byte[] { 5, 1, 0 }.Concat(addr).Concat(new[] { (byte)(EchoServer.Port >> 8), (byte)EchoServer.Port }).ToArray());
        Assert.Equal(expectReply, (await c.ReadBytes(10))[1]);
        return c;
    }

    public static async Task Echoes(Client c, string text = "ping")
    {
        await c.Send(text);
        Assert.Equal(text, await c.ReadUntil(text));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Settings on free loopback ports, every listener on, logs in a temporary folder.</summary>
    public static ProxySettings Settings(Action<ProxySettings>? edit = null)
    {
        var dir = Directory.CreateTempSubdirectory("galvovel").FullName;
        var s = new ProxySettings
        {
            Ports = new ServicePorts
            {
                Http = FreePort(), Socks4 = FreePort(), Socks5 = FreePort(), Ftp = FreePort(), FtpEnabled = true,
                Telnet = FreePort(), TelnetEnabled = true, Smtp = FreePort(), SmtpEnabled = true,
                Nntp = FreePort(), NntpEnabled = true,
            },
        };
        s.Logging.Directory = Path.Combine(dir, "access");
        s.Kvkk.AuditDirectory = Path.Combine(dir, "audit");
        s.Kvkk.ArchiveDirectory = Path.Combine(dir, "archive");
        edit?.Invoke(s);
        return s;
    }

    public static ProxyHost Start(ProxySettings settings)
    {
        var host = new ProxyHost(settings);
        host.Start();
        return host;
    }

    public static ProxyAccount Account(string user, string pass, Action<ProxyAccount>? edit = null)
    {
        var a = new ProxyAccount { Username = user, Password = pass };
        edit?.Invoke(a);
        return a;
    }

    /// <summary>A loopback server: echo, or a one-shot HTTP origin that answers "METHOD PATH BODY".</summary>
    public sealed class Server
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Hits;

        private Server(Func<NetworkStream, Task> handle)
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var c = await _listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref Hits);
                    _ = Task.Run(async () => { using (c) { try { await handle(c.GetStream()); } catch { } } });
                }
            });
        }

        public static Server Echo() => new(s => s.CopyToAsync(s));

        public static Server Http() => new(async s =>
        {
            var c = new Client(s);
            var head = await c.ReadUntil("\r\n\r\n");
            var first = head.Split("\r\n")[0].Split(' ');
            var len = head.Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Length:"))?[15..].Trim();
            var body = len == null ? "" : Encoding.ASCII.GetString(await c.ReadBytes(int.Parse(len)));
            var answer = $"{first[0]} {first[1]} {body}";
            await c.Send($"HTTP/1.0 200 OK\r\nContent-Type: text/x-test\r\nContent-Length: {answer.Length}\r\n\r\n{answer}");
        });
    }

    /// <summary>A test client over a socket, with a 10 s limit on every read.</summary>
    public sealed class Client : IDisposable
    {
        private readonly Stream _s;

        public Client(Stream s) => _s = s;
        public Client(int port) : this(new TcpClient("127.0.0.1", port).GetStream()) { }

        public Task Send(string text) => Send(Encoding.UTF8.GetBytes(text));
        public async Task Send(byte[] data) => await _s.WriteAsync(data);

        public async Task<byte[]> ReadBytes(int count)
        {
            var buf = new byte[count];
            using var cts = new CancellationTokenSource(10000);
            await _s.ReadExactlyAsync(buf, cts.Token);
            return buf;
        }

        /// <summary>Reads until the text has arrived (or the peer closed); returns what came.</summary>
        public async Task<string> ReadUntil(string text)
        {
            using var cts = new CancellationTokenSource(10000);
            var got = new MemoryStream();
            var one = new byte[1];
            while (!Encoding.UTF8.GetString(got.ToArray()).Contains(text) && await _s.ReadAsync(one, cts.Token) > 0)
                got.WriteByte(one[0]);
            return Encoding.UTF8.GetString(got.ToArray());
        }

        public void Dispose() => _s.Dispose();
    }
}
