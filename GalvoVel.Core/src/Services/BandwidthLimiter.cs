/*
 * Delays traffic per key to approximate a kilobit-per-second limit. SetLimit stores a limit for a
 * key, and ThrottleAsync waits after each chunk for a time proportional to its size. GetLimitKbps
 * picks the account's limit or the global default but stores nothing; only SetLimit does.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class BandwidthLimiter
{
    private readonly ProxySettings _settings;
    private class Bucket
    {
        public long LimitKbps;
    }
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new();

    public BandwidthLimiter(ProxySettings settings) => _settings = settings;

    public long GetLimitKbps(ProxyAccount? account)
    {
        if (account != null && account.BandwidthKbps > 0)
            return account.BandwidthKbps;
        return _settings.DefaultBandwidthKbps;
    }

    public async Task ThrottleAsync(string key, int bytes, CancellationToken ct)
    {
        var bucket = _buckets.GetOrAdd(key, _ => new Bucket());
        long kbps = bucket.LimitKbps;
        // Keys without a positive limit are not throttled at all.
        if (kbps <= 0) return;
        // Example: 1024 kbps is 131072 bytes per second, so a 65536-byte chunk waits 500 ms. A
        // single wait is capped at 5 seconds.
        double bytesPerSec = kbps * 1024.0 / 8;
        int delayMs = (int)((bytes / bytesPerSec) * 1000);
        if (delayMs > 0)
            await Task.Delay(Math.Min(delayMs, 5000), ct);
    }

    public void SetLimit(string key, long kbps)
    {
        var b = _buckets.GetOrAdd(key, _ => new Bucket());
        b.LimitKbps = kbps;
    }
}
