using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using System.Security.Cryptography;
using System.Text;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Mapi.Store;

public static class MapiChangeTracker
{
    public const uint VersionTag = 0x7DF30014;              // PT_I8, stored object version
    public const uint ChangeNumberTag = 0x7DF40014;         // PT_I8, the object's change number (GlobCnt)
    public const uint ClientChangeKeyTag = 0x7DF90102;      // PT_BINARY, client PidTagChangeKey
    public const uint ClientPclTag = 0x7DFA0102;            // PT_BINARY, client predecessor change list
    public const uint ClientCnTag = 0x7DFB0014;             // PT_I8, change number the client change key belongs to

    /// <summary>
    /// Bounds the predecessor change list (client entries the folder has seen). Offline peers
    /// replay old CNs, so without this the union would accrete forever and every SetProperties
    /// response would swell.
    /// </summary>
    private const int MaxPclEntries = 64;
    public const uint FolderModifiedTag = 0x7DFC0040;       // PT_SYSTIME, folder-content change time

    /// <summary>
    /// Folder fingerprint revision. Bump on any change to what <see cref="FolderVersion"/>
    /// encodes so existing sessions re-baseline after an upgrade.
    /// </summary>
    public const int FolderFormatRevision = 4;

    /// <summary>
    /// Returns key → change number for the given objects. Objects whose stored version differs
    /// from the current one get fresh numbers from one allocated block of consecutive GlobCnts,
    /// written back in a single batched Store write.
    /// </summary>
    public static Task<Dictionary<string, long>> ChangeNumbersAsync(IMapiStore mapi, Guid owner,
        IReadOnlyList<(string Key, long CurrentVersion)> objects, CancellationToken ct)
        => ChangeNumbersAsync(mapi, owner, objects, null, ct);

    /// <summary>
    /// As above; when <paramref name="modified"/> is given, each object's modification time is
    /// reported in it, and objects that get a fresh change number are stamped with the current time.
    /// </summary>
    public static async Task<Dictionary<string, long>> ChangeNumbersAsync(IMapiStore mapi, Guid owner,
        IReadOnlyList<(string Key, long CurrentVersion)> objects,
        Dictionary<string, DateTimeOffset>? modified, CancellationToken ct)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        // Empty input returns without reading the store or allocating numbers.
        if (objects.Count == 0)
        {
            return result;
        }
        var all = await mapi.GetPropertiesAsync(owner, objects.Select(o => o.Key).ToList(), ct).ConfigureAwait(false);
        var stale = new List<(string Key, long Version)>();
        foreach (var (key, version) in objects)
        {
            long? storedVersion = null;
            long? cn = null;
            if (all.TryGetValue(key, out var p))
            {
                foreach (var stored in p)
                {
                    if (stored.Tag == VersionTag)
                    {
                        storedVersion = PropertyBag.Decode(stored)?.Value as long?;
                    }
                    else if (stored.Tag == ChangeNumberTag)
                    {
                        cn = PropertyBag.Decode(stored)?.Value as long?;
                    }
                    else if (modified != null && stored.Tag == FolderModifiedTag
                             && PropertyBag.Decode(stored)?.Value is DateTime mt)
                    {
                        // Holds stored times for up-to-date objects. For stale ones it is
                        // overwritten with the new time below.
                        modified[key] = Utc(mt);
                    }
                }
            }
            // A number is reused only when the stored version matches and a number exists. A
            // missing stored version always counts as stale.
            if (storedVersion == version && cn != null)
            {
                result[key] = cn.Value;
            }
            else
            {
                stale.Add((key, version));
            }
        }
        if (stale.Count > 0)
        {
            // All objects in one batch share one timestamp.
            var now = DateTime.UtcNow;
            // The block holds stale.Count consecutive numbers. With 3 stale objects and start 500,
            // they get 500, 501 and 502 in list order.
            var start = await mapi.AllocateGlobCntAsync(owner, stale.Count, ct).ConfigureAwait(false);
            var updates = new List<(string Key, IReadOnlyList<MapiStoredProperty> Values)>(stale.Count);
            for (var i = 0; i < stale.Count; i++)
            {
                var cn = start + i;
                result[stale[i].Key] = cn;
                var values = new List<MapiStoredProperty>(3)
                {
                    PropertyBag.Encode(new PropValue(VersionTag, stale[i].Version)),
                    PropertyBag.Encode(new PropValue(ChangeNumberTag, cn)),
                };
                if (modified != null)
                {
                    values.Add(PropertyBag.Encode(new PropValue(FolderModifiedTag, now)));
                    modified[stale[i].Key] = Utc(now);
                }
                updates.Add((stale[i].Key, values));
            }
            await mapi.SetManyPropertiesAsync(owner, updates, ct).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Assigns a fresh change number to a folder and stamps its modification time in one
    /// Store write, keeping the stored version. Returns (change number, modification time).
    /// </summary>
    public static async Task<(long ChangeNumber, DateTimeOffset Modified)> AssignFolderChangeAsync(
        IMapiStore mapi, Guid owner, string key, CancellationToken ct)
    {
        var v = await mapi.GetPropertiesAsync(owner, key, ct).ConfigureAwait(false);
        // An absent stored version is written back as 0. The version is rewritten with the number
        // so the pair stays together.
        var version = v.Where(p => p.Tag == VersionTag).Select(p => PropertyBag.Decode(p)?.Value as long?).FirstOrDefault() ?? 0;
        var cn = await mapi.AllocateGlobCntAsync(owner, 1, ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        await mapi.SetPropertiesAsync(owner, key, new[]
        {
            PropertyBag.Encode(new PropValue(VersionTag, version)),
            PropertyBag.Encode(new PropValue(ChangeNumberTag, cn)),
            PropertyBag.Encode(new PropValue(FolderModifiedTag, now)),
        }, ct).ConfigureAwait(false);
        return (cn, Utc(now));
    }

    /// <summary>
    /// Marks the value as UTC without converting it, so callers must pass UTC times.
    /// </summary>
    private static DateTimeOffset Utc(DateTime t) => new(DateTime.SpecifyKind(t, DateTimeKind.Utc));

    /// <summary>
    /// Assigns a fresh change number to one object and stores it together with the object's
    /// current version in a single Store write. Returns the new change number. Batched callers
    /// use <see cref="ChangeNumbersAsync(IMapiStore, Guid, IReadOnlyList{ValueTuple{string, long}}, CancellationToken)"/>.
    /// </summary>
    public static async Task<long> BumpAsync(IMapiStore mapi, Guid owner, string key, CancellationToken ct)
    {
        // A number is allocated before the read, so it is used up even if the read or write fails.
        var cn = await mapi.AllocateGlobCntAsync(owner, 1, ct).ConfigureAwait(false);
        var v = await mapi.GetPropertiesAsync(owner, key, ct).ConfigureAwait(false);
        var version = v.Where(p => p.Tag == VersionTag).Select(p => PropertyBag.Decode(p)?.Value as long?).FirstOrDefault() ?? 0;
        await mapi.SetPropertiesAsync(owner, key, new[]
        {
            PropertyBag.Encode(new PropValue(VersionTag, version)),
            PropertyBag.Encode(new PropValue(ChangeNumberTag, cn)),
        }, ct).ConfigureAwait(false);
        return cn;
    }

    /// <summary>
    /// Stamps the change bundle on a downloaded message bag: PidTagChangeNumber,
    /// PidTagChangeKey and PidTagPredecessorChangeList.
    /// </summary>
    public static void Apply(PropertyBag bag, Guid replGuid, long cn)
    {
        // The property holds the full id built from cn. Reapply recovers cn from it through
        // GlobCntOf.
        bag.Set(0x67A40014, (long)MapiIds.MakeId(cn, 1)); // PidTagChangeNumber
        var (changeKey, pcl) = ChangeInfo(bag, replGuid, cn);
        bag.Set(0x65E20102, changeKey);
        bag.Set(0x65E30102, pcl);
    }

    /// <summary>
    /// Re-stamps the change bundle on a bag from its own PidTagChangeNumber and the given
    /// replica GUID. No-op when the change number is absent or zero.
    /// </summary>
    public static void Reapply(PropertyBag bag, Guid replGuid)
    {
        // An absent, non-long or zero change number leaves the bag untouched.
        if (bag.Get(0x67A40014) is PropValue pv && pv.Value is long idVal && idVal != 0)
        {
            Apply(bag, replGuid, MapiIds.GlobCntOf((ulong)idVal));
        }
    }

    /// <summary>
    /// ChangeKey + PCL values to stamp on an object with the given change number. Without a
    /// plausible stored client change key, the replica XID and its own PCL are used. Otherwise
    /// the client PCL is merged with the client change key; when the stored client CN equals
    /// <paramref name="cn"/> the client change key is returned, else the replica XID is merged
    /// in as well and returned.
    /// </summary>
    public static (byte[] ChangeKey, byte[] Pcl) ChangeInfo(PropertyBag bag, Guid replGuid, long cn)
    {
        var replXid = MapiIds.Xid(replGuid, cn);
        // An XID needs a 16-byte GUID plus at least one counter byte, and its length must fit the
        // single PCL size byte. Any other value is treated as no client key.
        if (bag.Get(ClientChangeKeyTag)?.Value is not byte[] { Length: >= 17 and <= 255 } clientKey)
        {
            return (replXid, MapiIds.PredecessorChangeList(replGuid, cn));
        }
        var pcl0 = bag.Get(ClientPclTag)?.Value is byte[] p0 ? p0 : Array.Empty<byte>();
        var list = ParsePcl(pcl0);
        Merge(list, clientKey);
        // A stored client CN equal to cn means nothing changed the object after the client wrote
        // it, so the client's own change key is still current. Otherwise a later server change is
        // recorded by merging in the replica XID.
        if (bag.Get(ClientCnTag)?.Value is long clientCn && clientCn == cn)
        {
            return (clientKey, SerializePcl(list));
        }
        Merge(list, replXid);
        return (replXid, SerializePcl(list));
    }

    /// <summary>
    /// Properties recording a client-created change: the client change key, the client PCL
    /// with that change key merged in, and the change number they belong to.
    /// </summary>
    public static IReadOnlyList<PropValue> ClientChange(byte[] changeKey, byte[] pcl, long cn)
    {
        // A null client PCL counts as empty.
        var list = ParsePcl(pcl ?? Array.Empty<byte>());
        Merge(list, changeKey);
        return new[]
        {
            new PropValue(ClientChangeKeyTag, changeKey),
            new PropValue(ClientPclTag, SerializePcl(list)),
            new PropValue(ClientCnTag, cn),
        };
    }

    /// <summary>Parses a serialized PCL into its XIDs (each length-prefixed).</summary>
    public static List<byte[]> ParsePcl(byte[] pcl)
    {
        var list = new List<byte[]>();
        var p = 0;
        while (p < pcl.Length && list.Count < MaxPclEntries)
        {
            int len = pcl[p];
            // A size under 17, or one that runs past the buffer, ends parsing. That entry and
            // everything after it are dropped, not skipped.
            if (len < 17 || p + 1 + len > pcl.Length)
            {
                break;
            }
            list.Add(pcl[(p + 1)..(p + 1 + len)].ToArray());
            p += 1 + len;
        }
        return list;
    }

    /// <summary>
    /// Folds <paramref name="xid"/> into a PCL: an entry with the same replica GUID is replaced
    /// only when the incoming counter compares greater; other replicas get their own entry.
    /// </summary>
    public static void Merge(List<byte[]> list, byte[] xid)
    {
        if (xid.Length < 17)
        {
            return;
        }
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].AsSpan(0, 16).SequenceEqual(xid.AsSpan(0, 16)))
            {
                if (CompareCounter(xid, list[i]) > 0)
                {
                    list[i] = xid;
                }
                return;
            }
        }
        // Once the list holds MaxPclEntries, an XID for a new replica is dropped. Updates to
        // replicas already listed still apply.
        if (list.Count < MaxPclEntries)
        {
            list.Add(xid);
        }
    }

    /// <summary>Same-guid counter comparison for PCL merge: size first, byte values only as a tie-break.</summary>
    private static int CompareCounter(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
        {
            // A longer XID always wins, whatever its bytes: a 23-byte entry replaces a 22-byte
            // one.
            return a.Length.CompareTo(b.Length);
        }
        // Only reached for equal lengths. The counter bytes are compared left to right, so the
        // first differing byte decides.
        return a.AsSpan(16).SequenceCompareTo(b.AsSpan(16));
    }

    /// <summary>Serializes a PCL: 1 size byte (17..255) + raw XID per replica,
    /// sorted by replica GUID and deduplicated by GUID via <see cref="Merge"/>.</summary>
    public static byte[] SerializePcl(List<byte[]> list)
    {
        var dedup = new List<byte[]>(list.Count);
        foreach (var x in list)
        {
            if (x is { Length: >= 17 and <= 255 })
            {
                // Merging again keeps one entry per GUID with the greatest counter. Entries
                // outside 17..255 are dropped because their size cannot be written in one byte.
                Merge(dedup, x);
            }
        }
        // Sorting by GUID makes the same set of XIDs always serialize to the same bytes.
        dedup.Sort((a, b) => a.AsSpan(0, 16).SequenceCompareTo(b.AsSpan(0, 16)));
        var pcl = new byte[dedup.Sum(x => 1 + x.Length)];
        var p = 0;
        foreach (var x in dedup)
        {
            // Example: a 22-byte XID is written as 0x16 followed by its 22 bytes, 23 bytes in all.
            pcl[p++] = (byte)x.Length;
            x.CopyTo(pcl, p);
            p += x.Length;
        }
        return pcl;
    }

    /// <summary>
    /// Stable fingerprint of a folder's name, parent, class, visibility, format revision and,
    /// for mailbox and DAV folders, content state. The value is arbitrary; only change matters.
    /// </summary>
    public static long FolderVersion(MapiFolder f)
    {
        // Special folders hash by their kind rather than display name, so renaming one does not
        // change its fingerprint.
        var name = f.Special is not MapiSpecialFolder.None ? "special:" + f.Special : f.DisplayName;
        var meta = $"{name}\u0001{f.ParentKey}\u0001{f.ContainerClass}\u0001{f.Hidden}\u0001r{FolderFormatRevision}{ContentState(f)}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(meta));
        // Keeps the first 8 hash bytes, read in platform byte order, and clears the sign bit so
        // the fingerprint is never negative.
        return BitConverter.ToInt64(hash, 0) & long.MaxValue;
    }

    private static string ContentState(MapiFolder f) => f.Source switch
    {
        MapiFolderSource.ImapMailbox when f.Mailbox is { } m => $"\u0001c{m.HighestModSeq}/{m.MessageCount}/{m.UnseenCount}",
        MapiFolderSource.DavCollection when f.Dav is { } d => $"\u0001c{d.SyncSeq}",
        _ => string.Empty,
    };
}
