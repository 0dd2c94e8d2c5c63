/*
 * Restores a trashed item into its file space after checking that the space exists and the caller
 * may use its trash. It rebuilds any missing parent folders from the recorded original path, picks
 * a free name, then clears the trash marks on every node sharing the trash id. All writes happen
 * under the space lock and share one sequence number and timestamp.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService
{
    public async Task<FileNode> RestoreFromTrashAsync(FileRequestContext ctx, Guid spaceId, Guid trashId, CancellationToken ct = default)
    {
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        await RequireTrashAccessAsync(ctx.Actor, space, ct).ConfigureAwait(false);
        var trashed = await _store.GetNodeAsync(trashId, ct).ConfigureAwait(false);
        // Only a trash root passes, since its TrashId equals its own Id; a missing node or one
        // from another space also fails.
        if (trashed?.SpaceId != spaceId || trashed.TrashId != trashed.Id)
            throw new FileStorageException(FileErrorCode.NotFound, "Der Eintrag wurde im Papierkorb nicht gefunden.");
        // With no recorded path, the item returns to the space root under its own name.
        var originalPath = trashed.TrashOriginalPath ?? "/" + trashed.Name;
        var parts = FilePaths.Split(originalPath);
        // For "/a/b/c.txt" the parents are a and b; Max keeps an empty split from going negative.
        var parentParts = parts.Take(Math.Max(0, parts.Count - 1)).ToList();

        using var _ = await LockSpacesAsync(ct, spaceId).ConfigureAwait(false);
        var seq = await NextSeqAsync(space, ct).ConfigureAwait(false);
        var at = DateTimeOffset.UtcNow;
        // Nodes at the space root use the space id as their parent id.
        var parentId = spaceId;

        foreach (var part in parentParts)
        {
            var child = await _store.GetChildAsync(parentId, FileMetadataSqlStore.FileNameKey(part), ct).ConfigureAwait(false);
            if (child is null)
            {
                child = new FileNode
                {
                    Id = Guid.CreateVersion7(),
                    SpaceId = spaceId,
                    ParentId = parentId,
                    Name = part,
                    IsFolder = true,
                    ContentType = "httpd/unix-directory",
                    CreatedAtUtc = at,
                    ModifiedAtUtc = at,
                    CreatedBy = ctx.Actor.Id,
                    ModifiedBy = ctx.Actor.Id,
                    CreatedSeq = seq,
                    ChangeSeq = seq
                };
                await _store.InsertNodeAsync(child, ct).ConfigureAwait(false);
            }
            else if (!child.IsFolder)
            {
                // A file in the way sends the restore to the space root; folders created before
                // this point remain.
                parentId = spaceId;
                parentParts.Clear();
                break;
            }
            parentId = child.Id;
        }

        var name = trashed.Name;
        // The plain name is tried first, then numbered names from 2 upward, until i passes
        // MaxLocksPerPrincipal.
        for (var i = 2; await _store.GetChildAsync(parentId, FileMetadataSqlStore.FileNameKey(name), ct).ConfigureAwait(false) is not null; i++)
        {
            name = FilePaths.NumberedName(trashed.Name, i);
            if (i > MaxLocksPerPrincipal)
                throw new FileStorageException(FileErrorCode.AlreadyExists, "Kein freier Name zum Wiederherstellen gefunden.");
        }

        foreach (var node in await _store.ListByTrashIdAsync(trashId, ct).ConfigureAwait(false))
        {
            // Descendants keep their parents; only the root below gets the new parent and name.
            var restored = node with { DeletedAtUtc = null, TrashId = null, TrashOriginalPath = null, ChangeSeq = seq };
            if (node.Id == trashed.Id)
                restored = restored with { ParentId = parentId, Name = name };
            await _store.UpdateNodeAsync(restored, ct).ConfigureAwait(false);
        }

        await TouchFolderAsync(parentId, spaceId, seq, ct).ConfigureAwait(false);
        var restoredNode = await _store.GetNodeAsync(trashed.Id, ct).ConfigureAwait(false);
        // Path is rebuilt from the parent segments actually used and the final name.
        return restoredNode! with { Path = FilePaths.Combine(FilePaths.Join(parentParts), name) };
    }
}
