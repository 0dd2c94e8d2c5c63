using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

// Verwaltung der Teamordner: Kontingent, Umbenennen, Löschen.
public sealed partial class FileStorageService
{
    /// <summary>The quota a space works against: its own, or the policy's default when it has none.</summary>
    public async Task<long> GetQuotaBytesAsync(FileSpace space, CancellationToken ct = default)
    {
        if (space.QuotaBytes > 0) return space.QuotaBytes;
        var owner = space.OwnerPrincipalId is { } id ? await _mail.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) : null;
        return _policy.GetEffective(owner?.Name ?? string.Empty).QuotaBytes;
    }

    /// <summary>Renames a team folder and/or sets its quota; a null argument keeps the current value.</summary>
    public async Task<FileSpace> UpdateTeamSpaceAsync(FileSpace space, string? name, long? quotaBytes, CancellationToken ct = default)
    {
        var n = name is null ? space.Name : FilePaths.ValidateName(name);
        if (n.Contains('@'))
            throw new FileStorageException(FileErrorCode.BadRequest, "Teamordner-Namen dürfen kein @ enthalten.");
        var quota = quotaBytes is { } q ? Math.Max(0, q) : space.QuotaBytes;
        if (!await _store.UpdateSpaceAsync(space.Id, n, FileMetadataSqlStore.FileNameKey(n), quota, ct).ConfigureAwait(false))
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Teamordner mit diesem Namen existiert bereits.");
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Files",
            $"Team folder '{n}' updated.", space.TenantId));
        return space with { Name = n, QuotaBytes = quota };
    }

    /// <summary>
    /// Deletes a team folder. A folder with content (or trash) is only deleted with force; then
    /// every file, version and trash entry goes with it, unless the retention lock still holds one.
    /// </summary>
    public async Task DeleteTeamSpaceAsync(FileSpace space, bool force, CancellationToken ct = default)
    {
        var live = await _store.ListLiveNodesAsync(space.Id, int.MaxValue, ct).ConfigureAwait(false);
        var trash = await _store.ListTrashEntriesAsync(space.Id, ct).ConfigureAwait(false);
        if (!force && (live.Count > 0 || trash.Count > 0))
            throw new FileStorageException(FileErrorCode.Conflict, "Der Teamordner ist nicht leer.");

        var nodes = new List<FileNode>(live);
        foreach (var entry in trash)
            nodes.AddRange(await _store.ListByTrashIdAsync(entry.Id, ct).ConfigureAwait(false));
        var guard = await GetDeletionGuardAsync(space, ct).ConfigureAwait(false);
        if (guard.LegalHold && nodes.Any(n => !n.IsFolder))
            throw new FileStorageException(FileErrorCode.LegalHold, "Für diesen Teamordner gilt eine Aufbewahrungspflicht (Legal Hold).");
        if (guard.LockMode != BlobLockMode.None && guard.RetentionDays > 0 &&
            nodes.Any(n => !n.IsFolder && n.CreatedAtUtc.AddDays(guard.RetentionDays) > DateTimeOffset.UtcNow))
            throw new FileStorageException(FileErrorCode.LegalHold,
                "Die Aufbewahrungsfrist (Retention) von Dateien dieses Teamordners läuft noch; Löschen ist gesperrt.");

        var blobs = new HashSet<string>(StringComparer.Ordinal);
        using (await LockSpacesAsync(ct, space.Id).ConfigureAwait(false))
        {
            foreach (var n in nodes)
            {
                if (n.BlobSha256 is { } sha) blobs.Add(sha);
                foreach (var v in await _store.ListVersionsAsync(n.Id, ct).ConfigureAwait(false))
                    blobs.Add(v.BlobSha256);
            }
            await _store.DeleteSpaceAsync(space.Id, ct).ConfigureAwait(false);
        }
        // Blobs are released only once no row refers to them any more.
        foreach (var sha in blobs)
            await ReleaseBlobAsync(sha, ct).ConfigureAwait(false);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Files",
            $"Team folder '{space.Name}' deleted.", space.TenantId));
    }
}
