/*
 * Handles stream, deferred-submission, attachment-list and permission-table operations for the ROP
 * executor. Each handler reads its request, acts on session objects or the store, and writes a
 * reply that in most cases begins with WriteHeader. Stream handlers work on a StreamObject's Data,
 * capped at MaxEmlBytes; writes and copies are flushed at once. A deferred submission is recorded
 * twice, as an outbound queue entry and as a hold property on the saved message:
 * RestoreDeferredSubmissionsAsync rebuilds queue entries from that property, and AbortSubmitAsync
 * removes both. Permission rows come from sharing grants, and the Freebusy Data folder is shown
 * with the calendar's grants.
 */
using System.Buffers.Binary;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Writes at the current position, so the size cap checks Position plus the new length rather
    /// than Length; at Position 100, a 50-byte write needs MaxEmlBytes of at least 150. The reply
    /// reports the full request length as written.
    /// </summary>
    private async Task WriteStreamAsync(RopWriteStreamRequest r, MapiWriter w, CancellationToken ct)
    {
        var stream = Input<StreamObject>(r);
        if (!stream.Writable) throw new RopException(0x80030005u);
        if (stream.Data.Position + r.Data.Length > MaxEmlBytes) throw new RopException(0x80030070u);
        stream.Data.Write(r.Data);
        stream.Dirty = true;
        await FlushStreamAsync(stream, ct).ConfigureAwait(false);
        WriteHeader(w, r);
        if (r.RopId == 0xA3) w.WriteUInt32((uint)r.Data.Length); // RopWriteStreamExtended
        else w.WriteUInt16((ushort)r.Data.Length);
    }

    /// <summary>
    /// Origin 0 measures from the start, 1 from the current position and 2 from the end; any other
    /// origin is rejected.
    /// </summary>
    private void SeekStream(RopSeekStreamRequest r, MapiWriter w)
    {
        var stream = Input<StreamObject>(r);
        var position = r.Origin switch
        {
            0 => 0L,
            1 => stream.Data.Position,
            2 => stream.Data.Length,
            _ => throw new RopException(0x80070057u)
        };
        var target = position + r.Offset;
        // Only the range 0 to int.MaxValue is enforced, so a target past the end is accepted:
        // Origin 2 with Offset 5 on a 10-byte stream sets Position to 15 and replies 15.
        if (target is < 0 or > int.MaxValue) throw new RopException(0x80030019u);
        stream.Data.Position = target;
        WriteHeader(w, r);
        w.WriteUInt64((ulong)target);
    }

    /// <summary>
    /// Marks the stream dirty but, unlike the write and copy handlers, does not call
    /// FlushStreamAsync.
    /// </summary>
    private void SetStreamSize(RopSetStreamSizeRequest r, MapiWriter w)
    {
        var stream = Input<StreamObject>(r);
        if (!stream.Writable) throw new RopException(0x80030005u);
        if (r.Size > MaxEmlBytes) throw new RopException(0x80030070u);
        stream.Data.SetLength((long)r.Size);
        stream.Dirty = true;
        WriteHeader(w, r);
    }

    // stores a message with a deferred-send time more than 30 seconds ahead for later submission; true when the hold was taken
    private async Task<bool> TryDeferSubmitAsync(MessageObject msg, CancellationToken ct)
    {
        var queue = _services.Outbound;
        if (queue == null) return false;
        var due = msg.Props.GetValue<DateTime>(PropTags.DeferredSendTime);
        // A year of 1601 or earlier, which includes a default DateTime, and any time within 30
        // seconds of now both return false.
        if (due.Year <= 1601 || due <= DateTime.UtcNow.AddSeconds(30)) return false;
        // Messages in IMAP or DAV folders, associated messages and embedded messages are never
        // held.
        if (msg.Folder.Source is MapiFolderSource.ImapMailbox or MapiFolderSource.DavCollection || msg.Associated || msg.EmbeddedIn != null) return false;
        // Preparation runs before the flag change and the save, so if it throws the message is
        // neither marked submitted nor saved.
        var prepared = await _services.Submit.PrepareAsync(msg, ct).ConfigureAwait(false);
        var logon = msg.Logon;
        var mailbox = logon.Mailbox;
        msg.Props.Set(PropTags.MessageFlags, msg.Props.GetValue<int>(PropTags.MessageFlags) | MsgFlagSubmitted);
        var globCnt = await _mapi.AllocateGlobCntAsync(mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
        await SaveMessageAsync(msg, globCnt, ct).ConfigureAwait(false);
        // The deferred-send time is taken as UTC by giving it a zero offset.
        var entry = new MapiOutboundQueue.Entry(mailbox.Owner.Id, msg.Key, new DateTimeOffset(due, TimeSpan.Zero), prepared);
        // The serialized entry is stored on the message under 0x7DF60102, which
        // RestoreDeferredSubmissionsAsync reads back into the queue.
        await _mapi.SetPropertiesAsync(mailbox.Owner.Id, msg.Key,
            [PropertyBag.Encode(new PropValue(0x7DF60102u, MapiOutboundQueue.Serialize(entry)))], ct).ConfigureAwait(false);
        // The entry joins the in-memory queue only after both store writes succeed.
        queue.Add(entry);
        msg.Submitted = true;
        _session.EventPending = true;
        Note($"deferred until {due:yyyy-MM-ddTHH:mm}Z");
        return true;
    }

    // for the owner's mailbox: puts held submissions from the Outbox that the queue does not know yet back into the queue
    private async Task RestoreDeferredSubmissionsAsync(MapiMailbox mailbox, CancellationToken ct)
    {
        var queue = _services.Outbound;
        // Only the mailbox owner's session rebuilds the queue, and nothing happens without an
        // outbound queue.
        if (queue == null || !mailbox.Access.IsOwner) return;
        var outbox = await mailbox.GetSpecialAsync(MapiSpecialFolder.Outbox, ct).ConfigureAwait(false);
        var held = await _mapi.ListObjectsAsync(mailbox.Owner.Id, outbox.Key, false, ct).ConfigureAwait(false);
        foreach (var row in held)
        {
            // Skips non-message rows and messages already queued, so repeated calls add no
            // duplicates.
            if (row.Kind != MapiObjectKind.Message || queue.Contains(mailbox.Owner.Id, row.ObjectKey)) continue;
            var props = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, row.ObjectKey, ct).ConfigureAwait(false);
            var holdRow = props.FirstOrDefault(p => p.Tag == 0x7DF60102u);
            if (holdRow == null) continue;
            // Rows whose hold property does not decode to bytes, or whose bytes deserialize to
            // null, are skipped without error.
            if (PropertyBag.Decode(holdRow)?.Value is not byte[] data) continue;
            if (await MapiOutboundQueue.DeserializeAsync(mailbox.Owner.Id, row.ObjectKey, data, _mail, ct).ConfigureAwait(false) is { } entry)
                queue.Add(entry);
        }
    }

    // withdraws a held submission from the queue and clears its submit flag and hold property
    private async Task AbortSubmitAsync(RopAbortSubmitRequest r, MapiWriter w, CancellationToken ct)
    {
        var logon = LogonOf(Input(r));
        var mailbox = logon.Mailbox;
        // Only IDs with replica ID 1 are resolved; other replicas leave the key null.
        var key = Evribex.Protocols.Mapi.MapiIds.ReplIdOf(r.MessageId) == 1
            ? await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, Evribex.Protocols.Mapi.MapiIds.GlobCntOf(r.MessageId), ct).ConfigureAwait(false)
            : null;
        // A null key, a missing queue or an entry not in the queue all raise EcNotInQueue. The
        // queue entry is removed before the store is changed.
        if (key == null || _services.Outbound is not { } queue || !queue.TryRemove(mailbox.Owner.Id, key)) throw new RopException(EcNotInQueue);
        var props = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, key, ct).ConfigureAwait(false);
        var bag = new PropertyBag();
        bag.Overlay(props, null);
        // Clears only the submitted bit and keeps every other message flag.
        var flags = bag.GetValue<int>(PropTags.MessageFlags) & ~MsgFlagSubmitted;
        await _mapi.SetPropertiesAsync(mailbox.Owner.Id, key,
            [PropertyBag.Encode(new PropValue(PropTags.MessageFlags, flags))], ct).ConfigureAwait(false);
        // Removing the hold property stops RestoreDeferredSubmissionsAsync from queuing this
        // message again.
        await _mapi.DeletePropertiesAsync(mailbox.Owner.Id, key, [0x7DF60102u], ct).ConfigureAwait(false);
        await MapiChangeTracker.BumpAsync(_mapi, mailbox.Owner.Id, key, ct).ConfigureAwait(false);
        _session.EventPending = true;
        WriteHeader(w, r);
    }

    // reloads a saved message from the store, discarding unsaved changes, and returns its subject and recipient rows
    private async Task ReloadCachedInformationAsync(RopSimpleRequest r, MapiWriter w, CancellationToken ct)
    {
        var msg = Input<MessageObject>(r);
        // Only saved top-level messages are reloaded; new, keyless or embedded messages reply with
        // their current values.
        if (msg.Key != null && !msg.IsNew && msg.EmbeddedIn == null)
        {
            // Rebuilds the ID from the message's glob count with replica ID 1 and keeps its
            // read-write mode.
            var fresh = await LoadMessageAsync(msg.Logon, msg.Folder, Evribex.Protocols.Mapi.MapiIds.MakeId(msg.GlobCnt, 1), msg.ReadWrite, ct).ConfigureAwait(false);
            await EnsureMessageContentAsync(fresh, ct).ConfigureAwait(false);
            // ToList takes a snapshot, because properties are removed from the collection being
            // read.
            foreach (var p in msg.Props.All.ToList()) msg.Props.Remove(p.Tag);
            foreach (var p in fresh.Props.All) msg.Props.Set(p.Tag, p.Value);
            msg.Recipients.Clear();
            msg.Recipients.AddRange(fresh.Recipients);
            msg.Attachments.Clear();
            foreach (var a in fresh.Attachments)
                msg.Attachments.Add(new AttachmentObject { Logon = msg.Logon, Message = msg, AttachNumber = a.AttachNumber, Props = a.Props, DeferredContent = a.DeferredContent, EmbeddedEml = a.EmbeddedEml, Embedded = a.Embedded });
            msg.NextAttachNumber = fresh.NextAttachNumber;
            msg.ImapMeta = fresh.ImapMeta;
            msg.DavItem = fresh.DavItem;
            msg.Eml = fresh.Eml;
            // Clearing the change lists leaves no pending edits from before the reload.
            msg.ChangedIds.Clear();
            msg.DeletedIds.Clear();
            msg.RecipientsChanged = false;
        }
        WriteHeader(w, r);
        w.WriteByte(1);
        WriteTypedString(w, msg.Props.GetValue<string>(PropTags.SubjectPrefix));
        WriteTypedString(w, msg.Props.GetValue<string>(PropTags.NormalizedSubject) ?? msg.Props.GetValue<string>(PropTags.Subject));
        // The header gives the full recipient count, capped at 65535, while the rows written below
        // may be fewer.
        w.WriteUInt16((ushort)Math.Min(msg.Recipients.Count, ushort.MaxValue));
        w.WriteUInt16((ushort)RecipientColumns.Length);
        foreach (var c in RecipientColumns) w.WriteUInt32(c);
        // A zero placeholder keeps the slot for the row count, which is patched once the rows are
        // written.
        var countAt = w.Length;
        w.WriteByte(0);
        byte count = 0;
        foreach (var recipient in msg.Recipients)
        {
            // Stops at 255 rows or once the reply passes 16380 bytes (2048*8-4). The check runs
            // before each row, so the last row may cross that limit.
            if (count == byte.MaxValue || w.Length > 2048 * 8 - 4) break;
            WriteRecipientRow(w, recipient, false);
            count++;
        }
        w.PatchByte(countAt, count);
    }

    // Copies up to ByteCount bytes from the input stream to the output stream. An output handle that is not an open stream
    // yields ecDstNullObject with zero byte counts.
    private async Task CopyToStreamAsync(RopCopyToStreamRequest r, MapiWriter w, CancellationToken ct)
    {
        var from = Input<StreamObject>(r);
        // An output index outside the handle table or a non-stream object both give null.
        StreamObject? to = (int)r.OutputHandleIndex < _handles.Length ? _session.Get(_handles[r.OutputHandleIndex]) as StreamObject : null;
        if (to == null)
        {
            // The error reply is built by hand because it carries the output handle index and two
            // zero byte counts.
            w.WriteByte(r.RopId);
            w.WriteByte(r.InputHandleIndex);
            w.WriteUInt32(EcDstNullObject);
            w.WriteUInt32(r.OutputHandleIndex);
            w.WriteUInt64(0);
            w.WriteUInt64(0);
            return;
        }
        if (!to.Writable) throw new RopException(0x80030005u);
        // Remaining bytes in the source, kept at zero or more when Position is past Length. With
        // Length 100, Position 40 and ByteCount 200, 60 bytes are copied.
        var available = Math.Max(0, from.Data.Length - from.Data.Position);
        var byteCount = (int)Math.Min(r.ByteCount, (ulong)available);
        if (to.Data.Position + byteCount > MaxEmlBytes) throw new RopException(0x80030070u);
        var buffer = new byte[byteCount];
        var read = from.Data.Read(buffer, 0, byteCount);
        to.Data.Write(buffer, 0, read);
        to.Dirty = true;
        await FlushStreamAsync(to, ct).ConfigureAwait(false);
        WriteHeader(w, r);
        // Both the read and written counts are the bytes actually read.
        w.WriteUInt64((ulong)read);
        w.WriteUInt64((ulong)read);
    }

    // a copy starts from the source contents and keeps its cursor position
    private void CloneStream(RopCreatingRequest r, MapiWriter w)
    {
        var source = Input<StreamObject>(r);
        var copy = new StreamObject { Logon = source.Logon, Owner = source.Owner, Tag = source.Tag, Writable = source.Writable };
        // Writing leaves the copy's cursor at the end, so the source position is restored
        // afterward. Dirty is not copied.
        copy.Data.Write(source.Data.ToArray());
        copy.Data.Position = source.Data.Position;
        SetOutput(r, copy, Input(r));
        WriteHeader(w, r);
    }

    private void GetValidAttachments(RopSimpleRequest r, MapiWriter w)
    {
        var msg = Input<MessageObject>(r);
        // Numbers are sorted ascending and capped at 65535 so the count fits in the UInt16 written
        // next.
        var numbers = msg.Attachments.Select(a => a.AttachNumber).OrderBy(x => x).Take(ushort.MaxValue).ToList();
        WriteHeader(w, r);
        w.WriteUInt16((ushort)numbers.Count);
        foreach (var n in numbers) w.WriteUInt32(n);
    }

    private void ReadPerUserInformation(RopPerUserInformationRequest r, MapiWriter w)
    {
        // The same fixed reply body is returned whatever the request asks for.
        WriteHeader(w, r);
        w.WriteByte(1);
        w.WriteUInt16(0);
    }

    private void Progress(RopProgressRequest r, MapiWriter w)
    {
        WriteHeader(w, r);
        // Echoes the logon ID followed by two zero 32-bit values.
        w.WriteByte(r.LogonId);
        w.WriteUInt32(0);
        w.WriteUInt32(0);
    }

    /// <summary>Derives a positive permission-table member ID from the first eight bytes of a grantee GUID; never zero.</summary>
    public static long MemberIdOf(Guid granteeId)
    {
        // Masking the sign bit keeps the value non-negative; mapping zero to 1 keeps it clear of
        // the Default row's 0 and the Anonymous row's -1.
        var bits = BitConverter.ToInt64(granteeId.ToByteArray()) & long.MaxValue;
        return bits == 0 ? 1 : bits;
    }

    /// <summary>
    /// A missing sharing service raises a RopException instead of returning null.
    /// </summary>
    private SharingService RequireSharing() => _services.Sharing ?? throw new RopException(0x80040102u);

    private async Task<List<TableRow>> LoadPermissionRowsAsync(TableObject t, CancellationToken ct)
    {
        var rows = new List<TableRow>();
        var mailbox = t.Logon.Mailbox;
        var sharing = _services.Sharing;
        // Without a folder or a sharing service the table is empty, not even holding the Default
        // and Anonymous rows.
        if (t.Folder == null || sharing == null) return rows;
        var folder = await PermissionFolderAsync(mailbox, t.Folder, ct).ConfigureAwait(false);
        // A folder with no share resource falls back to the Mailbox kind with resource ID "*".
        var (kind, resourceId) = MapiAccess.ResourceOf(folder) ?? (ShareResourceKind.Mailbox, "*");
        // Table flag bit 2 keeps all rights; without it, bits 0x1800 are cleared from every row.
        var freeBusy = (t.Flags & 2) != 0;
        var calendar = kind == ShareResourceKind.Calendar;
        uint Visible(uint memberRights) => freeBusy ? memberRights : memberRights & ~0x1800u;
        var grants = sharing.ListGrantsByOwner(mailbox.Owner.Id, kind).Where(g => g.ResourceId == resourceId).ToList();
        // All Anyone grants are OR-ed together and normalized to form the Default row.
        var anyonePermissions = SharePermissionEvaluator.Normalize(kind, grants
            .Where(g => g.GranteeKind == ShareGranteeKind.Anyone)
            .Aggregate(SharePermissions.None, (a, g) => a | g.Permissions));
        rows.Add(PermissionRow(0, mailbox.German ? "Standard" : "Default", Visible(MapiRights.ToMemberRights(anyonePermissions, calendar)), []));
        // The Anonymous row always has zero rights.
        rows.Add(PermissionRow(-1, mailbox.German ? "Anonym" : "Anonymous", 0, []));
        // Grouping by grantee kind and ID merges several grants to the same grantee into one row.
        foreach (var m in grants.Where(g => g.GranteeKind is ShareGranteeKind.User or ShareGranteeKind.Department).GroupBy(g => (g.GranteeKind, g.GranteeId)))
        {
            var permissions = SharePermissionEvaluator.Normalize(kind, m.Aggregate(SharePermissions.None, (a, g) => a | g.Permissions));
            var rights = Visible(MapiRights.ToMemberRights(permissions, calendar));
            if (m.Key.GranteeKind == ShareGranteeKind.User)
            {
                // Principals that are missing or have a deletion time get no row.
                if (await _mail.GetPrincipalByIdAsync(m.Key.GranteeId, ct).ConfigureAwait(false) is { DeletedAtUtc: null } p)
                    rows.Add(PermissionRow(MemberIdOf(p.Id), SharingService.DisplayNameOf(p), rights, MapiIds.AddressBookEntryId(MapiIds.UserDn(p.Id))));
            }
            else if (await _mail.GetDomainByIdAsync(m.Key.GranteeId, ct).ConfigureAwait(false) is { } d)
                rows.Add(PermissionRow(MemberIdOf(d.Id), $"@{d.Name}", rights, []));
        }
        Note($"permissions {kind}{(ReferenceEquals(folder, t.Folder) ? "" : " for FreeBusyData")} rows {rows.Count}");
        return rows;
    }

    /// <summary>
    /// Matches a native folder directly under the root whose name equals "Freebusy Data", ignoring
    /// case.
    /// </summary>
    private static bool IsFreeBusyData(MapiFolder f)
        => f.Source == MapiFolderSource.MapiNative && f.ParentKey == MapiFolderNames.SpecialKey(MapiSpecialFolder.Root)
           && string.Equals(f.DisplayName, "Freebusy Data", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Freebusy Data folder under the root shows the permissions of the mailbox calendar.</summary>
    private static async Task<MapiFolder> PermissionFolderAsync(MapiMailbox mailbox, MapiFolder folder, CancellationToken ct)
        => !IsFreeBusyData(folder) ? folder
            : (await mailbox.GetFoldersAsync(ct).ConfigureAwait(false)).FirstOrDefault(f => f.Special == MapiSpecialFolder.Calendar) ?? folder;

    /// <summary>
    /// The row ID is the member ID cast to ulong, so the Anonymous row's -1 becomes ulong.MaxValue.
    /// InstanceKey holds the member ID's eight bytes in the machine's byte order.
    /// </summary>
    private static TableRow PermissionRow(long memberId, string name, uint rights, byte[] entryId)
    {
        var p = new PropertyBag();
        p.Set(PropTags.MemberId, memberId);
        p.Set(PropTags.MemberName, name);
        p.Set(PropTags.MemberRights, (int)rights);
        p.Set(PropTags.EntryId, entryId);
        p.Set(PropTags.RowType, 1);
        p.Set(PropTags.InstanceKey, BitConverter.GetBytes(memberId));
        return new TableRow(0, (ulong)memberId, p);
    }
}
