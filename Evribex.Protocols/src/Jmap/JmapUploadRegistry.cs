using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Evribex.Protocols.Jmap;

/// <summary>Znamí, pro které blobIdy nahrál účet vlastní bajty (jen ty smí
/// odchozí MIME jen odkazovat a nevkládat). Záznam žije 24 hodin, pak
/// vyprší a blobId visící v odchozí depeši bez bajtů se odmítne.</summary>
public sealed class JmapUploadRegistry
{
    /// <summary>Jak dlouho žije záznam o nahrání; déle visící
    /// cid:/blobId: bez bajtů se odmítne jako neznámé.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    private sealed record Entry(string Type, DateTimeOffset Expires,
        long Size, Guid Uploader);

    private readonly ConcurrentDictionary<(string Account, string BlobId),
        Entry> _entries = new();

    // Pojistka paměti: nad hranici se mrtvé řádky vyklidí
    // líně při zápisu, ne každý čas.
    private const int MaxEntries = 100_000;

    /// <summary>
    /// A size of 0 means unknown, and SizeOf then returns null.
    /// </summary>
    public void Add(string accountId, string blobId, string type,
        long size = 0, Guid uploader = default)
    {
        // Pruning runs only on writes and only at the cap. Reads never remove rows; they just
        // ignore expired ones.
        if (_entries.Count >= MaxEntries)
            Prune();
        // The blobId is lowercased here and in every lookup, so matching ignores case. The
        // accountId is compared exactly.
        var key = (accountId, blobId.ToLowerInvariant());
        // A live entry keeps its original size and uploader; only the expiry is renewed and the
        // type replaced when the new one is non-null. An expired entry is rebuilt entirely from
        // the new arguments.
        _entries.AddOrUpdate(key,
            _ => new Entry(type, DateTimeOffset.UtcNow + Lifetime, size,
                uploader),
            (_, old) => old.Expires > DateTimeOffset.UtcNow
                ? old with { Type = type ?? old.Type,
                    Expires = DateTimeOffset.UtcNow + Lifetime }
                : new Entry(type, DateTimeOffset.UtcNow + Lifetime, size,
                    uploader));
    }

    public bool Contains(string accountId, string blobId) =>
        _entries.TryGetValue((accountId, blobId.ToLowerInvariant()),
            out var e)
        && e.Expires > DateTimeOffset.UtcNow;

    /// <summary>Zaznamenaný MIME typ nahraného blobu; null, když
    /// záznam chybí nebo vypršel.</summary>
    public string? TypeOf(string accountId, string blobId) =>
        _entries.TryGetValue((accountId, blobId.ToLowerInvariant()), out var e)
        && e.Expires > DateTimeOffset.UtcNow
            ? e.Type
            : null;

    /// <summary>Skutečná velikost blobu, známá jen u nahrání s udanou
    /// velikostí; jinak null.</summary>
    public long? SizeOf(string accountId, string blobId) =>
        _entries.TryGetValue((accountId, blobId.ToLowerInvariant()), out var e)
        && e.Expires > DateTimeOffset.UtcNow && e.Size > 0
            ? e.Size
            : null;

    /// <summary>Součet nevypršených nahrání od téhož nahrávajícího.
    /// Lehké - prohledá jen tenhle slovník, žádný adresář.</summary>
    public long PendingBytes(Guid uploader)
    {
        var now = DateTimeOffset.UtcNow;
        long total = 0;
        // Enumeration tolerates concurrent writes but is not a snapshot. Entries recorded with
        // size 0 add nothing to the total.
        foreach (var kv in _entries)
            if (kv.Value.Uploader == uploader && kv.Value.Expires > now)
                total += kv.Value.Size;
        return total;
    }

    /// <summary>Totéž co Contains: blob je zaznamenán a záznam ještě
    /// nevypršel.</summary>
    public bool IsRecorded(string accountId, string blobId) =>
        Contains(accountId, blobId);

    private void Prune()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kv in _entries)
            if (kv.Value.Expires <= now)
                _entries.TryRemove(kv.Key, out _);
        // If the map is still at the cap after expired rows are removed, the 10,000
        // soonest-expiring entries go too, live or not. A recorded blob can therefore vanish
        // before its 24 hours are up.
        if (_entries.Count >= MaxEntries)
            foreach (var kv in _entries.OrderBy(k => k.Value.Expires).Take(10_000))
                _entries.TryRemove(kv.Key, out _);
    }
}
