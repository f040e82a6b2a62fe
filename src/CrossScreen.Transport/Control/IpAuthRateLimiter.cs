/*
 * Counts authentication failures per remote IP within a sliding time window and blocks an IP for a
 * fixed backoff once the count reaches the limit. RecordFailure creates or updates the IP's state,
 * drops timestamps older than the window and sets the block deadline that IsBlocked compares
 * against; RecordSuccess discards the IP's state. One lock guards the shared dictionary, and
 * adding a new IP first evicts stale or least-recently-seen entries to cap memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CrossScreen.Transport.Control;

/// <summary>
/// Tracks authentication failures per remote IP and temporarily blocks an IP after repeated failures.
/// </summary>
public sealed class IpAuthRateLimiter
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, IpState> _states = new(StringComparer.Ordinal);

    public IpAuthRateLimiter(
        int maxFailuresPerWindow = 10,
        TimeSpan? windowDuration = null,
        TimeSpan? backoffDuration = null,
        int maxTrackedIps = 1024)
    {
        // Clamped to at least 1, so a zero or negative limit blocks on the first failure.
        MaxFailuresPerWindow = Math.Max(1, maxFailuresPerWindow);
        WindowDuration = windowDuration ?? TimeSpan.FromMinutes(1);
        BackoffDuration = backoffDuration ?? TimeSpan.FromSeconds(30);
        MaxTrackedIps = Math.Max(8, maxTrackedIps);
    }

    public int MaxFailuresPerWindow { get; }
    public TimeSpan WindowDuration { get; }
    public TimeSpan BackoffDuration { get; }
    public int MaxTrackedIps { get; }

    public int TrackedIpCount
    {
        get
        {
            lock (_lock)
            {
                return _states.Count;
            }
        }
    }

    public bool IsBlocked(IPAddress ip, DateTimeOffset? nowUtc = null)
    {
        var key = NormalizeKey(ip);
        var now = nowUtc ?? DateTimeOffset.UtcNow;

        lock (_lock)
        {
            if (!_states.TryGetValue(key, out var state))
            {
                return false;
            }

            // A new state's deadline is MinValue, so failures below the limit never block, and a
            // block lapses on its own once now passes the deadline, with no cleanup needed.
            return now < state.BlockedUntilUtc;
        }
    }

    /// <summary>
    /// Records an authentication failure. Returns true when the IP just entered backoff.
    /// </summary>
    public bool RecordFailure(IPAddress ip, DateTimeOffset? nowUtc = null)
    {
        var key = NormalizeKey(ip);
        var now = nowUtc ?? DateTimeOffset.UtcNow;

        lock (_lock)
        {
            if (!_states.TryGetValue(key, out var state))
            {
                // Eviction only runs when a new key is about to be added.
                EvictIfNeededLocked(now);
                state = new IpState();
                _states[key] = state;
            }

            state.LastSeenUtc = now;
            // Pruning before enqueueing means the count covers only the last window. With the
            // defaults, ten failures within 60 seconds trigger a 30-second block on the tenth.
            PruneOldFailuresLocked(state, now);
            state.FailureTimestamps.Enqueue(now);

            if (state.FailureTimestamps.Count >= MaxFailuresPerWindow)
            {
                state.BlockedUntilUtc = now + BackoffDuration;
                // Clearing the queue means the IP starts from zero failures after the block ends.
                state.FailureTimestamps.Clear();
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Clears failure state for an IP after successful authentication.
    /// </summary>
    public void RecordSuccess(IPAddress ip)
    {
        var key = NormalizeKey(ip);
        lock (_lock)
        {
            _states.Remove(key);
        }
    }

    private void PruneOldFailuresLocked(IpState state, DateTimeOffset now)
    {
        var windowStart = now - WindowDuration;
        while (state.FailureTimestamps.Count > 0 && state.FailureTimestamps.Peek() < windowStart)
        {
            state.FailureTimestamps.Dequeue();
        }
    }

    private void EvictIfNeededLocked(DateTimeOffset now)
    {
        if (_states.Count < MaxTrackedIps)
        {
            return;
        }

        // Remove expired/unblocked records first.
        foreach (var key in _states
            .Where(kv => kv.Value.BlockedUntilUtc <= now && kv.Value.LastSeenUtc < now - WindowDuration)
            .Select(kv => kv.Key)
            .ToList())
        {
            _states.Remove(key);
        }

        // If removing expired entries freed no room, the least recently seen IPs are removed, even
        // ones still blocked.
        while (_states.Count >= MaxTrackedIps)
        {
            var oldest = _states.MinBy(kv => kv.Value.LastSeenUtc).Key;
            if (oldest == null)
            {
                break;
            }
            _states.Remove(oldest);
        }
    }

    private static string NormalizeKey(IPAddress ip)
    {
        // The same IPv4 client seen through a dual-stack socket then shares one entry.
        if (ip.IsIPv4MappedToIPv6)
        {
            return ip.MapToIPv4().ToString();
        }
        return ip.ToString();
    }

    private sealed class IpState
    {
        public Queue<DateTimeOffset> FailureTimestamps { get; } = new();
        public DateTimeOffset BlockedUntilUtc { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.MinValue;
    }
}
