/*
 * Creates child folders and deletes properties for the ROP executor. CreateChildFolderAsync sends
 * a new folder to one of three backends based on the template or container class: a mail mailbox,
 * a DAV collection, or a native MAPI object record with seeded properties. Each path invalidates
 * the mailbox view and then reads the folder back. ExecuteDeletePropertiesAsync dispatches on the
 * input handle's object type. Store and folder deletions are persisted immediately, while message
 * and attachment deletions only edit in-memory state.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using MimeKit;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Protocols.Smtp;
using Evribex.Server.Mapi.Store;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>Executes decoded ROPs against the handle table and the mailbox views (§5.7).</summary>
public sealed partial class RopExecutor
{
    private async Task<MapiFolder> CreateChildFolderAsync(LogonObject logon, MapiFolder parent, string name, MapiFolder? template, string containerClass, CancellationToken ct)
    {
        var mbx = logon.Mailbox;
        var root = await mbx.GetSpecialAsync(MapiSpecialFolder.IpmSubtree, ct).ConfigureAwait(false);
        // A template's container class takes precedence over the requested one; a null class
        // becomes empty.
        var cc = template?.ContainerClass ?? containerClass ?? string.Empty;
        // Mail means a template backed by an IMAP mailbox, or no template with an empty class or
        // one starting with IPF.Note (so IPF.Note.Custom also counts).
        var isMail = template?.Source == MapiFolderSource.ImapMailbox ||
                     (template is null && (cc.Length == 0 || cc.StartsWith("IPF.Note", StringComparison.OrdinalIgnoreCase)));
        // Mail folders become mailboxes only under the IPM subtree root or another IMAP mailbox;
        // elsewhere they fall through and, having no DAV kind, become native folders.
        if (isMail && (parent.Key == root.Key || parent.Source == MapiFolderSource.ImapMailbox))
        {
            // Under the root, parent.Mailbox is null, so ParentId is null and the mailbox is
            // top-level.
            var created = new Mailbox { PrincipalId = mbx.Owner.Id, ParentId = parent.Mailbox?.Id, Name = name };
            await _mail.UpsertMailboxAsync(created, ct).ConfigureAwait(false);
            mbx.Invalidate();
            // Looks up by the key derived from the new mailbox id, falls back to a child with the
            // same display name, and otherwise fails with CallFailed.
            return await mbx.GetFolderByKeyAsync(MapiMailbox.MailboxKey(created.Id), ct).ConfigureAwait(false) ??
                   (await mbx.GetChildrenAsync(parent, ct).ConfigureAwait(false)).FirstOrDefault(f => f.DisplayName == name) ??
                   throw new RopException(MapiError.CallFailed);
        }
        // The template's DAV kind wins; otherwise the class prefix is mapped, e.g. "IPF.Contact.X"
        // gives AddressBook and "IPF.Note" gives null.
        var kind = template?.Dav?.Kind ?? (cc.StartsWith("IPF.Appointment", StringComparison.OrdinalIgnoreCase) ? DavCollectionKind.Calendar :
                   cc.StartsWith("IPF.Contact", StringComparison.OrdinalIgnoreCase) ? DavCollectionKind.AddressBook :
                   cc.StartsWith("IPF.Task", StringComparison.OrdinalIgnoreCase) ? DavCollectionKind.Tasks :
                   cc.StartsWith("IPF.StickyNote", StringComparison.OrdinalIgnoreCase) ? DavCollectionKind.Notes : (DavCollectionKind?)null);
        if (kind is DavCollectionKind k)
        {
            // If the parent is not a DAV collection of kind k, a folder is built that copies the
            // parent's keys, GlobCnt and name but carries a DAV collection of kind k.
            var p = parent.Dav?.Kind == k ? parent : new MapiFolder
            {
                Key = parent.Key, ParentKey = parent.ParentKey, GlobCnt = parent.GlobCnt, Source = MapiFolderSource.DavCollection,
                DisplayName = parent.DisplayName, Dav = new DavCollection { PrincipalId = mbx.Owner.Id, Kind = k, Slug = "x", DisplayName = parent.DisplayName },
            };
            return await CreateServerFolderAsync(mbx, p, name, ct).ConfigureAwait(false);
        }
        // The native path allocates a fresh key and one change number, writes the folder record,
        // then seeds its properties.
        var key = MapiMailbox.NativeKey("mf:");
        var gc = await _mapi.AllocateGlobCntAsync(mbx.Owner.Id, 1, ct).ConfigureAwait(false);
        var now2 = DateTimeOffset.UtcNow;
        await _mapi.UpsertObjectAsync(new MapiObjectRecord { PrincipalId = mbx.Owner.Id, ObjectKey = key, ParentKey = parent.Key, Kind = MapiObjectKind.Folder, ChangeNumber = gc, CreatedAtUtc = now2, UpdatedAtUtc = now2 }, ct).ConfigureAwait(false);
        var seed = new List<MapiStoredProperty> { PropertyBag.Encode(new PropValue(PropTags.DisplayName, name)) };
        // ContainerClass is stored only when non-empty.
        if (cc.Length > 0) seed.Add(PropertyBag.Encode(new PropValue(PropTags.ContainerClass, cc)));
        await _mapi.SetPropertiesAsync(mbx.Owner.Id, key, seed, ct).ConfigureAwait(false);
        mbx.Invalidate();
        return await mbx.GetFolderByKeyAsync(key, ct).ConfigureAwait(false) ?? throw new RopException(MapiError.CallFailed);
    }

    /// <summary>
    /// RopDeleteProperties: removes the listed properties from the store (owner only, internal tags
    /// excluded), a folder (with the matching right), a message or an attachment.
    /// </summary>
    private async Task ExecuteDeletePropertiesAsync(Evribex.Protocols.Mapi.Rops.RopTagsRequest r, MapiWriter w, CancellationToken ct)
    {
        var obj = Input(r);
        switch (obj)
        {
            case LogonObject l:
                // For non-owners nothing is deleted, yet the success response below is still
                // written.
                if (l.Mailbox.Access.IsOwner)
                    await _mapi.DeletePropertiesAsync(l.Mailbox.Owner.Id, "store", r.Tags.Where(t => !IsInternalTag(t)).ToList(), ct).ConfigureAwait(false);
                break;
            case FolderObject fo:
                // Without CreateItems rights the deletion is skipped silently and success is still
                // reported.
                if (!fo.Logon.Mailbox.Access.RightsOf(fo.Folder).HasFlag(SharePermissions.CreateItems)) break;
                var oldCn = fo.Folder.ChangeNumber;
                var newCn = await fo.Logon.Mailbox.DeleteFolderPropertiesAsync(fo.Folder, r.Tags, ct).ConfigureAwait(false);
                // Deleting PR_ARCHIVE_TAG clears the folder's archive tag.
                if (r.Tags.Any(t => t >> 16 == 0x3018u))
                    await ApplyFolderArchiveTagAsync(fo, null, ct).ConfigureAwait(false);
                // Invalidate, then re-read so the handle's folder reflects the new change number;
                // the old folder is kept if the lookup returns null.
                fo.Logon.Mailbox.Invalidate();
                var refreshed = await fo.Logon.Mailbox.GetFolderByKeyAsync(fo.Folder.Key, ct).ConfigureAwait(false);
                if (refreshed is not null) fo.Folder = refreshed;
                Note($"{fo.Folder.Key} delete {string.Join(",", r.Tags.Select(t => t.ToString("X8")))} cn {oldCn}->{newCn?.ToString() ?? "-"}");
                break;
            case MessageObject m:
                await EnsureMessageContentAsync(m, ct).ConfigureAwait(false);
                foreach (var tag in r.Tags)
                {
                    // Each tag is recorded by id in DeletedIds and dropped from ChangedIds, so an
                    // earlier pending set of the same property is not saved over the deletion.
                    m.Props.Remove(tag);
                    m.DeletedIds.Add(PropType.IdOf(tag));
                    m.ChangedIds.Remove(PropType.IdOf(tag));
                }
                break;
            case AttachmentObject a:
                // Matching by id means a delete of the attachment data under any type also
                // discards deferred content.
                if (r.Tags.Any(t => PropType.IdOf(t) == PropType.IdOf(PropTags.AttachDataBinary)))
                    a.DeferredContent = null;
                foreach (var tag in r.Tags) a.Props.Remove(tag);
                a.Dirty = true;
                break;
            // Unsupported handle types throw before any response is written.
            default: throw new RopException(MapiError.NotSupported);
        }
        WriteHeader(w, r);
        // Writes a zero property-problem count, so no per-tag failure is ever reported.
        w.WriteUInt16(0);
    }
}
