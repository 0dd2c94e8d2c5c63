using System.Collections.Concurrent;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365;

/// <summary>Graph throttling (429/503). Carries the service's Retry-After so
/// the caller can yield instead of hammering a throttled mailbox.</summary>
public sealed class GraphThrottledException : Exception
{
    public GraphThrottledException(TimeSpan retryAfter, int status)
        : base($"Microsoft Graph is throttling (HTTP {status}); retry after {retryAfter.TotalSeconds:0} s.")
    {
        RetryAfter = retryAfter;
        Status = status;
    }

    public TimeSpan RetryAfter { get; }
    public int Status { get; }
}

/// <summary>A Graph failure with its HTTP status and, when the error body names
/// one, its error code — what lets the caller tell a stale (e.g. expired
/// '@odata.deltaLink') cursor apart from a real outage.</summary>
public sealed class GraphRequestException : Exception
{
    public GraphRequestException(int status, string? code)
        : base($"Microsoft Graph request failed (HTTP {status}{(code is null ? "" : ", " + code)}).")
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string? Code { get; }

    /// <summary>True when Graph rejected the request because the sync cursor
    /// itself is unusable (HTTP 410 Gone, or a syncState* error) rather than
    /// because of a throttle or an outage. The recovery is to forget the cursor
    /// and start a fresh sync — re-enumerating the folder — never to retry the
    /// same request.</summary>
    public bool IsSyncReset =>
        Status == 410 || (Code is not null && (
            Code.Equals("syncStateNotFound", StringComparison.OrdinalIgnoreCase)
            || Code.Equals("syncStateInvalid", StringComparison.OrdinalIgnoreCase)
            || Code.Equals("resyncRequired", StringComparison.OrdinalIgnoreCase)
            || Code.Equals("SyncStateNotFound", StringComparison.OrdinalIgnoreCase)));
}

/// <summary>
/// Sliding 10-minute window per mailbox key, shared by every caller that
/// polls the same target mailbox.
/// </summary>
public sealed class GraphMailboxRateWindow
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _windows = new(StringComparer.OrdinalIgnoreCase);

    /// <returns>null when a Graph call is permitted now; otherwise the delay
    /// until the oldest call ages out of the window.</returns>
    public TimeSpan? TryAcquire(string key, int limit, DateTimeOffset now)
    {
        var queue = _windows.GetOrAdd(key, _ => new Queue<DateTimeOffset>());
        lock (queue)
        {
            while (queue.Count > 0 && now - queue.Peek() >= Window) queue.Dequeue();
            // With limit 0 or less nothing is ever permitted; an empty queue then has no entry for
            // Peek, so that case throws.
            if (queue.Count >= limit)
            {
                // Example: limit 3, oldest call at 12:00:00, now 12:07:30: the wait is 2 min 30 s.
                var wait = queue.Peek() + Window - now;
                // The wait is floored at one second so a caller never spins on a near-zero delay.
                return wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait;
            }
            // The slot is recorded only when granted, so refused attempts do not extend the wait.
            queue.Enqueue(now);
            return null;
        }
    }
}
