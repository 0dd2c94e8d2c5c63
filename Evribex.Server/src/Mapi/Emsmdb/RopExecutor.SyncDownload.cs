/*
 * Prepares an incremental-sync download for one logon, either of the folder hierarchy or of one
 * folder's messages. StartDownloadAsync resets the sync object's stream and pending queue. For a
 * hierarchy it writes a change block per folder through WriteFolderChangeAsync; for content it
 * queues the changed items gathered from IMAP, DAV and native object records. Both paths leave a
 * Tail delegate on the sync object that writes the deleted set, the new state sets and the end
 * marker. IsExcludedByConfig and Unicodify filter and convert folder properties as they are
 * streamed.
 */
using System.IO;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Prepares a folder download: orders the folder hierarchy for a hierarchy sync, otherwise
    /// queues the changed (CN not in the seen set) messages newest first, honoring the
    /// normal/associated scope. The state properties and the end marker are written by the tail.
    /// </summary>
    private async Task StartDownloadAsync(SyncDownloadObject sync, CancellationToken ct)
    {
        var mailbox = sync.Logon.Mailbox;
        var repl = mailbox.ReplGuid;
        sync.Stream = new();
        sync.Pending = new();
        sync.Named = await NamedMapAsync(mailbox, ct).ConfigureAwait(false);
        // One GLOBCNT is allocated here, and the new seen sets claim the whole range 1..watermark.
        // So change numbers issued up to now count as seen after this sync, even for objects that
        // are not sent.
        var watermark = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
        // The client's uploaded state: given holds the ids it has, and seen holds the change
        // numbers it has.
        var given = StateSet(sync, FxTag.MetaTagIdsetGiven);
        var seen = StateSet(sync, FxTag.MetaTagCnsetSeen);
        // Deletions are reported only while bit 0x2 is clear.
        bool deletions = (sync.SyncFlags & 0x2) == 0; // NoDeletions suppresses the deleted set
        if (sync.SyncType == 2) // hierarchy
        {
            mailbox.Invalidate();
            IReadOnlyList<MapiFolder> folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
            // If the sync folder is missing from the listing, the walk starts from sync.Folder
            // itself.
            var root = folders.FirstOrDefault(f => f.Key == sync.Folder.Key) ?? sync.Folder;
            var ordered = new List<MapiFolder>();
            // Breadth-first walk with each folder's children in ordinal display-name order, so a
            // parent is always emitted before its children and the root itself is never added.
            // Example: root has B and A, and A has C; the order is A, B, C.
            Queue<MapiFolder> queue = new([root]);
            while (queue.Count > 0)
            {
                MapiFolder f = queue.Dequeue();
                foreach (MapiFolder child in folders.Where(c => c.ParentKey == f.Key).OrderBy(c => c.DisplayName, StringComparer.Ordinal))
                {
                    ordered.Add(child);
                    queue.Enqueue(child);
                }
            }

            var newSeen = new IdSet();
            // The set starts as the full watermark range, and the change numbers of sent folders
            // are added on top.
            newSeen.AddRange(repl, 1, watermark);
            var sentKeys = new List<string>();
            foreach (MapiFolder f in ordered)
            {
                // A folder whose change number is already in the client's seen set is skipped, but
                // it still counts toward the given set.
                if (seen.Contains(repl, f.ChangeNumber))
                {
                    continue; // client already has this folder version
                }

                await WriteFolderChangeAsync(sync, f, root, ct).ConfigureAwait(false);
                newSeen.Add(repl, f.ChangeNumber);
                sentKeys.Add(f.Key);
            }
            int sent = sentKeys.Count;
            // Diagnostic line that lists the sent keys only when 1 to 8 folders were sent.
            Note($"folders {ordered.Count} sent {sent} first-sync {given.RangesOf(repl).Count == 0}{(sent > 0 && sent <= 8 ? " [" + string.Join(" ", sentKeys) + "]" : "")}");

            // folders the client knows that no longer exist
            var currentFolders = ordered.Select(f => f.GlobCnt).ToHashSet();
            // The given set is rebuilt from every folder in the walk, sent or not.
            var newGiven = IdSet.FromValues(repl, currentFolders);
            // With NoDeletions set, an empty set is used, so the tail writes no deleted block.
            var deleted = deletions ? Deleted(given, repl, currentFolders) : new IdSet();
            // The tail closure captures the sets computed now and runs after the folder blocks
            // already in the stream.
            sync.Tail = s =>
            {
                if (deleted.RangesOf(repl).Count > 0)
                {
                    s.Marker(0x40130003u);
                    s.Raw(FxTag.MetaTagIdsetDeleted, deleted.Serialize(false, null));
                }

                WriteState(s, newGiven, newSeen, null, null);
                s.Marker(FxTag.IncrSyncEnd);
            };
            return;
        }

        // content sync: CnsetSeen is kept per scope
        var seenFai = StateSet(sync, FxTag.MetaTagCnsetSeenFAI);
        var read = StateSet(sync, FxTag.MetaTagCnsetRead);
        // Mask 0x10|0x30 equals 0x30, so normal items are wanted when bit 0x20 is set or neither
        // 0x10 nor 0x20 is set. Flags 0 gives normal only, 0x10 gives associated only, and 0x30
        // gives both.
        bool wantNormal = (sync.SyncFlags & 0x20) != 0 || (sync.SyncFlags & (0x10 | 0x30)) == 0;
        bool wantFai = (sync.SyncFlags & 0x10) != 0;
        MapiFolder folder = sync.Folder;
        List<(SyncItem Item, DateTime When)> items = new();
        var current = new HashSet<long>();
        var outOfScope = 0;
        if (wantNormal && folder.Source == MapiFolderSource.ImapMailbox)
        {
            IReadOnlyList<(MailMessageMeta Meta, long Glob, long Cn)> messages =
                await mailbox.ListImapMessagesAsync(folder, ct).ConfigureAwait(false);
            foreach ((MailMessageMeta meta, long glob, long cn) in messages)
            {
                // a restricted synchronizer must not see this item: it stays out of the
                // snapshot and out of IdsetGiven
                if (sync.Restriction is { } restriction
                    && !restriction.Evaluate(tag => mailbox.GetMessageSummary(folder, meta, glob, cn).Get(tag)))
                {
                    outOfScope++;
                    continue;
                }

                current.Add(glob);
                // Size is floored at 1, so the progress byte totals never get a zero or negative
                // entry.
                items.Add((new SyncItem(MapiMailbox.MessageKey(meta.Id), glob, cn, false, Math.Max(1, meta.SizeBytes)), meta.InternalDateUtc.UtcDateTime));
            }
        }

        if (wantNormal && folder.Source == MapiFolderSource.DavCollection)
        {
            // CalDAV/CardDAV collection: each resource is listed with its GLOBCNT and the CN
            // recorded for it
            IReadOnlyList<(DavResourceItem Item, long Glob, long Cn)> davItems =
                await mailbox.ListDavItemsAsync(folder, ct).ConfigureAwait(false);
            // Keyed by the bridge key; a later resource with the same key overwrites the earlier
            // entry. The map is kept on the sync object.
            var index = new Dictionary<string, (DavResourceItem Item, long Cn)>(davItems.Count, StringComparer.Ordinal);
            foreach ((DavResourceItem davItem, long davGlob, long davCn) in davItems)
            {
                string davKey = MapiDavBridge.Key(davItem);
                index[davKey] = (davItem, davCn);
                current.Add(davGlob);
                // Events sort by start time, and resources without one fall back to their update
                // time.
                items.Add((new SyncItem(davKey, davGlob, davCn, false, 1024), davItem.StartUtc?.UtcDateTime ?? davItem.UpdatedAtUtc.UtcDateTime));
            }

            sync.DavItemsByKey = index;
        }

        IReadOnlyList<MapiObjectRecord> all = await _mapi.ListObjectsAsync(mailbox.Owner.Id, folder.Key, false, ct).ConfigureAwait(false);
        List<MapiObjectRecord> allNatives = all.Where(o => o.Kind is MapiObjectKind.Message or MapiObjectKind.FaiMessage).ToList();
        // Stays null when there are no native records. The loop below then has nothing to index,
        // and the existence pass checks for null.
        IReadOnlyDictionary<string, long> allGlobs = allNatives.Count > 0
            ? await _mapi.GetOrAssignGlobCntsAsync(mailbox.Owner.Id, allNatives.Select(n => n.ObjectKey).ToList(), ct).ConfigureAwait(false)
            : null!;
        foreach (MapiObjectRecord obj in allNatives)
        {
            // && binds tighter than ||, so each kind is taken only when its own scope is wanted.
            if (obj.Kind == MapiObjectKind.Message && wantNormal || obj.Kind == MapiObjectKind.FaiMessage && wantFai)
            {
                long glob = allGlobs[obj.ObjectKey];
                current.Add(glob);
                items.Add((new SyncItem(obj.ObjectKey, glob, obj.ChangeNumber, obj.Kind == MapiObjectKind.FaiMessage, 1024), obj.UpdatedAtUtc.UtcDateTime));
            }
        }

        // new state from THIS sync
        IdSet newSeenNormal = wantNormal ? new IdSet() : seen;
        // A wanted scope gets a fresh set. An unwanted scope passes the client's old set through
        // unchanged, so its state comes back as it was.
        if (wantNormal)
        {
            newSeenNormal.AddRange(repl, 1, watermark);
        }

        IdSet newSeenFai = wantFai ? new IdSet() : seenFai;
        if (wantFai)
        {
            newSeenFai.AddRange(repl, 1, watermark);
        }

        // When normal items are wanted, the read set is the same object as newSeenNormal, so the
        // two are written with the same contents.
        IdSet newRead = wantNormal ? newSeenNormal : read;

        // changed only: associated first, then newest first
        foreach ((SyncItem item, _) in items.OrderByDescending(x => x.Item.Associated).ThenByDescending(x => x.When))
        {
            // Items run associated first (true sorts above false when descending), then newest
            // first. Each is checked against the client's old set for its own scope, and a queued
            // item's change number goes into the matching new set.
            IdSet scopeSeen = item.Associated ? seenFai : seen;
            if (scopeSeen.Contains(repl, item.Cn))
            {
                continue; // client already has this version
            }

            sync.Pending.Enqueue(item);
            (item.Associated ? newSeenFai : newSeenNormal).Add(repl, item.Cn);
        }

        // One step per queued item.
        sync.TotalSteps = sync.Pending.Count;
        Note($"items {items.Count} changed {sync.Pending.Count} normal {wantNormal} fai {wantFai}" + (sync.Restriction is { } r ? $" out-of-scope {outOfScope} filter {Restriction.Describe(r)}" : string.Empty));
        // Bit 0x8000 asks for a 32-byte progress header: version, padding, FAI count and byte
        // total, normal count, four zero bytes, and normal byte total.
        sync.Progress = (sync.SyncFlags & 0x8000) != 0;
        if (sync.Progress)
        {
            IReadOnlyList<SyncItem> fai = sync.Pending.Where(p => p.Associated).ToList();
            IReadOnlyList<SyncItem> normal = sync.Pending.Where(p => !p.Associated).ToList();
            var progress = new MapiWriter(32);
            progress.WriteUInt16(0); // version
            progress.WriteUInt16(0); // padding
            progress.WriteUInt32((uint)fai.Count);
            progress.WriteUInt64((ulong)fai.Sum(p => p.Size));
            progress.WriteUInt32((uint)normal.Count);
            progress.WriteUInt32(0);
            progress.WriteUInt64((ulong)normal.Sum(p => p.Size));
            sync.Stream.Marker(0x4074000Bu);
            sync.Stream.Property(new PropValue(ProgressInformationTag, progress.ToArray()));
        }

        // Ids treated as still existing; this set drives both the deleted set and the carry-over
        // into given.
        var existingAll = new HashSet<long>(current);
        if (!wantNormal || !wantFai)
        {
            // The snapshot excludes the other scope, but that does not mean those messages are
            // gone. Count them as existing so they are not reported as deleted.
            if (allGlobs is not null)
            {
                foreach (MapiObjectRecord obj in allNatives)
                {
                    existingAll.Add(allGlobs[obj.ObjectKey]);
                }
            }
        }

        // IMAP messages were not listed when normal items are unwanted, so they are listed here
        // only to mark them as existing.
        if (!wantNormal && folder.Source == MapiFolderSource.ImapMailbox)
        {
            IReadOnlyList<(Evribex.Core.Domain.MailMessageMeta Meta, long Glob, long Cn)> rest =
                await mailbox.ListImapMessagesAsync(folder, ct).ConfigureAwait(false);
            foreach ((Evribex.Core.Domain.MailMessageMeta _, long glob, long _) in rest)
            {
                existingAll.Add(glob);
            }
        }

        // DAV resources are handled the same way, for the same reason.
        if (!wantNormal && folder.Source == MapiFolderSource.DavCollection)
        {
            IReadOnlyList<(DavResourceItem Item, long Glob, long Cn)> davRest =
                await mailbox.ListDavItemsAsync(folder, ct).ConfigureAwait(false);
            foreach ((DavResourceItem _, long davGlob, long _) in davRest)
            {
                existingAll.Add(davGlob);
            }
        }

        // Given starts as exactly the ids in this snapshot.
        IdSet givenNow = IdSet.FromValues(repl, current);
        IdSet deletedIds = deletions ? Deleted(given, repl, existingAll) : new IdSet();
        // objects outside this snapshot that the client already has stay "given"
        foreach (GlobRange range in given.RangesOf(repl))
        {
            // Each range is scanned for at most one million ids. Example: the range 10..2,000,000
            // is checked only up to 1,000,009, and ids past that are not carried over.
            for (long id = range.Low; id <= range.High && id - range.Low < 1_000_000; id++)
            {
                // Ids that still exist but are outside this snapshot, such as the other scope's
                // messages, stay in given.
                if (existingAll.Contains(id) && !current.Contains(id))
                {
                    givenNow.Add(repl, id);
                }
            }
        }

        // Same shape as the hierarchy tail, but with per-scope seen sets and the read set.
        sync.Tail = s =>
        {
            if (deletedIds.RangesOf(repl).Count > 0)
            {
                s.Marker(0x40130003u);
                s.Raw(FxTag.MetaTagIdsetDeleted, deletedIds.Serialize(false, null));
            }

            WriteState(s, givenNow, newSeenNormal, newSeenFai, newRead);
            s.Marker(FxTag.IncrSyncEnd);
        };
    }

    /// <summary>Content for one folder during a hierarchy download: change marker + folder props.</summary>
    private async Task WriteFolderChangeAsync(SyncDownloadObject sync, MapiFolder f, MapiFolder root, CancellationToken ct)
    {
        var mailbox = sync.Logon.Mailbox;
        PropertyBag props = await mailbox.GetFolderPropertiesAsync(f, ct).ConfigureAwait(false);
        FxStream s = sync.Stream;
        MapiFolder? parent = f.ParentKey is null ? null : await mailbox.GetFolderByKeyAsync(f.ParentKey, ct).ConfigureAwait(false);
        // Folder-change marker, followed by the identifying properties and then the folder's own
        // bag.
        s.Marker(0x40120003u);
        // Top-level folders and direct children of the sync root get an empty parent source key.
        s.Property(new(PropTags.ParentSourceKey, parent is null || parent.Key == root.Key ? [] : mailbox.SourceKeyOf(parent.GlobCnt)));
        s.Property(new(PropTags.SourceKey, mailbox.SourceKeyOf(f.GlobCnt)));
        s.Property(new(PropTags.LastModificationTime, f.ModifiedAtUtc.UtcDateTime));
        // The change key and predecessor change list are taken straight from the folder's property
        // bag.
        s.Property(props.Get(PropTags.ChangeKey)!.Value);
        s.Property(props.Get(PropTags.PredecessorChangeList)!.Value);
        s.Property(new(PropTags.DisplayName, f.DisplayName));
        // Extra flag 0x1 adds the folder id. The parent id is added when that flag or sync flag
        // 0x100 is set, and only if a parent exists.
        if ((sync.ExtraFlags & 0x1) != 0)
        {
            s.Property(new(PropTags.FolderId, (long)mailbox.Fid(f)));
        }

        if (parent is not null && ((sync.ExtraFlags & 0x1) != 0 || (sync.SyncFlags & 0x100) != 0))
        {
            s.Property(new(PropTags.ParentFolderId, (long)mailbox.Fid(parent)));
        }

        foreach (PropValue pv in props.All)
        {
            // Skips properties already written above, internal tags, and tags removed by the
            // sync's property list.
            if (FxExcludedFolderIds.Contains(pv.Id) || IsInternalTag(pv.Tag) || IsExcludedByConfig(sync, pv.Tag))
            {
                continue;
            }

            // 8-bit strings go out as Unicode, and named-property ids are resolved through the map
            // loaded at start.
            s.Property(Unicodify(pv), id => sync.Named.GetValueOrDefault(id));
        }

        // Diagnostics for plain folders and the Inbox, including a pointer trace unless property
        // 0x36D8 is excluded.
        if (f.Special is MapiSpecialFolder.None or MapiSpecialFolder.Inbox)
        {
            string pointer = IsExcludedByConfig(sync, 0x36D80102u) ? " 36D8 excluded" : await PointerTraceAsync(mailbox, props.All, ct).ConfigureAwait(false);
            Note($"{f.Key} cn {f.ChangeNumber}{pointer}");
        }
    }

    /// <summary>Whether a property is left out by the synchronization's property list.</summary>
    private static bool IsExcludedByConfig(SyncDownloadObject sync, uint tag)
    {
        // Only property ids are compared, so a listed tag matches every type variant of the same
        // id.
        var tagId = PropType.IdOf(tag);
        var requested = sync.Tags.Any(t => tagId == PropType.IdOf(t));
        var exclude = (sync.SyncFlags & 0x80) != 0;
        // With flag 0x80 the list is an inclusion list and unlisted tags are excluded; without it,
        // the listed tags are excluded. Example: tags [DisplayName] with 0x80 keeps DisplayName
        // and drops everything else.
        return exclude ? !requested : requested;
    }

    /// <summary>Downloading a Unicode hierarchy uses the Unicode variants.</summary>
    private static PropValue Unicodify(PropValue v) => v.Type switch
    {
        PropType.String8 => new(PropType.WithType(v.Tag, PropType.Unicode), v.Value),
        PropType.MvString8 => new(PropType.WithType(v.Tag, PropType.MvUnicode), v.Value),
        _ => v,
    };
}
