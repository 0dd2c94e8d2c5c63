using System.Collections.Concurrent;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request limit of the file API and WebDAV, one fixed one-minute window per key (a principal:
/// "p:" and its id). A key over the limit is refused until its window ends.
/// </summary>
public sealed class FileRequestRateLimiter(TimeProvider? time = null)
{
    /// <summary>Requests one key may make per window.</summary>
    public const int RequestsPerWindow = 1200;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly ConcurrentDictionary<string, (DateTimeOffset Start, int Count)> _windows = new(StringComparer.Ordinal);

    /// <summary>Counts one request for the key; false when the key has used up its window.</summary>
    public bool TryAcquire(string key)
    {
        var now = _time.GetUtcNow();
        var entry = _windows.AddOrUpdate(key,
            _ => (now, 1),
            (_, w) => now - w.Start >= Window ? (now, 1) : (w.Start, w.Count + 1));
        if (_windows.Count > 100_000)
        {
            foreach (var stale in _windows.Where(kv => now - kv.Value.Start >= Window).Select(kv => kv.Key).ToList())
                _windows.TryRemove(stale, out _);
        }
        return entry.Count <= RequestsPerWindow;
    }
}
