using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace Evribex.Security.Spam;

/// <summary>
/// Registration age of a domain in days, from a public RDAP service. Fail-open everywhere:
/// timeout/error/unknown TLD just yields null. Cached for 3 days for positive results
/// (registration doesn't move) and 30 minutes for unknowns.
/// </summary>
public sealed class DomainAgeLookup
{
    // rdap.org redirects to the TLD registry's RDAP service; one shared client with a short timeout.
    private static readonly HttpClient Http = new(new HttpClientHandler()
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 4,
    })
    { Timeout = TimeSpan.FromSeconds(2.5) };

    /// <summary>
    /// Reaching this count triggers a prune; entries over it are allowed briefly between concurrent
    /// writers.
    /// </summary>
    private const int MaxCacheEntries = 16_384;
    private readonly ConcurrentDictionary<string, (DateTimeOffset? Registered, DateTimeOffset Checked)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 1 while a prune runs, 0 otherwise; guards PruneCache against overlapping runs.
    /// </summary>
    private int _pruning;

    public async Task<int?> GetAgeDaysAsync(string registrableDomain, CancellationToken ct)
    {
        // A name without a dot cannot be a registrable domain, so no lookup is made and nothing is
        // cached.
        if (string.IsNullOrWhiteSpace(registrableDomain) || !registrableDomain.Contains('.')) return null;
        var now = DateTimeOffset.UtcNow;
        if (_cache.TryGetValue(registrableDomain, out var hit))
        {
            // Negatives (null age) are re-checked every 30 minutes, positives are stable for 3 days.
            var ttl = hit.Registered is null ? TimeSpan.FromMinutes(30) : TimeSpan.FromDays(3);
            if (now - hit.Checked < ttl) return hit.Registered is { } r ? (int)(now - r).TotalDays : null;
        }

        DateTimeOffset? registered = null;
        try
        {
            // Linked so either the caller's token or the local deadline ends the request; the
            // local deadline matches the client timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(2.5));
            using var resp = await Http.GetAsync("https://rdap.org/domain/" + Uri.EscapeDataString(registrableDomain), cts.Token)
                .ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token).ConfigureAwait(false);
                // Only the first "registration" event with a parseable date counts; a response
                // without one caches as unknown.
                if (doc.RootElement.TryGetProperty("events", out var events))
                    foreach (var ev in events.EnumerateArray())
                        if (ev.TryGetProperty("eventAction", out var action) && action.GetString() == "registration"
                            && ev.TryGetProperty("eventDate", out var date)
                            && DateTimeOffset.TryParse(date.GetString(), out var when))
                        { registered = when; break; }
            }
        }
        catch { /* unreachable RDAP must not affect classification */ }

        // Re-read after the network wait so the cache stamp and the returned age reflect
        // completion time.
        now = DateTimeOffset.UtcNow;
        // Failures are cached too, as null, so an unreachable service is retried at most every 30
        // minutes per domain.
        _cache[registrableDomain] = (registered, now);
        if (_cache.Count > MaxCacheEntries)
            PruneCache(now);
        // Truncated toward zero: a domain registered 36 hours ago reports 1.
        return registered is { } r2 ? (int)(now - r2).TotalDays : null;
    }

    /// <summary>
    /// Evict expired entries first; if the set is still over the cap, drop the oldest-checked entries
    /// until three quarters of the cap remain.
    /// </summary>
    private void PruneCache(DateTimeOffset now)
    {
        // A concurrent caller that loses the exchange returns at once rather than waiting for the
        // running prune.
        if (Interlocked.Exchange(ref _pruning, 1) != 0) return; // one pruner at a time
        try
        {
            // Registered is stable for 3 days; unknowns are re-checked every 30 minutes.
            foreach (var kv in _cache)
            {
                var ttl = kv.Value.Registered is null ? TimeSpan.FromMinutes(30) : TimeSpan.FromDays(3);
                if (now - kv.Value.Checked >= ttl) _cache.TryRemove(kv.Key, out _);
            }
            if (_cache.Count > MaxCacheEntries)
            {
                var target = MaxCacheEntries * 3 / 4;
                // Oldest-checked first, down to 12,288 entries (16,384 * 3 / 4).
                foreach (var v in _cache.OrderBy(x => x.Value.Checked).Take(_cache.Count - target))
                    _cache.TryRemove(v.Key, out _);
            }
        }
        finally { Volatile.Write(ref _pruning, 0); }
    }
}
