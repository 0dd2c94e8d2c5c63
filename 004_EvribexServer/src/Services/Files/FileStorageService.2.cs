using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

/// <summary>
/// The file storage engine — create / version / ACL / lock / quota /
/// federation over the Storage/Files store.
/// </summary>
public sealed partial class FileStorageService : BackgroundService, IFileStorageService
{
    /// <summary>
    /// A transfer's immutable inputs: the source version + node, the
    /// target node, and the target space's effective policy.
    /// </summary>
    private sealed record TransferPlan(Resolved Source, Resolved Target, FileEffectivePolicy TargetPolicy);

    public async Task<FileNode?> GetNodeForActorAsync(Principal actor, Guid nodeId, CancellationToken ct = default)
    {
        if (_externalMounts is not null && _externalMounts.TryResolveNodeId(
                nodeId, out var mountId, out var externalPath))
        {
            FileNode? ext;
            // A FileStorageException from an external mount becomes null, so a failing mount looks
            // the same as a missing node.
            try { ext = await GetNodeAsync(actor, mountId, externalPath, ct).ConfigureAwait(false); }
            catch (FileStorageException) { ext = null; }
            return ext;
        }
        var node = await _store.GetNodeAsync(nodeId, ct).ConfigureAwait(false);
        // Soft-deleted nodes count as missing.
        if (node is null || node.DeletedAtUtc is not null) return null;
        var space = await _store.GetSpaceAsync(node.SpaceId, ct).ConfigureAwait(false);
        if (space is null) return null;
        // The node's logical path within its space — the chain joined top-down.
        var chain = await ChainOfAsync(node, ct).ConfigureAwait(false);
        // Rights come from the space plus the node's whole ancestor chain, not the node alone.
        var rights = await RightsForChainAsync(actor, space, chain, ct).ConfigureAwait(false);
        if ((rights & FileRights.Read) == 0) return null; // indistinguishable from missing
        // The node is returned as a copy with Path replaced by the joined chain names.
        return node with { Path = FilePaths.Join(chain.Select(n => n.Name)) };
    }

    /// <summary>
    /// Lists the spaces <paramref name="actor"/> can browse: spaces they
    /// own, every shared one (direct grant or via a group), and the v5.1
    /// sync-mode spaces, each with the actor's rights on it for the badge.
    /// The practical-sharing stand-in for `GET /files/spaces` (an
    /// operator's all-spaces listing).
    /// </summary>
    public async Task<IReadOnlyList<FileSpaceAccess>> ListAccessibleSpacesAsync(
        Principal actor, CancellationToken ct = default)
    {
        var spaces = await _store.ListSpacesAsync(ownerPrincipalId: null, includeRetired: false, ct)
            .ConfigureAwait(false);
        // v5.1 — the catch-all mounts this account holds, mapped through
        // the same access path as shares.
        foreach (var mount in await _store.ListMountsForAccountAsync(actor.Id, ct)
            .ConfigureAwait(false))
        {
            var s = await _store.GetSpaceAsync(mount.SpaceId, ct).ConfigureAwait(false);
            if (s is not null && !s.Retired) spaces.Add(s);
        }
        var result = new List<FileSpaceAccess>();
        // A mounted space can also appear in the first listing. DistinctBy keeps one row per space
        // id, the first seen.
        foreach (var space in spaces.DistinctBy(s => s.Id))
        {
            if (space.Retired) continue; // archive spaces vanish from everyone
            var rights = await RightsForChainAsync(actor, space, chain: [], ct).ConfigureAwait(false);
            if ((rights & FileRights.Read) == 0) continue; // not shared with this account
            result.Add(new FileSpaceAccess(space.Id, space.Slug, space.Name, rights));
        }
        // The public space is added with no rights check, so every actor gets it.
        result.Add(new FileSpaceAccess(PublicSpaceId, PublicSpaceSlug,
            PublicSpaceName, PublicRights));
        // F7+F8 — the access gateway's rows: archives with their GDPR
        // state, and the personal export spaces with the expiry shown in
        // the listing.
        foreach (var s in await _store.ListSpacesAsync(ownerPrincipalId: null,
                     includeRetired: true, ct).ConfigureAwait(false))
        {
            // && binds tighter than ||, so this admits retired account spaces and personal spaces
            // that carry an expiry. Such a row always reports Read alone, whatever rights were
            // computed.
            if (s.Kind == FileSpaceKind.Account && s.Retired
                || s.Kind == FileSpaceKind.Personal && s.ExpiresAtUtc is not null)
            {
                var rights = await RightsForChainAsync(actor, s, chain: [], ct).ConfigureAwait(false);
                if ((rights & FileRights.Read) == 0) continue; // not this account's archive or export
                result.Add(new FileSpaceAccess(s.Id, s.Slug, s.Name, FileRights.Read));
            }
        }

        // Names compare ordinal and case-insensitive. List.Sort is not stable, so rows with equal
        // names may come out in any order.
        result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return result;
    }
}
