/*
 * Persists MAPI messages and bridges read-state changes to IMAP for the per-connection ROP
 * interpreter. SaveMessageAsync routes a save by folder source. DAV collections go to
 * SaveDavMessageAsync, and native or associated messages become object records with stored
 * properties. IMAP-backed messages either get property overlays or are rebuilt and stored as a new
 * mailbox copy. Native recipients are kept as one binary blob written by EncodeRecipients and read
 * back by DecodeRecipients, while SetImapReadAsync and SaveImapMessageChangesAsync publish a
 * MessageFlagsChangedEvent after updating IMAP flags.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;
using MimeKit;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>Per-connection ROP interpreter that maps each ROP onto the domain stores.</summary>
public sealed partial class RopExecutor
{
    // ---------------------------------------------------------------------
    // Save
    // ---------------------------------------------------------------------

    private async Task SaveMessageAsync(MessageObject msg, long cn, CancellationToken ct)
    {
        // DAV-backed folders keep their own save path, but associated messages in them fall
        // through and are stored natively below.
        if (msg.Folder.Source == MapiFolderSource.DavCollection && !msg.Associated)
        {
            await SaveDavMessageAsync(msg, ct).ConfigureAwait(false);
            return;
        }
        // Computed before routing because, for IMAP messages, it decides whether an overlay update
        // suffices or the whole message must be rebuilt. Any recipient edit, any dirty attachment,
        // or any change or deletion of a content property counts.
        bool contentChanged = msg.RecipientsChanged || msg.Attachments.Any(a => a.Dirty) || msg.ChangedIds.Overlaps(ContentIds) || msg.DeletedIds.Overlaps(ContentIds);
        // Folders that are not IMAP mailboxes, and associated messages in any folder, are stored
        // as native objects, with the subject and plain body synced first so the stored properties
        // reflect the edited parts.
        if (msg.Folder.Source != MapiFolderSource.ImapMailbox || msg.Associated)
        {
            SyncSubjectFromParts(msg);
            SyncPlainBodyFromRichBody(msg);
            await SaveNativeMessageAsync(msg, cn, ct).ConfigureAwait(false);
            return;
        }

        var meta = msg.ImapMeta;
        // An existing IMAP message whose content is untouched keeps its stored copy, and only
        // changed properties and flags are written.
        if (meta is not null && !contentChanged)
        {
            await SaveImapMessageChangesAsync(msg, meta, ct).ConfigureAwait(false);
            return;
        }

        var mailbox = msg.Logon.Mailbox;
        var owner = mailbox.Owner.Id;

        // Runs before the syncs and the store so that the message being stored has its content in
        // place.
        await EnsureMessageContentAsync(msg, ct).ConfigureAwait(false);
        SyncSubjectFromParts(msg);
        SyncPlainBodyFromRichBody(msg);

        // Bit 0x1 gives Seen, bit 0x8 gives Draft, and a value of 2 in the second property gives
        // Flagged. For example, flag value 0x9 together with 2 yields Seen, Draft and Flagged.
        int flagVal = msg.Props.GetValue<int>(0xE070003);
        MessageFlags flags = 0;
        if ((flagVal & 0x1) != 0) flags |= MessageFlags.Seen;
        if ((flagVal & 0x8) != 0) flags |= MessageFlags.Draft;
        if (msg.Props.GetValue<int>(0x10900003) == 2) flags |= MessageFlags.Flagged;

        var saved = await _services.Submit.StoreInMailboxAsync(msg, msg.Folder.Mailbox!, flags, ct).ConfigureAwait(false);
        var newKey = MapiMailbox.MessageKey(saved.Id);
        var old = msg.ImapMeta;
        // When an existing IMAP message is replaced, the MAPI object and its overlays and ids move
        // from the old key to the new one before the old mail message is removed.
        if (old is not null)
        {
            // the stored copy replaces the previous one
            await _mapi.RekeyObjectAsync(owner, msg.Key!, newKey, ct).ConfigureAwait(false);
            await _mail.SoftDeleteOrExpungeAsync(old.Id, true, ct).ConfigureAwait(false);
        }
        else if (msg.ClientGlobCnt is { } clientId &&
            await _mapi.BindGlobCntAsync(owner, clientId, newKey, ct).ConfigureAwait(false))
        {
            msg.GlobCnt = clientId; // reuse the id the client supplied
        }
        // ImapMeta still holds the previous copy here. A glob count is fetched or assigned for the
        // new key unless this was a new message with a client id and a nonzero GlobCnt, as after a
        // successful bind above.
        if (!(msg.ImapMeta is null && msg.ClientGlobCnt is not null && msg.GlobCnt != 0))
        {
            msg.GlobCnt = (await _mapi.GetOrAssignGlobCntsAsync(owner, new[] { newKey }, ct).ConfigureAwait(false))[newKey];
        }
        // The object now refers to the stored copy, so a later save with unchanged content takes
        // the overlay path.
        msg.Key = newKey;
        msg.ImapMeta = saved;
        msg.IsNew = false;

        // overlay the remaining (non-content) properties
        var overlay = msg.Props.All
            .Where(v => !ProtectedMessageIds.Contains(v.Id) && !ContentIds.Contains(v.Id) && v.Id < 0x8000 ? IsOverlayWorthy(v.Id) : v.Id >= 0x8000)
            .Where(v => v.Type != PropType.Error && v.Type != PropType.Object && !IsInternalTag(v.Tag))
            .Select(PropertyBag.Encode).ToList();
        // Ids below 0x8000 are kept only when they are neither protected nor content ids and pass
        // IsOverlayWorthy. Every id from 0x8000 up is kept. Error and object values and internal
        // tags are dropped.
        if (overlay.Count > 0) await _mapi.SetPropertiesAsync(owner, newKey, overlay, ct).ConfigureAwait(false);
        mailbox.Invalidate();
    }

    /// <summary>Property ids below the named range that may persist as overlays.</summary>
    private static bool IsOverlayWorthy(ushort id) => id is
        0xE17 or 0xE2B or 0x1080 or 0x1081 or 0x1082 or 0x1090 or 0x1091 or 0x1095
        or 0x3018 or 0x3019 or 0x301A or 0x301C or 0x301D or 0x301E or 0x301F or 0x3FF1;

    /// <summary>Implements save message native.</summary>
    private async Task SaveNativeMessageAsync(MessageObject msg, long cn, CancellationToken ct)
    {
        var mailbox = msg.Logon.Mailbox;
        var owner = mailbox.Owner.Id;
        var now = DateTimeOffset.UtcNow;
        // A first save gives the message a fresh key with the mm: prefix. It binds the client's
        // glob count when the store accepts it and otherwise assigns one.
        if (msg.Key is null)
        {
            msg.Key = MapiMailbox.NativeKey("mm:");
            if (msg.ClientGlobCnt is { } clientId && await _mapi.BindGlobCntAsync(owner, clientId, msg.Key, ct).ConfigureAwait(false))
            {
                msg.GlobCnt = clientId;
            }
            else
            {
                msg.GlobCnt = (await _mapi.GetOrAssignGlobCntsAsync(owner, new[] { msg.Key }, ct).ConfigureAwait(false))[msg.Key];
            }
            msg.IsNew = false;
        }
        // The previous record is read only to keep its creation time, while the change number and
        // update time take this save's values.
        var prev = await _mapi.GetObjectAsync(owner, msg.Key, ct).ConfigureAwait(false);
        await _mapi.UpsertObjectAsync(new MapiObjectRecord
        {
            PrincipalId = owner, ObjectKey = msg.Key, ParentKey = msg.Folder.Key,
            Kind = msg.Associated ? MapiObjectKind.AssociatedMessage : MapiObjectKind.Message,
            ChangeNumber = cn, CreatedAtUtc = prev?.CreatedAtUtc ?? now, UpdatedAtUtc = now,
        }, ct).ConfigureAwait(false);
        // Protected ids are skipped except 0xE07, a further fixed list of ids is never stored, and
        // error and object values are dropped.
        var toStore = msg.Props.All
            .Where(v => !ProtectedMessageIds.Contains(v.Id) || v.Id == 0xE07) // keep message flags
            .Where(v => v.Id is not (0xFFB or 0xFFA or 0x674D or 0xFFE or 0xFF4 or 0xFF7 or 0xE08 or 0x3008))
            .Where(v => v.Type != PropType.Error && v.Type != PropType.Object)
            .Select(PropertyBag.Encode).ToList();
        // Recipients are not stored as separate objects; the whole list is re-encoded and written
        // under one tag on every native save.
        toStore.Add(new MapiStoredProperty(RecipientsBlobTag, EncodeRecipients(msg.Recipients)));
        var deleted = msg.DeletedIds.Select(id => PropType.Tag(id, PropType.Unspecified)).ToList();
        // Deletions run before the set, so a property that is both in the deleted set and in the
        // bag ends up stored.
        if (deleted.Count > 0) await _mapi.DeletePropertiesAsync(owner, msg.Key, deleted, ct).ConfigureAwait(false);
        await _mapi.SetPropertiesAsync(owner, msg.Key, toStore, ct).ConfigureAwait(false);

        // attachments: dirty copies only
        foreach (var a in msg.Attachments.Where(a => a.Dirty))
        {
            a.EnsureContentLoaded();
            // The key drops the first three characters of the message key and appends the
            // attachment number, so message key mm:abc with attachment 2 gives ma:abc:2.
            var akey = $"ma:{msg.Key[3..]}:{a.AttachNumber}";
            await _mapi.UpsertObjectAsync(new MapiObjectRecord
            {
                PrincipalId = owner, ObjectKey = akey, ParentKey = msg.Key, Kind = MapiObjectKind.Attachment,
                ChangeNumber = cn, CreatedAtUtc = now, UpdatedAtUtc = now,
            }, ct).ConfigureAwait(false);
            a.Props.Set(0x0E210003u, (int)a.AttachNumber);
            var aprops = a.Props.All.Where(v => v.Type != PropType.Error && v.Type != PropType.Object && v.Tag != EmbeddedEmlTag).Select(PropertyBag.Encode).ToList();
            // Embedded messages are also saved as EML under EmbeddedEmlTag. That tag is filtered
            // out above, so an older copy in the bag is not written next to the new one.
            if (a.IsEmbeddedMessage && await EmbeddedEmlAsync(a, ct).ConfigureAwait(false) is { } eml)
            {
                aprops.Add(PropertyBag.Encode(new PropValue(EmbeddedEmlTag, eml)));
                a.Props.Set(0x0E200003u, (int)eml.Length);
            }
            await _mapi.SetPropertiesAsync(owner, akey, aprops, ct).ConfigureAwait(false);
            // Cleared only after the properties are stored, so a failed write leaves the
            // attachment dirty for the next save.
            a.Dirty = false;
        }
    }

    /// <summary>Implements save message IMAP messages.</summary>
    private async Task SaveImapMessageChangesAsync(MessageObject msg, MailMessageMeta meta, CancellationToken ct)
    {
        var owner = msg.Logon.Mailbox.Owner.Id;
        bool flagsUpdated = false;
        // The keyword tag is a named property resolved per mailbox. A zero tag gives kwId 0, which
        // turns off all keyword handling below.
        var keywordsTag = (await msg.Logon.Mailbox.NamedAsync(ct).ConfigureAwait(false)).Tag(NamedProps.Keywords);
        var kwId = keywordsTag == 0 ? (ushort)0 : PropType.IdOf(keywordsTag);
        if (kwId != 0 && (msg.ChangedIds.Contains(kwId) || msg.DeletedIds.Contains(kwId)))
        {
            // Deleting the property clears all categories. Otherwise the string array value is
            // used, and a missing or non-array value counts as empty.
            var categories = msg.DeletedIds.Contains(kwId)
                ? Array.Empty<string>()
                : msg.Props.Get(keywordsTag) is { } kw ? (kw.Value as string[] ?? Array.Empty<string>()) : Array.Empty<string>();
            // Reads the latest stored copy, falling back to the cached meta, so that flags set
            // since the message was opened are kept.
            var current = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta;
            var keywords = MailCategories.ApplyToKeywords(current.Keywords, categories);
            // Writes only when the keyword list differs, compared in order with ordinal
            // comparison.
            if (!keywords.SequenceEqual(current.Keywords ?? Array.Empty<string>(), StringComparer.Ordinal))
            {
                await _mail.UpdateMessageFlagsAsync(meta.Id, current.Flags, keywords, ct).ConfigureAwait(false);
                flagsUpdated = true;
            }
            // The stored keyword property is deleted whether or not the keywords changed, so
            // categories persist only as IMAP keywords.
            await _mapi.DeletePropertiesAsync(owner, msg.Key!, new[] { PropType.Tag(kwId, PropType.Unspecified) }, ct).ConfigureAwait(false);
        }
        // Only properties changed in this session are written. The keyword property, a fixed set
        // of ids, protected ids, and error or object values are excluded.
        var overlay = msg.Props.All
            .Where(v => v.Id != kwId || kwId == 0)
            .Where(v => msg.ChangedIds.Contains(v.Id) && !ProtectedMessageIds.Contains(v.Id))
            .Where(v => v.Id is not (0x1000 or 0x1013) && v.Id is not 0x1009 and not 0x37 and not 0xE1D and not 0x3D)
            .Where(v => v.Type != PropType.Error && v.Type != PropType.Object).Select(PropertyBag.Encode).ToList();
        if (overlay.Count > 0)
        {
            await _mapi.SetPropertiesAsync(owner, msg.Key!, overlay, ct).ConfigureAwait(false);
            // persisted changes get a fresh change number and predecessor list
            long changeNo = await MapiChangeTracker.BumpAsync(_mapi, owner, msg.Key!, ct).ConfigureAwait(false);
            MapiChangeTracker.Apply(msg.Props, msg.Logon.Mailbox.ReplGuid, changeNo);
        }
        // Applies the same keyword exclusion to deletions, since that property was handled above.
        var deleted = msg.DeletedIds.Where(id => id != kwId || kwId == 0).Select(id => PropType.Tag(id, PropType.Unspecified)).ToList();
        if (deleted.Count > 0) await _mapi.DeletePropertiesAsync(owner, msg.Key!, deleted, ct).ConfigureAwait(false);

        // A value of 2 sets Flagged, and any other value clears it.
        if (msg.ChangedIds.Contains(0x1090) || msg.DeletedIds.Contains(0x1090))
        {
            var flagged = msg.Props.GetValue<int>(0x10900003) == 2;
            var current = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta;
            var target = flagged ? current.Flags | MessageFlags.Flagged : current.Flags & ~MessageFlags.Flagged;
            if (target != current.Flags)
            {
                await _mail.UpdateMessageFlagsAsync(meta.Id, target, current.Keywords, ct).ConfigureAwait(false);
                flagsUpdated = true;
            }
        }
        // One event covers all changes of this save. It is built from a fresh read so that it
        // carries the current ModSeq and flags.
        if (flagsUpdated || overlay.Count > 0 || deleted.Count > 0)
        {
            var current = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta;
            _services.Events.Publish(new MessageFlagsChangedEvent(current.PrincipalId, current.MailboxId, current.Id, current.Uid, current.ModSeq, current.Flags));
        }
    }


    // ---------------------------------------------------------------------
    // Recipient blob
    // ---------------------------------------------------------------------

    /// <summary>Utility: encodes the recipients.</summary>
    private static byte[] EncodeRecipients(List<MapiRecipient> recipients)
    {
        // Writes the recipient count, then for each recipient its row id, one type byte, a
        // property count and the tagged properties. Error and object values are filtered before
        // counting so that the count matches what is written.
        var w = new MapiWriter(256);
        w.WriteUInt32((uint)recipients.Count);
        foreach (var r in recipients)
        {
            w.WriteUInt32(r.RowId); w.WriteByte(r.RecipientType);
            var props = r.Props.All.Where(v => v.Type != PropType.Error && v.Type != PropType.Object).ToList();
            w.WriteUInt32((uint)props.Count);
            foreach (var p in props) PropertyValueCodec.WriteTagged(w, p, true);
        }
        return w.ToArray();
    }

    /// <summary>Utility: decodes the recipients.</summary>
    private static void DecodeRecipients(byte[] blob, List<MapiRecipient> into)
    {
        // Each recipient is added only after all its properties are read. A blob cut short
        // therefore keeps the recipients completed before the break and drops the partial one.
        try
        {
            var r = new MapiReader(blob);
            int count = r.ReadCount32(9);
            for (int i = 0; i < count; i++)
            {
                var rec = new MapiRecipient { RowId = r.ReadUInt32(), RecipientType = r.ReadByte() };
                int pcount = r.ReadCount32(4);
                for (int p = 0; p < pcount; p++)
                {
                    var v = PropertyValueCodec.ReadTagged(ref r, true);
                    rec.Props.Set(v.Tag, v.Value);
                }
                into.Add(rec);
            }
        }
        catch (MapiFormatException)
        {
            // malformed blob: keep whatever was decoded
        }
    }

    // ---------------------------------------------------------------------
    // IMAP flag bridging
    // ---------------------------------------------------------------------

    /// <summary>Utility: sets the IMAP read state.</summary>
    private async Task SetImapReadAsync(MailMessageMeta meta, bool read, CancellationToken ct)
    {
        var current = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta;
        var target = read ? current.Flags | MessageFlags.Seen : current.Flags & ~MessageFlags.Seen;
        // Recent is always cleared as well. With Seen|Recent and read true, the target is Seen
        // alone, so a write still happens.
        target &= ~MessageFlags.Recent;
        if (target != current.Flags)
        {
            await _mail.UpdateMessageFlagsAsync(meta.Id, target, current.Keywords, ct).ConfigureAwait(false);
            var updated = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? current;
            _services.Events.Publish(new MessageFlagsChangedEvent(updated.PrincipalId, updated.MailboxId, updated.Id, updated.Uid, updated.ModSeq, updated.Flags));
        }
    }

    private async Task SetMessageReadFlagAsync(RopSetMessageReadFlagRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        const byte ClearReadFlag = 0x04, GenerateReceiptOnly = 0x10;
        bool clear = (r.ReadFlags & ClearReadFlag) != 0;
        // Without the receipt-only bit, bit 0x1 of the message flags is set, or cleared when 0x04
        // is given, and mirrored in a boolean property. With that bit set, only the response is
        // written.
        if ((r.ReadFlags & GenerateReceiptOnly) == 0)
        {
            var messageFlags = msg.Props.GetValue<int>(0xE070003);
            messageFlags = clear ? messageFlags & ~0x1 : messageFlags | 0x1;
            msg.Props.Set(0xE070003, messageFlags);
            msg.Props.Set(0x0E69000Bu, !clear);
            // IMAP-backed messages push the state to Seen, and a stored native message gets only
            // its flags property written. A new unsaved message keeps the change in memory until
            // it is saved.
            if (msg.ImapMeta is { } imap)
            {
                await SetImapReadAsync(imap, read: !clear, ct).ConfigureAwait(false);
            }
            else if (msg.Key is not null && !msg.IsNew)
            {
                await _mapi.SetPropertiesAsync(msg.Logon.Mailbox.Owner.Id, msg.Key,
                    [PropertyBag.Encode(new PropValue(0xE070003, messageFlags))], ct).ConfigureAwait(false);
            }
        }
        // The response carries zero in the 32-bit field and in the trailing byte whatever happened
        // above.
        w.WriteByte(r.RopId);
        w.WriteByte(r.ResponseHandleIndex);
        w.WriteUInt32(0);
        w.WriteByte(0);
    }

    /// <summary>Utility: resolves the MIDs.</summary>
    private async Task<List<(ulong Mid, string Key)>> ResolveMidsAsync(MapiMailbox mailbox, IEnumerable<ulong> mids, CancellationToken ct)
    {
        var list = new List<(ulong Mid, string Key)>();
        // Duplicates are dropped, at most 10000 ids are examined, and ids whose replica id is not
        // 1 are skipped. Ids with no bound key are left out silently.
        foreach (var mid in mids.Distinct().Take(10000))
        {
            if (MapiIds.ReplIdOf(mid) != 1) continue;
            if (await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, MapiIds.GlobCntOf(mid), ct).ConfigureAwait(false) is { } key)
                list.Add((mid, key));
        }
        return list;
    }

    /// <summary>Utility: returns the IMAP message when it belongs to the folder and is not deleted.</summary>
    private async Task<MailMessageMeta?> OwnImapMessageAsync(MapiMailbox mailbox, MapiFolder folder, string key, CancellationToken ct)
    {
        // Keys are msg: followed by a GUID in 32-digit hex form, and ParseExact throws if the rest
        // has any other form.
        if (!key.StartsWith("msg:", StringComparison.Ordinal)) return null;
        // The message must belong to the mailbox owner and to the folder's mailbox, and it must
        // not be soft-deleted.
        if (await _mail.GetMessageByIdAsync(Guid.ParseExact(key[4..], "N"), ct).ConfigureAwait(false) is { } m
            && m.PrincipalId == mailbox.Owner.Id && m.MailboxId == folder.Mailbox?.Id && m.DeletedAtUtc is null)
            return m;
        return null;
    }

    private async Task SetReadFlagsAsync(RopMessageIdsRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mailbox = fo.Logon.Mailbox;
        Require(mailbox, fo.Folder, SharePermissions.FlagsWrite);
        bool clear = (r.Flag & 0x4) != 0; // ROP_CLEAR_READ_FLAG
        bool partial = false;
        IEnumerable<ulong> ids = r.MessageIds;
        // An empty id list means every message in the folder. Their ids are built with replica id
        // 1 so that ResolveMidsAsync accepts them.
        if (r.MessageIds.Length == 0) // NULL = all messages
            ids = (await mailbox.ListImapMessagesAsync(fo.Folder, ct).ConfigureAwait(false)).Select(x => MapiIds.MakeId(x.Item2, 1)).ToList();
        // Resolved keys that are not live IMAP messages in this folder set partial completion. Ids
        // that don't resolve at all are dropped without setting it.
        foreach (var (_, key) in await ResolveMidsAsync(mailbox, ids, ct).ConfigureAwait(false))
        {
            if (await OwnImapMessageAsync(mailbox, fo.Folder, key, ct).ConfigureAwait(false) is { } ours)
                await SetImapReadAsync(ours, read: !clear, ct).ConfigureAwait(false);
            else
                partial = true; // not in this folder: report partial completion
        }
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteByte((byte)(partial ? 1 : 0)); // PartialCompletion (PT_BOOLEAN)
    }
}
