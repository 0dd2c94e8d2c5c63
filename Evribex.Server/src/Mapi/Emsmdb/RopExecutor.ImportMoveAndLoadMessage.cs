/*
 * Moves a message between folders during a sync import, and builds message objects from their
 * stored backing data. The key prefix picks the backend: "msg:" for mail-service messages, "davi:"
 * for DAV items and "mm:" for native records. ImportMessageMoveAsync moves the item through that
 * backend, settles its final id and change number, and records both on the collector.
 * LoadMessageAsync resolves a MID to a key and builds a MessageObject for that backend, using
 * NativeMessageProps or BuildDavMessageObjectAsync. For mail-service messages,
 * EnsureMessageContentAsync fetches the .eml on demand, and ApplyMimeContent turns it into body,
 * recipient and attachment data.
 */
using System.Text;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    // ---------------------------------------------------------- ImportMessageMove
    //
    // The source folder, source message and destination message arrive as
    // source keys; they are resolved to GlobCnt values in this store. The
    // message is really moved (IMAP, native or DAV backed), and the client's
    // change key is stored on the result.
    private async Task ImportMessageMoveAsync(RopImportMessageMoveRequest r, MapiWriter w, CancellationToken ct)
    {
        // The collector's folder is the move destination, and its ImportedIds and ImportedCns sets
        // receive this import's results.
        var col = Input<SyncCollectorObject>(r);
        var mailbox = col.Logon.Mailbox;

        // The source folder and source message must resolve, or the ROP fails with not found. The
        // destination id is optional, and a null there simply keeps the source id later.
        long srcFolderG = GlobCntOfSourceKey(mailbox, r.SourceFolderId)
            ?? throw new RopException(0x8004010F, null); // MAPI_E_NOT_FOUND
        long srcMsgG = GlobCntOfSourceKey(mailbox, r.SourceMessageId)
            ?? throw new RopException(0x8004010F, null);
        long? dstMsgG = GlobCntOfSourceKey(mailbox, r.DestinationMessageId);

        var folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
        // The folder is looked up by GlobCnt in the mailbox's folder list, so a source key
        // resolving to a non-folder object also fails here.
        var srcFolder = folders.FirstOrDefault(f => f.GlobCnt == srcFolderG)
            ?? throw new RopException(0x8004010F, null);
        // A message GlobCnt with no stored key fails with 0x80040800, not with the not-found code
        // used for the folder.
        string key = await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, srcMsgG, ct).ConfigureAwait(false)
            ?? throw new RopException(0x80040800, null);
        var dst = col.Folder;

        // Moving needs read and delete rights on the source and write rights on the destination.
        // These checks run before any change number is allocated or data is touched.
        Require(mailbox, srcFolder, SharePermissions.Read | SharePermissions.Delete);
        Require(mailbox, dst, SharePermissions.Write);

        // One change number is reserved up front. The native path stores it directly, while the
        // mail and DAV paths may replace it with effectiveCn below.
        long cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);

        // A non-null result selects the mail-service path. Otherwise the message is tried as a
        // native record and then as a DAV item.
        var imapMeta = await OwnImapMessageAsync(mailbox, srcFolder, key, ct).ConfigureAwait(false);
        if (imapMeta is not null)
        {
            if (dst.Source != MapiFolderSource.ImapMailbox)
                throw new RopException(0x80040102, null); // MAPI_E_NO_SUPPORT

            // When the mail service returns the moved message, the key is rebuilt from its id and
            // the stored object is re-keyed, so the GlobCnt mapping follows the message. A null
            // result keeps the old key.
            var moved = await _mail.MoveMessageAsync(imapMeta.Id, dst.Mailbox.Id, ct).ConfigureAwait(false);
            string newKey = moved is not null ? MapiMailbox.MessageKey(moved.Id) : key;
            if (newKey != key)
                await _mapi.RekeyObjectAsync(mailbox.Owner.Id, key, newKey, ct).ConfigureAwait(false);
            key = newKey;
        }
        else
        {
            MapiObjectRecord? rec = null;
            // A key with the "mm:" prefix whose record is missing or soft-deleted is not treated
            // as native and falls through to the DAV lookup.
            bool native = key.StartsWith("mm:", StringComparison.Ordinal);
            if (native)
            {
                rec = await _mapi.GetObjectAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false);
                native = rec is not null && !rec.DeletedAtUtc.HasValue;
            }

            // Native being true implies rec is non-null. The native move only rewrites the parent
            // key, change number and timestamp, and only when the record really sits in the source
            // folder; otherwise the DAV path is tried.
            if (native && rec!.ParentKey == srcFolder.Key)
            {
                await _mapi.UpsertObjectAsync(rec with
                {
                    ParentKey = dst.Key,
                    ChangeNumber = cn,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                }, ct).ConfigureAwait(false);
            }
            else
            {
                var item = await FindDavItemAsync(srcFolder, key, ct).ConfigureAwait(false)
                    ?? throw new RopException(0x80040800, null);
                // A DAV item can only move into a collection of the same kind.
                if (dst.Dav?.Kind != srcFolder.Dav?.Kind)
                    throw new RopException(0x80040102, null); // MAPI_E_NO_SUPPORT
                await MoveDavItemAsync(mailbox, srcFolder, dst, item, key, ct).ConfigureAwait(false);
                // After the DAV move the key is resolved again from the source GlobCnt, so key
                // reflects whatever that GlobCnt maps to now. A null result keeps the previous
                // key.
                key = await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, srcMsgG, ct).ConfigureAwait(false) ?? key;
            }
        }

        // When the client asked for a different destination id and the reassignment succeeds, that
        // id is reported. Example: source 0x100, wanted 0x200 and reassign returns true gives
        // finalId 0x200; a false result keeps 0x100.
        long finalId = srcMsgG;
        if (dstMsgG is long wanted && wanted != srcMsgG
            && await _mapi.ReassignGlobCntAsync(mailbox.Owner.Id, key, wanted, ct).ConfigureAwait(false))
        {
            finalId = wanted;
        }
        col.ImportedIds.Add(mailbox.ReplGuid, finalId);

        // The change number reported defaults to cn. Mail messages take the mailbox's computed
        // number, and DAV items take the number derived from their version. If the object can't be
        // found afterwards, the client change key is not stored, but ImportedCns still receives
        // effectiveCn.
        long effectiveCn = cn;
        bool hasDestination = true;
        if (key.StartsWith("msg:", StringComparison.Ordinal))
        {
            // Text after "msg:" must be a GUID in "N" format (32 hex digits), or ParseExact
            // throws.
            var meta = await _mail.GetMessageByIdAsync(Guid.ParseExact(key.Substring(4), "N"), ct).ConfigureAwait(false);
            if (meta is not null)
                effectiveCn = await mailbox.MessageCnAsync(meta, ct).ConfigureAwait(false);
            else
                hasDestination = false;
        }
        else if (key.StartsWith("davi:", StringComparison.Ordinal))
        {
            var item = await FindDavItemAsync(dst, key, ct).ConfigureAwait(false);
            if (item is not null)
            {
                var cns = await MapiChangeTracker.ChangeNumbersAsync(
                    _mapi, mailbox.Owner.Id, [(key, MapiDavBridge.Version(item))], ct).ConfigureAwait(false);
                effectiveCn = cns[key];
            }
            else
            {
                hasDestination = false;
            }
        }
        col.ImportedCns.Add(mailbox.ReplGuid, effectiveCn);

        // The client change key is stored only when its length is 17 to 255 bytes. A 16-byte or
        // 300-byte value is ignored.
        if (hasDestination
            && r.ChangeNumber is { Length: >= 17 and <= 255 } changeKey
            && !string.IsNullOrEmpty(key))
        {
            // The client's change key and predecessor list are combined with effectiveCn, encoded,
            // and saved as properties on the moved object.
            var change = MapiChangeTracker.ClientChange(changeKey, r.PredecessorChangeList, effectiveCn);
            await _mapi.SetPropertiesAsync(mailbox.Owner.Id, key,
                change.Select(PropertyBag.Encode).ToList(), ct).ConfigureAwait(false);
        }

        // The mailbox is invalidated and the session flagged for pending events only after all
        // writes, just before the reply is written.
        mailbox.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteUInt64(0);
    }

    /// <summary>Property bag of a natively stored (mm:) message: its stored
    /// properties with the store-computed identity, change tracking, access
    /// and size properties laid over them.</summary>
    private PropertyBag NativeMessageProps(MapiMailbox mailbox, MapiFolder folder, MapiObjectRecord rec,
        long globCnt, IReadOnlyList<MapiStoredProperty> stored)
    {
        var props = new PropertyBag();
        // Stored properties go in first, so every Set below overrides them, while each SetIfAbsent
        // only fills a gap.
        props.Overlay(stored, null);

        // The MID uses replica id 1, the only replica LoadMessageAsync accepts.
        ulong mid = MapiIds.MakeId(globCnt, 1);
        bool associated = rec.Kind == MapiObjectKind.Associated;

        props.Set(0x674A0014, (long)mid);                              // PidTagMid
        props.Set(0x67480014, (long)mailbox.Fid(folder));              // PidTagFolderId
        props.Set(0x674D0014, (long)mid);                              // PidTagInstID
        props.Set(0x0FFF0102, mailbox.MessageEntryIdOf(folder, globCnt)); // PidTagEntryId
        props.Set(0x0E090102, mailbox.EntryIdOf(folder));              // PidTagParentEntryId
        props.Set(0x0FF60102, BitConverter.GetBytes(mid));             // PidTagInstanceKey
        props.Set(0x0FF90102, mailbox.SourceKeyOf(globCnt));           // PidTagRecordKey
        props.Set(0x65E00102, mailbox.SourceKeyOf(globCnt));           // PidTagSourceKey
        props.Set(0x65E10102, mailbox.SourceKeyOf(folder.GlobCnt));    // PidTagParentSourceKey

        // A record with change number 0 is still given 1.
        long changeNumber = Math.Max(rec.ChangeNumber, 1L);
        MapiChangeTracker.Apply(props, mailbox.ReplGuid, changeNumber);

        props.Set(0x0FFE0003, 5);                                      // PidTagObjectType: message
        props.Set(0x0FF40003, 63);                                     // PidTagAccess
        props.Set(0x0FF70003, 1);                                      // PidTagAccessLevel
        props.SetIfAbsent(0x001A001F, associated ? "IPM.Configuration" : "IPM.Note"); // PidTagMessageClass

        // The FAI bit 0x40 is forced on for associated messages and off otherwise, and bit 1
        // drives PidTagRead. Example: 0x41 on a normal message becomes 0x01 with PidTagRead true.
        int flags = props.GetValue<int>(0x0E070003);                   // PidTagMessageFlags
        flags = associated ? flags | 0x40 : flags & ~0x40;             // mfFAI
        props.Set(0x0E070003, flags);
        props.Set(0x0E69000B, (flags & 1) != 0);                       // PidTagRead

        props.SetIfAbsent(0x30070040, rec.CreatedAtUtc.UtcDateTime);   // PidTagCreationTime
        props.Set(0x30080040, rec.UpdatedAtUtc.UtcDateTime);           // PidTagLastModificationTime

        // Size is estimated as value length plus 8 per stored property. Example: values of 10 and
        // 20 bytes give 46.
        int size = stored.Sum(p => p.Value.Length + 8);
        props.Set(0x0E080003, size);                                   // PidTagMessageSize
        props.Set(0x0E080014, (long)size);                             // PidTagMessageSizeExtended

        // The recipients blob is removed from the visible properties; LoadMessageAsync decodes it
        // into the recipient list instead.
        props.Remove(RecipientsBlobTag);
        props.Set(0x0FFB0102, mailbox.StoreEntryId());                 // PidTagStoreEntryId
        props.Set(0x0FFA0102, mailbox.MailboxGuid.ToByteArray());      // PidTagStoreRecordKey
        return props;
    }

    /// <summary>
    /// Resolves a MID to its stored key and builds the MessageObject for that key's backend. Any
    /// MID outside replica 1, any unresolved GlobCnt, any unknown prefix, or an object that is not
    /// in this folder all fail with not found.
    /// </summary>
    private async Task<MessageObject> LoadMessageAsync(LogonObject logon, MapiFolder folder, ulong mid,
        bool readWrite, CancellationToken ct)
    {
        var mailbox = logon.Mailbox;
        if (MapiIds.ReplIdOf(mid) != 1)
            throw new RopException(0x8004010F, null);

        long globCnt = MapiIds.GlobCntOf(mid);
        string key = await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, globCnt, ct).ConfigureAwait(false)
            ?? throw new RopException(0x8004010F, null);

        if (key.StartsWith("msg:", StringComparison.Ordinal))
        {
            var meta = await _mail.GetMessageByIdAsync(Guid.ParseExact(key.Substring(4), "N"), ct).ConfigureAwait(false);
            // A mail message must belong to the mailbox owner, must not be deleted, and must live
            // in the mailbox behind the requested folder.
            if (meta is null
                || meta.PrincipalId != mailbox.Owner.Id
                || meta.DeletedAtUtc.HasValue
                || folder.Mailbox?.Id != meta.MailboxId)
            {
                throw new RopException(0x8004010F, null);
            }

            await mailbox.NamedAsync(ct).ConfigureAwait(false);
            long cn = await mailbox.MessageCnAsync(meta, ct).ConfigureAwait(false);
            // The order of these layers matters because each one overwrites the last. The summary
            // comes first, then stored client properties except ProtectedMessageIds, then
            // reapplied change tracking, labels and retention dates.
            var props = mailbox.GetMessageSummary(folder, meta, globCnt, cn);
            props.Overlay(await _mapi.GetPropertiesAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false),
                ProtectedMessageIds);
            MapiChangeTracker.Reapply(props, mailbox.ReplGuid);
            mailbox.ApplyMailLabels(props, meta);
            var retention = await mailbox.ResolveFolderRetentionAsync(folder, ct).ConfigureAwait(false);
            MapiMailbox.ApplyMessageRetentionDates(props, meta.InternalDateUtc, retention);

            return new MessageObject
            {
                Logon = logon,
                Folder = folder,
                Key = key,
                GlobCnt = globCnt,
                Props = props,
                ImapMeta = meta,
                ReadWrite = readWrite,
            };
        }

        if (key.StartsWith("davi:", StringComparison.Ordinal))
        {
            // The DAV item must be found in this folder. Its change number comes from its version
            // before the object is built.
            var item = await FindDavItemAsync(folder, key, ct).ConfigureAwait(false)
                ?? throw new RopException(0x8004010F, null);
            var cns = await MapiChangeTracker.ChangeNumbersAsync(
                _mapi, mailbox.Owner.Id, [(key, MapiDavBridge.Version(item))], ct).ConfigureAwait(false);
            return await BuildDavMessageObjectAsync(logon, folder, key, globCnt, item, cns[key], readWrite, ct)
                .ConfigureAwait(false);
        }

        if (key.StartsWith("mm:", StringComparison.Ordinal))
        {
            var rec = await _mapi.GetObjectAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false);
            // A native record must be live, parented to this folder, and of message or associated
            // kind.
            if (rec is null
                || rec.DeletedAtUtc.HasValue
                || rec.ParentKey != folder.Key
                || (rec.Kind != MapiObjectKind.Message && rec.Kind != MapiObjectKind.Associated))
            {
                throw new RopException(0x8004010F, null);
            }

            var stored = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false);
            var msg = new MessageObject
            {
                Logon = logon,
                Folder = folder,
                Key = key,
                GlobCnt = globCnt,
                ReadWrite = readWrite,
                Associated = rec.Kind == MapiObjectKind.Associated,
                Props = NativeMessageProps(mailbox, folder, rec, globCnt, stored),
            };

            var recipientsBlob = stored.FirstOrDefault(p => p.Tag == RecipientsBlobTag);
            if (recipientsBlob is not null)
                DecodeRecipients(recipientsBlob.Value, msg.Recipients);

            // Only attachment children are loaded. The embedded EML value is lifted out of their
            // properties into EmbeddedEml.
            var children = await _mapi.ListObjectsAsync(mailbox.Owner.Id, key, false, ct).ConfigureAwait(false);
            foreach (var child in children)
            {
                if (child.Kind != MapiObjectKind.Attachment)
                    continue;

                var attProps = new PropertyBag();
                attProps.Overlay(await _mapi.GetPropertiesAsync(mailbox.Owner.Id, child.ObjectKey, ct).ConfigureAwait(false),
                    null);
                uint attachNumber = (uint)attProps.GetValue<int>(0x0E210003); // PidTagAttachNumber
                byte[] eml = attProps.GetValue<byte[]>(EmbeddedEmlTag);
                attProps.Remove(EmbeddedEmlTag);

                msg.Attachments.Add(new AttachmentObject
                {
                    Logon = logon,
                    Message = msg,
                    AttachNumber = attachNumber,
                    Props = attProps,
                    EmbeddedEml = eml,
                });
                // NextAttachNumber ends at least one past the highest stored number. Example:
                // numbers 0 and 5 give 6.
                msg.NextAttachNumber = Math.Max(msg.NextAttachNumber, attachNumber + 1);
            }
            return msg;
        }

        throw new RopException(0x8004010F, null);
    }

    /// <summary>
    /// Builds a message from the DAV item's derived content, overlaid with stored client properties
    /// except DavProtectedIds. Plain attachments are numbered first and exception attachments
    /// continue the count, each exception carrying an embedded MessageObject. Example: two
    /// attachments and one exception get numbers 0, 1 and 2, and NextAttachNumber becomes 3.
    /// </summary>
    private async Task<MessageObject> BuildDavMessageObjectAsync(LogonObject logon, MapiFolder folder, string key,
        long globCnt, DavResourceItem item, long cn, bool readWrite, CancellationToken ct)
    {
        var mailbox = logon.Mailbox;
        var named = await mailbox.NamedAsync(ct).ConfigureAwait(false);
        var content = mailbox.DavItemContent(folder, item, globCnt, cn, named);

        content.Props.Overlay(await _mapi.GetPropertiesAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false),
            DavProtectedIds(content.Props));
        MapiChangeTracker.Reapply(content.Props, mailbox.ReplGuid);

        var msg = new MessageObject
        {
            Logon = logon,
            Folder = folder,
            Key = key,
            GlobCnt = globCnt,
            Props = content.Props,
            DavItem = item,
            ReadWrite = readWrite,
        };
        msg.Recipients.AddRange(content.Recipients);

        uint attachNumber = 0;
        foreach (var (attProps, _) in content.Attachments)
        {
            attProps.Set(0x0E210003, (int)attachNumber); // PidTagAttachNumber
            msg.Attachments.Add(new AttachmentObject
            {
                Logon = logon,
                Message = msg,
                AttachNumber = attachNumber++,
                Props = attProps,
            });
        }

        foreach (var (attProps, exceptionProps) in content.Exceptions)
        {
            attProps.Set(0x0E210003, (int)attachNumber);
            var attachment = new AttachmentObject
            {
                Logon = logon,
                Message = msg,
                AttachNumber = attachNumber++,
                Props = attProps,
            };
            attachment.Embedded = new MessageObject
            {
                Logon = logon,
                Folder = folder,
                EmbeddedIn = attachment,
                Props = exceptionProps,
            };
            msg.Attachments.Add(attachment);
        }

        msg.NextAttachNumber = attachNumber;
        return msg;
    }

    /// <summary>Loads an IMAP-backed message's raw .eml once and derives its
    /// body, recipients and attachments from it. Messages above
    /// <see cref="MaxEmlBytes"/> or that fail to parse keep their summary
    /// properties only.</summary>
    private async Task EnsureMessageContentAsync(MessageObject m, CancellationToken ct)
    {
        if (m.ImapMeta is null || m.Eml is not null)
            return;

        // Eml is set to empty before any early return, so later calls see a non-null value and
        // don't retry. This holds when the blob is too large, missing or unparseable.
        m.Eml = Array.Empty<byte>();
        if (m.ImapMeta.SizeBytes > MaxEmlBytes)
            return;

        await using var stream = await _blobs.OpenReadAsync(m.ImapMeta.BlobSha256Hex, ct).ConfigureAwait(false);
        if (stream is null)
            return;

        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
        m.Eml = ms.ToArray();

        MimeMessage mime;
        try
        {
            // Only FormatException is caught. In that case Eml keeps the raw bytes but no MIME
            // content is applied.
            mime = await MimeMessage.LoadAsync(new MemoryStream(m.Eml, false), ct).ConfigureAwait(false);
        }
        catch (FormatException)
        {
            return;
        }
        ApplyMimeContent(m, mime);
    }

    /// <summary>Sets the sender properties when the MIME Sender differs from
    /// the first From mailbox (mail sent on behalf of someone else).</summary>
    internal static void ApplyOnBehalfSender(PropertyBag p, MimeMessage mime)
    {
        var sender = mime.Sender;
        if (sender is null || string.IsNullOrWhiteSpace(sender.Address))
            return;

        var from = mime.From.Mailboxes.FirstOrDefault();
        if (from is null || sender.Address.Equals(from.Address, StringComparison.OrdinalIgnoreCase))
            return;

        // The display name falls back to the address when the Sender has no name.
        string name = string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : sender.Name;
        p.Set(0x0C1A001F, name);                                       // PidTagSenderName
        p.Set(0x0C1F001F, sender.Address);                             // PidTagSenderEmailAddress
        p.Set(0x0C1E001F, "SMTP");                                     // PidTagSenderAddressType
        p.Set(0x5D01001F, sender.Address);                             // PidTagSenderSmtpAddress
        p.Set(0x0C190102, MapiIds.OneOffEntryId(name, sender.Address)); // PidTagSenderEntryId
        p.Set(0x0C1D0102, MapiIds.SearchKey("SMTP", sender.Address));  // PidTagSenderSearchKey
    }

    /// <summary>
    /// Fills a mail message from its parsed MIME: body, headers, reply ids, importance, submit
    /// time, sender, recipients and attachments. SetIfAbsent keeps values already present, such as
    /// stored client properties, while Set always overwrites.
    /// </summary>
    internal static void ApplyMimeContent(MessageObject m, MimeMessage mime)
    {
        var props = m.Props;
        string html = mime.HtmlBody;
        string text = mime.TextBody;
        // HTML-only mail gets a text body converted from the HTML. Mail with neither part gets an
        // empty body.
        if (text == null && html != null)
            text = HtmlToText(html);

        props.SetIfAbsent(0x1000001F, text ?? string.Empty);           // PidTagBody
        if (html != null)
        {
            props.SetIfAbsent(0x10130102, Encoding.UTF8.GetBytes(html)); // PidTagHtml
            props.Set(0x10160003, 3);                                  // PidTagNativeBody: HTML
        }
        else
        {
            props.Set(0x10160003, 1);                                  // PidTagNativeBody: plain text
        }
        props.Set(0x3FDE0003, 65001);                                  // PidTagInternetCodepage: UTF-8

        // Headers are rebuilt as "Field: Value" lines joined and ended with CRLF.
        props.SetIfAbsent(0x007D001F,                                  // PidTagTransportMessageHeaders
            string.Join("\r\n", mime.Headers.Select(h => h.Field + ": " + h.Value)) + "\r\n");

        if (!string.IsNullOrEmpty(mime.InReplyTo))
            props.SetIfAbsent(0x1042001F, "<" + mime.InReplyTo + ">"); // PidTagInReplyToId
        if (mime.References.Count > 0)
            props.SetIfAbsent(0x1039001F,                              // PidTagInternetReferences
                string.Join(" ", mime.References.Select(x => "<" + x + ">")));

        props.Set(0x00170003, mime.Importance switch                   // PidTagImportance
        {
            MessageImportance.Low => 0,
            MessageImportance.High => 2,
            _ => 1,
        });

        // A Date of DateTimeOffset.MinValue is skipped, so no submit time is set.
        if (mime.Date != DateTimeOffset.MinValue)
            props.Set(0x00390040, mime.Date.UtcDateTime);              // PidTagClientSubmitTime

        ApplyOnBehalfSender(props, mime);

        // One row counter spans To, Cc and Bcc (types 1, 2 and 3), so row ids stay unique.
        // Example: two To and one Cc give rows 0, 1 and 2.
        uint row = 0;
        void AddRecipients(InternetAddressList list, byte type)
        {
            foreach (var address in list.Mailboxes)
            {
                var recipient = new MapiRecipient { RowId = row++, RecipientType = type };
                FillSmtpRecipient(recipient.Props, address.Address,
                    string.IsNullOrWhiteSpace(address.Name) ? address.Address : address.Name,
                    type, recipient.RowId);
                m.Recipients.Add(recipient);
            }
        }

        AddRecipients(mime.To, 1);
        AddRecipients(mime.Cc, 2);
        AddRecipients(mime.Bcc, 3);

        uint attachNumber = 0;
        foreach (var entity in mime.BodyParts)
        {
            // Attached messages become embedded attachments and use up an attach number.
            if (entity is MessagePart { Message: { } embedded })
            {
                m.Attachments.Add(EmbeddedAttachment(m, attachNumber++, embedded));
                continue;
            }

            if (entity is not MimePart part)
                continue;

            // A part counts as an attachment when its disposition says so, or when it has a
            // Content-ID and is not text. A text part with a Content-ID is skipped.
            bool isAttachment = part.IsAttachment
                || (part.ContentId != null && !part.ContentType.IsMimeType("text", "*"));
            if (!isAttachment)
                continue;

            // Size is found by decoding into a counting stream, capped at int.MaxValue. A part
            // with no content gets size 0 and empty attachment data.
            int size = 0;
            if (part.Content != null)
            {
                using (var counter = new CountingStream())
                {
                    part.Content.DecodeTo(counter);
                    size = (int)Math.Min(int.MaxValue, counter.ByteCount);
                }
            }

            // The fallback name is 1-based. Example: attach number 2 gives "attachment3".
            string fileName = part.FileName ?? part.ContentType.Name ?? $"attachment{attachNumber + 1}";

            var attProps = new PropertyBag();
            attProps.Set(0x0E210003, (int)attachNumber);               // PidTagAttachNumber
            attProps.Set(0x37050003, 1);                               // PidTagAttachMethod: by value
            attProps.Set(0x3707001F, fileName);                        // PidTagAttachLongFilename
            // Names longer than 12 characters are shortened to their first 8 characters plus the
            // extension. Example: "quarterly-report.pdf" becomes "quarterl.pdf".
            attProps.Set(0x3704001F,                                   // PidTagAttachFilename
                fileName.Length > 12 ? fileName.Substring(0, 8) + Path.GetExtension(fileName) : fileName);
            attProps.Set(0x3703001F, Path.GetExtension(fileName));     // PidTagAttachExtension
            attProps.Set(0x3001001F, fileName);                        // PidTagDisplayName
            attProps.Set(0x370E001F, part.ContentType.MimeType);       // PidTagAttachMimeTag
            attProps.Set(0x0E200003, size);                            // PidTagAttachSize
            if (part.Content == null)
                attProps.Set(0x37010102, Array.Empty<byte>());         // PidTagAttachDataBinary
            attProps.Set(0x370B0003, -1);                              // PidTagRenderingPosition
            attProps.Set(0x0FFE0003, 7);                               // PidTagObjectType: attachment
            // The record key is the 4-byte attach number in the platform's byte order.
            attProps.Set(0x0FF90102, BitConverter.GetBytes(attachNumber)); // PidTagRecordKey

            string contentId = part.ContentId;
            if (contentId != null)
            {
                attProps.Set(0x3712001F, contentId);                   // PidTagAttachContentId
                // Content-ID parts without an attachment disposition are marked as MHTML
                // references and hidden.
                if (!part.IsAttachment)
                {
                    attProps.Set(0x37140003, 4);                       // PidTagAttachFlags: ATT_MHTML_REF
                    attProps.Set(0x7FFE000B, true);                    // PidTagAttachmentHidden
                }
            }

            // The content is not decoded into properties here; it travels as DeferredContent.
            m.Attachments.Add(new AttachmentObject
            {
                Logon = m.Logon,
                Message = m,
                AttachNumber = attachNumber,
                Props = attProps,
                DeferredContent = part.Content,
            });
            attachNumber++;
        }

        // NextAttachNumber is one past the last number used, so 0 when nothing qualified.
        m.NextAttachNumber = attachNumber;
    }
}
