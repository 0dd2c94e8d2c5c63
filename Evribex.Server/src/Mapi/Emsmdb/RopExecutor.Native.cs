/*
 * Handles the ROPs for deleting, moving, copying, status-flagging and submitting messages, and for
 * attachments and property streams. A message key's prefix picks its backing store: "msg:" for
 * IMAP messages, "davi:" for DAV items and "mm:" for native objects. Handlers that change messages
 * take their input object through Input, check share permissions with Require and do the work per
 * message id. They then invalidate the affected mailbox caches, set EventPending and write the
 * response header plus any result fields. Attachments and streams work on the in-memory message
 * object, and their content is written only when the message is saved.
 */
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Removes the objects listed under the message first and then the message itself, all stamped
    /// with the same change number.
    /// </summary>
    private async Task DeleteNativeMessageAsync(MapiMailbox mailbox, string key, long cn, CancellationToken ct)
    {
        foreach (var child in await _mapi.ListObjectsAsync(mailbox.Owner.Id, key, false, ct))
            await _mapi.DeleteObjectAsync(mailbox.Owner.Id, child.ObjectKey, cn, ct);
        await _mapi.DeleteObjectAsync(mailbox.Owner.Id, key, cn, ct);
    }

    private async Task DeleteMessagesAsync(RopMessageIdsRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mailbox = fo.Logon.Mailbox;
        Require(mailbox, fo.Folder, SharePermissions.Delete);
        bool hard = r.RopId == RopId.HardDeleteMessages;
        bool partial = false;
        // One change number is allocated for the whole batch and shared by every native deletion
        // below, even when no id turns out to be native.
        long cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct);
        // Each id is tried against IMAP, then DAV, then the native store; the first store that
        // claims it handles it.
        foreach (var (mid, key) in await ResolveMidsAsync(mailbox, r.MessageIds, ct))
        {
            var m = await OwnImapMessageAsync(mailbox, fo.Folder, key, ct);
            if (m is not null)
            {
                await _mail.SoftDeleteOrExpungeAsync(m.Id, hard, ct);
                // Listeners get the message's UID and mod-sequence so they can drop it from their
                // own views.
                _services.Events.Publish(new MessageExpungedEvent(m.PrincipalId, m.MailboxId, m.Uid, m.ModSeq));
                continue;
            }
            if (await TryDeleteDavAsync(mailbox, fo.Folder, key, ct)) continue;
            // Only "mm:" keys are looked up in the native store; any other key falls through and
            // counts as partial.
            var o = key.StartsWith("mm:", StringComparison.Ordinal)
                ? await _mapi.GetObjectAsync(mailbox.Owner.Id, key, ct) : null;
            // The object must sit directly in this folder and must not already be soft-deleted,
            // otherwise the id counts as not deleted.
            if (o is not null && o.ParentKey == fo.Folder.Key && o.DeletedAtUtc is null)
            {
                await DeleteNativeMessageAsync(mailbox, key, cn, ct);
                continue;
            }
            partial = true;
        }
        mailbox.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        // The partial byte is 1 when at least one id matched no item in the folder.
        w.WriteByte((byte)(partial ? 1 : 0));
    }

    private async Task MoveCopyMessagesAsync(RopMoveCopyMessagesRequest r, MapiWriter w, CancellationToken ct)
    {
        var src = Input<FolderObject>(r);
        // When the output handle index is out of range or does not hold a folder, the reply is
        // built by hand with EcDstNullObject, the output handle index and a partial byte of 0, and
        // nothing is moved.
        if (r.OutputHandleIndex >= _handles.Length
            || _session.Get(_handles[r.OutputHandleIndex]) is not FolderObject dst)
        {
            w.WriteByte(r.RopId); w.WriteByte(r.InputHandleIndex); w.WriteUInt32(EcDstNullObject);
            w.WriteUInt32(r.OutputHandleIndex); w.WriteByte(0);
            return;
        }
        var mailbox = src.Logon.Mailbox;
        var target = dst.Logon.Mailbox;
        // A copy needs only Read on the source, while a move also needs Delete because the source
        // item goes away; the target always needs Write.
        Require(mailbox, src.Folder, r.WantCopy ? SharePermissions.Read : SharePermissions.Read | SharePermissions.Delete);
        Require(target, dst.Folder, SharePermissions.Write);
        // Source and target count as different stores when their owners differ, even if both are
        // open in this session.
        bool cross = target.Owner.Id != mailbox.Owner.Id;
        bool partial = false;
        // The change number comes from the source owner's store and is used both for source
        // deletions and for re-parented native objects.
        long cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct);
        foreach (var (mid, key) in await ResolveMidsAsync(mailbox, r.MessageIds, ct))
        {
            // Cross-store writes are re-import as copies (see CopyItemAsync);
            // a move then removes the source form only once the copy landed.
            if (cross || r.WantCopy)
            {
                bool ok = await CopyItemAsync(src.Logon, src.Folder, key, dst.Logon, dst.Folder, ct);
                // A failed copy marks the reply partial and leaves the source untouched, so a move
                // never loses the item.
                if (!ok) { partial = true; continue; }
                if (!r.WantCopy) await DeleteItemAsync(mailbox, src.Folder, key, cn, ct);
            }
            else if (await OwnImapMessageAsync(mailbox, src.Folder, key, ct) is { } m)
            {
                // Own-mailbox IMAP message ↔ own IMAP folder: a mailbox
                // move keeps the stored message.
                if (dst.Folder.Source != MapiFolderSource.ImapMailbox)
                {
                    bool ok = await CopyItemAsync(src.Logon, src.Folder, key, dst.Logon, dst.Folder, ct);
                    if (!ok) { partial = true; continue; }
                    await DeleteItemAsync(mailbox, src.Folder, key, cn, ct);
                }
                else
                    await _mail.MoveMessageAsync(m.Id, dst.Folder.Mailbox.Id, ct);
            }
            else if (await FindDavItemAsync(src.Folder, key, ct) is { } item)
            {
                // A direct DAV move is possible only between collections of the same kind; any
                // other target gets a converted copy, and the source is then deleted.
                if (dst.Folder.Dav is { } dstDav && src.Folder.Dav is { } srcDav && dstDav.Kind == srcDav.Kind)
                    await MoveDavItemAsync(mailbox, src.Folder, dst.Folder, item, key, ct);
                else
                {
                    bool ok = await CopyItemAsync(src.Logon, src.Folder, key, dst.Logon, dst.Folder, ct);
                    if (!ok) { partial = true; continue; }
                    await DeleteItemAsync(mailbox, src.Folder, key, cn, ct);
                }
            }
            else if (key.StartsWith("mm:", StringComparison.Ordinal)
                && await _mapi.GetObjectAsync(mailbox.Owner.Id, key, ct) is { } o
                && o.ParentKey == src.Folder.Key && o.DeletedAtUtc is null)
            {
                // A native message bound for an IMAP or DAV folder has to be converted by copying.
                // Anything else, such as a native target folder or a non-message object, is simply
                // re-parented with the new change number.
                if (dst.Folder.Source is MapiFolderSource.ImapMailbox or MapiFolderSource.DavCollection
                    && o.Kind == MapiObjectKind.Message)
                {
                    bool ok = await CopyItemAsync(src.Logon, src.Folder, key, dst.Logon, dst.Folder, ct);
                    if (!ok) { partial = true; continue; }
                    await DeleteItemAsync(mailbox, src.Folder, key, cn, ct);
                }
                else await _mapi.UpsertObjectAsync(o with
                { ParentKey = dst.Folder.Key, ChangeNumber = cn, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct);
            }
            else partial = true;
        }
        // Both caches are dropped; when the move stays in one mailbox this invalidates the same
        // mailbox twice.
        mailbox.Invalidate();
        target.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteByte((byte)(partial ? 1 : 0));
    }

    // DAV-backed item moved between collections of the same kind; notes
    // go through the unified note model. Anything else is removed from its
    // source collection.
    private async Task MoveDavItemAsync(MapiMailbox mailbox, MapiFolder from, MapiFolder to,
        DavResourceItem item, string key, CancellationToken ct)
    {
        // The kinds are checked again here, so a cross-kind call falls through to the deletion at
        // the end.
        if (to.Dav is { } target && from.Dav is { } src && target.Kind == src.Kind)
        {
            // Moving within the same collection is a no-op: nothing is written and no events fire.
            if (target.Id == src.Id) return;
            // Quota is enforced against the target collection.
            var lim = await Evribex.Protocols.Calendar.DavResourceLimits.CheckPutAsync(
                _mail, mailbox.Owner, target.Id, null, 0, ct);
            // A full target collection rejects the move before anything is written, so the source
            // stays intact.
            if (lim == Evribex.Protocols.Calendar.DavLimitViolation.QuotaExceeded)
                throw new RopException(0x80040220u);
            DavResourceItem? saved;
            if (target.Kind == DavCollectionKind.Notes)
            {
                // A note whose href or UID already exists in the target gets a fresh UID.
                bool renameNote = (await _mail.GetDavItemByHrefAsync(target.Id, item.HrefName, ct)) is not null
                    || (await _mail.ListDavItemsAsync(target.Id, false, ct)).Any(i =>
                        i.Uid.Equals(item.Uid, StringComparison.OrdinalIgnoreCase));
                // The fresh UID is a version-7 GUID as 32 hex digits without hyphens, and the href
                // is derived from it, for example "<uid>.ics".
                string uid = renameNote ? Guid.CreateVersion7().ToString("N") : item.Uid;
                string href = renameNote ? uid + ".ics" : item.HrefName;
                var note = Evribex.Protocols.Notes.AppleImapNotesBridge.ParseVJournal(item);
                IReadOnlyList<string> extra = Evribex.Server.Mapi.Store.MapiDavBridge.ExtractVJournalExtraLines(item.RawData);
                // The collection with slug "default" is backed by the unified note model, so it is
                // written through the notes bridge rather than as a plain DAV item.
                bool defaultTarget = target.Slug.Equals("default", StringComparison.OrdinalIgnoreCase);
                if (defaultTarget)
                {
                    saved = await Evribex.Protocols.Notes.AppleImapNotesBridge.UpsertUnifiedNoteAsync(
                        mailbox.Owner, uid, note.Title, note.Body, string.Empty,
                        _mail, _blobs, _services.Events, ct, href, extra);
                    await _mail.DeleteDavItemAsync(src.Id, item.HrefName, null, ct);
                }
                else
                {
                    // The iCalendar text is rebuilt only when the UID changed, so the stored data
                    // carries the new UID; otherwise the original raw data is kept unchanged.
                    string raw = renameNote
                        ? Evribex.Protocols.Notes.AppleImapNotesBridge.BuildVJournalIcs(uid, note.Title, note.Body, string.Empty, extra)
                        : item.RawData;
                    (_, saved) = await _mail.PutDavItemAsync(item with
                    {
                        Id = Guid.CreateVersion7(),
                        CollectionId = target.Id,
                        ETag = PendingEtag,
                        Uid = uid,
                        HrefName = href,
                        RawData = raw,
                    }, null, false, ct);
                    // When the source is the "default" collection, its copy is removed through the
                    // unified note model so both sides of that model stay consistent.
                    if (src.Slug.Equals("default", StringComparison.OrdinalIgnoreCase))
                        await Evribex.Protocols.Notes.AppleImapNotesBridge.DeleteUnifiedNoteAsync(
                            mailbox.Owner, item.HrefName, _mail, _services.Events, ct);
                    else await _mail.DeleteDavItemAsync(src.Id, item.HrefName, null, ct);
                }
            }
            else
            {
                (_, saved) = await _mail.PutDavItemAsync(item with
                {
                    Id = Guid.CreateVersion7(), CollectionId = target.Id, ETag = PendingEtag,
                }, null, false, ct);
                await _mail.DeleteDavItemAsync(src.Id, item.HrefName, null, ct);
            }
            // Both collections' caches are cleared so later listings see the item leave one and
            // appear in the other.
            InvalidateDavCollectionCache(src.Id);
            InvalidateDavCollectionCache(target.Id);
            // Re-key the long-term entry to the moved item.
            if (saved is not null)
                await _mapi.RekeyObjectAsync(mailbox.Owner.Id, key, MapiDavBridge.Key(saved), ct);
            // A change event goes out for each collection so observers of either one refresh.
            _services.Events.Publish(new GroupwareChangedEvent(mailbox.Owner.Id, src.Kind, src.Slug));
            _services.Events.Publish(new GroupwareChangedEvent(mailbox.Owner.Id, target.Kind, target.Slug));
            return;
        }
        // Cross-kind: the item is removed from its source collection.
        await MapiDavBridge.DeleteAsync(from, item, _mail, _services.Events, mailbox.Owner, ct);
        // When the source folder has no DAV collection, null is passed on.
        InvalidateDavCollectionCache(from.Dav?.Id);
    }

    private async Task MessageStatusAsync(RopSetMessageStatusRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mailbox = fo.Logon.Mailbox;
        // Setting the status needs Write on the folder, while reading it needs only Read.
        Require(mailbox, fo.Folder, r.RopId == RopId.SetMessageStatus ? SharePermissions.Write : SharePermissions.Read);
        // Only ids with replica id 1 are resolved through the global counter; any other replica
        // yields no key and therefore NotFound.
        string? key = MapiIds.ReplIdOf(r.MessageId) == 1
            ? await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, MapiIds.GlobCntOf(r.MessageId), ct) : null;
        if (key is null || !await IsMessageInFolderAsync(mailbox, fo.Folder, key, ct))
            throw new RopException(MapiError.NotFound);
        var props = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, key, ct);
        var bag = new PropertyBag(); bag.Overlay(props);
        // PidTagMessageStatus
        uint old = (uint)bag.GetValue<int>(0x0E170003u);
        if (r.RopId == RopId.SetMessageStatus)
        {
            // Only the masked bits take the new value; for example old 0x5, mask 0x3 and status
            // 0x2 give (0x5 & ~0x3) | 0x2 = 0x6.
            uint status = (old & ~r.Mask) | (r.Status & r.Mask);
            await _mapi.SetPropertiesAsync(mailbox.Owner.Id, key,
                [PropertyBag.Encode(new PropValue(0x0E170003u, unchecked((int)status)))], ct);
        }
        // Both the get and the set reply carry the status as it was before any change.
        WriteHeader(w, r); w.WriteUInt32(old);
    }

    // Whether a message key belongs to the folder; RopSetMessageStatus reads
    // a message outside the folder as NotFound.
    private async Task<bool> IsMessageInFolderAsync(MapiMailbox mailbox, MapiFolder folder,
        string key, CancellationToken ct)
    {
        // The key prefix decides which store is asked, and an unknown prefix is never in the
        // folder.
        if (key.StartsWith("msg:", StringComparison.Ordinal))
            return await OwnImapMessageAsync(mailbox, folder, key, ct) is not null;
        if (key.StartsWith("davi:", StringComparison.Ordinal))
            return await FindDavItemAsync(folder, key, ct) is not null;
        if (!key.StartsWith("mm:", StringComparison.Ordinal)) return false;
        var o = await _mapi.GetObjectAsync(mailbox.Owner.Id, key, ct);
        // A native entry must be live, directly under the folder and of kind Message or Node.
        return o is not null && o.DeletedAtUtc is null && o.ParentKey == folder.Key
            && o.Kind is MapiObjectKind.Message or MapiObjectKind.Node;
    }

    // ---------------------------------------------------------------- submit

    // Once submitted, the source copy is removed: an IMAP-backed message is
    // expunged, a native one is deleted together with its children.
    private async Task SubmitMessageAsync(RopSubmitMessageRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        // SendAsync does the submission and the removal of the source copy.
        await SendAsync(msg, ct);
        WriteHeader(w, r);
    }

    private async Task TransportSendAsync(RopTransportSendRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        await SendAsync(msg, ct);
        WriteHeader(w, r);
        w.WriteByte(1); // no properties returned
    }

    private async Task SendAsync(MessageObject msg, CancellationToken ct)
    {
        // Archive mailboxes refuse to send.
        if (msg.Logon.Mailbox.IsArchive) throw new RopException(0x80040102u);
        // The content is loaded and the subject and plain body are synced from the other parts, so
        // the submitted message matches what the client edited.
        await EnsureMessageContentAsync(msg, ct);
        SyncSubjectFromParts(msg);
        SyncPlainBodyFromRichBody(msg);
        // A deferred submission returns here, so the message is neither marked submitted nor
        // removed from its folder.
        if (await TryDeferSubmitAsync(msg, ct))
            return;
        await _services.Submit.SubmitAsync(msg, ct);
        msg.Submitted = true;
        var mailbox = msg.Logon.Mailbox;
        // An IMAP-backed message is expunged outright, and a native one is deleted with its
        // children under a fresh change number. A message with neither backing, such as one never
        // saved, has nothing to remove.
        if (msg.ImapMeta is { } meta)
            await _mail.SoftDeleteOrExpungeAsync(meta.Id, true, ct);
        else if (msg.Key is not null)
        {
            long cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct);
            await DeleteNativeMessageAsync(mailbox, msg.Key, cn, ct);
        }
        mailbox.Invalidate();
        _session.EventPending = true;
    }

    // ------------------------------------------------------------ attachments

    // Attachment table row: the stored properties without the attachment
    // data, plus the table's own columns.
    private static PropertyBag AttachmentRowProps(AttachmentObject a)
    {
        // A new bag is built, so the table row does not share values with the attachment's own
        // properties.
        var props = new PropertyBag();
        foreach (var v in a.Props.All)
            if (v.Id != 0x3701) props.Set(v.Tag, v.Value);
        props.Set(0x0E210003u, unchecked((int)a.AttachNumber)); // PidTagAttachNumber
        props.Set(0x0FF60102u, // PidTagInstanceKey
            BitConverter.GetBytes(a.AttachNumber));
        props.Set(0x0FF50003u, 1); // PidTagRowType: leaf row
        props.Set(0x30050003u, 0); // PidTagDepth
        props.Set(0x674E0003u, 0); // PidTagInstanceNum
        return props;
    }

    private async Task OpenAttachmentAsync(RopOpenAttachmentRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        await EnsureMessageContentAsync(msg, ct);
        // Attachments are found by number, not by list position, so gaps left by deletions do not
        // shift the lookups.
        var a = msg.Attachments.FirstOrDefault(x => x.AttachNumber == r.AttachmentId)
            ?? throw new RopException(MapiError.NotFound);
        // Attachment content is loaded lazily, only once the attachment is actually opened.
        a.EnsureContentLoaded();
        SetOutput(r, a, msg);
        WriteHeader(w, r);
    }

    private void CreateAttachment(RopCreatingRequest r, MapiWriter w)
    {
        var msg = Input<MessageObject>(r);
        // Existing messages accept new attachments only when opened read-write, while new messages
        // always do.
        if (!msg.IsNew && !msg.ReadWrite) throw new RopException(0x80070005u);
        // A message holds at most 1000 attachments.
        if (msg.Attachments.Count >= 1000) throw new RopException(0x00000477u);
        // The post-increment hands out the current number and advances the counter, so numbers are
        // not reused even after a deletion.
        uint num = msg.NextAttachNumber++;
        var a = new AttachmentObject
        {
            Logon = msg.Logon, Message = msg, AttachNumber = num, IsNew = true, Dirty = true,
        };
        a.Props.Set(0x0E210003u, unchecked((int)num)); // PidTagAttachNumber
        a.Props.Set(0x0FFE0003u, 7); // PidTagObjectType: attachment
        a.Props.Set(0x370B0003u, unchecked((int)0xFFFFFFFF)); // PidTagRenderingPosition
        msg.Attachments.Add(a);
        SetOutput(r, a, msg);
        WriteHeader(w, r);
        // The client receives the assigned attachment number.
        w.WriteUInt32(num);
    }

    private void DeleteAttachment(RopAttachmentIdRequest r, MapiWriter w)
    {
        var msg = Input<MessageObject>(r);
        if (!msg.IsNew && !msg.ReadWrite) throw new RopException(0x80070005u);
        // RemoveAll reports how many entries matched, and zero means the number did not exist.
        if (msg.Attachments.RemoveAll(a => a.AttachNumber == r.AttachmentId) == 0)
            throw new RopException(MapiError.NotFound);
        // Only the property id is recorded as changed; the flag itself is not cleared here, even
        // when the last attachment goes.
        msg.ChangedIds.Add((ushort)0x0E1B); // PidTagHasAttachments
        WriteHeader(w, r);
    }

    private void SaveChangesAttachment(RopSaveChangesAttachmentRequest r, MapiWriter w)
    {
        var a = Input<AttachmentObject>(r);
        // Content is written when the message is saved; the message is
        // flagged as having attachments.
        a.Dirty = true;
        a.Message.Props.Set(0x0E1B000Bu, true); // PidTagHasAttachments
        int flags = a.Message.Props.GetValue<int>(0x0E070003u); // PidTagMessageFlags
        // The 0x10 bit is ORed into the flags so that the other flag bits are kept.
        a.Message.Props.Set(0x0E070003u, flags | 0x10);
        // The reply is written by hand using ResponseHandleIndex rather than through WriteHeader.
        w.WriteByte(r.RopId); w.WriteByte(r.ResponseHandleIndex); w.WriteUInt32(MapiError.Success);
    }

    // --------------------------------------------------------------- streams

    // Streams on messages and attachments read and write their property bag.
    private PropertyBag StreamBag(ServerObject owner)
    {
        // Folders are handled before this in OpenStreamAsync, and any other owner is rejected.
        return owner switch
        {
            MessageObject m => m.Props,
            AttachmentObject a => a.Props,
            _ => throw new RopException(0x80040102u),
        };
    }

    private async Task OpenStreamAsync(RopOpenStreamRequest r, MapiWriter w, CancellationToken ct)
    {
        var owner = Input(r);
        Note($"{owner.GetType().Name.Replace("Object", "")} tag 0x{r.Tag:X8} mode 0x{r.OpenModeFlags:X2}");
        ushort type = PropType.Of(r.Tag);
        // Streams exist only for binary and string properties.
        if (type != PropType.Binary && type != PropType.Unicode && type != PropType.String8)
            throw new RopException(0x80040102u);
        // OpenModeFlags: 0x01 read/write, 0x02 create.
        bool write = (r.OpenModeFlags & 0x03) != 0;
        byte[] data;
        if (owner is FolderObject fo)
        {
            var props = await fo.Logon.Mailbox.GetFolderPropertiesAsync(fo.Folder, ct);
            // A missing folder property opens as an empty stream when writing and is NotFound when
            // only reading.
            data = ValueBytes(props.Get(r.Tag), type) ?? (write ? [] : throw new RopException(MapiError.NotFound));
            // The create flag starts the stream empty whatever the property held.
            if ((r.OpenModeFlags & 0x02) != 0) data = [];
        }
        else
        {
            if (owner is MessageObject loadedMsg)
                await EnsureMessageContentAsync(loadedMsg, ct);
            else if (owner is AttachmentObject localAtt && (r.OpenModeFlags & 0x02) == 0)
                localAtt.EnsureContentLoaded();
            var bag = StreamBag(owner);
            // Writing to an existing message needs it opened read-write, while new messages are
            // always writable.
            if (write && owner is MessageObject m && !m.IsNew && !m.ReadWrite)
                throw new RopException(0x80070005u);
            data = (r.OpenModeFlags & 0x02) == 0
                ? ValueBytes(bag.Get(r.Tag), type) ?? (write ? [] : throw new RopException(MapiError.NotFound))
                : [];
        }
        var s = new StreamObject { Logon = LogonOf(owner), Owner = owner, Tag = r.Tag, Writable = write };
        // The value is copied into the stream's buffer and rewound so the first read starts at
        // offset 0.
        s.Data.Write(data);
        s.Data.Position = 0;
        SetOutput(r, s, owner);
        // The reply carries the stream's starting size in bytes.
        WriteHeader(w, r); w.WriteUInt32((uint)data.Length);
    }

    // The bytes a property value holds for a stream open; values other than
    // binary and string have none.
    private static byte[]? ValueBytes(PropValue? v, ushort wantedType) => v?.Value switch
    {
        byte[] b => b,
        // String8 streams carry single-byte text, Unicode streams UTF-16.
        string s => wantedType == PropType.String8 ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s),
        _ => null,
    };

    // A ByteCount of 0xBABE means MaximumByteCount governs the read. The
    // reply is capped by what is left of the response buffer and by its
    // 16-bit length field; the client advances its offset by the count read.
    private void ReadStream(RopReadStreamRequest r, MapiWriter w)
    {
        var s = Input<StreamObject>(r);
        // The 32248 budget leaves room for the rest of the response. For example, with 100 bytes
        // already written and a MaximumByteCount of 100000, at most 32148 bytes are read.
        int want = (int)Math.Min(r.ByteCount == 0xBABE ? r.MaximumByteCount : r.ByteCount, (uint)(32248 - w.Length));
        // The count is kept between 0 and 65535 so it fits the 16-bit length field.
        want = Math.Max(0, Math.Min(want, 65535));
        var buf = new byte[want];
        // Near the end of the stream fewer bytes than requested come back, and at the end none do.
        int n = s.Data.Read(buf, 0, want);
        WriteHeader(w, r);
        // The length field reports the bytes actually read, not the number requested.
        w.WriteUInt16((ushort)n);
        w.WriteBytes(buf.AsSpan(0, n));
    }
}
