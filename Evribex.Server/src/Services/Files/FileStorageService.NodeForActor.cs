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
}
