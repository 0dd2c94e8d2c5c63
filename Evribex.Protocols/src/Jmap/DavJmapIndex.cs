using System.Globalization;
using System.IO;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Jmap;

/// <summary>
/// The presentation layer shared by every JMAP DAV type (contacts, calendars, files): the
/// per-member access a member's grants resolve into, the uid-keyed object built across
/// those grants, and the state string over the member set + sync counters.
/// JMAP ids are the card/event uid, never DAV's — a client PUTting a typed card at
/// "/x.vcf" still names it by its uid. A uid present in several collections is one JMAP
/// object with several copies, in the spirit of RFC 9670's rule that each copy of a shared
/// resource is a member.
/// </summary>
public sealed record DavCollectionAccess(Principal Owner, DavCollection Collection, SharePermissions Rights)
{
    public string Id => Collection.Id.ToString("N");
    public bool IsOwner(Principal user) => Owner.Id == user.Id;
    public bool CanRead => Rights.HasFlag(SharePermissions.Read);
    public bool CanWrite => Rights.HasFlag(SharePermissions.Write);
    /// <summary>
    /// Write permission implies removal even without the Delete flag.
    /// </summary>
    public bool CanRemoveItems => Rights.HasFlag(SharePermissions.Delete) || CanWrite;
    public bool CanManage => Rights.HasFlag(SharePermissions.Manage);
}

/// <summary>
/// One uid across its copies. The primary copy is the first in substrate order.
/// </summary>
public sealed class DavJmapObject
{
    public required string Id { get; init; }
    public required string Uid { get; init; }
    public List<(DavCollectionAccess Access, DavResourceItem Item)> Copies { get; } = new();
    public DavResourceItem Primary => Copies[0].Item;
    public DavCollectionAccess PrimaryAccess => Copies[0].Access;
    public DateTimeOffset Created => Copies.Min(c => DavJmapIndex.CreatedOf(c.Item));
    public DateTimeOffset Updated => Copies.Max(c => c.Item.UpdatedAtUtc);
}

public static class DavJmapIndex
{
    /// <summary>The JMAP id of a uid — stable across processes.</summary>
    public static string IdForUid(string uid) => JmapJson.StableHash("uid:" + uid.Trim().ToLowerInvariant());

    /// <summary>When a copy was made — a UUID v7 item's id carries the instant it was created; any other id falls back to the last update.</summary>
    public static DateTimeOffset CreatedOf(DavResourceItem item)
    {
        // A UUID v7 keeps version 7 in the high nibble of byte 6 and a 48-bit big-endian Unix
        // millisecond count in bytes 0–5; e.g. bytes 00 00 00 00 03 E8 give 1000 ms, one second
        // after the epoch.
        byte[] b = item.Id.ToByteArray(bigEndian: true);
        return b[6] >> 4 != 7
            ? item.UpdatedAtUtc
            : DateTimeOffset.FromUnixTimeMilliseconds(
                ((long)b[0] << 40) | ((long)b[1] << 32) | ((long)b[2] << 24) | ((long)b[3] << 16) | ((long)b[4] << 8) | b[5]);
    }

    /// <summary>
    /// Everything the state string is computed from: each collection's sync counter and the
    /// latest collection update, so a collection change flips the state.
    /// </summary>
    public static Snapshot SnapshotOf(IEnumerable<DavCollectionAccess> collections)
    {
        // Sorting by collection id makes the encoded state independent of the order collections
        // are listed in.
        SortedDictionary<Guid, long> seqs = new();
        long stamp = 0;
        foreach (DavCollectionAccess c in collections)
        {
            seqs[c.Collection.Id] = c.Collection.SyncSeq;
            // The stamp is the latest collection update, which ChangesAsync compares against copy
            // creation times to tell new objects from old.
            stamp = Math.Max(stamp, c.Collection.UpdatedAtUtc.ToUnixTimeMilliseconds());
        }
        return new Snapshot(stamp, seqs);
    }

    public static async Task<Dictionary<string, DavJmapObject>> LoadAsync(
        IMailStore store, IEnumerable<DavCollectionAccess> collections, Func<DavResourceItem, bool>? include, CancellationToken ct)
    {
        Dictionary<string, DavJmapObject> map = new(StringComparer.Ordinal);
        foreach (DavCollectionAccess access in collections)
            foreach (DavResourceItem item in await store.ListDavItemsAsync(access.Collection.Id, includeDeleted: false, ct).ConfigureAwait(false))
            {
                if (include is not null && !include(item))
                    continue;
                // Items without a uid are keyed by their href name minus extension, and the same
                // fallback in ChangesAsync keeps both paths agreeing on the id.
                string uid = string.IsNullOrWhiteSpace(item.Uid) ? Path.GetFileNameWithoutExtension(item.HrefName) : item.Uid!;
                string id = IdForUid(uid);
                // The first collection to list a uid supplies the primary copy, so the order of
                // the collections passed in decides Primary and PrimaryAccess.
                if (!map.TryGetValue(id, out DavJmapObject? obj))
                    map[id] = obj = new DavJmapObject { Id = id, Uid = uid };
                obj.Copies.Add((access, item));
            }
        return map;
    }

    /// <summary>
    /// A state that still names this substrate is diffed per collection by sync_seq: a uid
    /// changed in any of them is exactly what the client asked about, and a uid that is
    /// gone everywhere destroyed.
    /// </summary>
    public static async Task<(List<string> Created, List<string> Updated, List<string> Destroyed)?> ChangesAsync(
        IMailStore store, IReadOnlyList<DavCollectionAccess> collections, IReadOnlyDictionary<string, DavJmapObject> live,
        string? oldState, Func<DavResourceItem, bool>? include, CancellationToken ct)
    {
        Snapshot? old = Snapshot.Decode(oldState);
        if (old is null)
            return null;
        Dictionary<Guid, DavCollectionAccess> current = collections.ToDictionary(c => c.Collection.Id);
        // A collection dropped since the snapshot, such as a revoked share, cannot be diffed by
        // counters, so the caller must fall back; collections added since are diffed from zero
        // instead.
        if (old.Seqs.Keys.Any(k => !current.ContainsKey(k)))
            return null;

        Dictionary<string, bool> touched = new(StringComparer.Ordinal); // uid => born after the snapshot
        foreach (DavCollectionAccess access in collections)
        {
            // A collection missing from the old state starts at zero, so all of its items, deleted
            // ones included, are reported.
            long since = old.Seqs.TryGetValue(access.Collection.Id, out long s) ? s : 0;
            if (access.Collection.SyncSeq <= since)
                continue;
            foreach (DavResourceItem item in await store.ListDavItemsAsync(access.Collection.Id, includeDeleted: true, ct).ConfigureAwait(false))
            {
                if (item.SyncSeq <= since)
                    continue;
                // The filter applies only to live items, because a deleted row may no longer
                // satisfy it yet its removal must still reach the client.
                if (include is not null && item.DeletedAtUtc is null && !include(item))
                    continue;
                string uid = string.IsNullOrWhiteSpace(item.Uid) ? Path.GetFileNameWithoutExtension(item.HrefName) : item.Uid!;
                bool born = CreatedOf(item).ToUnixTimeMilliseconds() > old.StampMs;
                // A uid touched in several collections counts as born only if every touched copy
                // was made after the snapshot; one older copy makes the whole object pre-existing.
                touched[IdForUid(uid)] = touched.TryGetValue(IdForUid(uid), out bool b) ? b & born : born;
            }
        }

        List<string> created = new(), updated = new(), destroyed = new();
        foreach ((string id, bool newborn) in touched)
            if (live.TryGetValue(id, out DavJmapObject? obj))
            {
                // Checking the live object's earliest copy as well keeps a uid whose new copy
                // joined an older surviving copy in an untouched collection reported as updated,
                // not created.
                if (newborn && obj.Created.ToUnixTimeMilliseconds() > old.StampMs) created.Add(id);
                else updated.Add(id);
            }
            // Born and gone since the snapshot: the client never saw it, so it is not reported.
            else if (!newborn) destroyed.Add(id);
        return (created, updated, destroyed);
    }

    /// <summary>
    /// A href derived from the uid: a client reconciling its local store may skip the
    /// server's echo when its own href for the same object differs.
    /// </summary>
    public static string HrefFor(string uid, string extension)
    {
        // Characters outside the allowed set become '-' and leading or trailing dots are trimmed;
        // an empty or over-120 result uses the hash instead.
        string name = new string(uid.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '@' ? c : '-').ToArray()).Trim('.');
        if (name.Length == 0 || name.Length > 120)
            name = JmapJson.StableHash(uid);
        return name + extension;
    }

    public sealed record Snapshot(long StampMs, SortedDictionary<Guid, long> Seqs)
    {
        public string Encode()
        {
            StringBuilder sb = new();
            sb.Append(StampMs.ToString(CultureInfo.InvariantCulture)).Append(';');
            sb.Append(string.Join(",", Seqs.Select(kv => $"{kv.Key:N}:{kv.Value.ToString(CultureInfo.InvariantCulture)}")));
            // The "d" prefix marks this encoding; Decode rejects any other state, which makes
            // ChangesAsync return null.
            return "d" + JmapJson.B64Url(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        public static Snapshot? Decode(string? state)
        {
            // Any malformed part yields null rather than an exception, so a bad state from a
            // client is treated like an unknown one.
            if (state is null || !state.StartsWith('d'))
                return null;
            byte[]? bytes = JmapJson.FromB64Url(state[1..]);
            if (bytes is null)
                return null;
            string text = Encoding.UTF8.GetString(bytes);
            int semi = text.IndexOf(';');
            if (semi < 0 || !long.TryParse(text[..semi], NumberStyles.Integer, CultureInfo.InvariantCulture, out long stamp))
                return null;
            SortedDictionary<Guid, long> seqs = new();
            // An empty counter list decodes to a snapshot with no collections, which every current
            // collection then diffs from zero.
            foreach (string pair in text[(semi + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = pair.IndexOf(':');
                if (colon < 0 || !Guid.TryParseExact(pair[..colon], "N", out Guid id) || !long.TryParse(pair[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out long seq))
                    return null;
                seqs[id] = seq;
            }
            return new Snapshot(stamp, seqs);
        }
    }
}
