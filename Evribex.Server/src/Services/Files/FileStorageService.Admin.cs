/*
 * Administrative file-storage operations: permanently purging trash entries under legal-hold and
 * retention checks, listing and restoring file versions, building WebDAV change sets from sequence
 * numbers, refreshing and releasing WebDAV locks, patching dead properties within count, size and
 * quota limits, and creating team spaces. Mutating paths take the per-space lock from
 * LockSpacesAsync and draw a new change sequence from NextSeqAsync, so GetChangesCoreAsync can
 * report the change to sync clients. During a purge, blob hashes are collected while nodes are
 * deleted under the lock and released only after the lock is gone.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService : BackgroundService, IFileStorageService
{
    // ---------- Papierkorb ----------

    public async Task<int> PurgeTrashAsync(
        FileRequestContext ctx, Guid spaceId, Guid? trashId, CancellationToken ct = default)
    {
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false) ??
                    throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        await RequireTrashAccessAsync(ctx.Actor, space, ct).ConfigureAwait(false);
        // The guard is read once and handed to every entry, so a space-wide legal hold stops the
        // purge before anything is listed or deleted.
        var guard = await GetDeletionGuardAsync(space, ct).ConfigureAwait(false);
        if (guard.LegalHold)
            throw new FileStorageException(FileErrorCode.LegalHold,
                "Für dieses Konto gilt eine Aufbewahrungspflicht (Legal Hold); endgültiges Löschen ist gesperrt.");

        List<FileNode> entries;
        // With a trash id only that one top-level entry is purged; without one, every entry in the
        // space's trash is processed.
        if (trashId is { } id)
            entries = (await _store.ListTrashEntriesAsync(spaceId, ct).ConfigureAwait(false))
                .Where(e => e.Id == id).ToList();
        else
            entries = await _store.ListTrashEntriesAsync(spaceId, ct).ConfigureAwait(false);
        // An empty trash without a trash id is not an error and simply yields 0.
        if (trashId.HasValue && entries.Count == 0)
            throw new FileStorageException(FileErrorCode.NotFound, "Der Eintrag wurde im Papierkorb nicht gefunden.");

        var purged = 0;
        foreach (var entry in entries)
        {
            // In bulk mode an entry still under retention is skipped and not counted, so three
            // entries with one under retention return 2; for a single requested entry the refusal
            // becomes an error instead.
            if (await PurgeEntryCoreAsync(space, entry, guard, ct).ConfigureAwait(false))
                purged++;
            else if (trashId.HasValue)
                throw new FileStorageException(FileErrorCode.LegalHold,
                    "Die Aufbewahrungsfrist (Retention) dieses Elements läuft noch; endgültiges Löschen ist gesperrt.");
        }
        return purged;
    }

    private async Task<bool> PurgeEntryCoreAsync(
        FileSpace space, FileNode entry, DeletionGuard guard, CancellationToken ct)
    {
        // All nodes filed under this entry's id are checked together: if lock mode is set,
        // RetentionDays is 30 and any file was created 10 days ago, the whole entry is refused;
        // folders never block.
        var nodes = await _store.ListByTrashIdAsync(entry.Id, ct).ConfigureAwait(false);
        if (guard.LockMode != BlobLockMode.None && guard.RetentionDays > 0 &&
            nodes.Any(n => !n.IsFolder && n.CreatedAtUtc.AddDays(guard.RetentionDays) > DateTimeOffset.UtcNow))
            return false;

        // Ordinal set so a hash shared by the node and several of its versions is released only
        // once.
        var blobs = new HashSet<string>(StringComparer.Ordinal);
        using (await LockSpacesAsync(ct, space.Id).ConfigureAwait(false))
        {
            // One sequence number is shared by every node hard-deleted for this entry.
            var seq = await NextSeqAsync(space, ct).ConfigureAwait(false);
            foreach (var n in nodes)
            {
                if (n.BlobSha256 is { } sha)
                    blobs.Add(sha);
                var versions = await _store.ListVersionsAsync(n.Id, ct).ConfigureAwait(false);
                foreach (var v in versions)
                    blobs.Add(v.BlobSha256);
                await _store.HardDeleteNodeAsync(n, seq, ct).ConfigureAwait(false);
            }
        }
        // Blobs are released outside the space lock, after all their nodes and versions are gone.
        foreach (var sha in blobs)
            await ReleaseBlobAsync(sha, ct).ConfigureAwait(false);
        return true;
    }

    // ---------- Versionen ----------

    public async Task<IReadOnlyList<FileVersion>> ListVersionsAsync(
        Principal actor, Guid spaceId, string? path, CancellationToken ct = default)
    {
        var node = await GetNodeAsync(actor, spaceId, path, ct).ConfigureAwait(false) ??
                   throw new FileStorageException(FileErrorCode.NotFound, "Die Datei wurde nicht gefunden.");
        // Folders have no versions, so an empty list is returned instead of an error.
        if (node.IsFolder)
            return [];
        return await _store.ListVersionsAsync(node.Id, ct).ConfigureAwait(false);
    }

    public async Task<FileNode> RestoreVersionAsync(
        FileRequestContext ctx, Guid spaceId, string? path, Guid versionId, CancellationToken ct = default)
    {
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        // Folders and the space root cannot be restored.
        if (r.Node is null || r.Node.IsFolder || r.IsRoot)
            throw new FileStorageException(FileErrorCode.NotFound, "Die Datei wurde nicht gefunden.");
        var rights = await RightsForChainAsync(ctx.Actor, r.Space, r.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Schreibzugriff auf diese Datei.");
        await EnsureUnlockedAsync(ctx, r.Space.Id, r.Path, false, false, ct).ConfigureAwait(false);
        var pol = await PolicyForAsync(r.Space, ctx.Actor, ct).ConfigureAwait(false);

        // The lock is held until the method returns, so the version list, the node re-read and the
        // update below see one consistent state.
        using var op = await LockSpacesAsync(ct, r.Space.Id).ConfigureAwait(false);
        var versions = await _store.ListVersionsAsync(r.Node.Id, ct).ConfigureAwait(false);
        var target = versions.FirstOrDefault(x => x.Id == versionId)
                     ?? throw new FileStorageException(FileErrorCode.NotFound, "Die Version wurde nicht gefunden.");
        // The node is re-read under the lock; if the store returns null, the resolved node is
        // used.
        var current = await _store.GetNodeAsync(r.Node.Id, ct).ConfigureAwait(false) ?? r.Node;

        // Die Version wird "ausgestochen" und der aktuelle Stand zur neuen Version.
        await _store.DeleteVersionAsync(target.Id, ct).ConfigureAwait(false);
        // The current content is kept as a version only when it has a blob and a non-zero size;
        // VersionsKept is raised to at least 1 so a policy keeping zero versions does not drop it
        // at once.
        if (!string.IsNullOrEmpty(current.BlobSha256) && current.Size > 0)
            await AddVersionAsync(current, ctx.Actor.Id,
                pol with { VersionsKept = Math.Max(pol.VersionsKept, 1) }, ct).ConfigureAwait(false);
        var seq = await NextSeqAsync(r.Space, ct).ConfigureAwait(false);
        // Only the content fields come from the target version; the node keeps its id and gets a
        // new change sequence.
        var updated = current with
        {
            BlobSha256 = target.BlobSha256, Size = target.Size, ContentType = target.ContentType,
            ModifiedAtUtc = DateTimeOffset.UtcNow, ModifiedBy = ctx.Actor.Id, ChangeSeq = seq
        };
        await _store.UpdateNodeAsync(updated, ct).ConfigureAwait(false);
        // The returned copy carries the resolved path.
        return updated with { Path = r.Path };
    }

    // ---------- WebDAV-Synchronisation ----------

    public async Task<FileChanges> GetChangesAsync(
        Principal actor, Guid spaceId, long sinceState, int maxChanges = 500, CancellationToken ct = default)
    {
        var space = await _store.GetSpaceAsync(spaceId, ct).ConfigureAwait(false) ??
                    throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        // An empty chain asks for rights at the space root, so read access to the whole space is
        // required.
        var rights = await RightsForChainAsync(actor, space, [], ct).ConfigureAwait(false);
        Require(rights, FileRights.Read, "Kein Lesezugriff auf den ganzen Dateibereich.");

        return await GetChangesCoreAsync(space, sinceState, maxChanges, ct).ConfigureAwait(false);
    }

    public async Task<FileChanges> GetChangesCoreAsync(
        FileSpace space, long sinceState, int maxChanges = 500, CancellationToken ct = default)
    {
        var spaceId = space.Id;
        // Keeps the page size between 1 and 5000, so 0 becomes 1 and 10000 becomes 5000.
        maxChanges = Math.Clamp(maxChanges, 1, 5000);
        // One more row than the page size is fetched from each source to tell whether more changes
        // remain.
        var nodes = await _store.ListChangedNodesAsync(spaceId, sinceState, maxChanges + 1, ct).ConfigureAwait(false);
        var tombs = await _store.ListTombstonesAsync(spaceId, sinceState, maxChanges + 1, ct).ConfigureAwait(false);
        // Live nodes and tombstones are merged into one list ordered by sequence; a null node
        // marks a tombstone.
        var entries = nodes.Select(n => (seq: n.ChangeSeq, id: n.Id, node: (FileNode?)n))
            .Concat(tombs.Select(t => (seq: t.Item2, id: t.Item1, node: (FileNode?)null)))
            .OrderBy(e => e.seq).ToList();
        var truncated = entries.Count > maxChanges;
        if (truncated)
        {
            // The cut keeps every entry up to the sequence of the last allowed one, so one
            // sequence is never split across pages: with maxChanges 2 and sequences 5, 6, 6 all
            // three stay and upper becomes 6.
            var cut = entries[maxChanges - 1].seq;
            entries = entries.Where(e => e.seq <= cut).ToList();
        }
        // An untruncated page reports the space's current state sequence as the new state.
        var upper = truncated ? entries[^1].seq : space.StateSeq;
        var created = new List<Guid>();
        var updated = new List<Guid>();
        var deleted = new List<Guid>();
        // Since entries are ordered by sequence, the last one per id is its newest state.
        foreach (var e in entries.GroupBy(e => e.id).Select(g => g.Last()))
        {
            // A live node counts as created if it was created after the requested state, otherwise
            // as updated.
            if (e.node is { DeletedAtUtc: null })
            {
                (e.node.CreatedSeq > sinceState ? created : updated).Add(e.id);
            }
            else
            {
                // Nach dem angefragten Stand angelegt und wieder gelöscht: nicht melden.
                if (e.node is not null && e.node.CreatedSeq > sinceState)
                    continue;
                deleted.Add(e.id);
            }
        }
        return new FileChanges(sinceState, upper, truncated, created, updated, deleted.Distinct().ToList());
    }

    // ---------- WebDAV-Sperren ----------

    /// <summary>Alle gültigen Sperren, die den angegebenen Pfad erfassen (auch über Tiefenelternteil).</summary>
    public async Task<IReadOnlyList<FileLock>> GetLocksCoveringAsync(
        Guid spaceId, string path, CancellationToken ct = default)
    {
        // Paths are compared by the key of their canonical form.
        var key = FilePaths.Key(FilePaths.Canonical(path));
        // The current time is passed to the store as the reference point for the lock listing.
        var all = await _store.ListLocksAsync(spaceId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        // A lock covers the path when it sits on the same key or is an infinite-depth lock on a
        // strict ancestor; depth-0 locks on ancestors do not count.
        return all.Where(l => l.PathKey == key
                              || (l.DepthInfinity && FilePaths.IsStrictlyBelow(key, l.PathKey))).ToList();
    }

    /// <param name="token">Aktuelles Sperr-Token</param>
    public async Task<FileLock> RefreshLockAsync(
        FileRequestContext ctx, Guid spaceId, string path, string token, int timeoutSeconds,
        CancellationToken ct = default)
    {
        var covering = await GetLocksCoveringAsync(spaceId, path, ct).ConfigureAwait(false);
        // Tokens are matched ignoring case.
        var l = covering.FirstOrDefault(x => string.Equals(x.Token, token, StringComparison.OrdinalIgnoreCase));
        // Only the lock's owner may refresh it; anyone else gets BadRequest.
        if (l is null || l.PrincipalId != ctx.Actor.Id)
            throw new FileStorageException(FileErrorCode.BadRequest,
                "Die Sperre wurde nicht gefunden oder gehört einem anderen Benutzer.");
        // A timeout of 0 or less keeps the lock's previous timeout; the result is clamped to
        // 1..MaxLockTimeoutSeconds.
        var tsec = Math.Clamp(timeoutSeconds <= 0 ? l.TimeoutSeconds : timeoutSeconds,
            1, MaxLockTimeoutSeconds);
        var expires = DateTimeOffset.UtcNow.AddSeconds(tsec);
        await _store.RefreshLockAsync(l.Token, tsec, expires, ct).ConfigureAwait(false);
        // The returned lock is built locally from the refreshed values, not re-read from the
        // store.
        return l with { TimeoutSeconds = tsec, ExpiresAtUtc = expires };
    }

    public async Task UnlockAsync(
        FileRequestContext ctx, Guid spaceId, string path, string token, CancellationToken ct = default)
    {
        var covering = await GetLocksCoveringAsync(spaceId, path, ct).ConfigureAwait(false);
        // The token must belong to a lock covering this path, so a lock elsewhere cannot be
        // released through it.
        var l = covering.FirstOrDefault(x => string.Equals(x.Token, token, StringComparison.OrdinalIgnoreCase)) ??
                throw new FileStorageException(FileErrorCode.Conflict,
                    "Das Sperr-Token passt nicht zu dieser Ressource.");
        // Someone other than the owner needs Full rights on the path to release the lock.
        if (l.PrincipalId != ctx.Actor.Id)
        {
            var rights = await GetRightsAsync(ctx.Actor, spaceId, path, ct).ConfigureAwait(false);
            Require(rights, FileRights.Full, "Nur der Ersteller der Sperre kann sie aufheben.");
        }
        await _store.DeleteLockAsync(l.Token, ct).ConfigureAwait(false);
    }

    // ---------- Dead Properties (PROPFIND/PROPPATCH) ----------

    public Task<List<FileDeadProperty>> GetDeadPropertiesAsync(Guid nodeId, CancellationToken ct = default)
        => _store.ListPropsAsync(nodeId, ct);

    public async Task PatchDeadPropertiesAsync(FileRequestContext ctx, Guid spaceId, string? path,
        IReadOnlyList<(FileDeadProperty Prop, bool Remove)> ops, CancellationToken ct = default,
        bool touch = false)
    {
        var r = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        if (r.Node is null)
            throw new FileStorageException(FileErrorCode.NotFound, "Das Element wurde nicht gefunden.");
        var rights = await RightsForChainAsync(ctx.Actor, r.Space, r.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Kein Schreibzugriff auf dieses Element.");
        await EnsureUnlockedAsync(ctx, r.Space.Id, r.Path, false, false, ct).ConfigureAwait(false);

        var existing = await _store.ListPropsAsync(r.Node.Id, ct).ConfigureAwait(false);
        // Every non-remove operation is counted as a new key against the per-node limit.
        var keys = existing.Count + ops.Count(o => !o.Remove);
        if (keys > MaxDeadPropertiesPerNode)
            throw new FileStorageException(FileErrorCode.Conflict, "Zu viele Eigenschaften an diesem Element.");
        if (ops.Any(o => o.Prop.ValueXml.Length > MaxDeadPropertyLength ||
                          o.Prop.Namespace.Length > 300 || o.Prop.Name.Length > MaxDeadPropertiesPerNode))
            throw new FileStorageException(FileErrorCode.Conflict, "Eine Eigenschaft ist zu groß.");
        // The patch is simulated on a copy keyed by namespace and name, so later operations on the
        // same key override earlier ones, as in the store writes below.
        var dict = existing.ToDictionary(p => (p.Namespace, p.Name));
        foreach (var (prop, remove) in ops)
        {
            if (remove)
                dict.Remove((prop.Namespace, prop.Name));
            else
                dict[(prop.Namespace, prop.Name)] = prop;
        }
        // Die 256-KiB-Grenze gilt für die Menge, die entstünde: ein Patch,
        // der einen vorhandenen Wert umsetzt, lässt sie sonst unbegrenzt wachsen.
        var oldSize = PropsSize(existing);
        // Both sizes are measured by PropsSize: replacing a 1 KiB value with a 3 KiB value grows
        // the set by about 2 KiB, and only the final set must stay within 262,144 bytes.
        var newSize = PropsSize(dict.Values);
        if (newSize > 262_144)
            throw new FileStorageException(FileErrorCode.Conflict,
                "Die Eigenschaften dieses Elements sind zu groß.");
        // Quota is charged only for growth; a patch that shrinks or keeps the size skips the
        // free-space check.
        if (newSize > oldSize && newSize - oldSize > await FreeBytesAsync(r.Space, ct).ConfigureAwait(false))
            throw QuotaError();
        // The store writes run in operation order, matching the simulated result.
        foreach (var (prop, remove) in ops)
        {
            if (remove)
                await _store.RemovePropAsync(r.Node.Id, prop.Namespace, prop.Name, ct).ConfigureAwait(false);
            else
                await _store.SetPropAsync(r.Node.Id, prop, ct).ConfigureAwait(false);
        }
        // Touching bumps the node's change sequence so sync clients see the property change; the
        // root has no node row to update this way.
        if (touch && !r.IsRoot)
        {
            using var op = await LockSpacesAsync(ct, r.Space.Id).ConfigureAwait(false);
            var seq = await NextSeqAsync(r.Space, ct).ConfigureAwait(false);
            var current = await _store.GetNodeAsync(r.Node.Id, ct).ConfigureAwait(false);
            if (current is not null)
                await _store.UpdateNodeAsync(current with { ChangeSeq = seq }, ct).ConfigureAwait(false);
        }
    }

    // ---------- Teamordner ----------

    public async Task<FileSpace> CreateTeamSpaceAsync(
        Guid tenantId, string name, long quotaBytes, CancellationToken ct = default)
    {
        // The validated name returned here is what gets stored and checked.
        var n = FilePaths.ValidateName(name);
        if (n.Contains('@'))
            throw new FileStorageException(FileErrorCode.BadRequest, "Teamordner-Namen dürfen kein @ enthalten.");
        // A negative quota is stored as 0.
        var space = new FileSpace
        {
            Id = Guid.CreateVersion7(), TenantId = tenantId, Kind = FileSpaceKind.Team, Name = n,
            QuotaBytes = Math.Max(0, quotaBytes)
        };
        // The insert is keyed by the name's file-name key; a false result means a team space with
        // that key already exists.
        var ok = await _store.TryInsertSpaceAsync(space, FileMetadataSqlStore.FileNameKey(n), ct)
            .ConfigureAwait(false);
        if (!ok)
            throw new FileStorageException(FileErrorCode.AlreadyExists, "Ein Teamordner mit diesem Namen existiert bereits.");
        // The event is published only after the insert succeeded.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Files",
            $"Team folder '{n}' created.", tenantId));
        return space;
    }
}
