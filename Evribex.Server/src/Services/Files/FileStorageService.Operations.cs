/*
 * Implements folder creation, soft deletion into the trash, moving, copying and trash listing for
 * file spaces. Each public operation first hands off to the external mounts when a space id is
 * registered there. Otherwise it resolves the path, checks policy, rights along the folder chain
 * and WebDAV locks, then takes a space lock. Under that lock it changes the metadata store under a
 * fresh per-space change sequence and touches the affected parent folders. Move and copy share
 * PrepareTransferAsync for validation and SubtreeAsync for collecting nodes. Deletion and
 * overwritten targets both go through TrashCoreAsync.
 */
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

// Verzeichnisanlage, Löschen, Verschieben/Kopieren, Papierkorb.
partial class FileStorageService
{
    /// <summary>Legt einen neuen Ordner an. Ein Element mit demselben Namen darf nicht existieren.</summary>
    public async Task<FileNode> CreateFolderAsync(FileRequestContext ctx, Guid spaceId, string path,
                                                   CancellationToken ct = default)
    {
        // Externe Mounts: echter Ordner im Verzeichnis. Kein Limit.
        if (_externalMounts != null && _externalMounts.TryGetMount(spaceId, out var extMount))
        {
            // The mount itself holds the folder, but the metadata space is still needed for policy
            // and team rights; an unknown space id fails with NotFound.
            var extMetaSpace = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            var extSegs = FilePaths.Split(path);
            // No segments means the path names the mount root, which is reported as already
            // existing rather than created.
            if (extSegs.Count == 0)
                throw new FileStorageException(FileErrorCode.AlreadyExists, "Der Stammordner existiert bereits.");
            var extPolicy = await PolicyForAsync(extMetaSpace, ctx.Actor, ct).ConfigureAwait(false);
            EnsureEnabled(extPolicy);
            // Only the last segment, the name of the new folder, is checked against the
            // AppleDouble filter.
            if (extPolicy.FilterAppleDouble && FilePaths.IsAppleDouble(extSegs[^1]))
                throw new FileStorageException(FileErrorCode.BadRequest,
                    "macOS-Metadateien werden laut Server-Einstellung nicht gespeichert.");
            // On external mounts, rights come only from the team rights on the whole space, not
            // from a per-folder chain.
            var extTeamRights = await TeamRightsAsync(ctx.Actor, extMetaSpace, ct).ConfigureAwait(false);
            FileRights extRights = extTeamRights;
            Require(extRights, FileRights.Write, "Kein Schreibzugriff auf diesen Ordner.");
            // The path is rebuilt from the split segments, so the mount receives the joined form
            // rather than the raw request string.
            return await _externalMounts.CreateFolderAsync(extMount, ctx.Actor, FilePaths.Join(extSegs), ct)
                .ConfigureAwait(false);
        }

        // Resolution yields the space, the existing node if any, the parent and the folder chain
        // used for the rights check below.
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        // The root or an existing node gives AlreadyExists, while a missing parent gives Conflict,
        // so callers can tell the two cases apart.
        if (r.IsRoot || r.Node != null)
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Element mit diesem Namen existiert bereits.");
        if (!r.ParentExists)
            throw new FileStorageException(FileErrorCode.Conflict, "Der übergeordnete Ordner existiert nicht.");
        var policy = await PolicyForAsync(r.Space, ctx.Actor, ct).ConfigureAwait(false);
        EnsureEnabled(policy);
        if (policy.FilterAppleDouble && FilePaths.IsAppleDouble(r.Name))
            throw new FileStorageException(FileErrorCode.BadRequest,
                "macOS-Metadateien werden laut Server-Einstellung nicht gespeichert.");
        var rights = await RightsForChainAsync(ctx.Actor, r.Space, r.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Schreibzugriff auf diesen Ordner.");
        // The lock check on the new path uses write: false, the same flag PrepareTransferAsync
        // uses for a target name that may not exist yet.
        await EnsureUnlockedAsync(ctx, r.Space.Id, r.Path, write: false, ct: ct).ConfigureAwait(false);
        // Room for exactly one node is checked before the space lock is taken.
        await EnsureNodeRoomAsync(r.Space.Id, 1, ct).ConfigureAwait(false);

        // The space lock is held until the method returns, because of the using declaration.
        using var locks = await LockSpacesAsync(ct, r.Space.Id).ConfigureAwait(false);
        // Resolution ran before the lock, so the name is checked again under the lock; without
        // this, two concurrent requests could both insert the same name.
        var clash = await _store.GetChildAsync(r.ParentId, FileMetadataSqlStore.FileNameKey(r.Name), ct).ConfigureAwait(false);
        if (clash != null)
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Element mit diesem Namen existiert bereits.");
        // The new node and its parent's touch share one sequence number, so both changes appear
        // under the same change sequence.
        var seq = await NextSeqAsync(r.Space, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var node = new FileNode
        {
            Id = Guid.CreateVersion7(), SpaceId = r.Space.Id, ParentId = r.ParentId, Name = r.Name,
            IsFolder = true, ContentType = "httpd/unix-directory",
            CreatedAtUtc = now, ModifiedAtUtc = now,
            CreatedBy = ctx.Actor.Id, ModifiedBy = ctx.Actor.Id,
            CreatedSeq = seq, ChangeSeq = seq,
        };
        await _store.InsertNodeAsync(node, ct).ConfigureAwait(false);
        await TouchFolderAsync(r.ParentId, r.Space.Id, seq, ct).ConfigureAwait(false);
        // Path is set only on the returned copy; the inserted node carries no Path.
        return node with { Path = r.Path };
    }

    /// <summary>Alle Einträge unterhalb eines Knotens (inklusive des Knotens selbst).</summary>
    private async Task<List<FileNode>> SubtreeAsync(FileNode root, CancellationToken ct)
    {
        // The root always comes first, and a file yields a one-element list.
        var result = new List<FileNode> { root };
        if (!root.IsFolder) return result;
        // The walk is breadth-first, so every folder appears in the list before its children;
        // CopyAsync relies on this order to map parent ids.
        var queue = new Queue<FileNode>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var children = await _store.ListChildrenAsync(current.Id, false, ct).ConfigureAwait(false);
            foreach (var child in children)
            {
                result.Add(child);
                if (child.IsFolder) queue.Enqueue(child);
                // The cap is checked after each added child, so the walk throws QuotaExceeded as
                // soon as the list reaches 500001 entries.
                if (result.Count > 500000)
                    throw new FileStorageException(FileErrorCode.QuotaExceeded, "Der Ordner enthält zu viele Elemente.");
            }
        }
        return result;
    }

    /// <summary>Löscht ein Element in den Papierkorb (weich). Sperren unterhalb werden freigegeben.</summary>
    public async Task DeleteAsync(FileRequestContext ctx, Guid spaceId, string path,
                                   CancellationToken ct = default)
    {
        if (_externalMounts != null && _externalMounts.TryGetMount(spaceId, out var extMount))
        {
            var extMetaSpace = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            // For external mounts, only the team right Delete on the whole space is checked, and
            // the path is passed on unchanged.
            var extR = await TeamRightsAsync(ctx.Actor, extMetaSpace, ct).ConfigureAwait(false);
            Require(extR, FileRights.Delete, "Keine Berechtigung, dieses Element zu löschen.");
            await _externalMounts.DeleteAsync(extMount, ctx.Actor, path, ct).ConfigureAwait(false);
            return;
        }

        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        if (r.IsRoot) throw new FileStorageException(FileErrorCode.BadRequest, "Der Stammordner kann nicht gelöscht werden.");
        if (r.Node == null) throw new FileStorageException(FileErrorCode.NotFound, "Das Element wurde nicht gefunden.");
        // Delete is checked along the parent chain, so the right to remove an element comes from
        // the folders that contain it.
        var rights = await RightsForChainAsync(ctx.Actor, r.Space, r.ParentChain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Delete, "Keine Berechtigung, dieses Element zu löschen.");
        await EnsureUnlockedAsync(ctx, r.Space.Id, r.Path, write: true, ct: ct).ConfigureAwait(false);

        // The space lock covers only the trash marking; lock removal runs after it is released.
        using (await LockSpacesAsync(ct, r.Space.Id).ConfigureAwait(false))
        {
            await TrashCoreAsync(r.Space, r.Node, r.Path, ct).ConfigureAwait(false);
        }
        // Locks on the deleted path and everything below it are dropped so they do not outlive the
        // trashed items.
        await RemoveLocksBelowAsync(r.Space.Id, r.Path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Weiches Löschen: markiert den Teilbaum als gelöscht (TrashId verweist auf den Kopf).
    /// </summary>
    private async Task TrashCoreAsync(FileSpace space, FileNode node, string path, CancellationToken ct)
    {
        // The whole subtree is collected before the sequence number is taken, and the collection
        // can throw QuotaExceeded for very large folders.
        var subtree = await SubtreeAsync(node, ct).ConfigureAwait(false);

        var seq = await NextSeqAsync(space, ct).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in subtree)
        {
            // Every entry gets the same time, the same sequence number and a TrashId pointing to
            // the head node. Only the head records TrashOriginalPath; descendants are tied to it
            // through TrashId.
            await _store.UpdateNodeAsync(entry with
            {
                DeletedAtUtc = now,
                TrashId = node.Id,
                TrashOriginalPath = entry.Id == node.Id ? path : null,
                ChangeSeq = seq,
            }, ct).ConfigureAwait(false);
        }
        // Only the parent of the head is touched, with the same sequence number used for the
        // subtree.
        await TouchFolderAsync(node.ParentId, space.Id, seq, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Hebt alle Sperren unterhalb eines Pfades auf (inklusive des Pfades selbst).
    /// Aufgerufen nach Löschen oder Verschieben.
    /// </summary>
    private async Task RemoveLocksBelowAsync(Guid spaceId, string path, CancellationToken ct)
    {
        var pathKey = FilePaths.Key(path);
        // All locks of the space are listed as of the current time and filtered here by key.
        var locks = await _store.ListLocksAsync(spaceId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        foreach (var l in locks)
        {
            // Keys are compared rather than raw paths, so both sides are in the form produced by
            // FilePaths.Key.
            if (FilePaths.IsSameOrBelow(l.PathKey, pathKey))
                await _store.DeleteLockAsync(l.Token, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Validiert ein Verschieben oder Kopieren: Quelle lesbar, Ziel beschreibbar, Richtlinie erlaubt,
    /// Sperren geprüft. Wirft eine <see cref="FileStorageException"/> mit dem passenden WebDAV-Fehlercode.
    /// </summary>
    private async Task<TransferPlan> PrepareTransferAsync(FileRequestContext ctx, Guid spaceId, string path,
                                                           Guid targetSpaceId, string targetPath,
                                                           bool isMove, bool overwrite, CancellationToken ct)
    {
        // The source must exist and must not be the root; the target must not be the root and
        // needs an existing parent, otherwise Conflict.
        var source = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        if (source.IsRoot)
            throw new FileStorageException(FileErrorCode.BadRequest, "Der Stammordner kann nicht verschoben oder kopiert werden.");
        if (source.Node == null)
            throw new FileStorageException(FileErrorCode.NotFound, "Das Quellelement wurde nicht gefunden.");
        var target = await ResolveAsync(targetSpaceId, targetPath, ct).ConfigureAwait(false);
        if (target.IsRoot)
            throw new FileStorageException(FileErrorCode.BadRequest, "Das Ziel darf nicht der Stammordner sein.");
        if (!target.ParentExists)
            throw new FileStorageException(FileErrorCode.Conflict, "Der Zielordner existiert nicht.");

        // sameNode means the target path resolves to the very node being transferred within the
        // same space.
        var sameSpace = source.Space.Id == target.Space.Id;
        // Ziel identisch mit Quelle: nur als Umbenennung zulässig
        var sameNode = sameSpace && target.Node?.Id == source.Node.Id;
        // A folder may not go into itself or its own subtree. For example, moving /a to /a/b is
        // rejected because the target key lies below the source key. The sameNode case is excluded
        // so it can reach the rename rule below.
        if (sameSpace && !sameNode &&
            source.Node.IsFolder && FilePaths.IsSameOrBelow(target.Key, source.Key))
            throw new FileStorageException(FileErrorCode.BadRequest,
                "Ein Ordner kann nicht in sich selbst verschoben oder kopiert werden.");
        // Transferring a node onto itself is allowed only as a move that changes Name. A copy onto
        // itself is always rejected.
        if (sameNode && (!isMove || target.Name == source.Node.Name))
            throw new FileStorageException(FileErrorCode.BadRequest, "Quelle und Ziel sind identisch.");

        // Keine Pfade in Zugriffsfehlern: sie führen zu URLs mit Klartext-Namen im Log.
        var srcRights = await RightsForChainAsync(ctx.Actor, source.Space, source.Chain, ct).ConfigureAwait(false);
        // A copy needs Read on the source chain. A move also needs Delete on the source's parent
        // chain, like DeleteAsync.
        Require(srcRights, FileRights.Read, "Kein Lesezugriff auf die Quelle.");
        if (isMove)
        {
            var moveR = await RightsForChainAsync(ctx.Actor, source.Space, source.ParentChain, ct).ConfigureAwait(false);
            Require(moveR, FileRights.Delete, "Keine Berechtigung, die Quelle zu verschieben.");
        }
        // Write is checked on the target's parent chain, because the new entry is created inside
        // that folder.
        var dstRights = await RightsForChainAsync(ctx.Actor, target.Space, target.ParentChain, ct).ConfigureAwait(false);
        Require(dstRights, FileRights.Write, "Kein Schreibzugriff auf den Zielordner.");

        var policy = await PolicyForAsync(target.Space, ctx.Actor, ct).ConfigureAwait(false);
        EnsureEnabled(policy);
        EnsureAllowedName(policy, target.Name);
        // An existing, different target needs overwrite set, otherwise PreconditionFailed.
        // Replacing it also needs Delete on the target parent and an unlocked target path.
        if (target.Node != null && !sameNode)
        {
            if (!overwrite)
                throw new FileStorageException(FileErrorCode.PreconditionFailed,
                    "Am Ziel existiert bereits ein Element mit diesem Namen.");
            var overR = await RightsForChainAsync(ctx.Actor, target.Space, target.ParentChain, ct).ConfigureAwait(false);
            Require(overR, FileRights.Delete, "Keine Berechtigung, das Ziel zu überschreiben.");
            await EnsureUnlockedAsync(ctx, target.Space.Id, target.Path, write: true, false, ct: ct).ConfigureAwait(false);
        }
        // Only a move checks the source path with write: true, since the source stays in place on
        // a copy.
        if (isMove)
            await EnsureUnlockedAsync(ctx, source.Space.Id, source.Path, write: true, ct: ct).ConfigureAwait(false);
        // The combined target path is checked even when no node exists there yet, so locks on the
        // new name also apply.
        await EnsureUnlockedAsync(ctx, target.Space.Id, FilePaths.Combine(target.ParentPath, target.Name),
            write: false, ct: ct).ConfigureAwait(false);

        return new TransferPlan(source, target, policy);
    }

    /// <summary>
    /// Verschiebt ein Element.
    /// Rückgabe: (Knoten am neuen Ort, wurde neu angelegt) — für die HTTP-Antwort
    /// 201 Created vs. 204 No Content (RFC 4918).
    /// </summary>
    public async Task<(FileNode Node, bool Created)> MoveAsync(FileRequestContext ctx, Guid spaceId, string path,
                                                                Guid targetSpaceId, string targetPath,
                                                                bool overwrite, CancellationToken ct = default)
    {
        // If either end lies on an external mount, the whole move is delegated, and the checks
        // below are skipped.
        if (_externalMounts != null && (_externalMounts.TryGetMount(spaceId, out _) ||
                                         _externalMounts.TryGetMount(targetSpaceId, out _)))
            return await TransferWithExternalAsync(ctx, spaceId, path, targetSpaceId, targetPath,
                isMove: true, overwrite, recursive: true, ct).ConfigureAwait(false);

        var plan = await PrepareTransferAsync(ctx, spaceId, path, targetSpaceId, targetPath,
            isMove: true, overwrite, ct).ConfigureAwait(false);
        var src = plan.Source;
        var dst = plan.Target;
        var node = src.Node!;
        var crossSpace = src.Space.Id != dst.Space.Id;

        List<FileNode>? subtree = null;
        if (crossSpace)
        {
            // The quota check runs only across spaces; within one space the stored bytes do not
            // change. Only file sizes count toward the incoming total.
            subtree = await SubtreeAsync(node, ct).ConfigureAwait(false);
            var incoming = subtree.Where(n => !n.IsFolder).Sum(n => n.Size);
            if (incoming > await FreeBytesAsync(dst.Space, ct).ConfigureAwait(false)) throw QuotaError();
        }

        bool created;
        FileNode moved;
        // Both spaces are locked for the move; for a move within one space, the same id is passed
        // twice.
        using (await LockSpacesAsync(ct, src.Space.Id, dst.Space.Id).ConfigureAwait(false))
        {
            // Created stays true unless a different node at the target is trashed, which gives the
            // 204 case.
            created = true;
            // Vorhandenen Eintrag am Ziel weich löschen
            if (dst.Node != null && dst.Node.Id != node.Id)
            {
                // dst.Node.Id != node.Id keeps a rename onto the same node from trashing the node
                // being moved.
                await TrashCoreAsync(dst.Space, dst.Node, dst.Path, ct).ConfigureAwait(false);
                created = false;
            }
            // The sequence number comes from the target space, which now owns the node.
            var seq = await NextSeqAsync(dst.Space, ct).ConfigureAwait(false);
            // CreatedSeq is reset only across spaces, so in the new space the node counts as
            // created at this sequence.
            moved = node with
            {
                SpaceId = dst.Space.Id,
                ParentId = dst.ParentId,
                Name = dst.Name,
                ModifiedBy = ctx.Actor.Id,
                ChangeSeq = seq,
                CreatedSeq = crossSpace ? seq : node.CreatedSeq,
            };
            await _store.UpdateNodeAsync(moved, ct).ConfigureAwait(false);

            if (crossSpace)
            {
                // Inhalt in den Zielbereich umhängen, Quelle bleibt per Tombstone auffindbar
                var srcSeq = await NextSeqAsync(src.Space, ct).ConfigureAwait(false);
                // Every descendant is moved into the target space with fresh sequence numbers. The
                // versions of every node, head included, follow it. A tombstone is left in the
                // source space under srcSeq.
                foreach (var n in subtree!)
                {
                    // Der Kopf wurde oben bereits mit neuem Namen gespeichert
                    if (n.Id != node.Id)
                        await _store.UpdateNodeAsync(n with { SpaceId = dst.Space.Id, ChangeSeq = seq, CreatedSeq = seq },
                                                     ct).ConfigureAwait(false);

                    await _store.MoveVersionsAsync(n.Id, dst.Space.Id, ct).ConfigureAwait(false);
                    await _store.InsertTombstoneAsync(src.Space.Id, n.Id, srcSeq, ct).ConfigureAwait(false);
                }
                // The source parent is touched with srcSeq because sequence numbers are per space;
                // within one space the shared seq is used.
                await TouchFolderAsync(node.ParentId, src.Space.Id, srcSeq, ct).ConfigureAwait(false);
            }
            else
            {
                await TouchFolderAsync(node.ParentId, src.Space.Id, seq, ct).ConfigureAwait(false);
            }
            await TouchFolderAsync(dst.ParentId, dst.Space.Id, seq, ct).ConfigureAwait(false);
        }

        // Locks are removed for the source path and below after the space locks are released.
        await RemoveLocksBelowAsync(src.Space.Id, src.Path, ct).ConfigureAwait(false);
        return (moved with { Path = FilePaths.Combine(dst.ParentPath, dst.Name) }, created);
    }

    /// <summary>
    /// Kopiert ein Element mit seinen toten Eigenschaften.
    /// Rückgabe: (Knoten am neuen Ort, wurde neu angelegt) — für die HTTP-Antwort
    /// 201 Created vs. 204 No Content (RFC 4918).
    /// </summary>
    public async Task<(FileNode Node, bool Created)> CopyAsync(FileRequestContext ctx, Guid spaceId, string path,
                                                                Guid targetSpaceId, string targetPath,
                                                                bool overwrite, bool recursive = true,
                                                                CancellationToken ct = default)
    {
        // If either end lies on an external mount, the copy is delegated with the recursive flag
        // passed through.
        if (_externalMounts != null && (_externalMounts.TryGetMount(spaceId, out _) ||
                                         _externalMounts.TryGetMount(targetSpaceId, out _)))
            return await TransferWithExternalAsync(ctx, spaceId, path, targetSpaceId, targetPath,
                isMove: false, overwrite, recursive, ct).ConfigureAwait(false);

        var plan = await PrepareTransferAsync(ctx, spaceId, path, targetSpaceId, targetPath,
            isMove: false, overwrite, ct).ConfigureAwait(false);
        var src = plan.Source;
        var dst = plan.Target;

        // A non-recursive copy takes only the source node, so a folder is copied without its
        // children.
        var subtree = recursive ? await SubtreeAsync(src.Node!, ct).ConfigureAwait(false)
                                : new List<FileNode> { src.Node! };
        // Both the per-copy cap and the room in the target space are checked against the full node
        // count.
        if (subtree.Count > MaxNodesPerCopy)
            throw new FileStorageException(FileErrorCode.QuotaExceeded, $"Eine Kopie darf höchstens {MaxNodesPerCopy} Elemente umfassen.");
        await EnsureNodeRoomAsync(dst.Space.Id, subtree.Count, ct).ConfigureAwait(false);

        // Properties are read once before the lock. They are reused for inserting and counted
        // toward the quota: folders add only their property size, files add their size plus their
        // properties.
        var propsOf = new Dictionary<Guid, List<FileDeadProperty>>();
        long bytes = 0;
        foreach (var n in subtree)
        {
            var props = await _store.ListPropsAsync(n.Id, ct).ConfigureAwait(false);
            if (props.Count > 0) propsOf[n.Id] = props;
            bytes += (n.IsFolder ? 0 : n.Size) + PropsSize(props);
        }
        if (bytes > await FreeBytesAsync(dst.Space, ct).ConfigureAwait(false)) throw QuotaError();

        var created = true;
        FileNode? rootCopy = null;
        // Only the target space is locked, and the subtree was read before the lock was taken.
        using (await LockSpacesAsync(ct, dst.Space.Id).ConfigureAwait(false))
        {
            // Any existing target is trashed here; the node being copied cannot be the target,
            // because PrepareTransferAsync rejects copying onto itself.
            if (dst.Node != null)
            {
                await TrashCoreAsync(dst.Space, dst.Node, dst.Path, ct).ConfigureAwait(false);
                created = false;
            }
            var seq = await NextSeqAsync(dst.Space, ct).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;
            // idMap maps old ids to new ids. Breadth-first order ensures idMap[n.ParentId] is
            // already set for each child, while the head goes under the target parent.
            var idMap = new Dictionary<Guid, Guid>();
            foreach (var n in subtree)
            {
                var newId = Guid.CreateVersion7();
                idMap[n.Id] = newId;
                var isSource = n.Id == src.Node!.Id;
                var copy = n with
                {
                    Id = newId,
                    SpaceId = dst.Space.Id,
                    ParentId = isSource ? dst.ParentId : idMap[n.ParentId],
                    Name = isSource ? dst.Name : n.Name,
                    CreatedAtUtc = now,
                    ModifiedAtUtc = n.IsFolder ? now : n.ModifiedAtUtc,
                    CreatedBy = ctx.Actor.Id,
                    ModifiedBy = ctx.Actor.Id,
                    DeletedAtUtc = null, TrashId = null, TrashOriginalPath = null,
                    CreatedSeq = seq, ChangeSeq = seq,
                };
                await _store.InsertNodeAsync(copy, ct).ConfigureAwait(false);
                foreach (var p in propsOf.GetValueOrDefault(n.Id) ?? [])
                    await _store.SetPropAsync(newId, p, ct).ConfigureAwait(false);
                // The first inserted copy is the head, because SubtreeAsync lists the root first.
                rootCopy ??= copy;
            }
            // Only the target parent is touched; the source space is not changed by a copy.
            await TouchFolderAsync(dst.ParentId, dst.Space.Id, seq, ct).ConfigureAwait(false);
        }
        return (rootCopy! with { Path = FilePaths.Combine(dst.ParentPath, dst.Name) }, created);
    }

    /// <summary>Einträge des Papierkorbs eines Bereichs.</summary>
    public async Task<IReadOnlyList<FileNode>> ListTrashAsync(Principal actor, Guid spaceId,
                                                               CancellationToken ct = default)
    {
        // Externe Mounts haben keinen serverseitigen Papierkorb
        if (_externalMounts != null && _externalMounts.TryGetMount(spaceId, out _))
            return [];
        // An unknown space gives NotFound, and access is checked before any trash entry is read.
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        await RequireTrashAccessAsync(actor, space, ct).ConfigureAwait(false);
        return await _store.ListTrashEntriesAsync(spaceId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Zugriff auf den Papierkorb eines Bereichs: in Team-Bereichen über die Teamrechte,
    /// sonst nur für den Bereichs-Besitzer. Verlangt Schreibrecht.
    /// </summary>
    private async Task RequireTrashAccessAsync(Principal actor, FileSpace space, CancellationToken ct)
    {
        FileRights rights;
        // Outside team spaces only the owner gets All, and everyone else gets None and fails the
        // Write check below. In team spaces the team rights must include Write.
        if (space.Kind != FileSpaceKind.Team)
            rights = space.OwnerPrincipalId == actor.Id ? FileRights.All : FileRights.None;
        else
            rights = await TeamRightsAsync(actor, space, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Zugriff auf den Papierkorb dieses Bereichs.");
    }
}
