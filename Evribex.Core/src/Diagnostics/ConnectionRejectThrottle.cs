using System.Collections.Concurrent;

namespace Evribex.Core.Diagnostics;

/// <summary>
/// Time-based suppression for a flood of near-identical rows. Each key gets one report per
/// <see cref="Window"/>; rejections that arrive inside the window are counted and folded into the
/// next allowed report instead of being logged and recorded one at a time.
/// </summary>
/// <remarks>
/// Meant for connection-limit rejections: the connection is declined either way, so throttling
/// only reduces how often the rejection is reported, not whether it happens.
/// </remarks>
public sealed class ConnectionRejectThrottle
{
    /// <summary>
    /// Entry count above which an admission runs an opportunistic prune pass. Idle keys age out,
    /// so without this the dictionary would grow by one entry per distinct key (for example a new
    /// source address) for the life of the process. Keys are controlled by external parties rather
    /// than by our own configuration.
    /// </summary>
    private const int PruneThreshold = 4096;

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    public ConnectionRejectThrottle(TimeSpan? window = null, TimeProvider? time = null)
    {
        // A zero or negative window would report every rejection, so it falls back to ten seconds.
        Window = window is { } w && w > TimeSpan.Zero ? w : TimeSpan.FromSeconds(10);
        _time = time ?? TimeProvider.System;
    }

    public TimeSpan Window { get; }

    /// <summary>
    /// Returns whether the caller should emit the log line for a rejection under <paramref name="key"/>.
    /// When it returns <c>true</c>, <paramref name="suppressed"/> is how many rejections were absorbed
    /// since the last allowed report. Exact rather than sampled counting: a burst of rejections from
    /// one address is the case this exists for, so deciding every Nth rejection would recreate the
    /// storm at 1/N. The map holds one entry per key and is pruned once it grows past a threshold.
    /// </summary>
    public bool ShouldReport(string key, out long suppressed)
    {
        long now = _time.GetTimestamp();
        // Racing callers for a new key end up sharing one entry, and its lock serialises their
        // decisions.
        Entry entry = _entries.GetOrAdd(key, static _ => new Entry());

        lock (entry)
        {
            // The first call for a key always reports, since a fresh entry has no window yet.
            if (entry.HasReported && _time.GetElapsedTime(entry.WindowStart, now) < Window)
            {
                entry.Suppressed++;
                suppressed = 0;
                return false;
            }

            // The caller learns the count absorbed since the last report, then the count restarts
            // at zero for the new window.
            suppressed = entry.Suppressed;
            entry.Suppressed = 0;
            entry.WindowStart = now;
            entry.HasReported = true;
        }

        // Pruning runs outside the entry lock, so the pass never holds one entry's lock while
        // taking another's.
        if (_entries.Count > PruneThreshold)
        {
            Prune(now);
        }

        return true;
    }

    private void Prune(long now)
    {
        foreach ((string key, Entry entry) in _entries)
        {
            bool expired;
            lock (entry)
            {
                // Entries with pending suppressed counts are kept so those counts still reach the
                // next report.
                expired = entry.Suppressed == 0 && _time.GetElapsedTime(entry.WindowStart, now) >= Window;
            }

            if (expired)
            {
                // Removing by key and entry only deletes this exact entry, not one that replaced
                // it after the check.
                _entries.TryRemove(new KeyValuePair<string, Entry>(key, entry));
            }
        }
    }

    // Mutable per-key state, guarded by its own lock. Kept as a class rather than a struct so the
    // dictionary holds a stable reference.
    private sealed class Entry
    {
        public long WindowStart;
        public long Suppressed;
        public bool HasReported;
    }
}
