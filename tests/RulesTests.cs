using System.IO.Compression;
using System.Text.Json;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;
using Xunit;
using static GalvoVel.Tests.TestRun;

namespace GalvoVel.Tests;

public class RulesTests
{
    private static Task<AuthResult> Auth(ProxySettings s, string ip, string? user, string? pass, string proto = "HTTP", string? mac = null) =>
        new AuthService(s, new ScheduleService(s)).AuthenticateAsync(ip, mac, user, pass, proto);

    [Fact]
    public async Task Auth_rules_for_ranges_macs_accounts_and_schedules()
    {
        var ranges = Settings(s => { s.AuthMode = AuthMode.IpAddress; s.AllowedIpRanges.AddRange(new[] { "192.168.5.7", "10.0.0.0/8", "172.16.0.0/12" }); });
        Assert.True((await Auth(ranges, "10.200.3.4", null, null)).Success);
        Assert.True((await Auth(ranges, "172.31.255.1", null, null)).Success);
        Assert.True((await Auth(ranges, "192.168.5.7", null, null)).Success);
        Assert.Equal("IP izinli değil", (await Auth(ranges, "172.32.0.1", null, null)).Error);

        var macs = Settings(s => { s.AuthMode = AuthMode.MacAddress; s.AllowedMacAddresses.Add("AA:BB:CC:DD:EE:FF"); });
        Assert.True((await Auth(macs, "10.0.0.1", null, null, mac: "aa-bb-cc-dd-ee-ff")).Success);
        Assert.Equal("MAC izinli değil", (await Auth(macs, "10.0.0.1", null, null, mac: "aa-bb-cc-dd-ee-00")).Error);

        var other = DateTime.Now.AddDays(1).DayOfWeek;
        var accounts = Settings(s =>
        {
            s.AuthMode = AuthMode.UserPassword;
            s.Accounts.Add(Account("ali", "p"));
            s.Accounts.Add(Account("old", "p", a => a.ExpiresAt = DateTime.Now.AddDays(-1)));
            s.Accounts.Add(Account("temp", "p", a => a.AutoDisableAt = DateTime.Now.AddMinutes(-1)));
            s.Accounts.Add(Account("web", "p", a => a.AllowedProtocols.Add("HTTP")));
            s.Accounts.Add(Account("night", "p", a => a.AllowedSchedule.Add(new TimeSlot { Day = other, StartHour = 0, EndHour = 23, EndMinute = 59 })));
        });
        Assert.Equal("ali", (await Auth(accounts, "127.0.0.1", "ALI", "p")).Username);
        Assert.Equal("Geçersiz kullanıcı/şifre", (await Auth(accounts, "127.0.0.1", "ali", "wrong")).Error);
        Assert.Equal("Kimlik bilgisi gerekli", (await Auth(accounts, "127.0.0.1", null, null)).Error);
        Assert.Equal("Hesap süresi dolmuş", (await Auth(accounts, "127.0.0.1", "old", "p")).Error);
        Assert.Equal("Hesap otomatik devre dışı", (await Auth(accounts, "127.0.0.1", "temp", "p")).Error);
        Assert.Equal("Geçersiz kullanıcı/şifre", (await Auth(accounts, "127.0.0.1", "temp", "p")).Error);
        Assert.True((await Auth(accounts, "127.0.0.1", "web", "p", "HTTP")).Success);
        Assert.Equal("Protokol SOCKS5 izinli değil", (await Auth(accounts, "127.0.0.1", "web", "p", "SOCKS5")).Error);
        Assert.Equal("Hesap zaman çizelgesi dışında", (await Auth(accounts, "127.0.0.1", "night", "p")).Error);

        var closed = Settings(s =>
        {
            s.AuthMode = AuthMode.IpAddress;
            s.Schedule.Enabled = true;
            s.Schedule.GlobalSchedule.Add(new TimeSlot { Day = other, EndHour = 23, EndMinute = 59 });
        });
        Assert.Equal("Genel zaman çizelgesi dışında", (await Auth(closed, "127.0.0.1", null, null)).Error);
    }

    [Fact]
    public void Web_filter_black_list_white_list_and_extensions()
    {
        var black = new WebFilter(Settings(s => { s.WebFilter.Enabled = true; s.WebFilter.Domains.Add("*.ads.test"); s.WebFilter.Domains.Add("bad.test"); s.WebFilter.BlockedExtensions.Add(".exe"); }));
        Assert.False(black.Check("x.ads.test").Allowed);
        Assert.False(black.Check("ads.test").Allowed);
        Assert.False(black.Check("WWW.Bad.Test").Allowed);
        Assert.True(black.Check("notbad.test").Allowed);
        Assert.Equal("Uzantı engellendi: .exe", black.Check("good.test", "/setup.EXE").Reason);

        var white = new WebFilter(Settings(s => { s.WebFilter.Enabled = true; s.WebFilter.Mode = WebFilterMode.WhitelistOnly; s.WebFilter.Domains.Add("corp.test"); }));
        Assert.True(white.Check("intranet.corp.test").Allowed);
        Assert.Equal("Site izin listesinde değil", white.Check("other.test").Reason);
    }

    [Fact]
    public void Log_archiver_zips_files_past_retention_and_keeps_recent_ones()
    {
        var s = Settings(x => x.Kvkk.RetentionDays = 30);
        Directory.CreateDirectory(s.Logging.Directory);
        var old = Path.Combine(s.Logging.Directory, "access_20200101.log");
        var recent = Path.Combine(s.Logging.Directory, "access_today.log");
        File.WriteAllText(old, "old line");
        File.WriteAllText(recent, "new line");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));

        LogArchiver.RunMaintenance(s);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        using var zip = ZipFile.OpenRead(Path.Combine(s.Kvkk.ArchiveDirectory, "access_20200101.log.zip"));
        using var reader = new StreamReader(zip.GetEntry("access_20200101.log")!.Open());
        Assert.Equal("old line", reader.ReadToEnd());
    }

    [Fact]
    public void Config_store_defaults_when_missing_reads_the_file_and_throws_when_broken()
    {
        File.Delete(ConfigStore.SettingsFile);
        var defaults = ConfigStore.Load();
        Assert.Equal((8080, 1080, 1081), (defaults.Ports.Http, defaults.Ports.Socks4, defaults.Ports.Socks5));
        Assert.False(defaults.Ports.FtpEnabled);
        try
        {
            File.WriteAllText(ConfigStore.SettingsFile, "{ \"AuthMode\": \"UserPassword\", \"Ports\": { \"Http\": 3128 } }");
            var loaded = ConfigStore.Load();
            Assert.Equal((AuthMode.UserPassword, 3128, 1080), (loaded.AuthMode, loaded.Ports.Http, loaded.Ports.Socks4));
            File.WriteAllText(ConfigStore.SettingsFile, "{ \"Ports\": ");
            Assert.ThrowsAny<JsonException>(ConfigStore.Load);
        }
        finally { File.Delete(ConfigStore.SettingsFile); }
    }

    [Fact]
    public async Task Health_monitor_restarts_when_an_enabled_port_is_not_listening()
    {
        var s = Settings(x => { x.Ports.Socks4Enabled = x.Ports.Socks5Enabled = false; x.Production.HealthCheckIntervalSeconds = 10; });
        var restarted = new TaskCompletionSource<HealthStatus>();
        HealthStatus? last = null;
        var monitor = new HealthMonitor(() => s, () => true, () => restarted.TrySetResult(last!), () => new AuditLogger(s));
        monitor.StatusChanged += st => last = st;
        monitor.Start();
        try
        {
            var status = await restarted.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.False(status.IsHealthy);
            Assert.Equal($"HTTP port {s.Ports.Http} dinlemiyor", status.Message);
        }
        finally { monitor.Stop(); }
    }

    [Fact]
    public async Task Connection_list_and_cache_eviction_hold_while_other_clients_come_and_go()
    {
        var s = Settings(x => x.Cache.MaxSizeMb = 0);
        var (connections, cache) = (new ConnectionManager(s), new HttpCache(s));
        var end = DateTime.UtcNow.AddSeconds(1);
        var clients = Enumerable.Range(0, 4).Select(n => Task.Factory.StartNew(() =>
        {
            var open = new Queue<string>();
            for (int i = 0; DateTime.UtcNow < end; i++)
                if (n < 2)
                {
                    open.Enqueue(connections.Register("127.0.0.1", null, "u" + n, "HTTP", null).Id);
                    if (open.Count > 50) connections.Remove(open.Dequeue());
                }
                else cache.Put($"{n}/{i % 50}", new byte[1], "text/plain");
        }, TaskCreationOptions.LongRunning)).ToArray();
        while (DateTime.UtcNow < end) connections.Active();
        await Task.WhenAll(clients);
    }
}
