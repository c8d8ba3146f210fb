/*
 * Tracks live proxy connections and enforces two limits: a global slot count through
 * TryAcquireSlot and ReleaseSlot, and a per-username count that CanConnect checks and Register and
 * Remove maintain. Register, Traffic and Remove update a concurrent map of ConnectionInfo keyed by
 * Id and raise Changed, which NotifyChanged rate-limits. Active returns the newest connections
 * first, and Totals sums the bytes of the connections still present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GalvoVel.Core.Models;

namespace GalvoVel.Core.Services;

public class ConnectionManager
{
    private readonly ProxySettings _settings;
    private readonly ConcurrentDictionary<string, ConnectionInfo> _conns = new();
    private readonly ConcurrentDictionary<string, int> _userCounts = new();
    private int _activeSlots;
    private long _lastNotifyTicks;
    private readonly int _notifyIntervalMs;

    public event Action? Changed;

    public ConnectionManager(ProxySettings settings)
    {
        _settings = settings;
        _notifyIntervalMs = settings.Production.TrafficNotifyIntervalMs;
    }

    /// <summary>
    /// A limit of zero or less means unlimited, and no slot is counted. Otherwise a
    /// compare-and-swap loop increments the counter only while it is still below the limit, so
    /// concurrent callers cannot push it past max.
    /// </summary>
    public bool TryAcquireSlot()
    {
        int max = _settings.Production.MaxTotalConnections;
        if (max <= 0)
            return true;
        int currentValue;
        do
        {
            currentValue = Volatile.Read(ref _activeSlots);
            if (currentValue >= max)
                return false;
        }
        while (Interlocked.CompareExchange(ref _activeSlots, currentValue + 1, currentValue) != currentValue);
        return true;
    }

    /// <summary>
    /// Does nothing when unlimited, since TryAcquireSlot counts nothing in that case.
    /// </summary>
    public void ReleaseSlot()
    {
        if (_settings.Production.MaxTotalConnections <= 0)
            return;
        Interlocked.Decrement(ref _activeSlots);
    }

    public bool CanAcceptNew()
    {
        int max = _settings.Production.MaxTotalConnections;
        return max <= 0 || Volatile.Read(ref _activeSlots) < max;
    }

    /// <summary>
    /// An account's own MaxConnections wins when it is positive; otherwise the global per-user
    /// limit applies, and zero means unlimited. Connections without a username are never limited
    /// here.
    /// </summary>
    public bool CanConnect(ProxyAccount? account, string? username)
    {
        int max = account?.MaxConnections ?? 0;
        if (max <= 0) max = _settings.MaxConnectionsPerUser;
        if (max <= 0 || string.IsNullOrEmpty(username)) return true;
        return !_userCounts.TryGetValue(username, out var n) || n < max;
    }

    public ConnectionInfo Register(string ip, string? mac, string? user, string proto, string? target)
    {
        var info = new ConnectionInfo
        {
            ClientIp = ip,
            ClientMac = mac,
            Username = user,
            Protocol = proto,
            Target = target
        };
        _conns[info.Id] = info;
        if (!string.IsNullOrEmpty(user))
            _userCounts.AddOrUpdate(user, 1, (_, n) => n + 1);
        NotifyChanged(force: true);
        return info;
    }

    public void Traffic(string id, long sent, long recv)
    {
        if (_conns.TryGetValue(id, out var c))
        {
            c.BytesSent += sent;
            c.BytesReceived += recv;
            NotifyChanged();
        }
    }

    public void Remove(string id)
    {
        if (_conns.TryRemove(id, out var c))
        {
            if (!string.IsNullOrEmpty(c.Username))
                _userCounts.AddOrUpdate(c.Username, 0, (_, n) => Math.Max(0, n - 1));
            NotifyChanged(force: true);
        }
    }

    /// <summary>
    /// Traffic updates fire Changed at most once per TrafficNotifyIntervalMs. Register and Remove
    /// force a notification, except that with more than 500 connections they too are limited to one
    /// every 2000 ms.
    /// </summary>
    private void NotifyChanged(bool force = false)
    {
        if (!force)
        {
            long now = Environment.TickCount64;
            if (now - _lastNotifyTicks < _notifyIntervalMs)
                return;
            _lastNotifyTicks = now;
        }
        else
        {
            long now = Environment.TickCount64;
            if (_conns.Count > 500 && now - _lastNotifyTicks < 2000)
                return;
            _lastNotifyTicks = now;
        }
        Changed?.Invoke();
    }

    public ConnectionInfo[] Active(int maxCount = 0)
    {
        var values = _conns.Values; // tek anlık kopya: sayı ile içerik birbirini tutar
        int total = values.Count;
        if (total == 0)
            return Array.Empty<ConnectionInfo>();
        // When maxCount is positive and below the total, only the newest maxCount connections are
        // kept. The bucket is held sorted oldest-first, so bucket[0] is the one to replace.
        // Example with cap 2 and times t1, t3, t2: the bucket becomes [t1, t3]; t2 is newer than
        // t1 and replaces it, giving [t2, t3]; the result is then reversed to [t3, t2].
        int cap = maxCount > 0 ? Math.Min(maxCount, total) : total;
        if (cap == total)
        {
            var all = new ConnectionInfo[total];
            int i = 0;
            foreach (var c in values)
                all[i++] = c;
            Array.Sort(all, (a, b) => b.ConnectedAt.CompareTo(a.ConnectedAt));
            return all;
        }

        var bucket = new ConnectionInfo[cap];
        int n = 0;
        foreach (var c in values)
        {
            if (n < cap)
            {
                bucket[n++] = c;
                if (n == cap)
                    Array.Sort(bucket, (a, b) => a.ConnectedAt.CompareTo(b.ConnectedAt));
            }
            else if (c.ConnectedAt > bucket[0].ConnectedAt)
            {
                bucket[0] = c;
                Array.Sort(bucket, (a, b) => a.ConnectedAt.CompareTo(b.ConnectedAt));
            }
        }
        if (n < cap)
            Array.Sort(bucket, 0, n, Comparer<ConnectionInfo>.Create((a, b) => b.ConnectedAt.CompareTo(a.ConnectedAt)));
        else
            Array.Sort(bucket, (a, b) => b.ConnectedAt.CompareTo(a.ConnectedAt));

        if (n == cap)
            return bucket;
        var trimmed = new ConnectionInfo[n];
        Array.Copy(bucket, trimmed, n);
        return trimmed;
    }

    public int Count => _conns.Count;

    /// <summary>
    /// Bytes of connections that have been removed are no longer counted.
    /// </summary>
    public (long Sent, long Received) Totals()
    {
        long s = 0, r = 0;
        foreach (var c in _conns.Values)
        {
            s += c.BytesSent;
            r += c.BytesReceived;
        }
        return (s, r);
    }
}
