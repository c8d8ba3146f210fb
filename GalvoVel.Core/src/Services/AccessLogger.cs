using System.Collections.Concurrent;
using System.IO;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

/// <summary>
/// Erişim günlüğü kaydı. Her işlem sonunda bağlantı bilgisi eklenir.
/// Bellekte tutulur ve aynı zamanda AuditLogger'a yönlendirilir.
/// </summary>
public class AccessLogger
{
    private readonly ProxySettings _settings;
    private readonly AuditLogger _audit;
    private readonly ConcurrentQueue<AccessLogEntry> _recent = new();
    public event Action<AccessLogEntry> EntryAdded;

    public AccessLogger(ProxySettings settings, AuditLogger audit)
    {
        _settings = settings;
        _audit = audit;
    }

    public void Log(string ip, string user, string proto,
        string target, string action, long bytes = 0)
    {
        var entry = new AccessLogEntry
        {
            ClientIp = ip, Username = user, Protocol = proto,
            Target = target, Action = action, Bytes = bytes,
        };

        // With access logging off, entries are neither kept nor written to file, but still go to
        // the audit log below.
        if (_settings.Logging.EnableAccessLog)
        {
            // Son 1000 kayıt UI için bellekte.
            while (_recent.Count > 1000 && _recent.TryDequeue(out _)) { }
            _recent.Enqueue(entry);
            EntryAdded?.Invoke(entry);

            // Günlük firewall-stili log dosyasına da yaz (opsiyonel).
            try
            {
                var dir = _settings.Logging.Directory;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // File name uses the local date, while audit files use the UTC date, so the two
                // can roll over at different hours.
                var path = Path.Combine(dir, $"access_{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(path,
                    $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss}\t{ip}\t{user ?? "-"}\t{proto}\t{target}\t{action}\t{bytes}{Environment.NewLine}");
            }
            catch { /* günlük yazma başarısız olsa bile ana akış durmaz */ }
        }

        _audit.LogAccess(ip, user, proto, target, action, bytes);
    }

    public AccessLogEntry[] Recent() => _recent.ToArray();
}
