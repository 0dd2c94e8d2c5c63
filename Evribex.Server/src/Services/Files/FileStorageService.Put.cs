/*
 * Writes file content into a space, either through an external mount or into the blob store plus
 * the metadata store. The path is resolved and checked in a fixed order: root, policy and name,
 * parent, write rights, ETag preconditions, locks, then size and quota. Only then is the blob
 * written. A space lock is then taken while the target is re-read and the node is inserted or
 * updated with a new change sequence. Replacing content either saves the old content as a version
 * or releases its blob.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService : BackgroundService, IFileStorageService
{
    public async Task<(FileNode Node, bool Created)> PutAsync(
        FileRequestContext ctx, Guid spaceId, string path, Stream content,
        FilePutOptions? options = null, CancellationToken ct = default)
    {
        options ??= new FilePutOptions();

        // Externer Mount? -> auf den externen Pfad schreiben
        if (_externalMounts is not null && _externalMounts.TryGetMount(spaceId, out var ext))
            return await PutExternalAsync(ctx, ext, path, content, options, ct).ConfigureAwait(false);

        // Resolution happens outside the change lock, so its node is only a snapshot; the
        // authoritative re-read comes later.
        var resolved = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        if (resolved.IsRoot)
            throw new FileStorageException(FileErrorCode.Conflict, "Der Stammordner kann nicht überschrieben werden.");

        var policy = await PolicyForAsync(resolved.Space, ctx.Actor, ct).ConfigureAwait(false);
        EnsureEnabled(policy);
        EnsureAllowedName(policy, resolved.Name);

        if (!resolved.ParentExists)
            throw new FileStorageException(FileErrorCode.Conflict, "Der übergeordnete Ordner existiert nicht.");
        // A file cannot replace a folder; this is checked again after locking because the snapshot
        // may be stale.
        if (resolved.Node is not null && resolved.Node.IsFolder)
            throw new FileStorageException(FileErrorCode.Conflict, "An dieser Stelle existiert bereits ein Ordner.");

        var rights = await RightsForChainAsync(ctx.Actor, resolved.Space, resolved.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Schreibzugriff auf diesen Ordner.");

        // Preconditions
        if (resolved.Node is null && options.IfMatch is not null)
            throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei existiert nicht (If-Match).");
        if (resolved.Node is not null)
        {
            // If-None-Match "*" means create only, so any existing node fails it. If-Match "*"
            // passes for any existing file, while a concrete ETag must match the current one.
            if (options.IfNoneMatchAny)
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei existiert bereits.");
            if (options.IfMatch is not null && options.IfMatch != "*"
                && !EtagMatches(options.IfMatch, resolved.Node.ETag))
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei wurde zwischenzeitlich geändert (ETag).");
        }

        // Sperre prüfen (bei neuer Datei wird dies mitgeteilt)
        await EnsureUnlockedAsync(ctx, resolved.Space.Id, resolved.Path,
            write: true, depth: false, ct).ConfigureAwait(false);

        // Größen- und Quotenprüfung (bekannte Länge vorab; der geschriebene Stream ist ebenfalls begrenzt)
        if (options.DeclaredLength is { } dl && dl > policy.MaxUploadBytes)
            throw new FileStorageException(FileErrorCode.TooLarge,
                $"Die Datei überschreitet die maximale Uploadgröße von {policy.MaxUploadBytes / 1048576} MB.");
        // Only a brand new file consumes a node slot; overwriting reuses the existing node.
        if (resolved.Node is null)
            await EnsureNodeRoomAsync(resolved.Space.Id, 1, ct).ConfigureAwait(false);

        // long.MaxValue marks a space without a limit, so it is not increased, which also avoids
        // overflow. Example: 10 MB free, old file 4 MB, VersionsKept 0, no legal hold: 14 MB is
        // available for the upload.
        long free = await FreeBytesAsync(resolved.Space, ct).ConfigureAwait(false);
        // Ohne Versionierung wird der alte Blob freigegeben -> sein Platz gilt als frei
        if (resolved.Node is not null && policy.VersionsKept == 0 && !policy.LegalHold
            && free != long.MaxValue)
            free += resolved.Node.Size;
        // The declared length allows an early rejection; an undeclared length is enforced while
        // streaming, since WriteBlobAsync receives both the upload limit and the free space.
        if (options.DeclaredLength is { } dl2 && dl2 > free)
            throw QuotaError();

        // Inhalt als Blob schreiben (liefert Hash und Größe)
        var (blobSha, blobSize) = await WriteBlobAsync(content, policy.MaxUploadBytes, free, policy,
            resolved.Space, resolved.Name, ct).ConfigureAwait(false);

        string? contentType = DetectContentType(resolved.Name, options.ContentType);
        var now = DateTimeOffset.UtcNow;

        // Änderungsstrom und Datenbank-Schreibvorgang werden zusammen gesichert
        using var changeLock = await LockSpacesAsync(ct, resolved.Space.Id).ConfigureAwait(false);
        // The child is fetched again under the space lock, because another writer may have
        // created, replaced or turned the name into a folder since ResolveAsync.
        var existing = await _store.GetChildAsync(resolved.ParentId,
            FileMetadataSqlStore.FileNameKey(resolved.Name), ct).ConfigureAwait(false);

        // The sequence is drawn inside the lock, so change numbers follow the order in which
        // writes commit.
        long changeSeq = await NextSeqAsync(resolved.Space, ct).ConfigureAwait(false);

        if (existing is null)
        {
            var created = new FileNode
            {
                Id = Guid.CreateVersion7(),
                SpaceId = resolved.Space.Id,
                ParentId = resolved.ParentId,
                Name = resolved.Name,
                IsFolder = false,
                Size = blobSize,
                BlobSha256 = blobSha,
                ContentType = contentType,
                CreatedAtUtc = now,
                ModifiedAtUtc = options.ModifiedAtUtc ?? now,
                CreatedBy = ctx.Actor.Id,
                ModifiedBy = ctx.Actor.Id,
                CreatedSeq = changeSeq,
                ChangeSeq = changeSeq
            };
            await _store.InsertNodeAsync(created, ct).ConfigureAwait(false);
            // The parent folder receives the same change sequence, so the new child shows up as a
            // change of the folder.
            await TouchFolderAsync(resolved.ParentId, resolved.Space.Id, changeSeq, ct).ConfigureAwait(false);
            // The stored node carries no path; the resolved path is set only on the returned copy.
            return (created with { Path = resolved.Path }, true);
        }

        if (existing.IsFolder)
            throw new FileStorageException(FileErrorCode.Conflict, "An dieser Stelle existiert bereits ein Ordner.");

        // Vorgängerversion bewahren oder den Vorgänger-Blob freigeben
        string? oldBlob = existing.BlobSha256;
        // A version is kept only when there was real content that differs from the new content and
        // the policy keeps versions or holds them legally. Example: VersionsKept 3, old hash A,
        // new hash B, so A is saved as a version. If the new hash is also A, nothing is saved.
        bool keepOld = !string.IsNullOrEmpty(oldBlob) && existing.Size > 0
            && (policy.VersionsKept > 0 || policy.LegalHold)
            && oldBlob != blobSha;
        if (keepOld)
            await AddVersionAsync(existing, ctx.Actor.Id, policy, ct).ConfigureAwait(false);

        var updated = existing with
        {
            Size = blobSize,
            BlobSha256 = blobSha,
            ContentType = contentType,
            ModifiedAtUtc = options.ModifiedAtUtc ?? now,
            ModifiedBy = ctx.Actor.Id,
            ChangeSeq = changeSeq
        };
        await _store.UpdateNodeAsync(updated, ct).ConfigureAwait(false);
        // When the hashes match, the updated node still references the same blob, so it must not
        // be released.
        if (!keepOld && oldBlob != blobSha)
            await ReleaseBlobAsync(oldBlob, ct).ConfigureAwait(false);
        return (updated with { Path = resolved.Path }, false);
    }
}
