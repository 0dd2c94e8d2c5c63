/*
 * Handles writes and copy or move operations where a mounted external drive is involved.
 * PutExternalAsync checks the space, the file name, the policy, team rights and ETag
 * preconditions. It then spools the request body to a temporary file under the size limit,
 * optionally scans it, and hands only that spooled copy to the mount. TransferWithExternalAsync
 * validates both paths and clears or rejects an existing target. It then calls CopyItemAsync,
 * which recreates folders and streams each file from the source side into the general PutAsync, so
 * the target side applies its own checks. A move deletes the source only after the whole copy has
 * returned.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Files;

// Schreiben auf eingebundene externe Laufwerke und Übertragungen, an denen eines beteiligt ist.
public sealed partial class FileStorageService
{
    /// <summary>
    /// Writes a file to a mounted drive: team rights, the space's policy (enabled, name, upload
    /// size, malware scan) and the ETag preconditions apply as for the server's own spaces; the
    /// drive's own space counts against no quota here.
    /// </summary>
    private async Task<(FileNode Node, bool Created)> PutExternalAsync(FileRequestContext ctx, ExternalStorageMount mount,
        string path, Stream content, FilePutOptions options, CancellationToken ct)
    {
        var space = await _store.GetSpaceAsync(mount.SpaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        var segs = FilePaths.Split(path);
        // An empty segment list is the drive root, which cannot be written; for any other path
        // segs[^1] is the file name used by the checks below.
        if (segs.Count == 0)
            throw new FileStorageException(FileErrorCode.Conflict, "Der Stammordner kann nicht überschrieben werden.");
        var policy = await PolicyForAsync(space, ctx.Actor, ct).ConfigureAwait(false);
        EnsureEnabled(policy);
        EnsureAllowedName(policy, segs[^1]);
        var rights = await TeamRightsAsync(ctx.Actor, space, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Schreibzugriff auf diesen Ordner.");

        // The drive is only asked for the existing item when a precondition needs it, so plain
        // writes skip that lookup.
        if (options.IfMatch is not null || options.IfNoneMatchAny)
        {
            var existing = await _externalMounts!.GetNodeAsync(mount, ctx.Actor, path, ct).ConfigureAwait(false);
            if (existing is null && options.IfMatch is not null)
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei existiert nicht (If-Match).");
            if (existing is not null && options.IfNoneMatchAny)
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei existiert bereits.");
            // If-Match "*" passes for any existing file; any other If-Match value must match the
            // current ETag.
            if (existing is not null && options.IfMatch is not null && options.IfMatch != "*" && !EtagMatches(options.IfMatch, existing.ETag))
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Die Datei wurde zwischenzeitlich geändert (ETag).");
        }
        // A declared length is rejected before any byte is read; e.g. a MaxUploadBytes of
        // 104857600 is reported as 104857600 / 1048576 = 100 MB.
        if (options.DeclaredLength is { } dl && dl > policy.MaxUploadBytes)
            throw new FileStorageException(FileErrorCode.TooLarge,
                $"Die Datei überschreitet die maximale Uploadgröße von {policy.MaxUploadBytes / 1048576} MB.");

        // The upload is spooled first, so the size limit and the malware scan hold before the
        // drive sees a byte.
        var limit = policy.MaxUploadBytes > 0 ? policy.MaxUploadBytes : long.MaxValue;
        // The GUID name gives every upload its own temporary file, and FileMode.CreateNew fails
        // rather than reuse a file that already exists.
        var tmp = Path.Combine(Path.GetTempPath(), $"evribex-upload-{Guid.NewGuid():N}.tmp");
        try
        {
            long size = 0;
            await using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await content.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    size += n;
                    // Counting while copying also catches bodies that send more than they declared
                    // or declare nothing; the throw leaves the partial file to the finally block.
                    if (size > limit)
                        throw new FileStorageException(FileErrorCode.TooLarge, "Die Datei ist größer als erlaubt.");
                    await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
            }
            // Scanning loads the whole spooled file into memory, so only files up to MaxScanBytes
            // are scanned, and only while the guard's current snapshot has ClamAV enabled; in any
            // other case the upload continues unscanned.
            if (policy.ScanWithClamAv && size <= MaxScanBytes && _spamGuard.GetSnapshot() is { ClamAvEnabled: true } av)
            {
                var bytes = await File.ReadAllBytesAsync(tmp, ct).ConfigureAwait(false);
                var (infected, virus) = await _clam.ScanBytesAsync(bytes, av.ClamAvHost, av.ClamAvPort, ct).ConfigureAwait(false);
                if (infected)
                    throw new FileStorageException(FileErrorCode.Malware, $"{segs[^1]}: Schadcode erkannt ({virus}).");
            }
            // This stream is declared inside the try block, so it is disposed before the finally
            // block deletes the file it reads.
            await using var read = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            return await _externalMounts!.PutAsync(mount, ctx.Actor, path, read, DetectContentType(segs[^1], options.ContentType), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Cleanup is best effort: an IOException leaves the temporary file behind instead of
            // replacing the method's result or exception.
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Copy or move where either side is a mounted drive: the item is read through the source
    /// side and written through the target side (each with its own rights and policy), folders
    /// item by item; a move removes the source afterwards.
    /// </summary>
    private async Task<(FileNode Node, bool Created)> TransferWithExternalAsync(FileRequestContext ctx, Guid spaceId, string path,
        Guid targetSpaceId, string targetPath, bool isMove, bool overwrite, bool recursive, CancellationToken ct)
    {
        var source = FilePaths.Canonical(path);
        var target = FilePaths.Canonical(targetPath);
        if (FilePaths.Split(source).Count == 0)
            throw new FileStorageException(FileErrorCode.BadRequest, "Der Stammordner kann nicht übertragen werden.");
        if (FilePaths.Split(target).Count == 0)
            throw new FileStorageException(FileErrorCode.Conflict, "Der Stammordner kann nicht überschrieben werden.");
        // The target can lie inside the source only within one space; e.g. moving /a to /a/b would
        // copy a folder into its own subtree. Across spaces, equal paths are unrelated.
        if (spaceId == targetSpaceId && FilePaths.IsSameOrBelow(FilePaths.Key(target), FilePaths.Key(source)))
            throw new FileStorageException(FileErrorCode.Conflict, "Ein Element kann nicht in sich selbst übertragen werden.");

        var node = await GetNodeAsync(ctx.Actor, spaceId, source, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Das Element wurde nicht gefunden.");
        if (isMove)
        {
            // A move removes the source, so it needs Delete rights there as well as the read and
            // write rights checked while copying.
            var sourceRights = await GetRightsAsync(ctx.Actor, spaceId, source, ct).ConfigureAwait(false);
            Require(sourceRights, FileRights.Delete, "Keine Berechtigung, dieses Element zu verschieben.");
        }

        var existing = await GetNodeAsync(ctx.Actor, targetSpaceId, target, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            if (!overwrite)
                throw new FileStorageException(FileErrorCode.PreconditionFailed, "Am Ziel existiert bereits ein Element.");
            // With overwrite the old target is removed before the copy starts; without it the call
            // fails before anything has changed.
            await DeleteAsync(ctx, targetSpaceId, target, ct).ConfigureAwait(false);
        }

        // The source is deleted only after the whole copy has returned, so a failed copy leaves
        // the source in place.
        await CopyItemAsync(ctx, node, spaceId, source, targetSpaceId, target, recursive, ct).ConfigureAwait(false);
        if (isMove)
            await DeleteAsync(ctx, spaceId, source, ct).ConfigureAwait(false);

        // The target is read again so the caller gets the node as the target side stored it;
        // Created is true only when no item was there before.
        var placed = await GetNodeAsync(ctx.Actor, targetSpaceId, target, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Das übertragene Element wurde nicht gefunden.");
        return (placed, existing is null);
    }

    private async Task CopyItemAsync(FileRequestContext ctx, FileNode node, Guid spaceId, string path,
        Guid targetSpaceId, string targetPath, bool recursive, CancellationToken ct)
    {
        if (node.IsFolder)
        {
            // A folder is always recreated at the target; without recursive only that empty folder
            // is copied.
            await CreateFolderAsync(ctx, targetSpaceId, targetPath, ct).ConfigureAwait(false);
            if (!recursive) return;
            foreach (var child in await ListChildrenAsync(ctx.Actor, spaceId, path, ct).ConfigureAwait(false))
                await CopyItemAsync(ctx, child, spaceId, FilePaths.Combine(path, child.Name),
                    targetSpaceId, FilePaths.Combine(targetPath, child.Name), recursive: true, ct).ConfigureAwait(false);
            return;
        }
        // A mounted source space is read through its mount; any other source goes through
        // OpenReadAsync, which checks read rights in the server's own space.
        await using var content = _externalMounts is not null && _externalMounts.TryGetMount(spaceId, out var mount)
            ? await _externalMounts.OpenReadAsync(mount, ctx.Actor, path, ct).ConfigureAwait(false)
            : await OpenReadAsync(ctx.Actor, node, null, ct).ConfigureAwait(false);
        // Content type, size and modification time are passed along, so the target keeps the
        // source's metadata and can reject an oversized file through DeclaredLength before
        // reading.
        await PutAsync(ctx, targetSpaceId, targetPath, content,
            new FilePutOptions(node.ContentType, DeclaredLength: node.Size, ModifiedAtUtc: node.ModifiedAtUtc), ct).ConfigureAwait(false);
    }
}
