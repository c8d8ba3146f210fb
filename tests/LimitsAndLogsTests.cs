using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using Xunit;
using static GalvoVel.Tests.TestRun;

namespace GalvoVel.Tests;

public class LimitsAndLogsTests
{
    private static ProxySettings UserSettings(Action<ProxySettings>? edit = null) => Settings(s =>
    {
        s.AuthMode = AuthMode.UserPassword;
        s.Accounts.Add(Account("ali", "s3cret", a => a.BandwidthKbps = 400));
        s.Accounts.Add(Account("veli", "x"));
        edit?.Invoke(s);
    });

    [Fact]
    public async Task Account_bandwidth_limit_slows_the_relay()
    {
        using var host = Start(UserSettings());
        var data = new string('x', 48 * 1024);
        async Task<double> Transfer(string user, string pass)
        {
            using (var c = await Socks5(host.Context.Settings.Ports.Socks5, user, pass))
            {
                var watch = Stopwatch.StartNew();
                await c.Send(data);
                await c.ReadBytes(data.Length);
                return watch.Elapsed.TotalMilliseconds;
            }
        }
        var unlimited = await Transfer("veli", "x");
        var limited = await Transfer("ali", "s3cret");
        Assert.True(limited > 500 && limited > unlimited * 5, $"limited {limited} ms, unlimited {unlimited} ms");
    }

    [Fact]
    public async Task Second_connection_of_a_user_over_the_per_user_limit_is_refused()
    {
        using var host = Start(UserSettings(s => s.MaxConnectionsPerUser = 1));
        using var first = await Socks5(host.Context.Settings.Ports.Socks5, "veli", "x");
        using (await Socks5(host.Context.Settings.Ports.Socks5, "veli", "x", expectReply: 2)) { }
        await Echoes(first, "still");
    }

    [Fact]
    public async Task Max_total_connections_refuses_one_more_client()
    {
        using var host = Start(Settings(s => s.Production.MaxTotalConnections = 1));
        using var first = new Client(host.Context.Settings.Ports.Socks5);
        await Task.Delay(200);
        using var second = new Client(host.Context.Settings.Ports.Socks5);
        Assert.Equal("", await second.ReadUntil("never"));
        Assert.Contains(host.Context.Logger.Recent(), e => e.Action == "REJECT: Sunucu bağlantı limiti");
    }

    [Fact]
    public void Start_is_refused_on_a_port_in_use_with_the_port_in_the_message()
    {
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        try
        {
            var port = ((IPEndPoint)taken.LocalEndpoint).Port;
            var host = new GalvoVel.Core.ProxyHost(Settings(s => s.Ports.Socks4 = port));
            var ex = Assert.Throws<InvalidOperationException>(host.Start);
            Assert.Contains("başka bir program tarafından kullanılıyor", ex.Message);
            Assert.Contains($"SOCKS4: port {port}", ex.Message);
            Assert.False(host.IsRunning);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task Access_log_file_and_masked_audit_record_are_written()
    {
        var origin = Server.Http();
        var settings = UserSettings();
        using (var host = Start(settings))
        using (var c = new Client(settings.Ports.Http))
        {
            await c.Send($"GET http://127.0.0.1:{origin.Port}/secret/path HTTP/1.1\r\nProxy-Authorization: Basic {Convert.ToBase64String(Encoding.ASCII.GetBytes("veli:x"))}\r\n\r\n");
            await c.ReadUntil("/secret/path ");
        }
        var line = File.ReadAllLines(Directory.GetFiles(settings.Logging.Directory, "access_*.log").Single()).Last();
        Assert.EndsWith($"\tveli\tHTTP\thttp://127.0.0.1:{origin.Port}/secret/path\tGET\t{line.Split('\t').Last()}", line);
        var audit = File.ReadAllText(Directory.GetFiles(settings.Kvkk.AuditDirectory, "audit_*.jsonl").Single());
        Assert.Contains("\"Target\":\"127.0.0.1\"", audit);
        Assert.Contains("\"UserRef\":\"sha256:", audit);
        Assert.DoesNotContain("veli", audit);
        Assert.DoesNotContain("secret", audit);
    }

    [Fact]
    public async Task Heartbeat_file_is_written_while_the_host_runs()
    {
        AppPaths.EnsureCreated();
        File.Delete(HeartbeatWriter.HeartbeatFile);
        using var host = Start(Settings());
        // Other tests' hosts write the same file: wait for a whole, readable beat.
        var beat = DateTime.MinValue;
        for (int i = 0; i < 50 && !(File.Exists(HeartbeatWriter.HeartbeatFile) && DateTime.TryParse(File.ReadAllText(HeartbeatWriter.HeartbeatFile), out beat)); i++)
            await Task.Delay(100);
        Assert.InRange(DateTime.UtcNow - beat.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromSeconds(15));
    }
}
