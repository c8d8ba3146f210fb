/*
 * Runs the enabled protocol listeners on one shared ProxyContext and reports combined statistics
 * through the StatsUpdated event. Start checks every planned port for conflicts and refuses to
 * start if any port is taken. It then starts each enabled listener in a fixed order, and if one
 * fails it stops the ones already started and rethrows. Start, Stop, Reload and the context's
 * connection-change event each publish a fresh GetStats snapshot, so subscribers see running
 * state, traffic totals and cache counters without polling.
 */
using System.Text;
using System.Text.Json;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Protocols;
using GalvoVel.Core.Services;

namespace GalvoVel.Core;

/// <summary>
/// Dokuz bağımsız protokol dinleyicisini, paylaşılan ProxyContext üzerinden
/// yönetir.
/// </summary>
public class ProxyEngine
{
    /// <summary>
    /// Reload replaces this; listeners get the context that is current when Start constructs them.
    /// </summary>
    public ProxyContext Context { get; private set; }
    public bool IsRunning { get; private set; }
    public event Action<ServerStats> StatsUpdated;

    private readonly List<ProxyListenerBase> _listeners = new();
    /// <summary>
    /// Null while no listeners are running; Start sets it only after every enabled listener is up,
    /// and Stop clears it.
    /// </summary>
    private DateTime? _startedAt;

    public ProxyEngine(ProxySettings settings)
    {
        Context = new ProxyContext(settings);
        // Bağlantı sayısı değiştiğinde UI bilgilendirilir (olay tabanlı).
        Context.Connections.Changed += () => StatsUpdated?.Invoke(GetStats());
    }

    public void Reload(ProxySettings settings)
    {
        // Stop runs before the swap so the listeners holding the old context are shut down first;
        // the Changed handler must be attached again because it belongs to the context instance.
        Stop();
        Context = new ProxyContext(settings);
        Context.Connections.Changed += () => StatsUpdated?.Invoke(GetStats());
    }

    public void Start()
    {
        if (IsRunning) return;

        var p = Context.Settings.Ports;
        // Every enabled port is checked before any listener opens, so a conflict leaves nothing
        // half-started; e.g. SOCKS5 on 1080 held by process 4321 adds the line "  • SOCKS5: port
        // 1080 (PID: 4321)".
        var conflicts = PortChecker.FindConflicts(GetPlannedPorts(p)
            .Select(x => (x.Protocol, x.Port)));
        if (conflicts.Count > 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Bu portlar başka bir program tarafından kullanılıyor:");
            foreach (var c in conflicts)
            {
                string pid = c.ProcessId.HasValue ? $" (PID: {c.ProcessId})" : "";
                sb.AppendLine($"  • {c.Protocol}: port {c.Port}{pid}");
            }
            sb.AppendLine();
            sb.AppendLine("Çözüm: Eski proxy servisini durdurun veya farklı port seçin.");
            throw new InvalidOperationException(sb.ToString().TrimEnd());
        }

        try
        {
            // Add starts a listener before recording it, so a listener whose Start throws is not
            // in _listeners, and the catch's Stop only stops listeners that really started.
            if (p.HttpEnabled) Add(new HttpProxyServer(Context), p.Http);
            if (p.Socks4Enabled) Add(new Socks4ProxyServer(Context), p.Socks4);
            if (p.Socks5Enabled) Add(new Socks5ProxyServer(Context), p.Socks5);
            if (p.FtpEnabled) Add(new FtpProxyServer(Context), p.Ftp);
            if (p.TelnetEnabled) Add(new TelnetProxyServer(Context), p.Telnet);
            // The three mail listeners share one class and differ by label, greeting banner and
            // the last argument, which matches the standard SMTP, POP3 and IMAP ports.
            if (p.SmtpEnabled) Add(new MailProxyServer(Context, "SMTP", "220 GalvoVel SMTP Ready", 25), p.Smtp);
            if (p.Pop3Enabled) Add(new MailProxyServer(Context, "POP3", "+OK GalvoVel POP3 Ready", 110), p.Pop3);
            if (p.ImapEnabled) Add(new MailProxyServer(Context, "IMAP", "* OK GalvoVel IMAP Ready", 143), p.Imap);
            if (p.NntpEnabled) Add(new NntpProxyServer(Context), p.Nntp);

            // Running state and start time are set only after all enabled listeners have started.
            _startedAt = DateTime.Now;
            IsRunning = true;
            StatsUpdated?.Invoke(GetStats());
        }
        catch
        {
            Stop();
            throw;
        }
    }

    /// <summary>Etkin protokol dinleyicilerinin planlanan portları.</summary>
    private static List<(string Protocol, int Port)> GetPlannedPorts(ServicePorts p)
    {
        var list = new List<(string, int)>();
        if (p.HttpEnabled) list.Add(("HTTP/HTTPS", p.Http));
        if (p.Socks4Enabled) list.Add(("SOCKS4", p.Socks4));
        if (p.Socks5Enabled) list.Add(("SOCKS5", p.Socks5));
        if (p.FtpEnabled) list.Add(("FTP", p.Ftp));
        if (p.TelnetEnabled) list.Add(("Telnet", p.Telnet));
        if (p.SmtpEnabled) list.Add(("SMTP", p.Smtp));
        if (p.Pop3Enabled) list.Add(("POP3", p.Pop3));
        if (p.ImapEnabled) list.Add(("IMAP", p.Imap));
        if (p.NntpEnabled) list.Add(("NNTP", p.Nntp));
        return list;
    }

    private void Add(ProxyListenerBase l, int port)
    {
        l.Start(port);
        _listeners.Add(l);
    }

    public void Stop()
    {
        // With nothing running, the loop is empty and the event still fires with a stopped
        // snapshot.
        foreach (var l in _listeners) l.Stop();
        _listeners.Clear();
        IsRunning = false;
        _startedAt = null;
        StatsUpdated?.Invoke(GetStats());
    }

    public ServerStats GetStats()
    {
        // Traffic totals come from the connection registry and cache counters from the context
        // cache; ProtocolCounts is a new, empty instance here.
        var totals = Context.Connections.Totals();
        return new ServerStats
        {
            IsRunning = IsRunning,
            ActiveConnections = Context.Connections.Count,
            TotalBytesSent = totals.Sent,
            TotalBytesReceived = totals.Received,
            CacheHits = Context.Cache.Hits,
            CacheMisses = Context.Cache.Misses,
            StartedAt = _startedAt,
            ProtocolCounts = new()
        };
    }
}
