/*
 * Keeps response bodies in memory by key, with a time-to-live and a rough size cap, and counts
 * hits and misses. Expired entries are removed only when read, and Put evicts before inserting.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class CacheEntry
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public DateTime Created { get; set; } = DateTime.Now;
    public string ContentType { get; set; } = "application/octet-stream";
}

public class HttpCache
{
    private readonly ProxySettings _settings;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    public long Hits { get; private set; }
    public long Misses { get; private set; }

    public HttpCache(ProxySettings settings) => _settings = settings;

    public bool TryGet(string key, out CacheEntry? entry)
    {
        entry = null;
        if (!_settings.Cache.Enabled) return false;

        if (_cache.TryGetValue(key, out var found))
        {
            // An entry older than TtlMinutes is dropped and counted as a miss.
            if ((DateTime.Now - found.Created).TotalMinutes > _settings.Cache.TtlMinutes)
            {
                _cache.TryRemove(key, out _);
                Misses++;
                return false;
            }
            Hits++;
            entry = found;
            return true;
        }
        Misses++;
        return false;
    }

    public void Put(string key, byte[] data, string contentType)
    {
        if (!_settings.Cache.Enabled) return;
        EvictIfNeeded();
        _cache[key] = new CacheEntry { Data = data, ContentType = contentType };
    }

    public void Clear() => _cache.Clear();

    /// <summary>
    /// When the stored bytes exceed MaxSizeMb (for example, 50 gives 52,428,800 bytes), the ten
    /// oldest entries are removed. The entry about to be added is not counted, so the total can
    /// stay above the cap after one pass.
    /// </summary>
    private void EvictIfNeeded()
    {
        long maxBytes = _settings.Cache.MaxSizeMb * 1024L * 1024;
        long total = _cache.Values.Sum(v => (long)v.Data.Length);
        if (total <= maxBytes) return;

        foreach (var kv in _cache.ToArray().OrderBy(kv => kv.Value.Created).Take(10))
            _cache.TryRemove(kv.Key, out _);
    }
}
