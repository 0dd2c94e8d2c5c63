using System.Security.Cryptography;
using System.Text;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// A bounded, per-owner cache for per-client EAS protocol state (FolderSync sync keys and the
/// like), keyed by <c>(owner, key)</c>.
///
/// Entries expire after a fixed time-to-live. Eviction drops the oldest-written entries,
/// bounded both per owner and globally so one owner cannot fill the whole cache.
/// </summary>
public sealed class EasDeviceStateCache<TValue>
{
    private readonly int _maxEntries;
    private readonly int _maxPerOwner;
    private readonly TimeSpan _ttl;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    /// <summary>
    /// Keys compare case-insensitively, so owners or keys differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _keysByOwner =
        new(StringComparer.OrdinalIgnoreCase);

    public EasDeviceStateCache(int maxEntries, int maxPerOwner, TimeSpan ttl, TimeProvider? time = null)
    {
        _maxEntries = Math.Max(1, maxEntries);
        // The per-owner bound never exceeds the global bound and is at least one; maxEntries 50
        // with maxPerOwner 200 gives 50.
        _maxPerOwner = Math.Clamp(maxPerOwner, 1, _maxEntries);
        _ttl = ttl;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Current count of cached entries across all owners.</summary>
    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Current count of cached entries for a given owner.</summary>
    public int CountForOwner(string owner)
    {
        lock (_gate)
            return _keysByOwner.TryGetValue(owner, out var keys) ? keys.Count : 0;
    }

    public bool TryGetValue(string owner, string key, out TValue value)
    {
        var full = FullKey(owner, key);
        lock (_gate)
        {
            if (_entries.TryGetValue(full, out var entry))
            {
                // Age is measured from the last write, not the last read, so a value read often
                // still expires one time-to-live after it was set.
                if (_time.GetUtcNow() - entry.TouchedUtc <= _ttl)
                {
                    value = entry.Value;
                    return true;
                }
                // An expired entry is removed on read, keeping the per-owner key set in step with
                // the entries.
                RemoveLocked(full, entry.Owner);
            }
        }
        value = default!;
        return false;
    }

    public void Set(string owner, string key, TValue value)
    {
        var full = FullKey(owner, key);
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            _entries[full] = new Entry(owner, value, now);
            if (!_keysByOwner.TryGetValue(owner, out var keys))
            {
                keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _keysByOwner[owner] = keys;
            }
            keys.Add(full);

            while (keys.Count > _maxPerOwner)
            {
                // The entry just written is excluded so the new value always survives its own
                // per-owner trim.
                var oldest = keys.Where(k => k != full).MinBy(k => _entries[k].TouchedUtc);
                RemoveLocked(oldest!, owner);
            }

            if (_entries.Count > _maxEntries)
            {
                // Expired entries are purged first, only once the global bound is exceeded, so a
                // full scan runs only when over capacity.
                foreach (var expired in _entries.Where(kv => now - kv.Value.TouchedUtc > _ttl).ToList())
                    RemoveLocked(expired.Key, expired.Value.Owner);

                if (_entries.Count > _maxEntries)
                {
                    // At least a tenth of capacity is freed at once, so a cache sitting at its
                    // bound does not rescan on every write; with a bound of 1000, one write over
                    // removes 100 entries.
                    var over = Math.Max(_entries.Count - _maxEntries, _maxEntries / 10);
                    foreach (var old in _entries.Where(kv => kv.Key != full).OrderBy(kv => kv.Value.TouchedUtc).Take(over).ToList())
                        RemoveLocked(old.Key, old.Value.Owner);
                }
            }
        }
    }

    public void Remove(string owner, string key)
    {
        var full = FullKey(owner, key);
        lock (_gate)
        {
            if (_entries.TryGetValue(full, out var entry))
                RemoveLocked(full, entry.Owner);
        }
    }

    private void RemoveLocked(string full, string owner)
    {
        _entries.Remove(full);
        if (_keysByOwner.TryGetValue(owner, out var keys))
        {
            keys.Remove(full);
            // An owner with no keys left is dropped, so the owner index holds no empty sets.
            if (keys.Count == 0)
                _keysByOwner.Remove(owner);
        }
    }

    private static string FullKey(string owner, string key) => owner + "|" + SafeKey(key);

    /// <summary>
    /// Bounds an attacker-controlled key. Short, ASCII-printable keys ("0", "1374254705"...)
    /// are kept as they are; anything else is reduced to a fixed-size digest
    /// so a client cannot make each key unbounded.
    /// </summary>
    public static string SafeKey(string? key)
    {
        // A null key is treated as empty, so null and empty share one slot.
        key ??= string.Empty;
        // Only printable ASCII up to 128 characters passes through; anything else, including a key
        // holding the separator-free but non-ASCII text, becomes "h:" plus 64 hex digits.
        var printable = key.Length <= 128 && key.All(ch => ch >= ' ' && ch <= '~');
        return printable ? key : "h:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
    }

    private sealed record Entry(string Owner, TValue Value, DateTimeOffset TouchedUtc);
}
