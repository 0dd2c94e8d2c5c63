/*
 * Lists the file spaces a principal may open and takes WebDAV-style locks on paths inside a space.
 * ListSpacesAsync gathers the actor's personal space, team spaces it can read, and whole spaces or
 * single folders other users shared with it, each tagged with rights, root path, label and a
 * shared flag. LockAsync resolves the path, requires Write, rejects conflicting or excess locks,
 * creates an empty file when the target does not exist yet, then stores a lock with a fresh token
 * and expiry.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService : BackgroundService, IFileStorageService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<FileSpaceAccess>> ListSpacesAsync(Principal actor, CancellationToken ct)
    {
        var myEffective = _policy.GetEffective(actor.Name);
        List<FileSpaceAccess> spaces = [];
        // The personal space is offered only to user principals whose effective policy is enabled.
        if (myEffective.Enabled && actor.Type == PrincipalType.User)
        {
            var personal = await GetPersonalSpaceAsync(actor, ct).ConfigureAwait(false);
            // The owner gets full rights at the root; the last argument marks the entry as not
            // shared.
            spaces.Add(new FileSpaceAccess(personal, FileRights.Read | FileRights.Write | FileRights.Manage | FileRights.Share, "/", "Meine Dateien", actor.Name.ToLowerInvariant(), false));
        }
        var teams = await _store.ListSpacesAsync(actor.TenantId, FileSpaceKind.Team, ct).ConfigureAwait(false);
        foreach (var team in teams)
        {
            var rights = await TeamRightsAsync(actor, team, ct).ConfigureAwait(false);
            // Team spaces without Read are left out of the list entirely.
            if (!rights.HasFlag(FileRights.Read))
                continue;
            spaces.Add(new FileSpaceAccess(team, rights, "/", team.Name, null, false));
        }
        var shares = await _sharing.ListSharedWithAsync(actor, ShareResourceKind.Files, ct).ConfigureAwait(false);
        foreach (var share in shares)
        {
            // A share points into the owner's personal space; owners without one are skipped.
            var space = await _store.GetPersonalSpaceAsync(share.OwnerPrincipalId, ct).ConfigureAwait(false);
            if (space is null)
                continue;
            var rights = MapShare(share.Permissions);
            if (!rights.HasFlag(FileRights.Read))
                continue;
            // A "*" resource id shares the owner's whole space from its root.
            if (share.ResourceId == "*")
            {
                spaces.Add(new FileSpaceAccess(space, rights, "/", share.OwnerDisplayName, share.OwnerAddress, true));
                continue;
            }
            // Any other resource id must be a folder GUID; unparseable ids are skipped.
            if (!Guid.TryParse(share.ResourceId, out var folderId))
                continue;
            var folder = await _store.GetNodeAsync(folderId, ct).ConfigureAwait(false);
            // The folder must exist, be a live folder and belong to the owner's space, so a share
            // cannot expose a node from another space.
            if (folder is null || !folder.IsFolder || folder.DeletedAtUtc is not null || folder.SpaceId != space.Id)
                continue;
            var pathResult = await PathOfAsync(folder, ct).ConfigureAwait(false);
            // Listed rights come from the folder's ancestor chain, not from the mapped share
            // permissions, which only gate visibility above.
            var effective = await RightsForChainAsync(actor, space, await ChainOfAsync(folder, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
            spaces.Add(new FileSpaceAccess(space, effective, pathResult, folder.Name, share.OwnerAddress, true));
        }
        return spaces;
    }

    /// <inheritdoc />
    public async Task<(FileLock Lock, bool CreatedResource)> LockAsync(
        FileRequestContext ctx, Guid spaceId, string path, string? ownerXml, bool depthInfinity, bool exclusive, int timeoutSeconds, CancellationToken ct)
    {
        var res = await ResolveAsync(spaceId, path, ct).ConfigureAwait(false);
        var rights = await RightsForChainAsync(ctx.Actor, res.Space, res.Chain, ct).ConfigureAwait(false);
        Require(rights, FileRights.Write, "Keine Berechtigung, dieses Element zu sperren.");
        // A missing target may still be locked if its parent exists; it is created as an empty
        // file further down.
        if (res.Node is null && !res.ParentExists)
            throw new FileStorageException(FileErrorCode.NotFound, "Der übergeordnete Ordner existiert nicht.");
        if (ownerXml is not null && ownerXml.Length > MaxLockOwnerLength)
            throw new FileStorageException(FileErrorCode.TooLarge, "Die Sperrinformation ist zu groß.");
        var key = res.Key;
        var existingLocks = await _store.ListLocksAsync(res.Space.Id, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        foreach (var existing in existingLocks)
        {
            // Locks overlap on the same key, under an existing depth-infinity lock, or when the
            // new depth-infinity lock would cover an existing one below it; e.g. an infinite lock
            // on /a covers /a/b.
            var covers = existing.PathKey == key
                || (existing.DepthInfinity && FilePaths.IsStrictlyBelow(key, existing.PathKey))
                || (depthInfinity && FilePaths.IsStrictlyBelow(existing.PathKey, key));
            // Overlapping shared locks may coexist; only an exclusive lock on either side
            // conflicts.
            if (covers && (exclusive || existing.Exclusive))
                throw new FileStorageException(FileErrorCode.Locked, "Die Datei ist bereits gesperrt.");
        }
        if (existingLocks.Count(l => l.PathKey == key) >= MaxLocksPerResource ||
            existingLocks.Count(l => l.PrincipalId == ctx.Actor.Id) >= MaxLocksPerPrincipal)
            throw new FileStorageException(FileErrorCode.Locked, "Zu viele Sperren auf diesem Element.");
        var createdResource = false;
        if (res.Node is null)
        {
            await PutAsync(ctx, spaceId, res.Path, new MemoryStream(Array.Empty<byte>(), false), new FilePutOptions(ContentType: null), ct).ConfigureAwait(false);
            createdResource = true;
        }
        // Zero or negative falls back to the default, e.g. 0 gives DefaultLockTimeoutSeconds;
        // anything larger than MaxLockTimeoutSeconds is cut down to it.
        var ttl = Math.Clamp(timeoutSeconds <= 0 ? DefaultLockTimeoutSeconds : timeoutSeconds, 1, MaxLockTimeoutSeconds);
        var @lock = new FileLock
        {
            Token = "opaquelocktoken:" + Guid.NewGuid().ToString("D"),
            SpaceId = res.Space.Id,
            PathKey = key,
            DepthInfinity = depthInfinity && res.Node is { IsFolder: true },
            Exclusive = exclusive,
            OwnerXml = ownerXml,
            PrincipalId = ctx.Actor.Id,
            TimeoutSeconds = ttl,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(ttl),
        };
        await _store.InsertLockAsync(@lock, ct).ConfigureAwait(false);
        return (@lock, createdResource);
    }
}
