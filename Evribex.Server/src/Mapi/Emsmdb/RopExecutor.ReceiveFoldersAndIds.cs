/*
 * Carries out a group of MAPI remote operations for a client session: ROPs whose request carries
 * no body, public-folder logon, folder-right checks on the public store, receive-folder queries,
 * short/long-term id conversion, notification registration, delegate mailbox opening, free/busy
 * row trimming and embedded message attachments. Most handlers resolve their input object from the
 * session handle table through Input or LogonOf, write the response header with WriteHeader and
 * then append the ROP-specific payload to the MapiWriter. Failures are raised as RopException
 * carrying a MAPI status code. GuardPublicAsync maps each request kind to a required folder right
 * and compares it with the caller's role on public-store folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Ews;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;
using MimeKit;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// Executes the ROP requests of a MAPI client session against the session's object handle table and the store.
/// </summary>
public sealed partial class RopExecutor
{
    /// <summary>
    /// Dispatches by RopId. Several cases call Input only to resolve the input handle, before the
    /// header is written, and ignore the object it returns.
    /// </summary>
    private async Task SimpleAsync(RopSimpleRequest r, MapiWriter w, CancellationToken ct)
    {
        switch (r.RopId)
        {
            case RopId.GetPropertiesList:
                await GetPropertiesListAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.GetStatus:
            case RopId.Abort:
                // TableStatus: always complete.
                Input<TableObject>(r);
                WriteHeader(w, r);
                w.WriteByte(0x00);
                break;

            case RopId.QueryPosition:
                await QueryPositionAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.CreateBookmark:
                await CreateBookmarkAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.QueryColumnsAll:
                await QueryColumnsAllAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.ResetTable:
            {
                var t = Input<TableObject>(r);
                // Clears columns, restriction, cached rows and position, and sets Sort to an empty
                // array rather than null, so the next query starts from a fresh table state.
                t.Columns = null; t.Sort = Array.Empty<SortOrder>(); t.Restriction = null; t.Rows = null; t.Position = 0;
                WriteHeader(w, r);
                break;
            }

            case RopId.CommitStream:
                await FlushStreamAsync(Input<StreamObject>(r), ct).ConfigureAwait(false);
                WriteHeader(w, r);
                break;

            case RopId.GetStreamSize:
                var st = Input<StreamObject>(r);
                WriteHeader(w, r);
                // Reports the length of the stream object's Data buffer as it stands at this call.
                w.WriteUInt32((uint)st.Data.Length);
                break;

            case RopId.GetStoreState:
                // StoreState: no search in progress.
                Input<LogonObject>(r);
                WriteHeader(w, r);
                w.WriteUInt32(0u);
                break;

            case RopId.GetAddressTypes:
                // AddressTypeCount, then the byte size of the null-terminated address type strings.
                WriteHeader(w, r);
                w.WriteUInt16(2);
                // The type strings are staged in a separate writer so their combined byte size can
                // be written ahead of them.
                var versions = new MapiWriter(256);
                versions.WriteString8("SMTP");
                versions.WriteString8("EX");
                w.WriteUInt16((ushort)versions.Length);
                w.WriteBytes(versions.WrittenSpan);
                break;

            case RopId.GetTransportFolder:
            {
                // The Outbox serves as the transport folder.
                var log = Input(r).Logon;
                var outbox = await log.Mailbox.GetSpecialAsync(MapiSpecialFolder.Outbox, ct).ConfigureAwait(false);
                WriteHeader(w, r);
                w.WriteUInt64(log.Mailbox.Fid(outbox)); // FolderId
                break;
            }

            case RopId.GetReceiveFolderTable:
                await GetReceiveFolderTableAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.ReloadCachedInformation:
                await ReloadCachedInformationAsync(r, w, ct).ConfigureAwait(false);
                break;

            case RopId.GetValidAttachments:
                GetValidAttachments(r, w);
                break;

            case RopId.SetSpooler:
                Input(r);
                WriteHeader(w, r);
                break;

            case RopId.UpdateDeferredActionMessages:
                Input(r);
                WriteHeader(w, r);
                break;

            case RopId.RemoveAllRecipients:
            {
                var m = Input<MessageObject>(r);
                // Setting RecipientsChanged marks the emptied list as modified, not just cleared
                // in memory.
                m.Recipients.Clear(); m.RecipientsChanged = true;
                WriteHeader(w, r);
                break;
            }

            default:
                // Unknown ROP ids are recorded in Unsupported before the request fails.
                Unsupported.Add(r.RopId);
                throw new RopException(0x80040102u); // MAPI_E_NO_SUPPORT
        }
    }

    /// <summary>
    /// Fails with LOGON_FAILED when there is no public folder service or the principal is not a
    /// user, and with 1003 when the session principal is not found. The mailbox wraps the tenant's
    /// public store and exposes only the folders ListVisibleAsync returns for this user.
    /// </summary>
    private async Task PublicLogonAsync(RopLogonRequest r, MapiWriter w, CancellationToken ct)
    {
        var pf = _services.PublicFolders ?? throw new RopException(0x80040111u); // MAPI_E_LOGON_FAILED
        var user = await _mail.GetPrincipalByIdAsync(_session.Principal.Id, ct).ConfigureAwait(false) ?? throw new RopException(1003u); // ecUnknownUser
        if (user.Type != PrincipalType.User) throw new RopException(0x80040111u);

        var store = await pf.EnsureStoreAsync(user.TenantId, ct).ConfigureAwait(false);
        var visible = await pf.ListVisibleAsync(user, ct).ConfigureAwait(false);
        var domain = user.DomainId is { } did ? await _mail.GetDomainByIdAsync(did, ct).ConfigureAwait(false) : null;
        var mailbox = new MapiMailbox(store, domain, _mail, _mapi, _session.German) { StoreOwnerUser = user, PublicFolders = visible };
        var folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
        // Records the public store id in the session's open stores, with the value 0.
        _session.OpenStores[store.Id] = 0;

        // A logon id that is reused releases the object it held before, so the earlier logon does
        // not stay in the session.
        if (_session.Logons.TryGetValue(r.LogonId, out var prev)) _session.Release(prev);
        var logon = new LogonObject { Mailbox = mailbox, LogonId = r.LogonId, LogonFlags = r.LogonFlags };
        // Logons maps the logon id to the handle value just assigned at OutputHandleIndex.
        SetOutput(r, logon); _session.Logons[r.LogonId] = _handles[r.OutputHandleIndex];

        // Public logon response: LogonFlags, the four system folder ids followed by nine empty ones,
        // ResponseFlags, the replica GUID and an empty GUID.
        WriteHeader(w, r);
        // Only the low three bits of the requested logon flags are echoed.
        w.WriteByte((byte)(r.LogonFlags & 0x07));
        var order = new[] { MapiSpecialFolder.Root, MapiSpecialFolder.IpmSubtree, MapiSpecialFolder.NonIpmSubtree, MapiSpecialFolder.EFormsRegistry };
        // A special folder that is missing from the mailbox is written as folder id 0.
        foreach (var s in order) { var f = folders.FirstOrDefault(x => x.Special == s); w.WriteUInt64(f is null ? 0 : mailbox.Fid(f)); }
        // Indexes 4 through 12 give nine zero ids, making thirteen folder ids in total.
        for (var i = 4; i < 13; i++) w.WriteUInt64(0);
        w.WriteUInt16(0x0001);             // ResponseFlags
        w.WriteGuid(mailbox.ReplGuid);
        w.WriteGuid(Guid.Empty);

        Note($"public open 0x{r.OpenFlags:X8} folders {folders.Count}");
    }

    /// <summary>
    /// Returns without checking for logon requests, input handle indexes past the table, handles
    /// that resolve to nothing, and mailboxes that are not public.
    /// </summary>
    private async Task GuardPublicAsync(RopRequest req, CancellationToken ct)
    {
        // Folder rights are only checked on the public folder store; private mailboxes return here.
        if (req is RopLogonRequest || req.InputHandleIndex >= _handles.Length) return;
        var input = _session.Get(_handles[req.InputHandleIndex]);
        if (input is null) return;
        var log = (input as LogonObject) ?? input.Logon;
        var mb = log?.Mailbox;
        if (mb is null || !mb.IsPublic) return;

        MapiFolder? folder = input switch
        {
            FolderObject fo => fo.Folder,
            MessageObject mo => mo.Folder,
            SyncStateObject so => so.Folder,
            TableObject to => to.Folder,
            _ => null,
        };
        // For open and create message, the folder named by FolderId replaces the input object's
        // folder; when the lookup returns null, the input's folder is kept.
        if (req is RopOpenMessageRequest om)
            folder = await mb.GetFolderAsync(om.FolderId, ct).ConfigureAwait(false) ?? folder;
        else if (req is RopCreateMessageRequest cm)
            folder = await mb.GetFolderAsync(cm.FolderId, ct).ConfigureAwait(false) ?? folder;

        // MAPI folder rights: 0x01 ReadAny, 0x02 Create, 0x20 EditAny, 0x40 DeleteAny, 0x100 Owner.
        // uint.MaxValue marks operations that are not supported on the public store.
        uint required;
        switch (req)
        {
            case RopOpenMessageRequest:
                required = 0x01u; break;

            case RopCreateMessageRequest:
                required = 0x02u; break;

            case RopGetTableRequest t:
                // Only contents tables need ReadAny; any other table request needs no right.
                required = t.RopId == RopId.GetContentsTable ? 0x01u : 0u; break;

            case RopSaveChangesMessageRequest:
                required = 0x02u; break;

            case RopSetPropertiesRequest or RopTagsRequest:
                // Property writes need Owner on a folder, Create on a new message and EditAny on
                // an existing message; other objects need nothing.
                if (input is FolderObject) required = 0x100u;
                else if (input is MessageObject nm && nm.IsNew) required = 0x02u;
                else if (input is MessageObject) required = 0x20u;
                else required = 0u;
                break;

            case RopMessageIdsRequest ids:
                // SetReadFlags needs no right; every other message-id ROP needs DeleteAny.
                required = ids.RopId == RopId.SetReadFlags ? 0u : 0x40u; break;

            case RopMoveCopyMessagesRequest m:
                // A copy needs ReadAny and a move needs DeleteAny.
                required = m.WantCopy ? 0x01u : 0x40u; break;

            case RopCreateFolderRequest or RopDeleteFolderRequest or RopMoveFolderRequest or RopImportHierarchyChangeRequest:
                required = uint.MaxValue; break;

            case RopEmptyFolderRequest:
                required = 0x40u; break;

            case RopImportMessageChangeRequest or RopImportMessageMoveRequest:
                required = 0x02u; break;

            case RopImportDeletesRequest:
                required = 0x40u; break;

            case RopSubmitMessageRequest or RopTransportSendRequest:
                required = uint.MaxValue; break;

            default:
                required = 0u; break;
        }
        // A required value of 0 passes with no rights lookup at all.
        if (required == 0u) return;
        if (required == uint.MaxValue) throw new RopException(0x80040102u); // MAPI_E_NO_SUPPORT
        var rights = MapiMailbox.MapiRightsOf(mb.RoleOf(folder));
        // Every required bit must be present. Example: required 0x02 with rights 0x01 gives 0x01 &
        // 0x02 = 0, which is not 0x02, so access is denied; rights 0x103 pass.
        if ((rights & required) != required) throw new RopException(0x80070005u); // access denied
    }

    /// <summary>
    /// Returns the object itself when it is a logon, otherwise the logon it belongs to.
    /// </summary>
    private LogonObject LogonOf(ServerObject o) => (o as LogonObject) ?? o.Logon;

    private async Task GetReceiveFolderAsync(RopReceiveFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var log = LogonOf(Input(r));
        // The null-forgiving operator assumes the mailbox always has an Inbox.
        var inbox = (await log.Mailbox.GetSpecialAsync(MapiSpecialFolder.Inbox, ct).ConfigureAwait(false))!;
        var fid = log.Mailbox.Fid(inbox);
        WriteHeader(w, r);
        w.WriteUInt64(fid);
        // Only the IPM and Report.IPM classes are reported; any other class gets an empty one.
        var mc = r.MessageClass;
        // Matching ignores case: "ipm.note" gives "IPM", "Report.IPM.Note.NDR" gives "Report.IPM"
        // and "IPC.x" gives an empty string.
        var reported = mc.StartsWith("IPM", StringComparison.OrdinalIgnoreCase) ? "IPM"
            : mc.StartsWith("Report.IPM", StringComparison.OrdinalIgnoreCase) ? "Report.IPM" : string.Empty;
        w.WriteString8(reported);
    }

    /// <summary>
    /// Returns three fixed rows, for the empty class, "IPM" and "Report.IPM", each carrying the
    /// Inbox folder id and the Inbox creation time as its modification time.
    /// </summary>
    private async Task GetReceiveFolderTableAsync(RopSimpleRequest r, MapiWriter w, CancellationToken ct)
    {
        // Every reported message class is received into the Inbox.
        var log = LogonOf(Input(r));
        var inbox = (await log.Mailbox.GetSpecialAsync(MapiSpecialFolder.Inbox, ct).ConfigureAwait(false))!;
        var fid = log.Mailbox.Fid(inbox);
        // The middle column takes the 0x001A001F tag with its type replaced by 30.
        var cols = new[] { PropTags.FolderId, PropType.WithType(0x001A001Fu, 30), PropTags.LastModificationTime };
        WriteHeader(w, r);
        var rows = new[] { string.Empty, "IPM", "Report.IPM" };
        w.WriteUInt32((uint)rows.Length);
        foreach (var messageClass in rows)
            PropertyRowWriter.WriteRow(w, cols, new PropValue?[] { new(cols[0], (long)fid), new(cols[1], messageClass), new(cols[2], inbox.CreatedAtUtc.UtcDateTime) }, true);
    }

    private void LongTermIdFromId(RopObjectIdRequest r, MapiWriter w)
    {
        var log = LogonOf(Input(r));
        // Only ids whose replica id is 1 are converted; the long-term id combines the mailbox
        // replica GUID with the id's global counter.
        if (MapiIds.ReplIdOf(r.ObjectId) != 1) throw new RopException(0x8004010Fu); // MAPI_E_NOT_FOUND
        WriteHeader(w, r);
        w.WriteBytes(MapiIds.LongTermId(log.Mailbox.ReplGuid, MapiIds.GlobCntOf(r.ObjectId)).AsSpan());
    }

    private void IdFromLongTermId(RopLongTermIdRequest r, MapiWriter w)
    {
        var log = LogonOf(Input(r));
        // Reverses LongTermIdFromId: bytes 0 to 15 must equal the mailbox replica GUID, bytes 16
        // to 21 hold the global counter, and the rebuilt id always uses replica id 1.
        var mailbox = new Guid(r.LongTermId.AsSpan(0, 16));
        if (mailbox != log.Mailbox.ReplGuid) throw new RopException(0x8004010Fu); // MAPI_E_NOT_FOUND
        WriteHeader(w, r);
        w.WriteUInt64(MapiIds.MakeId(MapiIds.ReadGlobCnt(r.LongTermId.AsSpan(16, 6)), (ushort)1));
    }

    private void RegisterNotification(RopRegisterNotificationRequest r, MapiWriter w)
    {
        var owner = Input(r);
        var log = LogonOf(owner);
        var n = new NotificationObject { Logon = log, Types = r.NotificationTypes, WholeStore = r.WantWholeStore, FolderId = r.FolderId, MessageId = r.MessageId };
        // The notification object and its output handle are created for public and private
        // mailboxes alike.
        SetOutput(r, n, owner);
        var handle = _handles[r.OutputHandleIndex];
        // Notifications are only delivered for private mailboxes.
        var isPublic = log.Mailbox.IsPublic;
        // For whole-store registrations the folder and message ids are stored as 0, whatever the
        // request held.
        if (!isPublic) _session.Notifications[handle] = new NotificationRegistration(handle, log.LogonId, log.Mailbox.Owner.Id, r.NotificationTypes, r.WantWholeStore, r.WantWholeStore ? 0 : r.FolderId, r.WantWholeStore ? 0UL : r.MessageId);
        Note($"types 0x{r.NotificationTypes:X2} " + (r.WantWholeStore ? "store" : $"fid 0x{r.FolderId:X16}" + (r.MessageId != 0 ? $" mid 0x{r.MessageId:X16}" : string.Empty)));
        WriteHeader(w, r);
    }

    /// <summary>Resolves the mailbox a delegate asks to open and the access its grants give.</summary>
    private async Task<(Principal Owner, MapiAccess Access)> OpenDelegateMailboxAsync(Principal actor, Guid ownerId,
        uint openFlags, CancellationToken ct)
    {
        // Fails with LOGON_FAILED when sharing is unavailable, when the owner is missing, deleted,
        // in another tenant or a distribution list, or when the actor holds no grant on it.
        var sharing = _services.Sharing ?? throw new RopException(0x80040111u); // MAPI_E_LOGON_FAILED
        var owner = await _mail.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId
            || owner.Type is PrincipalType.DistributionList)
            throw new RopException(0x80040111u);
        // Grants are passed as a delegate, so ListGrantsByOwner is called from inside MapiAccess
        // rather than here.
        var access = MapiAccess.ForDelegate(actor, owner, () => sharing.ListGrantsByOwner(owner.Id));
        if (!access.HasAnyGrant) throw new RopException(0x80040111u);
        // Logs bit 0x1 of the open flags and the OpenAlternateServer bit.
        Note($"delegate admin {(openFlags & 1) != 0} alt {(openFlags & OpenAlternateServer) != 0}");
        return (owner, access);
    }

    /// <summary>ResponseFlags of a logon response: owner and send-as rights and the out-of-office state.</summary>
    private static byte LogonResponseFlags(Principal owner, MapiAccess access)
    {
        // Example: an owner whose out-of-office reply is active gets 0x01 | 0x06 | 0x10 = 0x17; a
        // delegate with SendAs and no out-of-office reply gets 0x05.
        var flags = (byte)0x01; // Reserved
        if (access.IsOwner) flags |= 0x06; // OwnerRight | SendAsRight
        else if (access.MailboxWide.HasFlag(SharePermissions.SendAs)) flags |= 0x04; // SendAsRight
        if (EwsMailTips.IsOutOfOfficeActive(owner, DateTimeOffset.UtcNow)) flags |= 0x10; // OOF
        return flags;
    }

    private static void Require(MapiMailbox mailbox, MapiFolder folder, SharePermissions required)
        => mailbox.Access.Require(folder, required);

    private static bool IsFreeBusyOnly(MapiMailbox mailbox, MapiFolder folder)
    {
        // Free/busy-only applies only to non-owners on calendar folders who hold ReadFreeBusy but
        // not ReadItems.
        if (mailbox.Access.IsOwner || folder.Dav?.Kind != DavCollectionKind.Calendar) return false;
        var rights = mailbox.Access.RightsOf(folder);
        return !rights.HasFlag(SharePermissions.ReadItems) && rights.HasFlag(SharePermissions.ReadFreeBusy);
    }

    /// <summary>Strips table rows down to the properties a free/busy-only grantee may see; the subject
    /// fields are blanked.</summary>
    private static void ReduceToFreeBusy(List<TableRow> rows, MapiNamedResolver named)
    {
        // Named properties that resolve to tag 0 are dropped; the rest are shifted right by 16 so
        // their property ids compare with v.Id.
        var keptNamedIds = new HashSet<uint>(FreeBusyKeptNamed.Select(n => named.Tag(n)).Where(t => t != 0).Select(t => t >> 16));
        foreach (var row in rows)
        {
            // ToList takes a snapshot, because properties are removed from the same bag while
            // iterating.
            foreach (var v in row.Props.All.ToList())
                if (!FreeBusyKeptIds.Contains(v.Id) && !keptNamedIds.Contains(v.Id))
                    row.Props.Remove(v.Tag);
            // The subject fields are set after the filtering step, so rows always carry them, as
            // empty strings.
            row.Props.Set(0x0037001Fu, string.Empty); // PidTagSubject
            row.Props.Set(0x0E1D001Fu, string.Empty); // PidTagNormalizedSubject
        }
    }

    /// <summary>
    /// Serializes the inner message into memory so AttachSize is its exact byte length; the display
    /// name falls back to "message" when the subject is null or empty.
    /// </summary>
    private static AttachmentObject EmbeddedAttachment(MessageObject parent, uint num, MimeMessage inner)
    {
        // An embedded message attachment that carries the inner message's RFC 5322 bytes.
        using var ms = new MemoryStream();
        inner.WriteTo(ms);
        var subject = inner.Subject ?? string.Empty;
        var props = new PropertyBag();
        props.Set(PropTags.AttachNumber, (int)num);
        props.Set(PropTags.AttachMethod, 5); // afEmbeddedMessage
        props.Set(0x3001001Fu, subject.Length > 0 ? subject : "message"); // PidTagDisplayName
        props.Set(0x370E001Fu, "message/rfc822"); // PidTagAttachMimeTag
        props.Set(PropTags.AttachSize, (int)ms.Length);
        props.Set(0x370B0003u, -1); // PidTagRenderingPosition
        props.Set(0x0FFE0003u, 7); // PidTagObjectType: attachment
        // The record key is the attachment number's four bytes in the machine's byte order from
        // BitConverter.
        props.Set(0x0FF90102u, BitConverter.GetBytes(num)); // PidTagRecordKey
        // EmbeddedEml receives the serialized bytes as an array taken before the stream is
        // disposed.
        return new AttachmentObject { Logon = parent.Logon, Message = parent, AttachNumber = num, Props = props, EmbeddedEml = ms.ToArray() };
    }
}
