using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Core.Abstractions;

/// <summary>
/// The MAPI-side persistence boundary, sitting beside <c>IDataHostStore</c> (which stays the
/// container / org-tree / drift-journal model). <c>DataHost</c> = containers &amp; orgs;
/// <c>MapiStore</c> = mailbox <i>contents</i>: objects, property bags, and the GLOBCNT↔key
/// table. Owned by MapiHttp; FolderModel / Store-compat use it for <c>WebAppId</c> resolution
/// (GUID → GLOBCNT → <c>MapiFolder</c>) until a later phase moves folder &amp; message
/// bodies in here too.
///
/// <para><b>Why GLOBCNTs, not properties, key the folder identity.</b> A folder's <c>EntryID</c>
/// is stamped from its GLOBCNT at identity-creation time (MS-OXCSTOR §2.2.4.2) and the server
/// never revises it; the <c>WebAppId</c> a web client bookmarks derives from that same GLOBCNT.
/// A GLOBCNT <i>cannot</i> be derived from <c>PidTagSourceKey</c> — the two live in separate
/// per-mailbox ID ranges (rangeGlobCnt 0x0–0x50003 vs rangeSourceKey 0x100000000–0x100050003)
/// sharing the same low 32 bits; collapsing the 48-bit SourceKey's high 32 bits down to a raw
/// index collides with a just-handed-out GLOBCNT every reissue. The fix is to key identity on
/// GLOBCNT, allocated concurrently into a dedicated range (<see cref="AllocateGlobCntAsync"/> reads an
/// <c>_mapi_globcnt_</c>-namespaced counter property — distinct from the container's DataHost
/// <c>_mapi_changenum</c> row, so the two allocators genuinely don't collide).</para>
///
/// <para><b>Keys.</b> <c>objectKey</c> is whatever stable string the caller uses to identify
/// the thing — a folder's <c>folderId</c>, a message's UID, or (off disk under stable-id) a
/// GUID. The store doesn't interpret it, and even on disk it is only the <i>object-record</i>
/// identity; <c>_mapi_mailbox_objects</c> rows are addressed by GLOBCNT (assigned at the GLOBSET
/// layer, below). Tag-keyed property-bag rows use the same GLOBCNT value as their logical slot,
/// buckets by <c>CAST(SUBSTR(globCnt,1,4) AS INT)</c>, so a 2-byte read pins a slot to an
/// address without a blob open.</para>
///
/// <para><b>Property tags are the fixed, typed identifiers that index these bags — not "property
/// keys".</b> Each property is wire/storage-keyed by its <c>PropertyTag</c>:
/// <c>(PropertyId &lt;&lt; 16) | PropertyType</c> (e.g. <c>0x0037001F</c> =
/// PidTagSubject / PtypString). A mapped tag means the same property <i>and</i> the same type on
/// every mailbox, every MAPI client, every server build, for the life of the store. That's the
/// whole point of the scheme: a client can <i>pre-plan</i> its read/write transaction before it has
/// queried a single property name — because it already <i>knows</i> the property's identity,
/// expressed as one unambiguous 32-bit number. These are not application-defined keys a client
/// invents ad-hoc and has to round-trip the server to discover — they are the frozen ABI the
/// client and server already agreed on, in advance.</para>
/// </summary>
public interface IMapiStore
{
    // --- GLOBCNT allocation (the object / WebAppId identity counter) ------

    /// <summary>Atomically allocate the next GLOBCNT in a dedicated range fenced off from
    /// DataHost's <c>_mapi_changenum</c>. <paramref name="count"/> reserves a
    /// contiguous block in one locked read-modify-write (batch allocation for paths that name
    /// many objects at once without a per-id round trip each).</summary>
    Task<long> AllocateGlobCntAsync(System.Guid principalId, int count = 1, CancellationToken cancellationToken = default);

    /// <summary>Batched <c>AssignOrLoadGlobCnt</c>: for every requested key that already has a
    /// persisted GLOBCNT binding use that exact binding, and allocate fresh GLOBCNTs — in one
    /// batched, locked allocation + one batched bind — for every key that doesn't yet have one.
    /// Returns a read-only dictionary keyed by <paramref name="objectKeys"/> regardless of which
    /// path was taken per-key.</summary>
    Task<IReadOnlyDictionary<string, long>> GetOrAssignGlobCntsAsync(System.Guid principalId, IReadOnlyCollection<string> objectKeys, CancellationToken cancellationToken = default);

    /// <summary>Idempotently record <paramref name="globCnt"/> → <paramref name="objectKey"/>:
    /// <b>first-bind-wins per key</b>. The store must remain the key's one source of truth: a
    /// later write must never clobber an existing binding. Distinct from
    /// <see cref="ReassignGlobCntAsync"/> (the deliberate <c>RopReloadCachedInformation</c>-only
    /// rebind).</summary>
    Task<bool> BindGlobCntAsync(System.Guid principalId, long globCnt, string objectKey, CancellationToken cancellationToken = default);

    /// <summary>Deliberately overwrite an existing binding — the one <i>approved</i> rebind path,
    /// for <c>RopReloadCachedInformation</c> only (MS-OXCROPS semantics): a reload may rebind a
    /// folder's <c>ChangeNumber</c> at runtime; nothing else has a reason to.</summary>
    Task<bool> ReassignGlobCntAsync(System.Guid principalId, string objectKey, long newGlobCnt, CancellationToken cancellationToken = default);

    /// <summary>GLOBCNT → the binding's <c>objectKey</c> (maps to <c>foldersByGlobCnt[id]</c>'s
    /// key), or <c>null</c> when unbound.</summary>
    Task<string?> ResolveGlobCntAsync(System.Guid principalId, long globCnt, CancellationToken cancellationToken = default);

    // --- property bags, keyed (principalId, objectKey) --------------------

    /// <summary>Every property persisted for the bag, in ascending <c>propertyTag</c> order
    /// (same order the legacy in-memory dictionaries serialize in). Empty if nothing is stored.</summary>
    Task<IReadOnlyList<MapiStoredProperty>> GetPropertiesAsync(System.Guid principalId, string objectKey, CancellationToken cancellationToken = default);

    /// <summary>Batched <see cref="GetPropertiesAsync(System.Guid, string, CancellationToken)"/>: one query
    /// covering every requested <paramref name="objectKeys"/> instead of one per key, to avoid a
    /// per-folder round trip. Keys with no stored properties are absent from the result.</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<MapiStoredProperty>>> GetPropertiesAsync(System.Guid principalId, IReadOnlyCollection<string> objectKeys, CancellationToken cancellationToken = default);

    /// <summary>Upsert <paramref name="properties"/> into the bag — last-write-wins per
    /// <c>propertyTag</c> (matches <c>Dictionary</c>-assignment semantics).</summary>
    Task SetPropertiesAsync(System.Guid principalId, string objectKey, IReadOnlyList<MapiStoredProperty> properties, CancellationToken cancellationToken = default);

    /// <summary>Multi-key <see cref="SetPropertiesAsync"/>: same per-key upsert / last-write-wins
    /// semantics, applied to every item in order. Empty bags in <paramref name="items"/> are still
    /// visited.</summary>
    // Default body: a straight sequential loop through SetPropertiesAsync. Implementations
    // may override this with a single-transaction version.
    public async Task SetManyPropertiesAsync(System.Guid principalId, IReadOnlyList<(string ObjectKey, IReadOnlyList<MapiStoredProperty> Properties)> items, CancellationToken cancellationToken = default)
    {
        // Items are awaited one at a time in list order, so when the same ObjectKey appears twice
        // the later entry's value for a shared propertyTag is the one left in the bag, per
        // SetPropertiesAsync's last-write-wins rule.
        foreach (var (objectKey, properties) in items)
            await SetPropertiesAsync(principalId, objectKey, properties, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Remove the given <paramref name="tags"/> from the bag (missing tags are a no-op).</summary>
    Task DeletePropertiesAsync(System.Guid principalId, string objectKey, IReadOnlyCollection<uint> tags, CancellationToken cancellationToken = default);

    // --- named-property registry (PropertyNameToId) ------------------------

    /// <summary>Every mailbox-scoped named property (principal-partitioned).</summary>
    Task<IReadOnlyList<MapiNamedProperty>> ListNamedPropertiesAsync(System.Guid principalId, CancellationToken cancellationToken = default);

    /// <summary>Resolve (and optionally allocate) a mailbox-scoped named property's ID.
    /// Returns <c>null</c> when <paramref name="create"/> is false and no mapping exists.</summary>
    Task<ushort?> GetNamedPropertyIdAsync(System.Guid principalId, System.Guid propertySet, uint? lid, string? name, bool create, CancellationToken cancellationToken = default);

    // --- MapiObject metadata (the DataHost boundary's own grain, per-object) ----

    /// <summary>Upsert one object's metadata record — create it, or update it in place.
    /// See <see cref="MapiObjectKind"/> for what "object" means.</summary>
    Task UpsertObjectAsync(MapiObjectRecord record, CancellationToken cancellationToken = default);

    /// <summary>Read one object's metadata record, or <c>null</c> if it doesn't exist.</summary>
    Task<MapiObjectRecord?> GetObjectAsync(System.Guid principalId, string objectKey, CancellationToken cancellationToken = default);

    /// <summary>List the direct children of <paramref name="parentKey"/>.
    /// <paramref name="includeDeleted"/> includes tombstones.</summary>
    Task<IReadOnlyList<MapiObjectRecord>> ListObjectsAsync(System.Guid principalId, string? parentKey, bool includeDeleted = false, CancellationToken cancellationToken = default);

    /// <summary>All objects of one <paramref name="kind"/> regardless of their parent — the
    /// cross-cutting counterpart to <see cref="ListObjectsAsync"/>'s scoped query above.</summary>
    Task<IReadOnlyList<MapiObjectRecord>> ListObjectsByKindAsync(System.Guid principalId, MapiObjectKind kind, bool includeDeleted = false, CancellationToken cancellationToken = default);

    /// <summary>Atomically rewrite one object's key and every descendant/reference
    /// derived from it.</summary>
    Task RekeyObjectAsync(System.Guid principalId, string oldKey, string newKey, CancellationToken cancellationToken = default);

    /// <summary>Soft-delete (tombstone) an object — keeps the row + its sync history.
    /// A hard delete is a separate, deliberate operation (<see cref="PurgeMailboxAsync"/>).</summary>
    Task DeleteObjectAsync(System.Guid principalId, string objectKey, long changeNumber, CancellationToken cancellationToken = default);

    /// <summary>Hard-delete EVERY object (and its property bag) owned by <paramref name="principalId"/>.
    /// GLOBCNT rows are deliberately NOT touched — identity must stay stable; a purged folder's
    /// GLOBCNT simply becomes dead.</summary>
    Task PurgeMailboxAsync(System.Guid principalId, CancellationToken cancellationToken = default);
}
