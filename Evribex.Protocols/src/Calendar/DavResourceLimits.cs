using System.Collections.Concurrent;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// Resource limits for CardDAV/CalDAV storage: item size, items per collection,
/// collections per kind and total stored characters per principal.
/// </summary>
public static class DavResourceLimits
{
    /// <summary>Reject item bodies larger than this, by character length — 16 MiB.</summary>
    public const int MaxResourceBytes = 16 * 1024 * 1024;

    /// <summary>Reject new items once a collection already holds this many.</summary>
    public const int MaxItemsPerCollection = 50_000;

    /// <summary>Reject new collections of a given kind once a principal already has this many.</summary>
    public const int MaxCollectionsPerKind = 200;

    /// <summary>Reject writes that would push a principal's total stored bytes past this — 1 GiB.</summary>
    public const long MaxBytesPerPrincipal = 1024L * 1024 * 1024;

    private static readonly TimeSpan UsageCacheLifetime = TimeSpan.FromMinutes(5);

    private static readonly ConcurrentDictionary<Guid, (long Chars, DateTimeOffset ExpiresAt)> UsageCache = new();

    /// <summary>
    /// Checks whether a write of <paramref name="newChars"/> characters would violate a limit.
    /// <paramref name="existing"/> is the item being replaced, or <c>null</c> for a create.
    /// </summary>
    public static async Task<DavLimitViolation> CheckPutAsync(
        IMailStore store,
        Principal owner,
        Guid collectionId,
        DavResourceItem? existing,
        long newChars,
        CancellationToken ct)
    {
        // The size check comes first so an oversized body is refused without any store round trip.
        if (newChars > MaxResourceBytes)
            return DavLimitViolation.ResourceTooLarge;
        // Only creates count against the item limit; replacing an existing item never adds to the
        // collection.
        if (existing is null &&
            await store.CountDavItemsAsync(collectionId, ct).ConfigureAwait(false) >= MaxItemsPerCollection)
            return DavLimitViolation.TooManyItems;
        // Growth is measured against the stored item's length, so a 10-character item replaced by
        // 25 characters adds 15 to the usage.
        var delta = newChars - (existing?.RawData.Length ?? 0);
        if (delta <= 0)
            return DavLimitViolation.None; // replacements and shrinking updates are always allowed
        // Usage may be up to five minutes stale, so concurrent writes can together exceed the
        // quota slightly.
        if (await UsageAsync(store, owner.Id, ct).ConfigureAwait(false) + delta > MaxBytesPerPrincipal)
            return DavLimitViolation.QuotaExceeded;
        return DavLimitViolation.None;
    }

    /// <summary>
    /// Keeps the cached per-principal usage roughly in step with writes that bypass
    /// <see cref="CheckPutAsync"/>. Approximate on purpose (the cache expires within minutes).
    /// </summary>
    public static void Record(Guid principalId, long deltaChars)
    {
        if (deltaChars == 0)
            return;
        // A principal with no cache entry gets a zero entry that is already expired, so the next
        // check reads the real sum from the store.
        UsageCache.AddOrUpdate(principalId,
            _ => (0, DateTimeOffset.MinValue),
            (_, v) => (Math.Max(0, v.Chars + deltaChars), v.ExpiresAt));
    }

    /// <summary>Whether a principal has room for another collection of this kind.</summary>
    public static async Task<bool> MayCreateCollectionAsync(
        IMailStore store, Guid principalId, DavCollectionKind kind, CancellationToken ct)
    {
        var existing = await store.ListDavCollectionsAsync(principalId, kind, ct).ConfigureAwait(false);
        return existing.Count < MaxCollectionsPerKind;
    }

    private static async Task<long> UsageAsync(IMailStore store, Guid principalId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (UsageCache.TryGetValue(principalId, out var cached) && cached.ExpiresAt > now)
            return cached.Chars;
        var chars = await store.SumDavItemCharsAsync(principalId, ct).ConfigureAwait(false);
        // Clearing everything bounds memory; every principal then simply reloads from the store on
        // its next check.
        if (UsageCache.Count > 100_000)
            UsageCache.Clear();
        UsageCache[principalId] = (chars, now + UsageCacheLifetime);
        return chars;
    }
}
