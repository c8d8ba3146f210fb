namespace GalvoVel.Core.Models;

public class AuthResult
{
    public bool Success { get; set; }
    public ProxyAccount? Account { get; set; }
    public string? Username { get; set; }
    public string? Error { get; set; }
}

public class AccessLogEntry
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ClientIp { get; set; } = "";
    public string? Username { get; set; }
    public string Protocol { get; set; } = "";
    public string Target { get; set; } = "";
    public string Action { get; set; } = "";
    public long Bytes { get; set; }
}

public class ConnectionInfo
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string ClientIp { get; set; } = "";
    public string? ClientMac { get; set; }
    public string? Username { get; set; }
    public string Protocol { get; set; } = "";
    public string? Target { get; set; }
    public DateTime ConnectedAt { get; } = DateTime.Now;
    public long BytesSent { get; set; }
    public long BytesReceived { get; set; }
}

public class ServerStats
{
    public bool IsRunning { get; set; }
    public int ActiveConnections { get; set; }
    public long TotalBytesSent { get; set; }
    public long TotalBytesReceived { get; set; }
    public long CacheHits { get; set; }
    public long CacheMisses { get; set; }
    public DateTime? StartedAt { get; set; }
    public Dictionary<string, int> ProtocolCounts { get; set; } = new();
}
