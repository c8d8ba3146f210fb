/*
 * Appends audit records to a daily file as one JSON object per line, covering both per-request
 * access events and system events. Each entry point returns immediately when the audit log is
 * disabled in settings. Otherwise, depending on two further flags, usernames can be replaced by a
 * shortened SHA-256 digest and targets reduced to their host. Write failures are swallowed so
 * callers never see them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class AuditRecord
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string EventType { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    /// <summary>
    /// Null when the user is null or empty, because MaskUser returns null in that case.
    /// </summary>
    public string UserRef { get; set; }
    public string Protocol { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string Source { get; set; } = "GalvoVel";
}

/// <summary>
/// KVKK uyumlu denetim günlüğü: kullanıcı adı SHA256 ile maskelenir, hedef
/// URL'si sadece host bilgisine indirgenir.
/// </summary>
public class AuditLogger
{
    private readonly ProxySettings _settings;

    public AuditLogger(ProxySettings settings)
    {
        _settings = settings;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public void LogAccess(string ip, string user, string proto, string target, string action, long bytes = 0)
    {
        if (!_settings.Kvkk.EnableAuditLog) return;
        Write(new AuditRecord
        {
            EventType = "ACCESS",
            ClientIp = ip,
            UserRef = MaskUser(user),
            Protocol = proto,
            Target = MaskTarget(target),
            Action = action,
            Bytes = bytes
        });
    }

    public void LogSystem(string eventType, string action, string detail = "")
    {
        if (!_settings.Kvkk.EnableAuditLog) return;
        // System events put the machine name in ClientIp and the free-text detail in Target.
        Write(new AuditRecord { EventType = eventType, Action = action, Target = detail, ClientIp = Environment.MachineName });
    }

    private void Write(AuditRecord record)
    {
        try
        {
            var dir = _settings.Kvkk.AuditDirectory;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The file name uses the UTC date, so files roll over at UTC midnight, not local
            // midnight.
            var path = Path.Combine(dir, $"audit_{DateTime.UtcNow:yyyyMMdd}.jsonl");
            var line = JsonSerializer.Serialize(record, JsonOpts);
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* denetim yazma hatası loglanmamalı ama ana akışı durdurmamalı */ }
    }

    private string MaskUser(string user)
    {
        if (string.IsNullOrEmpty(user)) return null;
        if (!_settings.Kvkk.HashUsernames) return user;
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(user));
        // Keeps the first 16 hex digits (8 bytes) of the digest in lowercase after "sha256:"; the
        // same name always gives the same reference, so entries can be correlated without storing
        // the name.
        return "sha256:" + BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16).ToLowerInvariant();
    }

    private string MaskTarget(string target)
    {
        if (!_settings.Kvkk.LogDomainOnly) return target;
        try
        {
            if (target.Contains("://"))
                return new Uri(target).Host;
            // host:port ise host kısmını al
            return target.Split(':')[0];
        }
        catch { return target; }
    }
}
