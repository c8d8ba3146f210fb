namespace GalvoVel.Core.Models;

public enum AuthMode
{
    None,
    IpAddress,
    MacAddress,
    UserPassword,
    IpAndUserPassword,
    IpAndMac,
    MacAndUserPassword,
    IpMacAndUserPassword
}

public enum WebFilterMode
{
    BlacklistOnly,
    WhitelistOnly
}

/// <summary>settings.json içeriği (ConfigStore okur).</summary>
public class ProxySettings
{
    public AuthMode AuthMode { get; set; } = AuthMode.None;
    public List<string> AllowedIpRanges { get; set; } = new();
    public List<string> AllowedMacAddresses { get; set; } = new();
    public List<ProxyAccount> Accounts { get; set; } = new();
    /// <summary>Hesapta limit yoksa uygulanan bant genişliği (0 = sınırsız).</summary>
    public long DefaultBandwidthKbps { get; set; }
    /// <summary>Hesapta limit yoksa kullanıcı başına eşzamanlı bağlantı (0 = sınırsız).</summary>
    public int MaxConnectionsPerUser { get; set; }
    public ServicePorts Ports { get; set; } = new();
    public ProductionSettings Production { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
    public KvkkSettings Kvkk { get; set; } = new();
    public CacheSettings Cache { get; set; } = new();
    public WebFilterSettings WebFilter { get; set; } = new();
    public ScheduleSettings Schedule { get; set; } = new();
    public ParentProxySettings ParentProxy { get; set; } = new();
}

public class ServicePorts
{
    public int Http { get; set; } = 8080;
    public bool HttpEnabled { get; set; } = true;
    public int Socks4 { get; set; } = 1080;
    public bool Socks4Enabled { get; set; } = true;
    public int Socks5 { get; set; } = 1081;
    public bool Socks5Enabled { get; set; } = true;
    public int Ftp { get; set; } = 2121;
    public bool FtpEnabled { get; set; }
    public int Telnet { get; set; } = 2323;
    public bool TelnetEnabled { get; set; }
    public int Smtp { get; set; } = 2525;
    public bool SmtpEnabled { get; set; }
    public int Pop3 { get; set; } = 1110;
    public bool Pop3Enabled { get; set; }
    public int Imap { get; set; } = 1143;
    public bool ImapEnabled { get; set; }
    public int Nntp { get; set; } = 1119;
    public bool NntpEnabled { get; set; }
}

public class ProductionSettings
{
    /// <summary>0 = sınırsız.</summary>
    public int MaxTotalConnections { get; set; } = 2000;
    public int ListenerBacklog { get; set; } = 512;
    public int AcceptParallelism { get; set; } = 2;
    public int TrafficNotifyIntervalMs { get; set; } = 1000;
    public int MinThreadPoolThreads { get; set; } = 64;
    public int RelayBufferSize { get; set; } = 16384;
    public int ConnectTimeoutSeconds { get; set; } = 15;
    public bool HealthCheckEnabled { get; set; } = true;
    public int HealthCheckIntervalSeconds { get; set; } = 30;
    public bool AutoRestartOnFailure { get; set; } = true;
    public int MaxAutoRestartsPerHour { get; set; } = 5;
}

public class LoggingSettings
{
    public bool EnableAccessLog { get; set; } = true;
    public string Directory { get; set; } = Path.Combine("logs", "access");
}

public class KvkkSettings
{
    public bool EnableAuditLog { get; set; } = true;
    public string AuditDirectory { get; set; } = Path.Combine("logs", "audit");
    public bool HashUsernames { get; set; } = true;
    public bool LogDomainOnly { get; set; } = true;
    public bool AutoArchive { get; set; } = true;
    public string ArchiveDirectory { get; set; } = Path.Combine("logs", "archive");
    public int RetentionDays { get; set; } = 730;
}

public class CacheSettings
{
    public bool Enabled { get; set; } = true;
    public int TtlMinutes { get; set; } = 10;
    public int MaxSizeMb { get; set; } = 100;
}

public class WebFilterSettings
{
    public bool Enabled { get; set; }
    public WebFilterMode Mode { get; set; } = WebFilterMode.BlacklistOnly;
    public List<string> Domains { get; set; } = new();
    public List<string> BlockedExtensions { get; set; } = new();
    public bool BlockAllByDefault { get; set; }
}

public class ScheduleSettings
{
    public bool Enabled { get; set; }
    public List<TimeSlot> GlobalSchedule { get; set; } = new();
}

public class TimeSlot
{
    public DayOfWeek Day { get; set; }
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }
}

/// <summary>Üst proxy: etkinse tüm giden bağlantılar HTTP CONNECT ile onun üzerinden açılır.</summary>
public class ParentProxySettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8080;
}

public class ProxyAccount
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? AutoDisableAt { get; set; }
    public string? AllowedIp { get; set; }
    public string? AllowedMac { get; set; }
    public List<string> AllowedProtocols { get; set; } = new();
    public List<TimeSlot> AllowedSchedule { get; set; } = new();
    /// <summary>0 = DefaultBandwidthKbps.</summary>
    public long BandwidthKbps { get; set; }
    /// <summary>0 = MaxConnectionsPerUser.</summary>
    public int MaxConnections { get; set; }
}
