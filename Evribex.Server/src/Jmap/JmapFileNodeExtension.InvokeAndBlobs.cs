/*
 * Handles the file-storage extension's entry points: quota reporting, dispatch of FileNode and
 * FileNodeVersion calls, and loading blobs for file content. GetQuotasAsync resolves the account,
 * reads the space's limit through QuotaBytesAsync and its usage through FileApi, then builds a
 * single quota object. InvokeAsync routes each method name to its handler and converts a Forbidden
 * storage error into a JMAP forbidden error. LoadBlobAsync and OpenBlobStreamAsync throw
 * SetErrorException for blobs that are missing or too large.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

/// <summary>
/// File storage over JMAP: <c>FileNode/get</c>, <c>/changes</c>, <c>/query</c>,
/// <c>/queryChanges</c>, <c>/set</c> and <c>/copy</c>, plus <c>FileNodeVersion/get</c>
/// for the version history.
/// </summary>
public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    /// <inheritdoc/>
    public async Task<IReadOnlyList<JsonObject>?> GetQuotasAsync(
        Principal user, string accountId,
        IReadOnlySet<string>? usingSet, System.Threading.CancellationToken ct)
    {
        var acct = await AccountAsync(user, accountId, ct).ConfigureAwait(false);
        // Returns null, meaning no quota for this account, unless the caller owns it or the space
        // is a Grant space.
        if (acct is null || (!acct.IsOwner && acct.Space.Kind != FileSpaceKind.Grant))
            return null;
        // An empty list differs from null: the account is visible, but the request did not enable
        // the file capability.
        if (usingSet is not null && !usingSet.Contains(CapFileNode)) return [];

        var limit = await QuotaBytesAsync(acct.Space, ct).ConfigureAwait(false);
        var usage = await FileApi.GetUsageAsync(acct.Space.Id, ct).ConfigureAwait(false);
        // A limit of 0 or long.MaxValue means unlimited, so no quota object is reported even
        // though usage was already read.
        if (limit <= 0 || limit == long.MaxValue) return [];

        return [new JsonObject
        {
            // The warning limit uses integer arithmetic at 90%, so a 1000-byte limit gives 900.
            // Negative usage is clamped to zero.
            ["id"] = "files",
            ["resourceType"] = "octets",
            ["used"] = Math.Max(0, usage.UsedBytes),
            ["hardLimit"] = limit,
            ["warnLimit"] = limit * 9 / 10,
            ["softLimit"] = null,
            ["scope"] = "account",
            ["name"] = $"{acct.Name} files",
            ["description"] = "Storage used by files, previous versions and the trash.",
            ["types"] = new JsonArray("FileNode"),
        }];
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(
        string method, JsonObject args, JmapCallContext ctx)
    {
        try
        {
            switch (method)
            {
                case "FileNode/get":
                    return [new JmapResponse(method, await GetAsync(args, ctx).ConfigureAwait(false))];
                case "FileNode/changes":
                    return [new JmapResponse(method, await ChangesAsync(args, ctx).ConfigureAwait(false))];
                case "FileNode/query":
                    return [new JmapResponse(method, await QueryAsync(args, ctx).ConfigureAwait(false))];
                case "FileNode/queryChanges":
                    return [new JmapResponse(method, await QueryChangesAsync(args, ctx).ConfigureAwait(false))];
                case "FileNode/set":
                    return [new JmapResponse(method, await SetAsync(args, ctx).ConfigureAwait(false))];
                case "FileNode/copy":
                    // CopyAsync builds its own response list, so it is returned as is rather than
                    // wrapped.
                    return await CopyAsync(ctx, args).ConfigureAwait(false);
                case "FileNodeVersion/get":
                    return [new JmapResponse(method, await VersionsGetAsync(args, ctx).ConfigureAwait(false))];
            }
        }
        catch (FileStorageException e) when (e.Code == FileErrorCode.Forbidden)
        {
            // Only Forbidden storage errors are translated. Other codes propagate unchanged.
            throw new JmapMethodException("forbidden", e.Message);
        }
        // Every matched case returns, so control reaches here only when no method name matched.
        throw new JmapMethodException("unknownMethod");
    }

    private static async Task<Stream> OpenBlobStreamAsync(JmapBlobContent blob,
        System.Threading.CancellationToken ct)
    {
        var stream = await blob.OpenReadAsync(ct).ConfigureAwait(false);
        // A missing stream is reported as blobNotFound against the blobId property.
        if (stream is null)
            throw new SetErrorException(JmapJson.SetError("blobNotFound", null, new JsonArray("blobId")));
        return stream;
    }

    // Loads a blob for file content: the account's own blobs first, then the
    // caller's, buffering it when the length isn't known up front.
    private async Task<JmapBlobContent> LoadBlobAsync(Tree t, string blobId, JmapCallContext ctx)
    {
        // Resolves a creation id made earlier in the same request, falling back to the id as
        // given.
        var resolved = ctx.ResolveId(blobId) ?? blobId;
        // The empty-content hash is answered with zero bytes and no type, without any store
        // lookup.
        if (string.Equals(resolved, EmptySha, StringComparison.OrdinalIgnoreCase))
            return new JmapBlobContent(Array.Empty<byte>(), null);

        var blob = await Jmap.OpenBlobAsync(ctx.User, t.Acct.Id, resolved, ctx.Ct).ConfigureAwait(false);
        // The caller's own account is searched second, and only when it is not the target account.
        // Ids are compared as "D"-format GUID strings.
        if (blob is null && t.Acct.Id != ctx.User.Id.ToString("D"))
            blob = await Jmap.OpenBlobAsync(ctx.User, ctx.User.Id.ToString("D"), resolved, ctx.Ct)
                .ConfigureAwait(false);
        if (blob is null)
            throw new SetErrorException(JmapJson.SetError("blobNotFound", null, new JsonArray("blobId")));
        // A blob with a known length is returned without buffering.
        if (blob.Length.HasValue) return blob;

        try
        {
            // Buffering stops at 50,000,000 bytes. A larger blob becomes a tooLarge set error.
            var bytes = await blob.ReadAllBytesAsync(ctx.Ct, 50_000_000L).ConfigureAwait(false);
            return new JmapBlobContent(bytes, blob.Type);
        }
        catch (JmapBlobTooLargeException e)
        {
            throw new SetErrorException(JmapJson.SetError("tooLarge", e.Message, new JsonArray("blobId")));
        }
    }

    /// <summary>The byte quota of a space: for a personal space the owner's effective file
    /// policy, for a team space the quota stored on the space. 0 means none.</summary>
    private async Task<long> QuotaBytesAsync(FileSpace space, CancellationToken ct)
    {
        if (space.Kind == FileSpaceKind.Personal && space.OwnerPrincipalId is { } ownerId)
        {
            var owner = await store.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
            // If the owner principal is gone, the result is 0, meaning no quota. Otherwise the
            // policy is looked up by the owner's name.
            return owner is null ? 0 : files.Policy.GetEffective(owner.Name).QuotaBytes;
        }
        // Team spaces, and personal spaces without an owner id, use the quota stored on the space.
        return space.QuotaBytes;
    }
}
