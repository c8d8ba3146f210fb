/*
 * Runs a background loop that, at the configured interval, checks that each enabled proxy port is
 * listening. It publishes the result through LastStatus and StatusChanged and calls the restart
 * callback when a check fails. A restart happens only while the proxy is running, only when
 * AutoRestartOnFailure is set, and only while fewer than MaxAutoRestartsPerHour restarts fall
 * within the last hour. Each round also runs LogArchiver maintenance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class HealthStatus
{
    public bool IsHealthy { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime CheckedAt { get; set; } = DateTime.Now;
    public int RestartCountLastHour { get; set; }
}

public class HealthMonitor
{
    private readonly Func<ProxySettings> _getSettings;
    private readonly Func<bool> _isRunning;
    private readonly Action _restart;
    private readonly Func<AuditLogger> _getAudit;
    private readonly Queue<DateTime> _restarts = new();
    private CancellationTokenSource? _cts;

    public event Action<HealthStatus>? StatusChanged;
    public HealthStatus LastStatus { get; private set; } = new();

    public HealthMonitor(Func<ProxySettings> getSettings, Func<bool> isRunning,
        Action restart, Func<AuditLogger> getAudit)
    {
        _getSettings = getSettings;
        _isRunning = isRunning;
        _restart = restart;
        _getAudit = getAudit;
    }

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = Loop(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var s = _getSettings();
            // Settings are read before the wait, so a change made during the wait takes effect one
            // round later. The interval is never shorter than 10 seconds.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, s.Production.HealthCheckIntervalSeconds)), ct);

            // A disabled check also skips log maintenance, because continue jumps past it.
            if (!s.Production.HealthCheckEnabled)
                continue;

            var status = Check(s);
            LastStatus = status;
            StatusChanged?.Invoke(status);

            if (!status.IsHealthy && s.Production.AutoRestartOnFailure && _isRunning())
            {
                if (CanRestart(s))
                {
                    _getAudit().LogSystem("HEALTH", "AUTO_RESTART", status.Message);
                    // Recording the restart in UTC keeps the one-hour window independent of local
                    // clock changes.
                    _restarts.Enqueue(DateTime.UtcNow);
                    _restart();
                }
            }

            LogArchiver.RunMaintenance(s);
        }
    }

    private HealthStatus Check(ProxySettings s)
    {
        // A stopped proxy counts as healthy, so no restart is attempted. The first enabled port
        // that is not listening makes the result unhealthy.
        if (!_isRunning())
            return new HealthStatus { IsHealthy = true, Message = "Proxy durdurulmuş" };

        foreach (var (name, port) in GetActivePorts(s))
        {
            if (!PortChecker.IsPortListening(port))
                return new HealthStatus { IsHealthy = false, Message = $"{name} port {port} dinlemiyor" };
        }
        // The restart count is filled in only on a healthy result.
        return new HealthStatus { IsHealthy = true, Message = "Sağlıklı", RestartCountLastHour = CountRestarts() };
    }

    private bool CanRestart(ProxySettings s)
    {
        PruneRestarts();
        return _restarts.Count < s.Production.MaxAutoRestartsPerHour;
    }

    private int CountRestarts()
    {
        PruneRestarts();
        return _restarts.Count;
    }

    /// <summary>
    /// Drops timestamps older than one hour from the front. They are enqueued in time order, so the
    /// oldest are always at the front.
    /// </summary>
    private void PruneRestarts()
    {
        var cutoff = DateTime.UtcNow.AddHours(-1);
        while (_restarts.Count > 0 && _restarts.Peek() < cutoff)
            _restarts.Dequeue();
    }

    private static List<(string, int)> GetActivePorts(ProxySettings s)
    {
        var p = s.Ports;
        var list = new List<(string, int)>();
        if (p.HttpEnabled) list.Add(("HTTP", p.Http));
        if (p.Socks4Enabled) list.Add(("SOCKS4", p.Socks4));
        if (p.Socks5Enabled) list.Add(("SOCKS5", p.Socks5));
        return list;
    }
}
