/*
 * Copies one item, identified by key, from a source folder into a destination folder by trying
 * three paths in order: stored IMAP mail into an IMAP-backed folder, a DAV item into a DAV
 * collection of the same kind, and otherwise a generic MAPI message load and save. Each path gives
 * the copy a new id and the destination owner as principal. The DAV paths also invalidate the
 * destination collection cache and record the written size with DavResourceLimits. It returns
 * false when the item is skipped: a non-note copied into its own collection, a size-limit
 * violation, or a RopException while loading.
 */
using System.Security.Cryptography;
using System.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Protocols.Notes;
using Evribex.Server.Mapi.Store;
namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    private async Task<bool> CopyItemAsync(
        LogonObject srcLogon, MapiFolder srcFolder, string key,
        LogonObject dstLogon, MapiFolder dstFolder, CancellationToken ct)
    {
        var srcMailbox = srcLogon.Mailbox;
        var dstMailbox = dstLogon.Mailbox;

        // Mail into a mail folder: append a copy of the stored message and carry
        // its extra properties across.
        var imapMessage = await OwnImapMessageAsync(srcMailbox, srcFolder, key, ct)
            .ConfigureAwait(false);
        // This path is taken only when OwnImapMessageAsync finds a message and the destination is
        // IMAP-backed; mail aimed at a DAV folder falls through to the later paths.
        if (imapMessage is not null && dstFolder.Source == MapiFolderSource.ImapMailbox)
        {
            var blob = await _mail.GetBlobDescriptorAsync(imapMessage.BlobSha256Hex, ct)
                .ConfigureAwait(false);
            if (blob is not null)
                await _mail.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);

            // The with-expression keeps every other field, including BlobSha256Hex, so the copy
            // points at the same blob whose reference was upserted above.
            var appended = await _mail.AppendMessageAsync(imapMessage with
            {
                Id = Guid.CreateVersion7(),
                MailboxId = dstFolder.Mailbox.Id,
                PrincipalId = dstMailbox.Owner.Id,
            }, ct).ConfigureAwait(false);

            // Extra properties are read under the source owner and key, and written under the
            // destination owner, keyed by the appended message's id.
            var storedProps = await _mapi.GetPropertiesAsync(srcMailbox.Owner.Id, key, ct)
                .ConfigureAwait(false);
            if (storedProps.Count > 0)
            {
                // Entries that fail to decode are dropped rather than failing the copy.
                var decoded = storedProps
                    .Select(PropertyBag.Decode)
                    .Where(v => v.HasValue)
                    .Select(v => v.Value)
                    .ToList();
                var translated = await TranslateNamedAsync(srcMailbox, dstMailbox, decoded, ct)
                    .ConfigureAwait(false);
                // The write is skipped when nothing survives translation, but the method still
                // returns true.
                if (translated.Count > 0)
                    await _mapi.SetPropertiesAsync(dstMailbox.Owner.Id,
                        MapiMailbox.MessageKey(appended.Id),
                        translated.Select(PropertyBag.Encode).ToList(), ct)
                        .ConfigureAwait(false);
            }
            return true;
        }

        // DAV item into a collection of the same kind.
        var item = await FindDavItemAsync(srcFolder, key, ct).ConfigureAwait(false);
        var dstDav = dstFolder.Dav;
        var srcDav = srcFolder.Dav;
        // Both folders must be DAV-backed and of the same kind; otherwise, for example a task
        // going into a notes collection, control falls to the MAPI path.
        if (item is not null && dstDav is not null && srcDav is not null && dstDav.Kind == srcDav.Kind)
        {
            // A non-note copied into its own collection is refused, while notes instead get a new
            // UID and href below.
            if (dstDav.Kind != DavCollectionKind.Notes && dstDav.Id == srcDav.Id)
                return false;

            var ext = System.IO.Path.GetExtension(item.HrefName);
            var violation = await DavResourceLimits
                .CheckPutAsync(_mail, dstMailbox.Owner, dstDav.Id, null, item.RawData.Length, ct)
                .ConfigureAwait(false);
            if (violation != DavLimitViolation.None)
                return false;

            if (dstDav.Kind == DavCollectionKind.Notes)
            {
                // A clash means the same collection, an href already taken, or a matching UID.
                // Short-circuiting means the full listing runs only when the first two checks
                // fail.
                var clash = dstDav.Id == srcDav.Id
                    || await _mail.GetDavItemByHrefAsync(dstDav.Id, item.HrefName, ct)
                        .ConfigureAwait(false) is not null
                    || (await _mail.ListDavItemsAsync(dstDav.Id, false, ct).ConfigureAwait(false))
                        .Any(d => d.Uid == item.Uid);

                // The "N" format gives 32 hex digits without hyphens. With an empty extension the
                // href becomes those digits plus ".ics".
                var newUid = clash ? Guid.CreateVersion7().ToString("N") : item.Uid;
                var newHref = clash
                    ? string.Concat(newUid, ext.Length > 0 ? ext : ".ics")
                    : item.HrefName;
                var note = AppleImapNotesBridge.ParseVJournal(item);
                var extraLines = MapiDavBridge.ExtractVJournalExtraLines(item.RawData);

                // The "default" slug, matched in any case, goes through UpsertUnifiedNoteAsync
                // instead. Here the size recorded is that of the stored note, and no event is
                // published from this method.
                if (dstDav.Slug.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    var unified = await AppleImapNotesBridge.UpsertUnifiedNoteAsync(
                            dstMailbox.Owner, newUid, note.Title, note.Body, string.Empty,
                            _mail, _blobs, _services.Events, ct, newHref, extraLines)
                        .ConfigureAwait(false);
                    InvalidateDavCollectionCache(dstDav.Id);
                    DavResourceLimits.Record(dstMailbox.Owner.Id, unified.RawData.Length);
                    return true;
                }

                // On a clash the VJOURNAL is rebuilt from newUid, so the data carries the new UID;
                // otherwise the source bytes are reused as they are.
                var rawData = clash
                    ? AppleImapNotesBridge.BuildVJournalIcs(newUid, note.Title, note.Body, string.Empty, extraLines)
                    : item.RawData;
                var (_, savedNote) = await _mail.PutDavItemAsync(item with
                {
                    Id = Guid.CreateVersion7(),
                    CollectionId = dstDav.Id,
                    PrincipalId = dstMailbox.Owner.Id,
                    ETag = PendingEtag,
                    Uid = newUid,
                    HrefName = newHref,
                    RawData = rawData,
                }, null, false, ct).ConfigureAwait(false);
                InvalidateDavCollectionCache(dstDav.Id);
                DavResourceLimits.Record(dstMailbox.Owner.Id, rawData.Length);
                _services.Events.Publish(new GroupwareChangedEvent(dstMailbox.Owner.Id, dstDav.Kind, dstDav.Slug));
                return savedNote is not null;
            }

            // Other kinds rename only the href when it is taken; UID and data are kept unchanged.
            var (_, saved) = await _mail.PutDavItemAsync(item with
            {
                Id = Guid.CreateVersion7(),
                CollectionId = dstDav.Id,
                PrincipalId = dstMailbox.Owner.Id,
                ETag = PendingEtag,
                HrefName = await _mail.GetDavItemByHrefAsync(dstDav.Id, item.HrefName, ct)
                        .ConfigureAwait(false) is not null
                    ? string.Concat(Guid.CreateVersion7().ToString("N"), ext)
                    : item.HrefName,
            }, null, false, ct).ConfigureAwait(false);
            InvalidateDavCollectionCache(dstDav.Id);
            DavResourceLimits.Record(dstMailbox.Owner.Id, item.RawData.Length);
            _services.Events.Publish(new GroupwareChangedEvent(dstMailbox.Owner.Id, dstDav.Kind, dstDav.Slug));
            return saved is not null;
        }

        // Anything else: load it as a MAPI message and save a fresh copy.
        var globCnt = (await _mapi
            .GetOrAssignGlobCntsAsync(srcMailbox.Owner.Id, [key], ct)
            .ConfigureAwait(false))[key];

        MessageObject source;
        try
        {
            source = await LoadMessageAsync(srcLogon, srcFolder, MapiIds.MakeId(globCnt, 1), false, ct)
                .ConfigureAwait(false);
            await EnsureMessageContentAsync(source, ct).ConfigureAwait(false);
        }
        catch (RopException)
        {
            return false;
        }

        // The target is a new read-write message in the destination that keeps the source's
        // Associated flag.
        var target = new MessageObject
        {
            Logon = dstLogon,
            Folder = dstFolder,
            IsNew = true,
            ReadWrite = true,
            Associated = source.Associated,
        };
        await CopyMessagePropertiesAsync(source, target, null, false, true, ct).ConfigureAwait(false);
        // A fresh counter is allocated in the destination mailbox, so the copy never reuses the
        // source's id.
        var newGlobCnt = await _mapi.AllocateGlobCntAsync(dstMailbox.Owner.Id, 1, ct)
            .ConfigureAwait(false);
        await SaveMessageAsync(target, newGlobCnt, ct).ConfigureAwait(false);
        return true;
    }
}
