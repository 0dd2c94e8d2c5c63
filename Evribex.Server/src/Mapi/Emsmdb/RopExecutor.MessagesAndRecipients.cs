/*
 * Carries out the message and recipient operations of the MAPI remote-operation executor: reading
 * and replacing a message's recipient rows, creating messages in memory and saving them, and
 * keeping messages stored as DAV items consistent. ReadRecipients serializes rows through
 * WriteRecipientRow and RecipientRowCodec, while ModifyRecipients rebuilds MapiRecipient entries
 * from the client's column list. A save clears the message's ChangedIds, DeletedIds and
 * RecipientsChanged afterwards. SyncSubjectFromParts and SyncPlainBodyFromRichBody read those
 * sets, so they must run before the sets are cleared. FindDavItemAsync fills _davCollectionCache
 * lazily, and each DAV save or delete drops the affected collections from it so later lookups
 * reload.
 */
using System.Net;
using System.Text.RegularExpressions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Services;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Removes script and style elements with their content, replaces every other tag with a space,
    /// collapses runs of spaces and tabs, decodes entities and trims. For example,
    /// "&lt;p&gt;a&amp;amp;b&lt;/p&gt;" becomes " a&amp;amp;b ", then "a&amp;b". Line breaks
    /// survive.
    /// </summary>
    private static string HtmlToText(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        try
        {
            // Decoding happens after stripping, so an encoded "&lt;b&gt;" comes out as a literal
            // "<b>" and is not removed.
            var noTags = HtmlStripTagsRegex().Replace(html, " ");
            return WebUtility.HtmlDecode(CollapseSpacesRegex().Replace(noTags, " ")).Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            // Both patterns carry a 500 ms timeout; when one expires, the whole text is dropped
            // rather than returned half-processed.
            return string.Empty;
        }
    }

    /// <summary>
    /// The first alternative consumes a script or style block lazily up to the closing tag of the
    /// same name via the \1 backreference. Singleline lets it span newlines. The second alternative
    /// matches any other single tag.
    /// </summary>
    [GeneratedRegex(@"<(script|style)[^>]*>.*?</\1>|<[^>]+>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlStripTagsRegex();

    [GeneratedRegex(@"[ \t]+", RegexOptions.CultureInvariant, 500)]
    private static partial Regex CollapseSpacesRegex();
    /// <summary>
    /// Fills one SMTP recipient: the address goes into EmailAddress and SmtpAddress, the name into
    /// three display properties, and rowId serves as both RecipientOrder and RowId.
    /// </summary>
    private static void FillSmtpRecipient(PropertyBag p, string email, string name, byte type, uint rowId)
    {
        p.Set(PropTags.RecipientType, (int)type);
        p.Set(PropTags.EmailAddress, email);
        p.Set(PropTags.AddressType, "SMTP");
        p.Set(PropTags.SmtpAddress, email);
        p.Set(PropTags.DisplayName, name);
        p.Set(PropTags.RecipientDisplayName, name);
        p.Set(PropTags.TransmittableDisplayName, name);
        p.Set(PropTags.DisplayType, 0);
        p.Set(PropTags.ObjectType, 6);
        p.Set(PropTags.RecipientFlags, 1);
        p.Set(PropTags.RecipientTrackStatus, 0);
        p.Set(PropTags.RecipientOrder, (int)rowId);
        p.Set(PropTags.RowId, (int)rowId);

        // The same one-off entry ID, built from name and address, is stored under both EntryId and
        // RecipientEntryId.
        var oneOff = MapiIds.OneOffEntryId(name, email);
        p.Set(PropTags.EntryId, oneOff);
        p.Set(PropTags.RecipientEntryId, oneOff);
        p.Set(PropTags.SearchKey, MapiIds.SearchKey("SMTP", email));
    }
    private static void WriteTypedString(MapiWriter w, string? s)
    {
        // Null and "" are written identically as marker 1 with no payload, so a reader cannot tell
        // them apart.
        if (string.IsNullOrEmpty(s))
        {
            w.WriteByte(1);                // empty string
            return;
        }

        w.WriteByte(4);                    // Unicode string
        w.WriteUnicodeString(s);
    }
    /// <summary>
    /// Writes a row header, then a body prefixed by its byte length. The leading RowId appears only
    /// when includeRowId is set.
    /// </summary>
    private static void WriteRecipientRow(MapiWriter w, MapiRecipient rcp, bool includeRowId)
    {
        if (includeRowId)
        {
            w.WriteUInt32(rcp.RowId);
        }
        w.WriteByte(rcp.RecipientType);
        w.WriteUInt16(1200);
        w.WriteUInt16(0);

        // The two-byte size slot is reserved now and patched once the codec has written. If the
        // codec emits 37 bytes, the slot holds 37.
        var rowSize = w.ReserveUInt16();
        var start = w.Length;

        // Holds one value per entry of RecipientColumns, in the same order as the column list
        // handed to the codec.
        var values = RecipientColumns.Select(c => rcp.Props.Get(c)).ToArray();
        RecipientRowCodec.WriteSmtp(w,
            rcp.Props.GetValue<string>(PropTags.SmtpAddress) ?? rcp.Props.GetValue<string>(PropTags.EmailAddress) ?? string.Empty,
            rcp.Props.GetValue<string>(PropTags.DisplayName) ?? string.Empty,
            RecipientColumns, values);

        w.PatchUInt16(rowSize, (ushort)(w.Length - start));
    }
    private void ReadRecipients(RopReadRecipientsRequest r, MapiWriter w)
    {
        var msg = Input<MessageObject>(r);
        // Returns every recipient from the requested RowId onward, in ascending RowId order.
        var rows = msg.Recipients.Where(x => x.RowId >= r.RowId).OrderBy(x => x.RowId).ToList();
        if (rows.Count == 0)
        {
            // The error is thrown before any header is written, so the response carries no partial
            // output.
            throw new RopException(MapiError.NotFound);
        }

        WriteHeader(w, r);
        // Placeholder for the row count, patched after the loop with the number of rows actually
        // written.
        var countAt = w.Length;
        w.WriteByte(0);
        byte count = 0;
        foreach (var rcp in rows)
        {
            // The count is a single byte, so at most 255 rows go into one response.
            if (count == byte.MaxValue)
            {
                break;
            }

            // The check runs before each row, so the last row written may push the buffer past
            // 16380 bytes. At length 16300, a 200-byte row is still written, giving 16500.
            if (w.Length > 16 * 1024 - 4)
            {
                break;
            }

            WriteRecipientRow(w, rcp, includeRowId: true);
            count++;
        }

        w.PatchByte(countAt, count);
    }
    private void ModifyRecipients(RopModifyRecipientsRequest r, MapiWriter w)
    {
        var msg = Input<MessageObject>(r);
        // Recipients can change only on a new message or one opened read-write.
        if (!msg.IsNew && !msg.ReadWrite)
        {
            throw new RopException(MapiError.AccessDenied);
        }

        foreach (var (rowId, type, row) in r.Rows)
        {
            // Removing first means a RowId never appears twice. An empty row leaves that RowId
            // deleted.
            msg.Recipients.RemoveAll(x => x.RowId == rowId);
            if (row.Length == 0)
            {
                continue;
            }

            // Once SearchCheapScanRows recipients remain, adding another throws 0x80040203. Rows
            // handled earlier in this request stay applied, and the list is neither sorted nor
            // marked changed.
            if (msg.Recipients.Count >= SearchCheapScanRows)
            {
                throw new RopException(0x80040203u);
            }

            var rd = RecipientRowCodec.Read(row, r.Columns);

            var rcp = new MapiRecipient { RowId = rowId, RecipientType = type };
            foreach (var pv in rd.Properties)
            {
                rcp.Props.Set(pv.Tag, pv.Value);
            }

            // An entry ID from the row fills EntryId only when the decoded columns did not already
            // set it.
            if (rd.EntryId is { Length: > 0 } ownedEntryId)
            {
                rcp.Props.SetIfAbsent(PropTags.EntryId, ownedEntryId);
            }

            // The row's own address wins over an SmtpAddress column.
            var email = rd.EmailAddress ?? rcp.Props.GetValue<string>(PropTags.SmtpAddress);
            // AddressKind 3 maps to "SMTP" and 1 to "EX"; any other value uses the row's
            // AddressType text, which may be null and then defaults to "SMTP" below.
            var kind = rd.AddressKind == 3 ? "SMTP" : rd.AddressKind == 1 ? "EX" : rd.AddressType;
            // An X500 DN takes precedence: it becomes the EmailAddress with type EX, and the plain
            // address is ignored.
            if (rd.X500Dn is { } dn)
            {
                rcp.Props.Set(PropTags.EmailAddress, dn);
                rcp.Props.Set(PropTags.AddressType, "EX");
            }
            else if (email is { })
            {
                rcp.Props.Set(PropTags.EmailAddress, email);
                rcp.Props.Set(PropTags.AddressType, kind ?? "SMTP");
                // SmtpAddress is filled only for SMTP-type addresses, and only if the columns did
                // not supply one.
                if ((kind ?? "SMTP").Equals("SMTP", StringComparison.OrdinalIgnoreCase))
                {
                    rcp.Props.SetIfAbsent(PropTags.SmtpAddress, email);
                }
            }
            if (rd.DisplayName is { } dn2)
            {
                rcp.Props.Set(PropTags.DisplayName, dn2);
            }

            // The request header's type and RowId override any column values with the same tags.
            rcp.Props.Set(PropTags.RecipientType, (int)type);
            rcp.Props.Set(PropTags.RowId, (int)rowId);
            msg.Recipients.Add(rcp);
        }

        // Add appends at the end, so sorting restores ascending RowId order after replacements.
        msg.Recipients.Sort((a, b) => a.RowId.CompareTo(b.RowId));
        msg.RecipientsChanged = true;
        WriteHeader(w, r);
    }
    /// <summary>
    /// Builds the new message in memory only; nothing reaches the store until a save.
    /// </summary>
    private async Task CreateMessageAsync(RopCreateMessageRequest r, MapiWriter w, CancellationToken ct)
    {
        var parent = Input(r);
        var logon = LogonOf(parent);
        var folder = await ResolveFolderAsync(logon, r.FolderId, ct).ConfigureAwait(false)!;
        // Creating a message needs Write permission on the target folder.
        Require(logon.Mailbox, folder!, SharePermissions.Write);

        var now = DateTime.UtcNow;
        var props = new PropertyBag();
        // Associated messages get 72, which is the 8 given to normal messages plus the bit 64.
        props.Set(PropTags.MessageFlags, r.Associated ? 72 : 8);
        props.Set(PropTags.CreationTime, now);
        props.Set(PropTags.LastModificationTime, now);
        props.Set(PropTags.Importance, 1);
        props.Set(PropTags.Sensitivity, 0);
        props.Set(PropTags.HasAttachments, false);
        // 65001 is the UTF-8 code page.
        props.Set(PropTags.MessageCodepage, 65001);

        var msg = new MessageObject
        {
            Logon = logon,
            Folder = folder!,
            IsNew = true,
            Associated = r.Associated,
            ReadWrite = true,
            Props = props,
        };
        // Registers the message as the output handle, with the folder handle as its parent.
        SetOutput(r, msg, parent);

        WriteHeader(w, r);
        w.WriteByte(0);
    }
    private async Task SaveChangesMessageAsync(RopSaveChangesMessageRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        // Uses the same access rule as ModifyRecipients.
        if (!msg.IsNew && !msg.ReadWrite)
        {
            throw new RopException(MapiError.AccessDenied);
        }

        // An embedded message is written into its anchor. It gets no counter, and its reply
        // carries an ID of 0.
        if (msg.EmbeddedIn is { } anchor)
        {
            SaveEmbedded(msg, anchor);
            // Clearing the tracking sets makes the next save see only later edits; the subject and
            // body sync steps depend on these sets.
            msg.ChangedIds.Clear();
            msg.DeletedIds.Clear();
            msg.RecipientsChanged = false;

            // Reply fields are written in this order: rop ID, response handle index, a zero
            // status, input handle index, then an 8-byte message ID.
            w.WriteByte(r.RopId);
            w.WriteByte(r.ResponseHandleIndex);
            w.WriteUInt32(0);
            w.WriteByte(r.InputHandleIndex);
            w.WriteUInt64(0);
            Note("embedded");
            return;
        }

        var mailbox = msg.Logon.Mailbox;

        // One counter is allocated for the mailbox owner before the save.
        var globCnt = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
        await SaveMessageAsync(msg, globCnt, ct).ConfigureAwait(false);
        await NoteImportedAsync(msg, globCnt, ct).ConfigureAwait(false);
        msg.ChangedIds.Clear();
        msg.DeletedIds.Clear();
        msg.RecipientsChanged = false;
        _session.EventPending = true;

        w.WriteByte(r.RopId);
        w.WriteByte(r.ResponseHandleIndex);
        w.WriteUInt32(0);
        w.WriteByte(r.InputHandleIndex);
        // The ID is built from msg.GlobCnt as it stands after the save calls, combined with 1.
        w.WriteUInt64(MapiIds.MakeId(msg.GlobCnt, 1));
    }
    /// <summary>
    /// Dropping the collection forces the next FindDavItemAsync call to reload it; a null ID or a
    /// missing cache does nothing.
    /// </summary>
    private void InvalidateDavCollectionCache(Guid? collectionId)
    {
        if (collectionId is { } id)
        {
            _davCollectionCache?.Remove(id);
        }
    }

    private async Task<DavResourceItem?> FindDavItemAsync(MapiFolder folder, string? key, CancellationToken ct)
    {
        // A key must be "davi:" followed by a 32-digit hex GUID in "N" format. Non-DAV folders,
        // other prefixes and unparseable GUIDs yield null.
        if (folder.Dav == null
            || !key!.StartsWith("davi:", StringComparison.Ordinal)
            || !Guid.TryParseExact(key[5..], "N", out var id))
        {
            return null;
        }

        var colId = folder.Dav.Id;
        // The cache maps each collection to its live items by ID, and the first lookup loads the
        // whole collection.
        _davCollectionCache ??= new();
        if (!_davCollectionCache.TryGetValue(colId, out var byId))
        {
            var list = await _mail.ListDavItemsAsync(colId, false, ct).ConfigureAwait(false);
            byId = new(list.Count);
            foreach (var existing in list)
            {
                // Soft-deleted items are left out, so their keys resolve to null.
                if (existing.DeletedAtUtc == null)
                {
                    byId[existing.Id] = existing;
                }
            }

            _davCollectionCache[colId] = byId;
        }

        return byId.GetValueOrDefault(id);
    }

    /// <summary>
    /// Combines ProtectedMessageIds with the ID of every computed DAV property; SaveDavMessageAsync
    /// does not store these IDs separately.
    /// </summary>
    private static HashSet<ushort> DavProtectedIds(PropertyBag computed)
    {
        var keep = new HashSet<ushort>(ProtectedMessageIds);
        foreach (var pv in computed.All)
        {
            keep.Add(pv.Id);
        }

        return keep;
    }

    private void SyncPlainBodyFromRichBody(MessageObject msg)
    {
        // Keep PidTagBody in step with the rich renditions so DAV readers see
        // the text the client authored.
        if (msg.Associated)
        {
            return;
        }

        // Changes are tracked by property ID rather than full tag, so a change under any property
        // type counts.
        var html = PropType.IdOf(PropTags.Html);
        var rtf = PropType.IdOf(PropTags.RtfCompressed);
        var body = PropType.IdOf(PropTags.Body);
        var htmlChanged = msg.ChangedIds.Contains(html);
        var rtfChanged = msg.ChangedIds.Contains(rtf);
        var bodyChanged = msg.ChangedIds.Contains(body);
        var htmlDeleted = msg.DeletedIds.Contains(html);
        var rtfDeleted = msg.DeletedIds.Contains(rtf);
        var bodyDeleted = msg.DeletedIds.Contains(body);

        // When the plain body changed, any rich form not changed in the same save is removed so it
        // cannot contradict the text; the body is kept as written.
        if (bodyChanged)
        {
            if (!htmlChanged)
            {
                msg.Props.Remove(PropTags.Html);
            }

            if (!rtfChanged)
            {
                msg.Props.Remove(PropTags.RtfCompressed);
            }

            return;
        }

        // An RTF-only change drops HTML and marks RTF as in sync, unless the client set that flag
        // itself.
        if (rtfChanged && !htmlChanged)
        {
            msg.Props.Remove(PropTags.Html);
            if (!msg.ChangedIds.Contains(PropType.IdOf(PropTags.RtfInSync)))
            {
                msg.Props.Set(PropTags.RtfInSync, true);
            }
        }

        if (htmlChanged && !rtfChanged)
        {
            msg.Props.Remove(PropTags.RtfCompressed);
        }

        var changed = htmlChanged || rtfChanged;
        var deleted = bodyDeleted || htmlDeleted || rtfDeleted;
        // If no rich form changed and nothing was deleted, the body is left alone.
        if (!changed && !deleted)
        {
            return;
        }

        // Only HTML, the internet code page and RTF are copied into a scratch bag for BodyOf.
        var candidates = new PropertyBag();
        foreach (var p in new[] {PropTags.Html, PropTags.InternetCodepage, PropTags.RtfCompressed})
        {
            if (msg.Props.Get(p) is { } v)
            {
                candidates.Set(v.Tag, v.Value);
            }
        }

        var (syncHtml, syncRtf) = MapiMimeBuilder.BodyOf(candidates);
        // The second value BodyOf returns is used directly when present; otherwise the first is
        // converted from HTML to text.
        var text = syncRtf
            ?? (syncHtml is { } sh ? AutoReplyService.HtmlToText(sh) : null);

        if (text == null)
        {
            var htmlIsEmpty = htmlChanged && msg.Props.Get(PropTags.Html) is { Value: byte[] hTmpBy } && hTmpBy.Length == 0;
            var rtfIsEmpty = rtfChanged && msg.Props.Get(PropTags.RtfCompressed) is { Value: byte[] rTmpBy } && rTmpBy.Length == 0;
            var noRichFormat = !msg.Props.Contains(PropTags.Html) && !msg.Props.Contains(PropTags.RtfCompressed);
            // With no text, the body is cleared when it was deleted, when a changed rich part is a
            // zero-length byte array, or when a rich part was deleted, none remains and no body
            // exists. In any other case it stays as it was.
            if (bodyDeleted || htmlIsEmpty || rtfIsEmpty
                || ((htmlDeleted || rtfDeleted) && noRichFormat && !msg.Props.Contains(PropTags.Body)))
            {
                msg.Props.Set(PropTags.Body, string.Empty);
                Note("body cleared");
            }
        }
        else
        {
            msg.Props.Set(PropTags.Body, text);
            Note("body from " + (msg.Props.Contains(PropTags.Html) ? "html" : "rtf"));
        }
    }

    private void SyncSubjectFromParts(MessageObject msg)
    {
        // DAV readers only see PidTagSubject, so keep it consistent with its
        // prefix and normalized parts.
        if (msg.Associated)
        {
            return;
        }

        var presentation = PropType.IdOf(PropTags.Subject);
        var normalized = PropType.IdOf(PropTags.NormalizedSubject);
        var prefix = PropType.IdOf(PropTags.SubjectPrefix);
        // When the full subject changed, it is split into prefix and remainder, and each part is
        // written unless the client changed or deleted that part itself.
        if (msg.ChangedIds.Contains(presentation))
        {
            var (pre, rest) = MapiMailbox.SplitSubject(msg.Props.GetValue<string>(PropTags.Subject) ?? string.Empty);
            if (!msg.ChangedIds.Contains(prefix) && !msg.DeletedIds.Contains(prefix))
            {
                msg.Props.Set(PropTags.SubjectPrefix, pre);
            }

            if (!msg.ChangedIds.Contains(normalized) && !msg.DeletedIds.Contains(normalized))
            {
                msg.Props.Set(PropTags.NormalizedSubject, rest);
            }

            return;
        }

        var separated = msg.ChangedIds.Contains(normalized) || msg.ChangedIds.Contains(prefix)
            || msg.DeletedIds.Contains(normalized) || msg.DeletedIds.Contains(prefix);
        if (!separated)
        {
            if (msg.DeletedIds.Contains(presentation))
            {
                // Delete-only save: clear so DAV readers see an empty subject.
                msg.Props.Set(PropTags.Subject, string.Empty);
                msg.Props.Remove(PropTags.SubjectPrefix);
                msg.Props.Remove(PropTags.NormalizedSubject);
                Note("subject cleared");
                return;
            }
            // If the subject exists and its parts were untouched, nothing is rebuilt.
            if (msg.Props.Contains(PropTags.Subject))
            {
                return;
            }
            // With neither part present, there is nothing to build a subject from.
            if (!msg.Props.Contains(PropTags.NormalizedSubject)
                && !msg.Props.Contains(PropTags.SubjectPrefix))
            {
                return;
            }
        }

        // PidTagSubject is the concatenation of the prefix and the normalized
        // subject; a deleted part counts as empty.
        var pre2 = msg.DeletedIds.Contains(prefix) ? string.Empty : (msg.Props.GetValue<string>(PropTags.SubjectPrefix) ?? string.Empty);
        var rest2 = msg.DeletedIds.Contains(normalized) ? string.Empty : (msg.Props.GetValue<string>(PropTags.NormalizedSubject) ?? string.Empty);
        // For example, a deleted prefix with normalized part "Plan" gives the subject "Plan".
        msg.Props.Set(PropTags.Subject, pre2 + rest2);
        if (!msg.ChangedIds.Contains(PropType.IdOf(PropTags.ConversationTopic)))
        {
            // Keep the conversation topic aligned with the normalized subject.
            msg.Props.Set(PropTags.ConversationTopic, rest2);
        }

        Note("subject from parts");
    }

    private async Task SaveDavMessageAsync(MessageObject msg, CancellationToken ct)
    {
        var mailbox = msg.Logon.Mailbox;
        var owner = mailbox.Owner.Id;
        var named = await mailbox.NamedAsync(ct).ConfigureAwait(false);
        // Subject and body are reconciled before the bridge save so the stored item carries them.
        SyncSubjectFromParts(msg);
        SyncPlainBodyFromRichBody(msg);
        var saved = await MapiDavBridge.SaveAsync(msg, named, _mail, _services.Events,
            _mapi, ct, _blobs).ConfigureAwait(false);
        // Both the old folder's collection and the saved item's collection are dropped, since the
        // item may land in a different collection.
        InvalidateDavCollectionCache(msg.Folder.Dav?.Id);
        InvalidateDavCollectionCache(saved.CollectionId);
        var key = MapiDavBridge.Key(saved);
        // A changed key means the item is new to this key and needs a counter bound to it.
        if (msg.Key != key)
        {
            // Keep the counter the client already allocated when it can be
            // bound to this item; otherwise assign one.
            if (msg.ClientGlobCnt is { } clientCn && await _mapi.BindGlobCntAsync(owner, clientCn, key, ct).ConfigureAwait(false))
            {
                msg.GlobCnt = clientCn;
            }
            else
            {
                msg.GlobCnt = (await _mapi.GetOrAssignGlobCntsAsync(owner, [key], ct).ConfigureAwait(false))[key];
            }
        }

        msg.Key = key;
        msg.DavItem = saved;
        // After this, further saves fall under the ReadWrite check instead of the new-message
        // exemption.
        msg.IsNew = false;

        // Store the client's remaining properties that the DAV item does not
        // already carry.
        var computed = mailbox.DavItemContent(msg.Folder, saved, msg.GlobCnt, 1, named).Props;
        var keep = DavProtectedIds(computed);
        // Leftover client properties are stored unless they are protected, content, internal, or
        // of type 0x000A or 0x000D.
        var stored = msg.Props.All
            .Where(v => !keep.Contains(v.Id) && !ContentIds.Contains(v.Id)
                && v.Type is not (0x000A or 0x000D) && !IsInternalTag(v.Tag)) // error, object
            .Select(PropertyBag.Encode)
            .ToList();
        if (stored.Count > 0)
        {
            await _mapi.SetPropertiesAsync(owner, key, stored, ct).ConfigureAwait(false);
        }

        // Change numbers derived from the saved item's version are applied to the message, and the
        // mailbox's cached state is invalidated.
        var change = (await MapiChangeTracker.ChangeNumbersAsync(_mapi, owner,
        [
            new(key, MapiDavBridge.Version(saved)),
        ], ct).ConfigureAwait(false))[key];
        MapiChangeTracker.Apply(msg.Props, mailbox.ReplGuid, change);
        mailbox.Invalidate();
    }

    /// <summary>
    /// Deletes a DAV item through the same event pipeline as DAV protocol
    /// deletion; returns <c>false</c> when the key names no DAV item of the folder.
    /// </summary>
    private async Task<bool> TryDeleteDavAsync(MapiMailbox mailbox, MapiFolder folder, string? key, CancellationToken ct)
    {
        // The lookup goes through the collection cache, and that cache is dropped after deletion
        // so the removed item is not found again.
        var claimed = await FindDavItemAsync(folder, key, ct).ConfigureAwait(false);
        if (claimed is null)
        {
            return false;
        }

        await MapiDavBridge.DeleteAsync(folder, claimed, _mail, _services.Events, mailbox.Owner, ct)
            .ConfigureAwait(false);
        InvalidateDavCollectionCache(folder.Dav?.Id);
        return true;
    }
}
