using System.Collections.Concurrent;
using System.Security.Cryptography;
using Evribex.Server.Mapi.Emsmdb;
using Evribex.Server.Mapi.Nspi;

namespace Evribex.Server.Mapi;

/// <summary>
/// MAPI/HTTP session cookies. Outlook's contract (MS-OXCMAPIHTTP): the Connect response returns an
/// X-SessionCookies value; every subsequent request of the SAME connection sends it back and is
/// expected to be answered from the SAME session context — or be rejected with
/// STATUS_CONTEXT_CANCELLED, after which the client forces a reconnect and repeats the cached
/// logon/open sequence against the new context. One cookie is the whole connection family: the
/// emsmdb request and the nspi request of one Outlook profile carry the same value.
/// </summary>
public sealed class MapiSessionRegistry
{
    // Each user keeps at most MaxContextsPerUser contexts (the oldest idle ones are evicted first);
    // idle contexts expire after IdleTimeout. MaxContextsTotal bounds total process memory.
    public const int MaxContextsPerUser = 32;
    public const int MaxContextsTotal = 20_000;

    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<string, MapiSessionContext> _contexts =
        new(StringComparer.Ordinal);

    public int Count => _contexts.Count;

    public MapiSessionContext Create(
        MapiEndpointKind kind,
        Core.Domain.Principal principal,
        EmsmdbSession? emsmdb,
        NspiSession? nspi)
    {
        // Sweep first so expired contexts do not count toward either cap.
        Sweep();
        // Evict the user's oldest idle contexts until one fits under the per-user cap.
        var mine = _contexts.Values.Where(c => c.PrincipalId == principal.Id).OrderBy(c => c.LastUsedUtc)
            .ToList();
        // Makes room for the new context. With 32 existing contexts for this user, Take(1) drops
        // the oldest. With 40, it drops the 9 oldest. With fewer than 32, Math.Max yields 0 and
        // nothing is removed.
        foreach (var drop in mine.Take(Math.Max(0, mine.Count - MaxContextsPerUser + 1)))
        {
            _contexts.TryRemove(drop.Cookie, out _);
        }
        // Checked after the per-user eviction. At the total cap the request fails; other users'
        // contexts are never evicted to make room.
        if (_contexts.Count >= MaxContextsTotal)
        {
            throw new InvalidOperationException("MAPI session limit reached");
        }
        // 32 random bytes give 43 base64url characters with padding trimmed, well under the
        // 128-character limit that Get enforces.
        var cookie = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var context = new MapiSessionContext
        {
            Cookie = cookie,
            Kind = kind,
            PrincipalId = principal.Id,
            Emsmdb = emsmdb,
            Nspi = nspi,
        };
        _contexts[cookie] = context;
        return context;
    }

    /// <summary>Looks up a cookie and verifies it belongs to this endpoint/user; touches it.</summary>
    public MapiSessionContext? Get(string? cookie, MapiEndpointKind kind, Guid principalId)
    {
        // Oversized or empty values are rejected before any dictionary lookup.
        if (string.IsNullOrEmpty(cookie) || cookie.Length > 128)
        {
            return null;
        }
        if (!_contexts.TryGetValue(cookie, out var context))
        {
            return null;
        }
        // A cookie presented for another endpoint kind or another principal is treated as unknown.
        // Its context is left in place.
        if (context.Kind != kind || context.PrincipalId != principalId)
        {
            return null;
        }
        // Expiry is enforced on lookup too, so an idle context is refused even if Sweep has not
        // run since it expired.
        if (DateTimeOffset.UtcNow - context.LastUsedUtc > IdleTimeout)
        {
            _contexts.TryRemove(cookie, out _);
            return null;
        }
        // Sliding expiration: each successful lookup restarts the idle window.
        context.LastUsedUtc = DateTimeOffset.UtcNow;
        return context;
    }

    public void Remove(string? cookie)
    {
        if (!string.IsNullOrEmpty(cookie))
        {
            _contexts.TryRemove(cookie, out _);
        }
    }

    /// <summary>
    /// All live sessions that have the mailbox open — own logon or as a delegate — for the LSD drop
    /// scan. An emsmdb context allocated but not yet Connected has no session dictionary; skip it.
    /// </summary>
    public IReadOnlyList<EmsmdbSession> SessionsOf(Guid principalId)
        => _contexts.Values.Select(c => c.Emsmdb!).Where(s => s is not null)
            .Where(s => s.Principal.Id == principalId || s.OpenStores.ContainsKey(principalId))
            .Distinct().ToList();

    /// <summary>Marks every MAPI session holding this user's mailbox open as event-pending.</summary>
    public void SignalUser(Guid principalId)
    {
        foreach (var c in _contexts.Values)
        {
            var e = c.Emsmdb;
            if (e is not null && (c.PrincipalId == principalId || e.OpenStores.ContainsKey(principalId)))
            {
                e.EventPending = true;
            }
        }
    }

    public void Sweep()
    {
        var now = DateTimeOffset.UtcNow;
        // Enumerating a ConcurrentDictionary while removing from it does not throw. Entries added
        // or removed concurrently may or may not be visited.
        foreach (var (key, value) in _contexts)
        {
            if (now - value.LastUsedUtc > IdleTimeout)
            {
                _contexts.TryRemove(key, out _);
            }
        }
    }
}

public sealed class MapiSessionContext
{
    public required string Cookie { get; init; }
    public required MapiEndpointKind Kind { get; init; }
    public required Guid PrincipalId { get; init; }
    public EmsmdbSession? Emsmdb { get; init; }
    public NspiSession? Nspi { get; init; }
    /// <summary>
    /// In-flight request marker for the whole context (the profile's mailbox AND directory sessions
    /// share one cookie family), so a second concurrent request on the cookie is answered
    /// ContextCancelled instead of racing session mutation.
    /// </summary>
    public int Busy;
    public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUsedUtc { get; set; } = DateTimeOffset.UtcNow;
}
