/*
 * Maps parsed MIME messages onto MAPI property bags, opens and saves messages embedded in
 * attachments, and opens, creates, promotes and deletes folders. An embedded message comes either
 * from a live MessageObject already on the attachment or from its stored EML bytes, which
 * EmbeddedMessageOf parses. OpenEmbeddedMessageAsync copies that source into a new handle,
 * SaveEmbedded stores the object back on the attachment, and EmbeddedEmlAsync later turns it into
 * bytes again. Folder handlers resolve folders through the logon's mailbox and call Invalidate
 * after changing stored objects so that later lookups reread them. Each handler writes the rop
 * header before its response fields.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Storage;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>Executes rop buffers against the mapped store.</summary>
public sealed partial class RopExecutor
{
    // -------------------------------------------------------------------
    // message envelope mapping
    // -------------------------------------------------------------------

    /// <summary>Derive the envelope scalars on <paramref name="p"/> from a parsed message.</summary>
    internal static void ApplyEnvelope(PropertyBag p, MimeMessage mime)
    {
        // A missing subject becomes empty. The two parts returned by SplitSubject fill
        // SubjectPrefix and NormalizedSubject, and the normalized part is also stored as the
        // conversation topic.
        var subject = mime.Subject ?? string.Empty;
        var (prefix, normalized) = MapiMailbox.SplitSubject(subject);
        p.Set(PropTags.MessageClass, "IPM.Note");
        p.Set(PropTags.Subject, subject);
        p.Set(PropTags.SubjectPrefix, prefix);
        p.Set(PropTags.NormalizedSubject, normalized);
        p.Set(0x0070_001F, normalized); // PidTagConversationTopic
        // Any earlier flags are overwritten, so every message mapped here is marked read whatever
        // its source.
        p.Set(PropTags.MessageFlags, 1); // read
        if (!string.IsNullOrEmpty(mime.MessageId))
        {
            // MimeKit exposes the Message-Id without its angle brackets, so they are added back
            // for the MAPI value.
            p.Set(PropTags.InternetMessageId, "<" + mime.MessageId + ">");
        }
        // MimeKit reports MinValue when there is no usable Date header, so both times are set only
        // when the header is present.
        if (mime.Date != DateTimeOffset.MinValue)
        {
            p.Set(PropTags.ClientSubmitTime, mime.Date.UtcDateTime);
            p.Set(PropTags.MessageDeliveryTime, mime.Date.UtcDateTime);
        }
        // Only the first mailbox in From is used. With no From mailbox, none of the sender or
        // sent-representing properties are written.
        if (mime.From.Mailboxes.FirstOrDefault() is { } from)
        {
            var name = string.IsNullOrWhiteSpace(from.Name) ? from.Address : from.Name!;
            // One one-off entry id is computed here and shared by both property sets.
            var oneOff = MapiIds.OneOffEntryId(name, from.Address);
            // Each tuple lists six tags. The loop writes the same values into both sets, so the
            // sender and sent-representing properties always match.
            foreach (var (displayName, addr, addrType, email, senderEid, searchKeyTag) in new[]
            {
                // sender: name, email address, address type, SMTP address, entry id, search key
                (0x0C1A_001Fu, 0x0C1F_001Fu, 0x0C1E_001Fu, 0x5D01_001Fu, 0x0C19_0102u, 0x0C1D_0102u),
                // sent representing: the same set
                (0x0042_001Fu, 0x0065_001Fu, 0x0064_001Fu, 0x5D02_001Fu, 0x0041_0102u, 0x003B_0102u),
            })
            {
                p.Set(displayName, name);
                p.Set(addr, from.Address);
                p.Set(addrType, "SMTP");
                p.Set(email, from.Address);
                p.Set(senderEid, oneOff);
                p.Set(searchKeyTag, MapiIds.SearchKey("SMTP", from.Address));
            }
        }
        // The To and Cc display strings are built from MimeKit's text form of each address list.
        p.Set(PropTags.DisplayTo, MapiMailbox.DisplayList(mime.To.ToString()));
        p.Set(PropTags.DisplayCc, MapiMailbox.DisplayList(mime.Cc.ToString()));
        // MimeKit importance maps to 0 for low, 2 for high and 1 for normal or anything else.
        p.Set(PropTags.Importance, mime.Importance switch { MessageImportance.Low => 0, MessageImportance.High => 2, _ => 1 });
        // The flag is true as soon as MimeKit's Attachments enumeration yields any part.
        p.Set(PropTags.HasAttachments, mime.Attachments.Any());
    }

    /// <summary>Resolve an attachment's embedded message — the in-memory
    /// object (fresh create, or already materialised during the session)
    /// or the parsed source bytes (an existing item's embedded message).</summary>
    internal static MessageObject? EmbeddedMessageOf(AttachmentObject a, bool readWrite = false)
    {
        // A live object wins over the stored bytes, so edits made during the session are seen. It
        // is returned as is, not copied.
        if (a.Embedded is { } live)
        {
            return live;
        }
        // Null or empty bytes mean there is no embedded message to open.
        if (a.EmbeddedEml is not { Length: > 0 } bytes)
        {
            return null;
        }
        MimeMessage mime;
        try
        {
            // The stream wraps the attachment's array read-only.
            mime = MimeMessage.Load(new MemoryStream(bytes, writable: false));
        }
        catch (FormatException)
        {
            // A parse failure counts as "no embedded message". Callers then report not found or
            // fall back to creating one; other exceptions still propagate.
            return null;
        }
        // The source bytes stay on the object as Eml, so the new handle can pass them on.
        var m = new MessageObject
        {
            Logon = a.Logon,
            Folder = a.Message.Folder,
            EmbeddedIn = a,
            ReadWrite = readWrite,
            Eml = bytes,
        };
        ApplyEnvelope(m.Props, mime);
        ApplyMimeContent(m, mime);
        m.Props.Set(0x0FFE_0003, 5); // PidTagObjectType: message
        // The size is the raw EML byte length, not a computed MAPI size.
        m.Props.Set(PropTags.MessageSize, bytes.Length);
        return m;
    }

    /// <summary>
    /// Opens the message inside an attachment as a new handle. It copies an existing embedded
    /// message, or builds a blank one when the create bit is set, then writes the subject parts and
    /// as many recipient rows as fit.
    /// </summary>
    private async Task OpenEmbeddedMessageAsync(RopOpenEmbeddedMessageRequest r, MapiWriter w, CancellationToken ct)
    {
        var a = Input<AttachmentObject>(r);
        var parent = a.Message;
        // Hydrate the stored item first so an existing embedded message
        // carries its EML.
        await EnsureMessageContentAsync(parent, ct).ConfigureAwait(false);
        // Bit 0x02 means create. Because the read-write test below covers bits 0x01 and 0x02,
        // create also implies read-write; flags 0x00 open read-only.
        var createFlag = (r.OpenModeFlags & 0x02) != 0;
        var readWrite = (r.OpenModeFlags & 0x03) != 0; // create or read-write
        // Writing needs a parent that is either new or open read-write. The check comes before any
        // state changes, so a refusal leaves the attachment untouched.
        if ((createFlag || readWrite) && !parent.IsNew && !parent.ReadWrite)
        {
            throw new RopException(0x8007_0005, null); // E_ACCESSDENIED
        }
        MessageObject msg;
        // An existing embedded message wins even when create was requested; a blank message is
        // built only when none exists.
        if (EmbeddedMessageOf(a, readWrite) is { } existing)
        {
            // Properties are set one by one into the new handle's bag, and each recipient gets a
            // new MapiRecipient. The attachment wrappers are new objects but reuse the source's
            // Props bag, deferred content and embedded references.
            msg = new MessageObject
            {
                Logon = a.Logon,
                Folder = parent.Folder,
                EmbeddedIn = a,
                ReadWrite = readWrite,
                IsNew = false,
                Eml = existing.Eml,
            };
            foreach (var p in existing.Props.All)
            {
                msg.Props.Set(p.Tag, p.Value);
            }
            foreach (var rc in existing.Recipients)
            {
                var copy = new MapiRecipient { RowId = rc.RowId, RecipientType = rc.RecipientType };
                foreach (var p in rc.Props.All)
                {
                    copy.Props.Set(p.Tag, p.Value);
                }
                msg.Recipients.Add(copy);
            }
            foreach (var att in existing.Attachments)
            {
                msg.Attachments.Add(new AttachmentObject
                {
                    Logon = a.Logon,
                    Message = msg,
                    AttachNumber = att.AttachNumber,
                    Props = att.Props,
                    DeferredContent = att.DeferredContent,
                    EmbeddedEml = att.EmbeddedEml,
                    Embedded = att.Embedded,
                });
            }
            // Numbering continues from the source, so attachments added through this handle start
            // after the existing numbers.
            msg.NextAttachNumber = existing.NextAttachNumber;
        }
        else if (createFlag)
        {
            msg = new MessageObject
            {
                Logon = a.Logon,
                Folder = parent.Folder,
                EmbeddedIn = a,
                IsNew = true,
                ReadWrite = true,
            };
            // Creation and modification time share one timestamp.
            var now = DateTime.UtcNow;
            msg.Props.Set(PropTags.MessageClass, "IPM.Note");
            msg.Props.Set(PropTags.MessageFlags, 0x0008); // unsent
            msg.Props.Set(0x3007_0040, now); // PidTagCreationTime
            msg.Props.Set(0x3008_0040, now); // PidTagLastModificationTime
            msg.Props.Set(PropTags.Importance, 1);
            msg.Props.Set(0x3FFD_0003, 65001); // PidTagMessageCodepage: UTF-8
        }
        else
        {
            throw new RopException(0x8004_010F, null); // MAPI_E_NOT_FOUND
        }
        // Both paths mark the attachment as an embedded message before the handle is registered.
        a.Props.Set(PropTags.AttachMethod, 5);
        SetOutput(r, msg, a);
        WriteHeader(w, r);
        w.WriteByte(0x00); // Reserved
        // The reserved byte and zero id come before the has-named-properties flag.
        w.WriteUInt64(0);  // MessageId — embedded messages have none
        w.WriteByte(0x01); // HasNamedProperties
        WriteTypedString(w, msg.Props.GetValue<string>(PropTags.SubjectPrefix));
        // With no normalized subject, the full subject is written instead.
        WriteTypedString(w, msg.Props.GetValue<string>(PropTags.NormalizedSubject)
                            ?? msg.Props.GetValue<string>(PropTags.Subject));
        // The total count is capped at ushort range and may exceed the rows written below.
        w.WriteUInt16((ushort)Math.Min(msg.Recipients.Count, ushort.MaxValue));
        w.WriteUInt16((ushort)RecipientColumns.Length);
        foreach (var c in RecipientColumns)
        {
            w.WriteUInt32(c);
        }
        // A one-byte row count is written now and patched once the loop knows how many rows fit.
        var countOffset = w.Length;
        w.WriteByte(0);
        byte count = 0;
        foreach (var rc in msg.Recipients)
        {
            // Stops at 255 rows or once the buffer passes 16,380 bytes. With 300 recipients the
            // header says 300 but at most 255 rows follow.
            if (count == byte.MaxValue || w.Length > 16_380)
            {
                break;
            }
            WriteRecipientRow(w, rc, false);
            count++;
        }
        w.PatchByte(countOffset, count);
        Note(createFlag ? "create" : readWrite ? "read-write" : "read");
    }

    /// <summary>Persist a materialised embedded message back into its
    /// attachment's in-memory state.</summary>
    private void SaveEmbedded(MessageObject msg, AttachmentObject a)
    {
        // Subject parts and the plain body are brought in line with the other properties before
        // the object is stored on the attachment.
        SyncSubjectFromParts(msg);
        SyncPlainBodyFromRichBody(msg);
        // Clearing IsNew makes later opens take the "existing" path.
        msg.IsNew = false;
        a.Embedded = msg;
        a.EmbeddedEml = null; // built at serialization from the object
        // Falls back to prefix plus normalized subject, so "RE: " and "Hi" give "RE: Hi". If that
        // is empty too, the name becomes "message".
        var display = msg.Props.GetValue<string>(PropTags.Subject)
                      ?? ((msg.Props.GetValue<string>(PropTags.SubjectPrefix) ?? string.Empty)
                          + (msg.Props.GetValue<string>(PropTags.NormalizedSubject) ?? string.Empty));
        a.Props.Set(PropTags.AttachMethod, 5);          // afEmbeddedMessage
        // SetIfAbsent keeps any display name already on the attachment.
        a.Props.SetIfAbsent(PropTags.DisplayName, display.Length > 0 ? display : "message");
        a.Props.Set(PropTags.AttachMimeTag, "message/rfc822");
        a.Dirty = true;
        var parent = a.Message;
        parent.Props.Set(PropTags.HasAttachments, true);
        // Bit 0x10 is added to the parent's existing flags without clearing the others.
        parent.Props.Set(PropTags.MessageFlags,
            parent.Props.GetValue<int>(PropTags.MessageFlags) | 0x10); // hasAttach on the item
        parent.ChangedIds.Add(0x0E1B); // PidTagHasAttachments rides this id
        // Saving the same attachment twice does not add it to the parent twice.
        if (!parent.Attachments.Contains(a))
        {
            parent.Attachments.Add(a);
        }
    }

    /// <summary>
    /// Returns EML for an attachment. A live embedded object is rebuilt through MapiMimeBuilder
    /// with the mailbox owner; otherwise the stored bytes come back, which may be null.
    /// </summary>
    private async Task<byte[]?> EmbeddedEmlAsync(AttachmentObject a, CancellationToken ct)
    {
        if (a.Embedded is { } msg)
        {
            var mime = await MapiMimeBuilder.BuildEmbeddedAsync(msg, a.Logon.Mailbox.Owner, _mail, ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            await mime.WriteToAsync(ms, ct).ConfigureAwait(false);
            return ms.ToArray();
        }
        return a.EmbeddedEml;
    }
    /// <summary>
    /// Looks a folder id up in the logon's mailbox and turns a null result into MAPI_E_NOT_FOUND.
    /// </summary>
    private async Task<MapiFolder> ResolveFolderAsync(LogonObject logon, ulong fid, CancellationToken ct)
    {
        return await logon.Mailbox.GetFolderAsync(fid, ct).ConfigureAwait(false)
               ?? throw new RopException(0x8004_010F, null); // MAPI_E_NOT_FOUND
    }


    /// <summary>
    /// Resolves the requested folder through the logon behind the server object and binds a folder
    /// handle to it. The response reports no rules and a folder that is not ghosted.
    /// </summary>
    private async Task OpenFolderAsync(RopOpenFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var server = Input<ServerObject>(r);
        var logon = LogonOf(server);
        // The id is logged before lookup, so a failed lookup still leaves the requested id in the
        // notes.
        Note($"fid 0x{r.FolderId:X16}");
        var folder = await ResolveFolderAsync(logon, r.FolderId, ct).ConfigureAwait(false);
        Note(folder.Key);
        SetOutput(r, new FolderObject { Logon = logon, Folder = folder }, logon);
        WriteHeader(w, r);
        w.WriteByte(0x00); // HasRules
        w.WriteByte(0x00); // IsGhosted
    }

    /// <summary>
    /// Creates a subfolder, or opens a same-named one when OpenExisting is set. Under a DAV
    /// collection the new folder is a server collection; otherwise it is a native record with its
    /// own key and properties.
    /// </summary>
    private async Task CreateFolderAsync(RopCreateFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var parentObj = Input<FolderObject>(r);
        var logon = parentObj.Logon;
        var mailbox = logon.Mailbox;
        var parent = parentObj.Folder;
        // The name is trimmed first, so "  Inbox/Old " becomes "Inbox/Old" and is still rejected
        // for its slash.
        var name = r.DisplayName.Trim();
        if (name.Length == 0 || name.Length > 255 || name.Contains('/'))
        {
            throw new RopException(0x8007_0057, null); // E_INVALIDARG
        }
        // Only folder types 1 and 2 are accepted.
        if (r.FolderType is not (1 or 2))
        {
            throw new RopException(0x8007_0057, null); // E_INVALIDARG
        }
        // Permission is checked on the parent, and only after the arguments are valid.
        Require(mailbox, parent, SharePermissions.CreateSubfolders);
        var siblings = await mailbox.GetChildrenAsync(parent, ct).ConfigureAwait(false);
        // Names match case-insensitively. An existing match is returned with IsExistingFolder set,
        // a response one byte longer than the ones for new folders.
        if (siblings.FirstOrDefault(f => f.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            if (!r.OpenExisting)
            {
                throw new RopException(0x8004_0604, null); // MAPI_E_COLLISION
            }
            SetOutput(r, new FolderObject { Logon = logon, Folder = existing }, logon);
            WriteHeader(w, r);
            w.WriteUInt64(mailbox.Fid(existing));
            w.WriteByte(1); // IsExistingFolder
            w.WriteByte(0); // HasRules
            w.WriteByte(0); // IsGhosted
            return;
        }
        // Creation is refused at 1,000 siblings, or when the whole mailbox holds at least
        // SearchCheapScanRows folders. The full list is fetched only if the sibling count passes.
        var cap = siblings.Count >= 1000;
        if (!cap)
        {
            var all = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
            cap = all.Count >= SearchCheapScanRows;
        }
        if (cap)
        {
            throw new RopException(0x0000_0477, null);
        }
        // Under a DAV collection the child is created by CreateServerFolderAsync and no native
        // record is written.
        if (parent.Source == MapiFolderSource.DavCollection)
        {
            var dav = await CreateServerFolderAsync(mailbox, parent, name, ct).ConfigureAwait(false);
            SetOutput(r, new FolderObject { Logon = logon, Folder = dav }, logon);
            _session.EventPending = true;
            WriteHeader(w, r);
            w.WriteUInt64(mailbox.Fid(dav));
            w.WriteByte(0); // IsGhosted
            return;
        }
        var key = MapiMailbox.NativeKey("mf:");
        var cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The object record is stored before its properties, under a change number allocated just
        // above.
        await _mapi.UpsertObjectAsync(new MapiObjectRecord
        {
            PrincipalId = mailbox.Owner.Id,
            ObjectKey = key,
            ParentKey = parent.Key,
            Kind = MapiObjectKind.Folder,
            ChangeNumber = cn,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        }, ct).ConfigureAwait(false);
        var props = new List<MapiStoredProperty>
        {
            PropertyBag.Encode(new PropValue(PropTags.DisplayName, name)),
        };
        // Comment is stored only when non-empty; DisplayName and FolderType are always stored.
        if (r.Comment.Length > 0)
        {
            props.Add(PropertyBag.Encode(new PropValue(PropTags.Comment, r.Comment)));
        }
        props.Add(PropertyBag.Encode(new PropValue(PropTags.FolderType, (int)r.FolderType)));
        await _mapi.SetPropertiesAsync(mailbox.Owner.Id, key, props, ct).ConfigureAwait(false);
        // The cache is dropped so the new key can be found. A folder still missing after reload
        // fails the call.
        mailbox.Invalidate();
        var created = await mailbox.GetFolderByKeyAsync(key, ct).ConfigureAwait(false)
                      ?? throw new RopException(0x8000_4005, null); // MAPI_E_CALL_FAILED
        SetOutput(r, new FolderObject { Logon = logon, Folder = created }, logon);
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteUInt64(mailbox.Fid(created));
        w.WriteByte(0); // IsGhosted
    }

    /// <summary>An empty <c>IPF.Note</c> folder created natively under the
    /// IPM subtree or under an IMAP mailbox becomes an IMAP mailbox of the
    /// same name; its native display name, container class and folder
    /// type are dropped.</summary>
    private async Task<MapiFolder> MaybePromoteToImapAsync(LogonObject logon, MapiFolder folder, CancellationToken ct)
    {
        // Only visible, IPM, native IPF.Note folders qualify; all others are returned unchanged.
        var mailbox = logon.Mailbox;
        if (folder.Source != MapiFolderSource.MapiNative || folder.IsNonIpm || folder.Hidden
            || !folder.ContainerClass.Equals("IPF.Note", StringComparison.OrdinalIgnoreCase))
        {
            return folder;
        }
        // A folder with no parent key, or whose parent is neither the IPM subtree nor an IMAP
        // mailbox, stays native.
        var parent = folder.ParentKey is { } pk ? await mailbox.GetFolderByKeyAsync(pk, ct).ConfigureAwait(false) : null;
        if (parent is null || (parent.Special != MapiSpecialFolder.IpmSubtree && parent.Source != MapiFolderSource.ImapMailbox))
        {
            return folder;
        }
        // A folder that already holds items stays native.
        var children = await _mapi.ListObjectsAsync(mailbox.Owner.Id, folder.Key, false, ct).ConfigureAwait(false);
        if (children.Count > 0)
        {
            return folder;
        }
        // Reuse a mailbox of that name under the same parent, else the new one.
        var mb = new Mailbox { PrincipalId = mailbox.Owner.Id, ParentId = parent.Mailbox?.Id, Name = folder.DisplayName };
        await _mail.UpsertMailboxAsync(mb, ct).ConfigureAwait(false);
        var stored = await _mail.GetMailboxByNameAsync(mailbox.Owner.Id, folder.DisplayName, ct).ConfigureAwait(false);
        // The stored mailbox found by name is used only when its parent matches; otherwise the id
        // of the mailbox just upserted is used.
        var id = stored is not null && stored.ParentId == mb.ParentId ? stored.Id : mb.Id;
        var newKey = MapiMailbox.MailboxKey(id);
        // The native record moves to the mailbox key, and its own name, class and type are
        // removed, so the mailbox supplies them.
        await _mapi.RekeyObjectAsync(mailbox.Owner.Id, folder.Key, newKey, ct).ConfigureAwait(false);
        await _mapi.DeletePropertiesAsync(mailbox.Owner.Id, newKey,
            [PropTags.DisplayName, PropTags.ContainerClass, PropTags.FolderType], ct).ConfigureAwait(false);
        mailbox.Invalidate();
        var fresh = await mailbox.GetFolderByKeyAsync(newKey, ct).ConfigureAwait(false);
        // If the reload finds nothing, the caller gets the folder it passed in.
        return fresh ?? folder;
    }


    /// <summary>
    /// Deletes a direct child of the handle's folder. DAV collections are deleted through the mail
    /// store; other folders are deleted together with their descendants and contents.
    /// </summary>
    private async Task DeleteFolderAsync(RopDeleteFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var parentObj = Input<FolderObject>(r);
        var mailbox = parentObj.Logon.Mailbox;
        var folder = await ResolveFolderAsync(parentObj.Logon, r.FolderId, ct).ConfigureAwait(false);
        // Only a direct child of the handle's folder may be deleted through that handle.
        if (folder.ParentKey != parentObj.Folder.Key)
        {
            throw new RopException(0x8004_010F, null); // MAPI_E_NOT_FOUND
        }
        // The permission is checked on the folder being deleted, not on its parent.
        Require(mailbox, folder, SharePermissions.CreateSubfolders);
        // DAV groupware collections retire through DeleteDavCollectionAsync,
        // together with their DAV subcollections.
        if (folder.Special == MapiSpecialFolder.None && folder.Source == MapiFolderSource.DavCollection
            && folder.Dav is { } col)
        {
            var davKids = await mailbox.GetChildrenAsync(folder, ct).ConfigureAwait(false);
            if (davKids.Count > 0 && (r.Flags & 0x04) == 0) // DEL_FOLDERS
            {
                throw new RopException(EcHasFolders, null);
            }
            if (folder.ContentCount > 0 && (r.Flags & 0x01) == 0) // DEL_MESSAGES
            {
                throw new RopException(EcHasMessages, null);
            }
            // Only direct DAV children that are not special are deleted here, before the
            // collection itself.
            foreach (var c in davKids.Where(c =>
                         c.Source == MapiFolderSource.DavCollection && c.Special == MapiSpecialFolder.None))
            {
                await _mail.DeleteDavCollectionAsync(c.Dav!.Id, ct).ConfigureAwait(false);
            }
            await _mail.DeleteDavCollectionAsync(col.Id, ct).ConfigureAwait(false);
            _services.Events.Publish(new GroupwareChangedEvent(mailbox.Owner.Id, col.Kind, col.Slug));
            mailbox.Invalidate();
            _session.EventPending = true;
            WriteHeader(w, r);
            w.WriteByte(0);
            return;
        }
        // Special folders, folders of the default source, and DAV folders that did not enter the
        // branch above are refused.
        if (folder.Special != MapiSpecialFolder.None || folder.Source is default(MapiFolderSource) or MapiFolderSource.DavCollection)
        {
            throw new RopException(0x8007_0005, null); // E_ACCESSDENIED
        }
        var delMessages = (r.Flags & 0x01) != 0; // DEL_MESSAGES
        var delFolders = (r.Flags & 0x04) != 0;  // DEL_FOLDERS
        var hard = (r.Flags & 0x10) != 0;        // DELETE_HARD_DELETE
        // The folder and all its descendants.
        var all = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
        var doomed = new List<MapiFolder> { folder };
        for (var i = 0; i < doomed.Count; i++)
        {
            doomed.AddRange(all.Where(f => f.ParentKey == doomed[i].Key));
        }
        if (doomed.Count > 1 && !delFolders)
        {
            throw new RopException(EcHasFolders, null);
        }
        // Every folder is checked before anything is deleted, so a refusal leaves the whole tree
        // intact.
        foreach (var f in doomed)
        {
            var hasContent = f.ContentCount > 0
                             || (await _mapi.ListObjectsAsync(mailbox.Owner.Id, f.Key, false, ct).ConfigureAwait(false)).Count > 0;
            if (hasContent && !delMessages)
            {
                throw new RopException(EcHasMessages, null);
            }
        }
        // One change number covers every folder record deleted below.
        var cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
        // The reverse order deletes descendants before ancestors: D, C, B, then A.
        foreach (var f in doomed.AsEnumerable().Reverse())
        {
            await DeleteFolderContentsAsync(mailbox, f, hard, deleteAssociated: true, ct).ConfigureAwait(false);
            // An IMAP mailbox is retired by renaming it with its id rather than deleted, and its
            // native record is kept; other folders lose their native record.
            if (f.Source == MapiFolderSource.ImapMailbox && f.Mailbox is { } mb)
            {
                // Retire the mailbox: unsubscribe, detach and rename it out of the way.
                await _mail.UpsertMailboxAsync(mb with
                {
                    IsSubscribed = false,
                    ParentId = null,
                    Name = $"__deleted_{mb.Id:N}",
                }, ct).ConfigureAwait(false);
            }
            else
            {
                await _mapi.DeleteObjectAsync(mailbox.Owner.Id, f.Key, cn, ct).ConfigureAwait(false);
            }
        }
        mailbox.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteByte(0);
    }

    /// <summary>
    /// Empties one folder. Its IMAP messages are soft-deleted, or expunged when hard is set, and
    /// then its native non-folder rows are deleted.
    /// </summary>
    private async Task DeleteFolderContentsAsync(MapiMailbox mailbox, MapiFolder f, bool hard, bool deleteAssociated, CancellationToken ct)
    {
        if (f.Source == MapiFolderSource.ImapMailbox && f.Mailbox is { } mb)
        {
            foreach (var m in await _mail.ListMessagesInMailboxAsync(mb.Id, false, ct).ConfigureAwait(false))
            {
                await _mail.SoftDeleteOrExpungeAsync(m.Id, hard, ct).ConfigureAwait(false);
            }
        }
        // Native rows; folder records stay, FAI only when asked.
        foreach (var rec in await _mapi.ListObjectsAsync(mailbox.Owner.Id, f.Key, false, ct).ConfigureAwait(false))
        {
            // Folder records are always skipped, and associated (FAI) rows are deleted only when
            // deleteAssociated is true.
            if (rec.Kind != MapiObjectKind.Folder && (rec.Kind != MapiObjectKind.FaiMessage || deleteAssociated))
            {
                // Each deleted row gets its own change number.
                var cn = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
                await DeleteNativeMessageAsync(mailbox, rec.ObjectKey, cn, ct).ConfigureAwait(false);
            }
        }
    }
}
