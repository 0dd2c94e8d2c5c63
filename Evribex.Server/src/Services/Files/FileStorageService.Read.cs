/*
 * Provides read access to file nodes: looking one up by id for an actor, opening the content of a
 * file or of one of its kept versions after a rights check, and reporting a space's quota usage.
 * Files on a mounted external drive are read through the mount and checked with the space's team
 * rights. All other files are re-read from the store and checked against the rights of their
 * ancestor chain.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService
{
    /// <summary>A node by id, for an actor with read rights on it; missing and unreadable look the same.</summary>
    public async Task<FileNode> GetNodeByIdAsync(Principal actor, Guid nodeId, CancellationToken ct = default)
        => await GetNodeForActorAsync(actor, nodeId, ct).ConfigureAwait(false)
           ?? throw new FileStorageException(FileErrorCode.NotFound, "Das Element wurde nicht gefunden.");

    /// <summary>The content of a file, or of one of its kept versions, for an actor with read rights.</summary>
    public async Task<Stream> OpenReadAsync(Principal actor, FileNode node, Guid? versionId = null, CancellationToken ct = default)
    {
        if (node.IsFolder)
            throw new FileStorageException(FileErrorCode.BadRequest, "Ein Ordner hat keinen Inhalt.");
        // Eingebundenes externes Laufwerk: Inhalt über die Einbindung, mit den Rechten der Bereichsmitglieder.
        if (_externalMounts is not null && _externalMounts.TryGetMount(node.SpaceId, out var extMount))
        {
            // For mounted spaces only the space-wide team rights count; no per-folder chain is
            // consulted.
            var kSpace = await _store.GetSpaceAsync(node.SpaceId, ct).ConfigureAwait(false)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
            Require(await TeamRightsAsync(actor, kSpace, ct).ConfigureAwait(false), FileRights.Read, "Kein Lesezugriff auf diese Datei.");
            return await _externalMounts.OpenReadAsync(extMount, actor, node.Path, ct).ConfigureAwait(false);
        }
        var space = await _store.GetSpaceAsync(node.SpaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        // The node is read again instead of trusting the caller's copy, so a file deleted since
        // the caller fetched it is reported as not found.
        var current = await _store.GetNodeAsync(node.Id, ct).ConfigureAwait(false);
        if (current is null || current.DeletedAtUtc is not null)
            throw new FileStorageException(FileErrorCode.NotFound, "Die Datei wurde nicht gefunden.");
        var chain = await ChainOfAsync(current, ct).ConfigureAwait(false);
        var rights = await RightsForChainAsync(actor, space, chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Read, "Kein Lesezugriff auf diese Datei.");

        var sha = current.BlobSha256;
        // A version id must belong to this file's own version list; an id from another file is
        // reported as not found.
        if (versionId is { } vid)
        {
            var version = (await _store.ListVersionsAsync(current.Id, ct).ConfigureAwait(false)).FirstOrDefault(v => v.Id == vid)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Die Version wurde nicht gefunden.");
            sha = version.BlobSha256;
        }
        // A file with no blob hash has no stored content and is served as an empty, read-only
        // stream.
        if (string.IsNullOrEmpty(sha))
            return new MemoryStream(Array.Empty<byte>(), writable: false);
        return await _blobs.OpenReadAsync(sha, ct).ConfigureAwait(false);
    }

    /// <summary>What the space uses against its quota.</summary>
    public async Task<FileUsage> GetUsageAsync(Guid spaceId, CancellationToken ct = default)
    {
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        var usage = await _store.GetUsageAsync(spaceId, ct).ConfigureAwait(false);
        // Used space adds files, trash, versions and properties; e.g. 600 + 100 + 200 + 100 = 1000
        // bytes used with 500 free gives a total of 1500.
        var used = usage.FilesBytes + usage.TrashBytes + usage.VersionsBytes + usage.PropsBytes;
        var free = await FreeBytesAsync(space, ct).ConfigureAwait(false);
        return new FileUsage(used, used + free, usage.FilesBytes, usage.VersionsBytes, usage.TrashBytes, usage.FileCount);
    }
}
