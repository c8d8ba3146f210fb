/*
 * Builds one instance of each proxy service around a single ProxySettings object, so they all see
 * the same settings. The ScheduleService is created only to be handed to AuthService. The audit
 * logger is created before the access logger, which receives it.
 */
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class ProxyContext
{
    public ProxySettings Settings { get; }
    public AuthService Auth { get; }
    public AccessLogger Logger { get; }
    public AuditLogger Audit { get; }
    public ConnectionManager Connections { get; }
    public BandwidthLimiter Bandwidth { get; }
    public WebFilter Filter { get; }
    public HttpCache Cache { get; }

    public ProxyContext(ProxySettings settings)
    {
        Settings = settings;
        var schedule = new ScheduleService(settings);
        Auth = new AuthService(settings, schedule);
        Audit = new AuditLogger(settings);
        Logger = new AccessLogger(settings, Audit);
        Connections = new ConnectionManager(settings);
        Bandwidth = new BandwidthLimiter(settings);
        Filter = new WebFilter(settings);
        Cache = new HttpCache(settings);
    }
}
