/*
 * Applies a client's incremental-sync uploads to the mailbox: folder creations, moves and renames;
 * deletions of folders or messages; and read-state changes. Each handler takes the sync collector
 * from the request's input handle and checks a share permission on the collector's folder. It then
 * maps every client source key to a global counter with GlobCntOfSourceKey and writes through the
 * MAPI object store, the mail store or the DAV collection store, depending on where the folder or
 * message lives. Mailbox caches are invalidated after writes so later lookups read fresh rows.
 * Every handler sets the session's EventPending flag before writing its response header.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Localization;
using Evribex.Server.Mapi.Store;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using Evribex.Sieve;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    private async Task ImportHierarchyChangeAsync(
        RopImportHierarchyChangeRequest r, MapiWriter w, CancellationToken ct)
    {
        var col = Input<SyncCollectorObject>(r);
        // Only a hierarchy collector may import folder changes; a contents collector is rejected
        // with a raw error code.
        if (col.IsContents) throw new RopException(0x80040102);
        var mb = col.Logon.Mailbox;
        Require(mb, col.Folder, SharePermissions.ManageFolders);
        // A missing or empty parent source key leaves the collector's own folder as the parent.
        var parentSk = r.HierarchyValues.FirstOrDefault(v => v.Tag == PropTags.ParentSourceKey)
            .Value as byte[];
        var sk = r.HierarchyValues.FirstOrDefault(v => v.Tag == PropTags.SourceKey).Value as byte[];
        // The display name is matched by property id (tag >> 16), so any property type for it is
        // accepted. A missing or non-string value becomes empty and fails the check below, as do
        // names over 255 characters and names containing '/'.
        var name = (r.HierarchyValues.FirstOrDefault(v => v.Id == PropTags.DisplayName >> 16).Value
                as string ?? string.Empty).Trim();
        if (name.Length == 0 || name.Length > 255 || name.Contains('/'))
            throw new RopException(MapiError.InvalidParam);
        var all = await mb.GetFoldersAsync(ct);
        var parent = col.Folder;
        if (parentSk is { Length: > 0 })
        {
            var pg = GlobCntOfSourceKey(mb, parentSk)
                ?? throw new RopException(MapiError.NotFound);
            // A parent source key that maps to a counter but matches no known folder gets its own
            // distinct error code.
            parent = all.FirstOrDefault(f => f.GlobCnt == pg) ?? throw new RopException(0x80040803);
            Require(mb, parent, SharePermissions.ManageFolders);
        }
        // The folder's own source key must map to a counter. If a folder with that counter already
        // exists, the request is a move or rename; otherwise it is a creation.
        var globCnt = GlobCntOfSourceKey(mb, sk) ?? throw new RopException(MapiError.InvalidParam);
        var existing = all.FirstOrDefault(f => f.GlobCnt == globCnt);
        if (existing != null)
            Require(mb, existing, SharePermissions.ManageFolders);
        // One change number is allocated up front and used both for a newly created row and for
        // the native move below.
        var cn = await _mapi.AllocateGlobCntAsync(mb.Owner.Id, 1, ct);
        var fo = new FolderObject { Logon = col.Logon, Folder = existing ?? parent };
        if (existing == null)
        {
            // The case-insensitive duplicate-name check under the parent applies only to creation,
            // not to renames.
            if (all.Any(f => f.ParentKey == parent.Key
                    && f.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new RopException(0x80040604);
            var key = MapiMailbox.NativeKey("mf:");
            // The client's global counter is bound to the freshly generated key so that later
            // source-key lookups resolve to this folder.
            if (!await _mapi.BindGlobCntAsync(mb.Owner.Id, globCnt, key, ct))
                throw new RopException(MapiError.InvalidParam);
            var now = DateTimeOffset.UtcNow;
            await _mapi.UpsertObjectAsync(new MapiObjectRecord
            {
                PrincipalId = mb.Owner.Id, ObjectKey = key, ParentKey = parent.Key,
                Kind = MapiObjectKind.MailFolder, ChangeNumber = cn, CreatedAtUtc = now, UpdatedAtUtc = now
            }, ct);
            await _mapi.SetPropertiesAsync(mb.Owner.Id, key,
            [
                PropertyBag.Encode(new PropValue(PropTags.DisplayName, name))
            ], ct);
            // The cache is invalidated before GetFolderByKeyAsync so that the newly inserted
            // folder is visible.
            mb.Invalidate();
            fo.Folder = await mb.GetFolderByKeyAsync(key, ct)
                ?? throw new RopException(MapiError.CallFailed);
        }
        else if (existing.Special == MapiSpecialFolder.None
            && (existing.ParentKey != parent.Key || existing.DisplayName != name))
        {
            if (existing.Source == MapiFolderSource.ImapMailbox)
            {
                // Moving under the IPM subtree makes the mailbox top-level (null parent), and
                // moving under an IMAP folder adopts that mailbox's id. Any other parent keeps the
                // mailbox's current IMAP parent.
                var newParent = parent.Special == MapiSpecialFolder.IpmSubtree ? null
                    : parent.Source == MapiFolderSource.ImapMailbox ? parent.Mailbox!.Id
                    : existing.Mailbox!.ParentId;
                // A rename in place keeps the parent path of a hierarchical mailbox name.
                var fullName = newParent == existing.Mailbox!.ParentId ? MapiMailbox.RenamedMailboxName(existing.Mailbox.Name, name) : name;
                await _mail.UpsertMailboxAsync(
                    existing.Mailbox! with { Name = fullName, ParentId = newParent }, ct);
            }
            else if (existing.Source == MapiFolderSource.MapiNative)
            {
                // A folder cannot be moved under itself or any of its own subfolders.
                for (var anc = parent; anc != null; anc = all.FirstOrDefault(f => f.Key == anc.ParentKey))
                    if (anc.Key == existing.Key) throw new RopException(MapiError.InvalidParam);
                // If the object row is missing, the parent change is skipped but the display name
                // is still written.
                var row = await _mapi.GetObjectAsync(mb.Owner.Id, existing.Key, ct);
                if (row != null)
                    await _mapi.UpsertObjectAsync(row with
                    {
                        ParentKey = parent.Key, ChangeNumber = cn, UpdatedAtUtc = DateTimeOffset.UtcNow
                    }, ct);
                await _mapi.SetPropertiesAsync(mb.Owner.Id, existing.Key,
                [
                    PropertyBag.Encode(new PropValue(PropTags.DisplayName, name))
                ], ct);
            }
            mb.Invalidate();
        }
        // This is the pre-import change number, recorded only for the trace summary; a new folder
        // reports 0.
        var before = existing?.ChangeNumber ?? 0L;
        // The display name (already handled), internal tags and values of type 0x000a are excluded
        // from the extra properties written below.
        var extra = r.Values.Where(v => v.Id != PropTags.DisplayName >> 16 && !IsInternalTag(v.Tag)
            && v.Type is not 0x000a).ToList();
        if (extra.Count > 0)
        {
            // SetSpecial/SetProperties(06 rop) may have already promoted
            // this folder to an IMAP mailbox; write to the actual row.
            var target = await mb.GetFolderByKeyAsync(fo.Folder.Key, ct)
                ?? fo.Folder;
            await mb.SetFolderPropertiesAsync(target, extra, ct, false);
            mb.Invalidate();
            var after = await mb.GetFolderByKeyAsync(target.Key, ct);
            if (after != null)
                fo.Folder = await MaybePromoteToImapAsync(col.Logon, after, ct);
            // Archive declarations (managed-folder policy application).
            var arch = extra.FirstOrDefault(v => v.Id == PropTags.ArchiveTag >> 16);
            // The default value returned by FirstOrDefault has Tag 0, so a non-zero tag means the
            // property was sent. The tag comes from ArchiveTagOf or, failing that, from a positive
            // ArchivePeriod; null clears it.
            if (arch.Tag != 0)
            {
                var tag = ArchiveTagOf(arch.Value) ?? ((extra.FirstOrDefault(
                        v => v.Id == PropTags.ArchivePeriod >> 16).Value is int days && days > 0)
                    ? (Guid?)MapiRetentionTags.ArchiveTagFor(days, isDefault: false) : null);
                await ApplyFolderArchiveTagAsync(fo, tag, ct);
            }
            else
            {
                // ArchivePeriod sent without ArchiveTag: a positive day count sets the matching
                // tag, and zero or a negative count clears it.
                var per = extra.FirstOrDefault(v => v.Id == PropTags.ArchivePeriod >> 16);
                if (per.Tag != 0 && per.Value is int d)
                    await ApplyFolderArchiveTagAsync(fo, d > 0
                        ? MapiRetentionTags.ArchiveTagFor(d, isDefault: false) : null, ct);
                else if ((extra.FirstOrDefault(v => v.Id == 0x301D) is { Tag: not 0 }
                        arf) && arf.Value is int fl && (fl & 0x10) == 0)
                {
                    await _mapi.DeletePropertiesAsync(mb.Owner.Id, fo.Folder.Key,
                        [PropTags.ArchiveTag], ct);
                    await ApplyFolderArchiveTagAsync(fo, null, ct);
                }
            }
        }

        // The folder list is re-read by counter so the final row reflects any move, rename or
        // promotion made above.
        mb.Invalidate();
        var final = (await mb.GetFoldersAsync(ct)).FirstOrDefault(f => f.GlobCnt == globCnt);
        long? assigned = null;
        if (final != null)
        {
            // MarkFolderChangedAsync yields the change number assigned to this import.
            assigned = await mb.MarkFolderChangedAsync(final, ct);
            // The synced folder's change key makes the change our own.
        var ckh = r.HierarchyValues.FirstOrDefault(v => v.Tag == PropTags.ChangeKey).Value as byte[];
            // A change key of 17 to 255 bytes, together with the predecessor value at tag
            // 0x65E30102, is stored through ClientChange under the assigned number. This lets the
            // next sync recognise the change as the client's own.
            if (ckh is { Length: >= 17 and <= 255 })
            {
                var rr = ckh;
                var pcl = r.HierarchyValues.FirstOrDefault(v => v.Tag == 0x65E30102).Value as byte[];
                await _mapi.SetPropertiesAsync(mb.Owner.Id, final.Key,
                    MapiChangeTracker.ClientChange(rr, pcl, assigned.Value)
                        .Select(PropertyBag.Encode).ToList(), ct);
            }
            // The change number is recorded only when the folder was found, but the id on the next
            // line is always recorded.
            col.ImportedCns.Add(mb.ReplGuid, assigned.Value);
        }
        col.ImportedIds.Add(mb.ReplGuid, globCnt);
        // For example, a new folder with no extra properties that gets CN 42 produces a summary
        // ending in "new props  cn 0->42" (two spaces, since the tag list is empty).
        var summary = (final?.Key ?? "?") + " " + (existing == null ? "new" : "existing")
            + " props " + string.Join(",", extra.Select(v => v.Tag.ToString("X8")))
            + " cn " + before + "->" + (assigned?.ToString() ?? "-");
        var fp = await PointerTraceAsync(mb, extra, ct);
        Note(summary + fp);
        _session.EventPending = true;
        WriteHeader(w, r);
        // The response body after the header is a single 64-bit zero.
        w.WriteUInt64(0);
    }

    private async Task ImportDeletesAsync(RopImportDeletesRequest r, MapiWriter w, CancellationToken ct)
    {
        var col = Input<SyncCollectorObject>(r);
        var mb = col.Logon.Mailbox;
        // Bit 0x01 of Flags selects folder (hierarchy) deletion, and bit 0x02 selects hard
        // deletion.
        var hierarchy = (r.Flags & 0x01) != 0;
        var hard = (r.Flags & 0x02) != 0;
        Require(mb, col.Folder, hierarchy ? SharePermissions.ManageFolders : SharePermissions.Write);
        // Each value's byte-array list is flattened into one key list; values that are not
        // byte-array lists contribute nothing.
        var keys = r.Values.SelectMany(v => v.Value as byte[][] ?? []).ToList();
        // One change number is shared by every native object deleted in this call.
        var cn = await _mapi.AllocateGlobCntAsync(mb.Owner.Id, 1, ct);
        var all = await mb.GetFoldersAsync(ct);
        // At most 10,000 keys are processed and the rest are ignored. Keys that map to no counter
        // are skipped.
        foreach (var sk in keys.Take(10_000))
        {
            var g = GlobCntOfSourceKey(mb, sk);
            if (g is not { } globCnt) continue;
            if (hierarchy)
            {
                // FXICS subfolder deletion removes the folder AND its
                // content: collect the whole subtree.
                var root = all.FirstOrDefault(x => x.GlobCnt == globCnt);
                // Unknown folders, special folders, folders with the Special source and
                // DAV-sourced folders without a collection record are skipped silently.
                if (root is not { Special: MapiSpecialFolder.None }
                    || root.Source == MapiFolderSource.Special
                    || (root.Source == MapiFolderSource.DavCollection && root.Dav == null)) continue;
                Require(mb, root, SharePermissions.ManageFolders);
                // The list grows while it is iterated, giving a breadth-first subtree. For
                // example, root A with child B and grandchild C yields [A, B, C], and the reverse
                // order deletes C, then B, then A, so children always go before their parents.
                var doomed = new List<MapiFolder> { root };
                for (var i = 0; i < doomed.Count; i++)
                    doomed.AddRange(all.Where(x => x.ParentKey == doomed[i].Key));
                foreach (var f in ((IEnumerable<MapiFolder>)doomed).Reverse())
                {
                    await DeleteFolderContentsAsync(mb, f, hard, true, ct);
                    // IMAP mailboxes are unsubscribed, detached and renamed with their id instead
                    // of being removed.
                    if (f.Source == MapiFolderSource.ImapMailbox && f.Mailbox is { } row)
                    {
                        // Tombstone (not delete): the IMAP mapping
                        // resolves this persistent GUID forever.
                        await _mail.UpsertMailboxAsync(row with
                        {
                            IsSubscribed = false, ParentId = null,
                            Name = $"__deleted_{row.Id:N}"
                        }, ct);
                    }
                    else if (f.Source == MapiFolderSource.DavCollection && f.Dav is { } dcol
                        && f.Special == MapiSpecialFolder.None)
                    {
                        // The collection row is deleted, its caches are dropped and a groupware
                        // change event is published for its kind and slug.
                        await _mail.DeleteDavCollectionAsync(dcol.Id, ct);
                        // Drop the caches of the collection.
                        InvalidateDavCollectionCache(dcol.Id);
                        _services.Events.Publish(new GroupwareChangedEvent(
                            mb.Owner.Id, dcol.Kind, dcol.Slug));
                    }
                    else if (f.Source == MapiFolderSource.MapiNative)
                        await _mapi.DeleteObjectAsync(mb.Owner.Id, f.Key, cn, ct);
                }
                // The refresh after each subtree lets later keys in the same request skip folders
                // that are already gone.
                mb.Invalidate();
                all = await mb.GetFoldersAsync(ct);
            }
            else
            {
                // For a message, an IMAP message owned in the collector's folder is tried first,
                // then a DAV item, then a native "mm:" object.
                var key = await _mapi.ResolveGlobCntAsync(mb.Owner.Id, globCnt, ct);
                if (key == null) continue;
                var own = await OwnImapMessageAsync(mb, col.Folder, key, ct);
                // The hard flag chooses between soft deletion and expunge.
                if (own is not null) await _mail.SoftDeleteOrExpungeAsync(own.Id, hard, ct);
                else if (!await TryDeleteDavAsync(mb, col.Folder, key, ct))
                {
                    // Delete-in-place cancels a just-opened draft.
                    // OWN row — ResolveGlobCntAsync is tenant-wide and
                    // must never reach another user's native message.
                    if (key.StartsWith("mm:", StringComparison.Ordinal)
                        && await _mapi.GetObjectAsync(mb.Owner.Id, key, ct)
                            is { DeletedAtUtc: null } held
                        && held.ParentKey == col.Folder.Key)
                        await DeleteNativeMessageAsync(mb, key, cn, ct);
                }
            }
        }
        // The cache is invalidated once more after the loop, because the message path does not
        // invalidate per key.
        mb.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
    }

    private async Task ImportReadStateChangesAsync(
        RopImportReadStateChangesRequest r, MapiWriter w, CancellationToken ct)
    {
        var col = Input<SyncCollectorObject>(r);
        var mb = col.Logon.Mailbox;
        // The weakest write permission suffices, since only the read state changes.
        Require(mb, col.Folder, SharePermissions.WriteStateOnly);
        // At most 10,000 state entries are processed; entries whose key cannot be resolved are
        // skipped.
        foreach (var (sk, read) in r.States.Take(10_000))
        {
            if (GlobCntOfSourceKey(mb, sk) is not { } globCnt) continue;
            var key = await _mapi.ResolveGlobCntAsync(mb.Owner.Id, globCnt, ct);
            if (key == null) continue;
            // IMAP messages are looked up only within the collector's folder.
            var meta = await OwnImapMessageAsync(mb, col.Folder, key, ct);
            if (meta != null)
            {
                await SetImapReadAsync(meta, read, ct);
                // Capture the SELF-assigned CN (same value the next sync's
                // client-change detects - no spurious resend).
                var updated = await _mail.GetMessageByIdAsync(meta.Id, ct) ?? meta;
                col.ImportedCns.Add(mb.ReplGuid,
                    await mb.MessageCnAsync(updated, ct));
            }
            else if (key.StartsWith("mm:", StringComparison.Ordinal))
            {
                var props = await _mapi.GetPropertiesAsync(mb.Owner.Id, key, ct);
                var bag = new PropertyBag();
                bag.Overlay(props);
                var flags = bag.GetValue<int>(PropTags.MessageFlags);
                flags = read ? flags | 0x01 : flags & ~0x01;
                await _mapi.SetPropertiesAsync(mb.Owner.Id, key,
                [
                    PropertyBag.Encode(new PropValue(PropTags.MessageFlags, flags))
                ], ct);
            }
        }
        _session.EventPending = true;
        WriteHeader(w, r);
    }
}
