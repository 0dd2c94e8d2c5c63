/*
 * Implements folder move, copy hand-off and emptying, plus the incremental-sync download and
 * fast-transfer buffering steps of the ROP executor. A move either delegates to CopyFolderAsync or
 * re-parents the folder, in the IMAP mail store for IMAP-backed folders or in the MAPI object
 * store otherwise. After either kind of folder change the mailbox is invalidated and the session's
 * EventPending flag is set. Sync state uploads must arrive as Begin, any number of Continue calls,
 * then End; bytes gather in the SyncStateObject and are stored per property tag, where StateSet
 * later parses them. GetBuffer lazily starts a download, turns queued message changes into stream
 * bytes until enough are buffered, and returns one chunk per call with progress counters.
 */
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Sieve;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    private async Task MoveFolderAsync(RopMoveFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var source = Input<FolderObject>(r);
        // The destination folder comes from the output handle slot, not from a separate request
        // field.
        var target = ObjectAt(r.OutputHandleIndex) as FolderObject ?? throw new RopException(1209 /*ecNullObject*/);
        var mb = source.Logon.Mailbox;
        // A requested copy, or a destination whose mailbox has a different owner, goes down the
        // copy path and returns without any of the move logic below.
        if (r.Copy || target.Logon.Mailbox.Owner.Id != mb.Owner.Id)
        {
            await CopyFolderAsync(r, source, target, w, ct);
            return;
        }
        var folder = await ResolveFolderAsync(source.Logon, r.FolderId, ct);
        var target2 = target.Folder;
        Require(mb, folder, SharePermissions.DeleteOwn);
        Require(mb, target2, SharePermissions.CreateSubfolders);
        if (folder.Special != MapiSpecialFolder.None || folder.Source is MapiFolderSource.Special or MapiFolderSource.DavCollection)
            throw new RopException(2147942405u /*ecAccessDenied: special folder not movable*/);
        var all = await mb.GetFoldersAsync(ct);
        // must not create a cycle
        for (var cursor = target2; cursor is not null; cursor = cursor.ParentKey is null ? null : all.FirstOrDefault(x => x.Key == cursor.ParentKey))
            if (cursor.Key == folder.Key) throw new RopException(2147942487u /*ecInvalidParam*/);
        // A blank or whitespace name keeps the current display name; otherwise the trimmed new
        // name is used.
        var name = string.IsNullOrWhiteSpace(r.NewName) ? folder.DisplayName : r.NewName.Trim();
        // Sibling names are compared ignoring case, and the moved folder is excluded so keeping
        // its own name under the same parent is not a collision.
        if (all.Any(f => f.ParentKey == target2.Key && f.Key != folder.Key && f.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new RopException(unchecked((uint)-2147219964)/*MAPI_E_COLLISION*/);
        if (folder.Source == MapiFolderSource.ImapMailbox)
        {
            // Under the IPM subtree an IMAP mailbox becomes top level (null parent); under another
            // IMAP mailbox it takes that mailbox's id; any other target kind is unsupported.
            var newParent = target2.Special == MapiSpecialFolder.IpmSubtree ? null
                : target2.Source == MapiFolderSource.ImapMailbox ? (Guid?)target2.Mailbox!.Id : throw new RopException(2147746050u /*MAPI_E_NO_SUPPORT*/);
            await _mail.UpsertMailboxAsync(folder.Mailbox! with { ParentId = newParent, Name = name }, ct);
        }
        else
        {
            var rec = await _mapi.GetObjectAsync(mb.Owner.Id, folder.Key, ct) ?? throw new RopException(2147746063u /*MAPI_E_NOT_FOUND*/);
            // One change number is allocated for the re-parent so the updated record carries a
            // fresh change.
            var cn = await _mapi.AllocateGlobCntAsync(mb.Owner.Id, 1, ct);
            await _mapi.UpsertObjectAsync(rec with { ParentKey = target2.Key, ChangeNumber = cn, UpdatedAtUtc = DateTimeOffset.UtcNow }, ct);
            // The name property is only written when it actually changed.
            if (name != folder.DisplayName)
                await _mapi.SetPropertiesAsync(mb.Owner.Id, folder.Key, [PropertyBag.Encode(new PropValue(0x3001001f, name))], ct);
        }
        mb.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteByte(0);
    }

    private async Task EmptyFolderAsync(RopEmptyFolderRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var mb = fo.Logon.Mailbox;
        Require(mb, fo.Folder, SharePermissions.DeleteAll);
        var all = await mb.GetFoldersAsync(ct);
        var hard = r.RopId == RopId.HardDeleteMessagesAndSubfolders;
        // The queue is walked by index while it grows, giving a breadth-first list of the subtree;
        // for root R with children A and B and grandchild C under A it becomes R, A, B, C.
        var queue = new List<MapiFolder> { fo.Folder };
        for (var i = 0; i < queue.Count; i++)
            queue.AddRange(all.Where(f => f.ParentKey == queue[i].Key));
        // A single change number is shared by every folder deletion in this call.
        var cn = await _mapi.AllocateGlobCntAsync(mb.Owner.Id, 1, ct);
        // Reversing gives C, B, A, R in that example, so children are handled before their
        // parents.
        foreach (var f in queue.AsEnumerable().Reverse())
        {
            await DeleteFolderContentsAsync(mb, f, hard, r.WantDeleteAssociated, ct);
            // Contents are cleared for every folder in the subtree, but the emptied folder itself
            // and special folders are never removed.
            if (ReferenceEquals(f, fo.Folder) || f.Special != MapiSpecialFolder.None) continue;
            switch (f.Source)
            {
                case MapiFolderSource.Special or MapiFolderSource.DavCollection: continue;
                case MapiFolderSource.ImapMailbox when f.Mailbox is { } box:
                    // IMAP mailboxes are not deleted here; they are unsubscribed, moved to top
                    // level and renamed with their id as 32 hex digits.
                    await _mail.UpsertMailboxAsync(box with { IsSubscribed = false, ParentId = null, Name = $"__deleted_{box.Id:N}" }, ct);
                    continue;
            }
            await _mapi.DeleteObjectAsync(mb.Owner.Id, f.Key, cn, ct);
        }
        mb.Invalidate();
        _session.EventPending = true;
        WriteHeader(w, r);
        w.WriteByte(0);
    }

    /// <summary>
    /// Keys are property ids; ToDictionary throws if the store lists the same id twice.
    /// </summary>
    private async Task<Dictionary<ushort, FxNamedProperty>> NamedMapAsync(MapiMailbox mb, CancellationToken ct) =>
        (await _mapi.ListNamedPropertiesAsync(mb.Owner.Id, ct)).ToDictionary(n => n.PropId, n => new FxNamedProperty(n.PropertySet, n.Lid, n.Name));

    private void SynchronizationConfigure(RopSynchronizationConfigureRequest r, MapiWriter w)
    {
        var folder = Input<FolderObject>(r);
        // Only types 1 and 2 are accepted; hierarchy sync needs no ReadAny check, content sync
        // does.
        if (r.SynchronizationType is < 1 or > 2) throw new RopException(2147942487u);
        if (r.SynchronizationType == SynchronizationType.Content)
            Require(folder.Logon.Mailbox, folder.Folder, SharePermissions.ReadAny);
        var stream = new SyncDownloadObject
        {
            Logon = folder.Logon, Folder = folder.Folder, SyncType = r.SynchronizationType,
            SendOptions = r.SendOptions, SyncFlags = r.SynchronizationFlags, ExtraFlags = r.ExtraFlags, Tags = r.Tags, Restriction = r.Restriction
        };
        SetOutput(r, stream, folder);
        WriteHeader(w, r);
        // Tag values are logged only for 1 to 32 tags; otherwise just the count.
        var tags = r.Tags is { Length: > 0 and <= 32 } t ? $"tags {r.Tags.Length} [{string.Join(",", t.Select(v => v.ToString("X8")))}]" : $"tags {r.Tags.Length}";
        Note($"{folder.Folder.Key} {(r.SynchronizationType == SynchronizationType.Hierarchy ? "hierarchy" : "contents")} flags 0x{r.SynchronizationFlags:X4} extra 0x{r.ExtraFlags:X} send 0x{r.SendOptions:X2} {tags}{(r.Restriction is null ? "" : " restricted")}");
    }

    private void UploadStateBegin(RopUploadStateStreamBeginRequest r, MapiWriter w)
    {
        var s = Input<SyncStateObject>(r);
        // The alternate state tag is normalized to the IdsetGiven tag before the whitelist check.
        var tag = r.StateProperty == 0x40170102u ? 0x40170003u /*MetaTagIdsetGiven*/ : r.StateProperty;
        if (tag is not (0x40170003u /*IdsetGiven*/ or 0x67960102u /*CnsetSeen*/ or 0x67DA0102u /*CnsetSeenFAI*/ or 0x67D20102u /*CnsetRead*/))
            throw new RopException(2147942487u);
        // 16 * 1024 * 1024 is 16,777,216 bytes, the same cap Continue applies to the running
        // total.
        if (r.TransferBufferSize > 16 * 1024 * 1024) throw new RopException(2147746565u /*MAPI_E_TOO_BIG*/);
        s.UploadingTag = tag;
        // A new buffer replaces any unfinished upload on this object.
        s.Uploading = new MemoryStream();
        WriteHeader(w, r);
    }

    private void UploadStateContinue(RopUploadStateStreamContinueRequest r, MapiWriter w)
    {
        var s = Input<SyncStateObject>(r);
        if (s.Uploading is null) throw new RopException(2147942487u);
        // The check is on the cumulative size: 16,777,000 buffered plus 300 new bytes exceeds the
        // cap and nothing is written.
        if (s.Uploading.Length + r.Data.Length > 16 * 1024 * 1024) throw new RopException(2147746565u);
        s.Uploading.Write(r.Data);
        WriteHeader(w, r);
    }

    private void UploadStateEnd(RopRequest r, MapiWriter w)
    {
        var s = Input<SyncStateObject>(r);
        if (s.Uploading is null || s.UploadingTag is null) throw new RopException(2147942487u);
        // A later upload for the same tag overwrites the earlier one; clearing both fields makes a
        // Continue or End without a new Begin fail.
        s.UploadedState[s.UploadingTag.Value] = s.Uploading.ToArray();
        s.Uploading = null; s.UploadingTag = null;
        WriteHeader(w, r);
    }

    private static IdSet StateSet(SyncStateObject s, uint tag)
    {
        // Missing, empty or unparsable state all yield an empty set, so sync proceeds as if
        // nothing had been seen.
        if (!s.UploadedState.TryGetValue(tag, out var b) || b.Length == 0) return new IdSet();
        try
        {
            return IdSet.Parse(b, true, null);
        }
        catch (MapiFormatException)
        {
            return new IdSet();
        }
    }

    private async Task FastTransferGetBufferAsync(RopFastTransferSourceGetBufferRequest r, MapiWriter w, CancellationToken ct)
    {
        var obj = Input(r);
        // 0xBABE in BufferSize means the client's MaximumBufferSize applies.
        int want = r.BufferSize == 0xBABE ? r.MaximumBufferSize : r.BufferSize;
        // The size is capped by remaining output space less 256 bytes, then held between 16 and
        // 65,520; if only 200 bytes remain the negative result is raised to 16.
        want = Math.Clamp(Math.Min(want, MaxOutput - w.Length - 256), 16, ushort.MaxValue - 15);
        bool done;
        ushort stepDone = 0, stepTotal = 0;
        FxStream src;
        if (obj is SyncDownloadObject sync)
        {
            // The download is started on the first buffer request.
            if (sync.Stream is null) await StartDownloadAsync(sync, ct);
            src = sync.Stream!;
            // Each dequeued change counts as one progress step; production stops once enough bytes
            // are buffered or the queue is empty.
            while (src.Available < want && sync.Pending.Count > 0)
            {
                await ProduceMessageChangeAsync(sync, sync.Pending.Dequeue(), ct);
                sync.DoneSteps++;
            }
            // The tail runs once, only after every queued change has been produced.
            if (sync.Pending.Count == 0 && !sync.TailWritten)
            {
                sync.Tail?.Invoke(src);
                sync.TailWritten = true;
            }
            done = sync.Pending.Count == 0 && sync.TailWritten;
            // Progress counters saturate at 65,535 to fit the 16-bit fields.
            stepTotal = (ushort)Math.Min(sync.TotalSteps, ushort.MaxValue);
            stepDone = (ushort)Math.Min(sync.DoneSteps, ushort.MaxValue);
        }
        else if (obj is FastTransferObject ft)
        {
            src = ft.Stream;
            // A plain fast-transfer stream has nothing left to produce, so only its remaining
            // bytes decide completion.
            done = true;
        }
        else throw new RopException(2147746050u);
        var chunk = src.Take(want);
        // Partial is reported while bytes remain, and the client keeps calling.
        var last = done && src.Available == 0;
        Note($"{chunk.Length} B{(last ? " done" : " partial")} step {stepDone}/{stepTotal}");
        WriteHeader(w, r);
        w.WriteUInt16(last ? (ushort)3 : (ushort)1);   // TransferStatus: Done / Partial
        w.WriteUInt16(stepDone);
        w.WriteUInt16(stepTotal);
        w.WriteByte(0);                                 // Reserved
        w.WriteUInt16((ushort)chunk.Length);
        w.WriteBytes(chunk);
    }

    private static void WriteState(FxStream s, IdSet given, IdSet seen, IdSet seenFai, IdSet? read)
    {
        // IdsetGiven and CnsetSeen are always written between the begin and end markers; the FAI
        // and read sets only when non-null.
        s.Marker(0x403A0003 /*IncrSyncStateBegin*/);
        s.Raw(0x40170003 /*IdsetGiven*/, given.Serialize(true, null));
        s.Raw(0x67960102 /*CnsetSeen*/, seen.Serialize(true, null));
        if (seenFai is not null) s.Raw(0x67DA0102 /*CnsetSeenFAI*/, seenFai.Serialize(true, null));
        if (read is not null) s.Raw(0x67D20102 /*CnsetRead*/, read.Serialize(true, null));
        s.Marker(0x403B0003 /*IncrSyncStateEnd*/);
    }

    /// <summary>Ranges of <paramref name="given"/> of replica <paramref name="repl"/> whose GLOBCN is not currently present,
    /// capped at a safety bound so a gigantic given-set cannot allocate without limit.</summary>
    private static IdSet Deleted(IdSet given, Guid repl, HashSet<long> current)
    {
        var del = new IdSet();
        // n counts values examined across all ranges, not deletions, so once MaxDeletedEnumeration
        // is reached later values are never reported; given 1–5 with current {2,4} yields 1, 3, 5.
        var n = 0;
        foreach (var g in given.RangesOf(repl))
            for (var v = g.Low; v <= g.High && n < MaxDeletedEnumeration; v++, n++)
                if (!current.Contains(v)) del.Add(repl, v);
        return del;
    }
}
