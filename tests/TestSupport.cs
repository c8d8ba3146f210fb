using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using GalvoVel.Core;
using GalvoVel.Core.Models;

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
                Pop3Enabled = false, ImapEnabled = false, Nntp = FreePort(), NntpEnabled = true,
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
