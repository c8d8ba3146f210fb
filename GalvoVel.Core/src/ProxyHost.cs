/*
 * Wraps ProxyEngine together with the health, compliance and heartbeat monitors, so callers start,
 * stop and restart them as one unit under a single lock. Start first tears down any previous
 * instance and builds a fresh engine from the stored settings. It forwards the engine's stats and
 * access-log events to the host's own events and then starts the monitors. The health monitor
 * receives callbacks instead of objects, so it reads the latest settings and engine when it runs
 * and can trigger RestartInternal. UpdateSettings only replaces the stored settings, which take
 * effect on the next Start or restart.
 */
using GalvoVel.Core.Infrastructure;
using GalvoVel.Core.Models;
using GalvoVel.Core.Services;

namespace GalvoVel.Core;

/// <summary>
/// UI ile motor arasındaki soyutlama (UI thread'den arka planda çalışan motoru
/// yönetir). HealthMonitor + AccessLogger + audit + compliance + heartbeat.
/// </summary>
public class ProxyHost : IDisposable
{
    private ProxyEngine _engine;
    private HealthMonitor _health;
    private ComplianceMonitor _compliance;
    private HeartbeatWriter _heartbeat;
    private ProxySettings _settings;

    public ProxyContext Context => _engine?.Context;
    public bool IsRunning => _engine?.IsRunning ?? false;

    public event Action<ServerStats> StatsUpdated;
    public event Action<AccessLogEntry> LogEntry;
    public event Action<HealthStatus> HealthChanged;
    public event Action<ComplianceViolation> ComplianceFailed;

    public ProxyHost(ProxySettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Serialises Start, Stop and RestartInternal, so one thread cannot replace the engine while
    /// another is tearing it down.
    /// </summary>
    private readonly object _lock = new();

    public void Start()
    {
        lock (_lock)
        {
            StopInternal();
            _engine = new ProxyEngine(_settings);
            _engine.StatsUpdated += s => StatsUpdated?.Invoke(s);
            _engine.Context.Logger.EntryAdded += e => LogEntry?.Invoke(e);
            // If this throws, for example on a port conflict, none of the monitors below are
            // created.
            _engine.Start();
            NetworkStackTuner.Apply(_settings.Production);
            // A MaxTotalConnections of zero or less is recorded as "unlimited".
            _engine.Context.Audit.LogSystem("SYSTEM", "PROXY_STARTED", $"MaxConn={(_settings.Production.MaxTotalConnections <= 0 ? "unlimited" : _settings.Production.MaxTotalConnections.ToString())}");

            // Health monitor
            _health = new HealthMonitor(
                () => _settings,
                () => _engine?.IsRunning ?? false,
                () => RestartInternal(),
                () => _engine.Context.Audit);
            _health.StatusChanged += s => HealthChanged?.Invoke(s);
            _health.Start();

            // KVKK compliance monitor
            _compliance = new ComplianceMonitor(() => _settings);
            _compliance.Violation += OnComplianceViolation;
            _compliance.Start();

            LogArchiver.RunMaintenance(_settings);

            _heartbeat = new HeartbeatWriter();
            _heartbeat.Start();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Logged before StopInternal because the audit logger belongs to the engine's context,
            // which is discarded afterwards.
            _engine?.Context.Audit.LogSystem("SYSTEM", "PROXY_STOPPED", "");
            StopInternal();
        }
    }

    public void UpdateSettings(ProxySettings settings) => _settings = settings;

    public ServerStats GetStats() => _engine?.GetStats() ?? new ServerStats();

    /// <summary>
    /// Rebuilds only the engine, from the settings current at restart time, and leaves the monitors
    /// running; does nothing once Stop has cleared _engine.
    /// </summary>
    private void RestartInternal()
    {
        lock (_lock)
        {
            if (_engine == null) return;
            var saved = _settings;
            _engine.Stop();
            _engine = new ProxyEngine(saved);
            _engine.StatsUpdated += st => StatsUpdated?.Invoke(st);
            _engine.Context.Logger.EntryAdded += e => LogEntry?.Invoke(e);
            _engine.Start();
        }
    }

    private void OnComplianceViolation(ComplianceViolation violation)
    {
        // Audit failures are swallowed so ComplianceFailed is still raised.
        try
        {
            _engine?.Context.Audit.LogSystem("COMPLIANCE",
                violation.Kind.ToString().ToUpperInvariant(), violation.Message);
        }
        catch { }
        ComplianceFailed?.Invoke(violation);
    }

    private void StopInternal()
    {
        // Monitors stop before the engine, and each field is nulled so a repeated Stop does
        // nothing.
        _compliance?.Stop();
        _compliance = null;
        _heartbeat?.Stop();
        _heartbeat = null;
        _health?.Stop();
        _health = null;
        _engine?.Stop();
        _engine = null;
    }

    public void Dispose() => Stop();
}
