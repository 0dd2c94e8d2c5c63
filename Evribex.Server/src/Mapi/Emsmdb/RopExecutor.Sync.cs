using System.Security.Cryptography;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// ICS (FastTransfer) and attachment ROPs, plus the message-content serializer shared by the
/// stream, message and attachment getters.
/// </summary>
public sealed partial class RopExecutor
{
    /// <summary>Write one changed message into an ICS download stream.</summary>
    private async Task ProduceMessageChangeAsync(SyncDownloadObject sync, SyncItem item, CancellationToken ct)
    {
        MessageObject msg;
        try
        {
            // Items backed by a DAV listing are built from it. All others are loaded by the
            // message ID made from the global counter.
            if (sync.DavItemsByKey is not null && sync.DavItemsByKey.TryGetValue(item.Key, out var dav))
            {
                msg = await BuildDavMessageObjectAsync(sync.Logon, sync.Folder, item.Key, item.GlobCnt, dav.Item1, dav.Item2, false, ct).ConfigureAwait(false);
            }
            else
            {
                msg = await LoadMessageAsync(sync.Logon, sync.Folder, MapiIds.MakeId(item.GlobCnt, 1), false, ct).ConfigureAwait(false);
                await EnsureMessageContentAsync(msg, ct).ConfigureAwait(false);
            }
        }
        catch (RopException)
        {
            // A message that cannot be loaded is skipped before any marker is written, so the
            // stream never holds a half-written change.
            return;
        }

        var mailbox = sync.Logon.Mailbox;
        var s = sync.Stream;
        var props = msg.Props;
        if (sync.Progress)
        {
            s.Marker(0x4075000B); // IncrSyncProgressPerMsg
            // The size property is 32-bit, so larger sizes are clamped, e.g. 3,000,000,000 becomes
            // 2,147,483,647.
            s.Property(new(0x00000003, (int)Math.Min(int.MaxValue, item.Size)));
            s.Property(new(ProgressAssociatedTag, item.Associated));
        }
        Func<ushort, FxNamedProperty?> named = id => sync.Named.GetValueOrDefault(id);
        // The tag list is an inclusion list when flag 0x80 is set, except for associated items
        // when 0x4000 is also set. Those items fall back to treating the list as exclusions.
        bool onlySpecified = (sync.SyncFlags & 0x80) != 0 && (!item.Associated || (sync.SyncFlags & 0x4000) == 0);

        s.Marker(0x40120003); // IncrSyncChg
        s.Property(new(PropTags.SourceKey, mailbox.SourceKeyOf(item.GlobCnt)));
        var modified = props.GetValue<DateTime>(PropTags.LastModificationTime);
        // A time in or before 1601, including default(DateTime), is replaced with the current UTC
        // time.
        s.Property(new(PropTags.LastModificationTime, modified.Year > 1601 ? modified : DateTime.UtcNow));
        var (changeKey, pcl) = MapiChangeTracker.ChangeInfo(props, mailbox.ReplGuid, item.Cn);
        s.Property(new(PropTags.ChangeKey, changeKey));
        s.Property(new(PropTags.PredecessorChangeList, pcl));
        s.Property(new(0x67AA000B, item.Associated)); // PidTagAssociated
        if ((sync.ExtraFlags & 1) != 0)
            s.Property(new(0x674A0014, (long)MapiIds.MakeId(item.GlobCnt, 1))); // PidTagMid
        if ((sync.ExtraFlags & 2) != 0)
            s.Property(new(0x0E080003, props.GetValue<int>(0x0E080003))); // PidTagMessageSize
        if ((sync.ExtraFlags & 4) != 0)
            s.Property(new(0x67A40014, (long)MapiIds.MakeId(item.Cn, 1))); // PidTagChangeNumber
        s.Marker(0x40150003); // IncrSyncMessage

        bool bestBody = (sync.SyncFlags & 0x2000) != 0;
        WriteMessageContent(s, msg, named, id =>
        {
            bool listed = sync.Tags.Any(t => PropType.IdOf(t) == id);
            // With an exclusion list, a listed plain-text body (id 0x1000) is still streamed when
            // it is the message's only body format. Otherwise the client would receive no body at
            // all.
            return onlySpecified ? listed : !listed || (id == 0x1000 && BodyIsOnlyFormat(props));
        }, bestBody, true);
    }

    /// <summary>True when the plain-text body is the only body format the message carries.</summary>
    private static bool BodyIsOnlyFormat(PropertyBag p) =>
        p.Contains(0x1000001F) && !p.Contains(0x10130102) && !p.Contains(0x10090102);

    /// <summary>Write a message's content (properties + recipients + attachments) as FastTransfer.</summary>
    private static void WriteMessageContent(FxStream s, MessageObject msg, Func<ushort, FxNamedProperty?> named,
        Func<ushort, bool> include, bool bestBody = false, bool subObjects = true)
    {
        var props = msg.Props;
        foreach (var p in props.All)
        {
            if (FxExcludedMessageIds.Contains(p.Id) || IsInternalTag(p.Tag) || !include(p.Id)) continue;
            // With bestBody, the plain-text body is dropped whenever an RTF or HTML body is
            // present. It is kept only when it is the sole format.
            if (bestBody && p.Id == 0x1000 && !BodyIsOnlyFormat(props)) continue;
            // error values are never streamed
            if (p.Type == 0x000A) continue;
            s.Property(Unicodify(p), named);
        }

        // Callers passing false must stream recipients and attachments themselves.
        if (!subObjects) return; // recipients/attachments stream separately for synchronization

        // recipient table
        s.Property(new(FxTag.MetaTagFXDelProp, 0x0E12000D)); // PidTagMessageRecipients
        foreach (var rcpt in msg.Recipients)
        {
            s.Marker(0x40030003); // StartRecip
            // The row id is written first, so the loop below skips the same id to avoid writing it
            // twice.
            s.Property(new(0x30000003, (int)rcpt.RowId));
            foreach (var p in rcpt.Props.All)
            {
                if (p.Type == 0x000A || IsInternalTag(p.Tag) || p.Id == PropType.IdOf(0x30000003)) continue;
                s.Property(Unicodify(p), named);
            }
            s.Marker(0x40040003); // EndToRecip
        }

        // attachments
        s.Property(new(FxTag.MetaTagFXDelProp, 0x0E13000D)); // PidTagMessageAttachments
        foreach (var att in msg.Attachments)
        {
            // Content must be loaded before properties are enumerated, so stream-backed values
            // resolve to bytes.
            att.EnsureContentLoaded();
            s.Marker(FxTag.NewAttach);
            s.Property(new(0x0E210003, (int)att.AttachNumber));
            foreach (var p in att.Props.All)
            {
                // The attach number is already written above, and 0x0FFE is never streamed from an
                // attachment.
                if (p.Id is 0x0E21 or 0x0FFE) continue;
                if (p.Type == 0x000A || IsInternalTag(p.Tag)) continue;
                s.Property(Unicodify(p), named);
            }
            if (att.IsEmbeddedMessage && EmbeddedMessageOf(att, false) is { } em)
            {
                s.Marker(FxTag.StartEmbed);
                // An embedded message streams all its properties regardless of the caller's
                // filter, but it keeps the bestBody choice.
                WriteMessageContent(s, em, named, _ => true, bestBody, true);
                s.Marker(FxTag.EndEmbed);
            }
            s.Marker(FxTag.EndAttach);
        }
    }

    private async Task FastTransferCopyAsync(RopFastTransferSourceCopyRequest r, MapiWriter w, CancellationToken ct)
    {
        var src = Input(r);
        var logon = LogonOf(src);
        var named = await NamedMapAsync(logon.Mailbox, ct).ConfigureAwait(false);
        Func<ushort, FxNamedProperty?> namedOf = id => named.GetValueOrDefault(id);
        // Only a level-0 copy may carry recipients and attachments.
        bool subObjects = r.Level == 0;

        var stream = new FxStream();
        switch (src)
        {
            case MessageObject m:
                await EnsureMessageContentAsync(m, ct).ConfigureAwait(false);
                // Sub-object streams only when asked — Outlook asks only for the ones missing
                // server-side (FastTransferCopyMessages' CopyFlags), and building recipient rows
                // whose client-supplied PR_ENTRYID is unparseable breaks import.
                bool recips = subObjects && r.Matches(PropType.IdOf(PropTags.MessageRecipients));
                bool atts = subObjects && r.Matches(PropType.IdOf(FxTag.PidTagMessageAttachments));
                // When either recipients or attachments are requested, both sub-object tables are
                // written, because the flag enables them together.
                WriteMessageContent(stream, m, namedOf, r.Matches, true, recips || atts);
                Note($"message level {r.Level} tags {r.Tags.Length} {stream.Length} B");
                break;
            case AttachmentObject a:
                // PR_ATTACH_DATA_BIN is a stream object ("mapi-stream:<Key>"): left as-is here it
                // would reach the importing client unresolved and fail with MAPI_E_NO_SUPPORT —
                // resolve it to the bytes, then let it be filtered like any other property
                a.EnsureContentLoaded();
                foreach (var p in a.Props.All)
                    if (p.Type != 0x000A && !IsInternalTag(p.Tag) && r.Matches(p.Id)) stream.Property(Unicodify(p), namedOf);
                Note($"attachment {stream.Length} B");
                break;
            case FolderObject or LogonObject:
                var props = await PropertiesOfAsync(src, ct).ConfigureAwait(false);
                foreach (var p in props.All)
                    if (p.Type != 0x000A && !IsInternalTag(p.Tag) && r.Matches(p.Id)) stream.Property(Unicodify(p), namedOf);
                Note($"{src.GetType().Name.Replace("Object", "")} {stream.Length} B");
                break;
            default:
                throw new RopException(MapiError.NoSupport);
        }

        SetOutput(r, new FastTransferObject { Logon = logon, Stream = stream }, src);
        WriteHeader(w, r);
    }

    private void OpenCollector(RopOpenCollectorRequest r, MapiWriter w)
    {
        var fo = Input<FolderObject>(r);
        var col = new SyncCollectorObject { Logon = fo.Logon, Folder = fo.Folder, IsContents = r.IsContentsCollector };
        SetOutput(r, col, fo);
        WriteHeader(w, r);
    }

    private void GetTransferState(RopCreatingRequest r, MapiWriter w)
    {
        var src = Input<SyncStateObject>(r);
        var repl = src.Logon.Mailbox.ReplGuid;
        var cnset = StateSet(src, FxTag.MetaTagIdsetGiven);
        var cnsetSeen = StateSet(src, FxTag.MetaTagCnsetSeen);
        var cnsetSeenFai = StateSet(src, FxTag.MetaTagCnsetSeenFAI);
        var cnsetRead = StateSet(src, FxTag.MetaTagCnsetRead);
        // an import collector's imports must round-trip into this state, or a sync restarted
        // from it (Outlook's index.dat state) would re-stream everything it just uploaded
        if (src is SyncCollectorObject col)
        {
            // Imported IDs join the given set, and imported CNs join every CN set. A sync
            // restarted from this state then treats the uploads as already seen.
            foreach (var g in col.ImportedIds.RangesOf(repl)) cnset.AddRange(repl, g.Low, g.High);
            foreach (var g in col.ImportedCns.RangesOf(repl))
            {
                cnsetSeen.AddRange(repl, g.Low, g.High);
                cnsetSeenFai.AddRange(repl, g.Low, g.High);
                cnsetRead.AddRange(repl, g.Low, g.High);
            }
        }
        var s = new FxStream();
        // the FAI and read sets only belong to a contents sync
        bool contents = src is SyncCollectorObject collector ? collector.IsContents : ((SyncDownloadObject)src).SyncType == 0x01;
        WriteState(s, cnset, cnsetSeen, contents ? cnsetSeenFai : null, contents ? cnsetRead : null);
        SetOutput(r, new FastTransferObject { Logon = src.Logon, Stream = s }, src);
        WriteHeader(w, r);
    }

    /// <summary>The global counter named by a source key, if it belongs to this mailbox.</summary>
    private static long? GlobCntOfSourceKey(MapiMailbox mailbox, byte[]? sourceKey)
    {
        // A source key is 22 bytes: a 16-byte replica GUID followed by a 6-byte global counter.
        // Any other length, or another mailbox's GUID, yields null, and the import then creates a
        // new message.
        if (sourceKey is not { Length: 22 } || new Guid(sourceKey.AsSpan(0, 16)) != mailbox.ReplGuid) return null;
        return MapiIds.ReadGlobCnt(sourceKey.AsSpan(16, 6));
    }

    private async Task ImportMessageChangeAsync(RopImportMessageChangeRequest r, MapiWriter w, CancellationToken ct)
    {
        var col = Input<SyncCollectorObject>(r);
        if (!col.IsContents) throw new RopException(MapiError.NoSupport);
        var mailbox = col.Logon.Mailbox;
        Require(mailbox, col.Folder, SharePermissions.Write);

        var key = r.Values.FirstOrDefault(v => v.Tag == PropTags.SourceKey).Value as byte[];
        var globCnt = GlobCntOfSourceKey(mailbox, key);
        bool associated = (r.ImportFlag & 0x10) != 0;

        MessageObject msg;
        // A missing or foreign source key skips the lookup and takes the new-message path.
        var existing = globCnt is { } gc ? await _mapi.ResolveGlobCntAsync(mailbox.Owner.Id, gc, ct).ConfigureAwait(false) : null;
        if (existing is not null)
        {
            // the client's source key names an object this server already holds (follow-up upload)
            msg = await LoadMessageAsync(col.Logon, col.Folder, MapiIds.MakeId(globCnt!.Value, 1), true, ct).ConfigureAwait(false);
            await EnsureMessageContentAsync(msg, ct).ConfigureAwait(false);
        }
        else // new creation (client supplies its GLOBCNT in the source key, and keeps that GID)
        {
            var props = new PropertyBag();
            // The associated message flag is set only when ImportFlag bit 0x10 is present.
            props.Set(PropTags.MessageFlags, associated ? 0x40 : 0);
            props.Set(0x30070040, DateTime.UtcNow); // PidTagCreationTime
            msg = new MessageObject { Logon = col.Logon, Folder = col.Folder, IsNew = true, Associated = associated, ReadWrite = true, Props = props, ClientGlobCnt = globCnt };
        }
        msg.ImportCollector = col;

        if (r.Values.FirstOrDefault(v => v.Tag == PropTags.LastModificationTime).Value is DateTime lm)
            msg.Props.Set(PropTags.LastModificationTime, lm);
        // An absent change key or predecessor change list leaves these null, which skips the
        // client-version step in NoteImportedAsync.
        msg.ClientChangeKey = r.Values.FirstOrDefault(v => v.Tag == PropTags.ChangeKey).Value as byte[];
        msg.ClientPcl = r.Values.FirstOrDefault(v => v.Tag == PropTags.PredecessorChangeList).Value as byte[];

        SetOutput(r, msg, col);
        WriteHeader(w, r);
        // Zero tells the client the import was not a move.
        w.WriteUInt64(0); // not a move
    }

    /// <summary>Record a successfully imported message change against the sync state.</summary>
    private async Task NoteImportedAsync(MessageObject msg, long cn, CancellationToken ct)
    {
        var col = msg.ImportCollector;
        // A null collector means a direct write, not an ICS upload.
        if (col is null)
        {
            // a direct write/save — the change number is now what the store holds, and the
            // client's next incremental sync must start from it rather than re-download
            await RefreshSavedVersionAsync(msg, ct).ConfigureAwait(false);
            return;
        }
        var repl = msg.Logon.Mailbox.ReplGuid;
        // These sets feed GetTransferState, so they must be updated only after the change
        // succeeded.
        col.ImportedIds.Add(repl, msg.GlobCnt);
        // The server may have raised the change number the client gave — PST import, for one,
        // hands over the archived per-item change number while GLOBSET_CN tombstones the
        // client's whole GLOBSET_GID range, so the client would otherwise never download the
        // item. When a tombstone lands past the request's end process the reported CN goes in
        // instead (MS-OXCFXICS 3.1.5.5).
        long effective = msg.ImapMeta is { } meta
            ? await msg.Logon.Mailbox.MessageCnAsync(await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta, ct).ConfigureAwait(false)
            : msg.DavItem is not null && msg.Props.Get(0x67A40014) is { Value: long cnv and not 0 }
                ? MapiIds.GlobCntOf((ulong)cnv)   // imported WebDAV item: keep its Exchange version
                : cn;
        col.ImportedCns.Add(repl, effective);

        // Outlook detects its own stale writes by comparing its pre-import change key against the
        // archived one — reusing it after its CN was advanced past is exactly how Exchange reports
        // the upload as a conflict instead of an idempotent replay (MS-OXCFXICS 1.3.2.3)
        if (msg.ClientChangeKey is { Length: >= 17 and <= 255 } ck && msg.Key is { } key)
        {
            var ver = MapiChangeTracker.ClientChange(ck, msg.ClientPcl, effective);
            foreach (var p in ver) msg.Props.Set(p.Tag, p.Value);
            await _mapi.SetPropertiesAsync(msg.Logon.Mailbox.Owner.Id, key, ver.Select(PropertyBag.Encode).ToList(), ct).ConfigureAwait(false);
        }
        // This runs after the client version is stored, so the in-memory props end on the
        // effective CN.
        MapiChangeTracker.Apply(msg.Props, repl, effective);
    }

    /// <summary>
    /// After a direct write (save/submit/move), re-read the stored change number: the client's
    /// sync state was last advanced by whatever this message's CN was at that point, so
    /// continuing to report that value would turn every later download idempotent and quietly
    /// drop the change. Beyond that, the tracked version is rebound to the object as it now
    /// sits in the store — a recipient edit changes both transport and message CKs, and the
    /// version Outlook compared its pre-save change key against has to be the one returned.
    /// </summary>
    private async Task RefreshSavedVersionAsync(MessageObject msg, CancellationToken ct)
    {
        // Messages without a store key, or backed by a DAV item, keep their current version.
        if (msg.Key is null || msg.DavItem is not null) return;
        var mailbox = msg.Logon.Mailbox;
        if (msg.ImapMeta is { } meta)
        {
            var fresh = await _mail.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false) ?? meta;
            // the same (acting-user filtered) version a later sync would report — one shared
            // message, but one change per user
            MapiChangeTracker.Apply(msg.Props, mailbox.ReplGuid, await mailbox.MessageCnAsync(fresh, ct).ConfigureAwait(false));
            // keep the stored last-modification time, falling back to the message's internal date
            var pMid = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, msg.Key, ct).ConfigureAwait(false);
            var pd = pMid.FirstOrDefault(p => p.Tag == PropTags.LastModificationTime);
            // A missing or undecodable stored time falls back to the message's internal date.
            msg.Props.Set(PropTags.LastModificationTime, (pd is not null ? PropertyBag.Decode(pd) : null)?.Value is DateTime tm
                ? tm : fresh.InternalDateUtc.UtcDateTime);
        }
        else
        {
            // Only keys with the "mm:" prefix are re-read from the MAPI object store. Others keep
            // their version.
            if (!msg.Key.StartsWith("mm:", StringComparison.Ordinal))
                return;
            var fresh = await _mapi.GetObjectAsync(mailbox.Owner.Id, msg.Key, ct).ConfigureAwait(false);
            if (fresh is null) return;
            // A stored change number of 0 is reported as 1.
            MapiChangeTracker.Apply(msg.Props, mailbox.ReplGuid, Math.Max(fresh.ChangeNumber, 1));
            msg.Props.Set(PropTags.LastModificationTime, fresh.UpdatedAtUtc.UtcDateTime);
        }
    }
}
