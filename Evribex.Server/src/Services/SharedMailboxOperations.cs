/*
 * Moves messages between mailboxes of different owners and retires folder subtrees.
 * MoveAcrossOwnersAsync copies a message's stored blob into the target owner's mailbox through the
 * delivery pipeline and then removes the source copy. CanRetireSubtreeAsync checks a non-owner's
 * permissions over a subtree. RetireFolderAsync then retires that subtree, either into Trash or by
 * expunging, while lifting protected or kept folders out of it. Retired folders get a "__deleted_"
 * name, and both subtree walks skip folders with that name.
 */
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Notes;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

public static class SharedMailboxOperations
{

    public static async Task<MailMessageMeta?> MoveAcrossOwnersAsync(MailMessageMeta source, Mailbox target, IMailStore store, IBlobStore blobs, ISearchEngine search, MailDeliveryPipeline pipeline, IMailEventBus bus, CancellationToken ct)
    {
        // A missing target owner, blob descriptor or blob stream yields null before anything is
        // changed.
        var owner = await store.GetPrincipalByIdAsync(target.PrincipalId, ct).ConfigureAwait(false); var blob = await store.GetBlobDescriptorAsync(source.BlobSha256Hex, ct).ConfigureAwait(false); if (owner is null || blob is null) return null;
        byte[] raw; await using (var s = await blobs.OpenReadAsync(source.BlobSha256Hex, ct).ConfigureAwait(false)) { if (s is null) return null; using var ms = new MemoryStream(); await s.CopyToAsync(ms, ct).ConfigureAwait(false); raw = ms.ToArray(); }
        MimeMessage message;
        using (var msg = new MemoryStream(raw, writable: false))
            message = await MimeMessage.LoadAsync(msg, ct).ConfigureAwait(false);
        // The copy is stored before the source is deleted, so an exception during the copy leaves
        // the source in place. Search engines that throw NotSupportedException simply keep no
        // index entry to remove.
        var copied = await pipeline.StoreAndIndexIntoMailboxAsync(owner, target, message, raw, blob, source.Flags, source.Keywords ?? Array.Empty<string>(), source.RetainUntilUtc, ct).ConfigureAwait(false); await store.SoftDeleteOrExpungeAsync(source.Id, false, ct).ConfigureAwait(false); try { await search.RemoveMessageAsync(source.Id, ct).ConfigureAwait(false); } catch (NotSupportedException) { }
        // The event carries the source's old owner, mailbox, UID and ModSeq, not those of the new
        // copy.
        bus.Publish(new MessageExpungedEvent(source.PrincipalId, source.MailboxId, source.Uid, source.ModSeq)); return copied;
    }

    public static bool IsProtectedSystemOrMirrorMailbox(Mailbox folder) => folder.SpecialUse != SpecialUseFolder.None || AppleImapNotesBridge.IsInternalNotesMirrorMailbox(folder);

    /// <summary>
    /// Owners may always retire their own folders. Anyone else needs Write and Delete on every
    /// folder that would actually be retired. Protected or kept children are neither checked nor
    /// descended into. The breadth-first walk stops adding work once the list reaches 10000
    /// entries.
    /// </summary>
    public static async Task<bool> CanRetireSubtreeAsync(Mailbox folder, Principal actor, IReadOnlyList<Mailbox> allFolders, SharingService sharing, IReadOnlySet<Guid>? keep, CancellationToken ct)
    {
        if (actor.Id == folder.PrincipalId) return true;
        if (sharing is null) return false;
        var doomed = new List<Mailbox>{folder}; var seen = new HashSet<Guid>{folder.Id}; for (int i=0;i<doomed.Count && doomed.Count<10000;i++) { if (!await sharing.HasPermissionAsync(actor,folder.PrincipalId,ShareResourceKind.Mailbox,doomed[i].Id.ToString("D"),SharePermissions.Write|SharePermissions.Delete,ct).ConfigureAwait(false)) return false; foreach (var child in allFolders.Where(f=>f.ParentId==doomed[i].Id && !f.Name.StartsWith("__deleted_",StringComparison.OrdinalIgnoreCase) && seen.Add(f.Id))) if (!IsProtectedSystemOrMirrorMailbox(child) && keep?.Contains(child.Id)!=true) doomed.Add(child); } return true;
    }

    public static async Task RetireFolderAsync(Mailbox folder, IMailStore store, CancellationToken ct, IReadOnlySet<Guid>? keep = null)
    {
        if (IsProtectedSystemOrMirrorMailbox(folder) || keep?.Contains(folder.Id) == true) return;
        var allFolders = await store.ListMailboxesAsync(folder.PrincipalId, ct).ConfigureAwait(false);
        var trash = allFolders.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash);
        var drafts = allFolders.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Drafts);
        // Trash is used unless the folder is Trash itself or already lies inside Trash. In those
        // cases the messages are expunged instead.
        bool toTrash = trash is not null && trash.Id != folder.Id && !IsBelow(allFolders, folder.Id, trash.Id);
        // Protected or kept descendants are re-parented here. For example, with a trash move of
        // Projects (parent Work), a Sent folder under Projects moves to Work. If the retired
        // folder is Drafts or inside it, or messages are being expunged, they go to the root
        // instead.
        var keptParentId = !toTrash || drafts is not null && (folder.Id == drafts.Id || IsBelow(allFolders, folder.Id, drafts.Id)) ? null : folder.ParentId;
        var doomed = new List<Mailbox> { folder };
        var seen = new HashSet<Guid> { folder.Id };
        for (int di = 0; di < doomed.Count && doomed.Count < 10000; di++)
            foreach (var f in allFolders.Where(f => f.ParentId == doomed[di].Id && !f.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase) && seen.Add(f.Id)))
                if (IsProtectedSystemOrMirrorMailbox(f) || keep?.Contains(f.Id) == true) await store.UpsertMailboxAsync(f with { ParentId = keptParentId }, ct).ConfigureAwait(false);
                else doomed.Add(f);
        // Reversing the breadth-first list handles deeper folders before their ancestors.
        foreach (var f in ((IEnumerable<Mailbox>)doomed).Reverse())
        {
            var messages = await store.ListMessagesInMailboxAsync(f.Id, false, ct).ConfigureAwait(false);
            foreach (var m in messages)
                if (toTrash) await store.MoveMessageAsync(m.Id, trash!.Id, ct).ConfigureAwait(false);
                else await store.SoftDeleteOrExpungeAsync(m.Id, false, ct).ConfigureAwait(false);
            // The rename frees the original name and marks the folder so later walks skip it.
            await store.UpsertMailboxAsync(f with { IsSubscribed = false, ParentId = null, Name = $"__deleted_{f.Id:N}" }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Walks up from folderId's parent for at most 64 steps and reports whether ancestorId is
    /// reached. An unknown id ends the walk with false.
    /// </summary>
    private static bool IsBelow(IReadOnlyList<Mailbox> boxes, Guid folderId, Guid ancestorId)
    {
        var byId = boxes.ToDictionary(b => b.Id);
        Guid? cur = byId.TryGetValue(folderId, out var f) ? f.ParentId : null;
        for (int i = 0; cur is { } c && i < 64; i++) { if (c == ancestorId) return true; cur = byId.TryGetValue(c, out var up) ? up.ParentId : null; }
        return false;
    }

    /// <summary>
    /// Reports whether placing folderId under candidateParent would make it its own ancestor. With
    /// A above B above C, moving A under C walks C, B, A and returns true. A null parent, meaning
    /// the root, returns false.
    /// </summary>
    public static bool WouldCreateCycle(IReadOnlyList<Mailbox> boxes, Guid folderId, Guid? candidateParent)
    {
        var by = boxes.ToDictionary(b => b.Id);
        Guid? cur = candidateParent;
        for (int i = 0; cur is { } c && i < 64; i++) { if (c == folderId) return true; cur = by.TryGetValue(c, out var f) ? f.ParentId : null; }
        return false;
    }

}
