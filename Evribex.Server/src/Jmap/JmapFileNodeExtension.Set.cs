using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension
{
    /// <summary>
    /// FileNode/set: creates, then updates, then destroys, each entry failing on its own. Ids
    /// listed for destruction are known up front, so a create or move whose name clashes with a
    /// node about to be destroyed can take that name (see ResolveNameAsync).
    /// </summary>
    private async Task<JsonObject> SetAsync(JsonObject args, JmapCallContext ctx)
    {
        var acct = await RequireAccountAsync(ctx, args).ConfigureAwait(false);
        var t = await LoadTreeAsync(acct, ctx.Ct).ConfigureAwait(false);
        var oldState = StateOf(acct);
        var ifInState = JmapJson.Str(args, "ifInState");
        if (ifInState is not null && ifInState != oldState) throw new JmapMethodException("stateMismatch");
        var opts = ReadOptions(args);
        var res = new SetResult();
        var destroy = (args["destroy"] as JsonArray ?? new JsonArray())
            .Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList();
        var pendingDestroy = new HashSet<string>(destroy, StringComparer.Ordinal);

        foreach (var (cid, value) in args["create"] as JsonObject ?? new JsonObject())
        {
            if (value is not JsonObject o) { res.NotCreated[cid] = JmapJson.SetError("invalidArguments"); continue; }
            try
            {
                var node = await CreateAsync(o, t, ctx, opts, pendingDestroy, res).ConfigureAwait(false);
                var id = node.Id.ToString("N");
                ctx.RecordCreated(cid, id);
                var fields = new JsonObject { ["id"] = id };
                // The name is echoed only when clash resolution changed it from the requested one.
                if (JmapJson.Str(o, "name") is { } asked && asked != node.Name) fields["name"] = node.Name;
                if (!node.IsFolder) fields["blobId"] = BlobIdOf(node);
                res.Created[cid] = fields;
            }
            catch (SetErrorException ex) { res.NotCreated[cid] = ex.Error; }
            catch (FileStorageException ex) { res.NotCreated[cid] = ErrorOf(ex); }
        }

        foreach (var (id, value) in args["update"] as JsonObject ?? new JsonObject())
        {
            if (value is not JsonObject patch) { res.NotUpdated[id] = JmapJson.SetError("invalidPatch"); continue; }
            try
            {
                res.Updated[id] = await SetNodeAsync(t, id, patch, opts, pendingDestroy, res, ctx).ConfigureAwait(false);
            }
            catch (SetErrorException ex) { res.NotUpdated[id] = ex.Error; }
            catch (FileStorageException ex) { res.NotUpdated[id] = ErrorOf(ex); }
        }

        // Ids a create or update already destroyed to free their name are not destroyed twice.
        var remaining = destroy.Where(pendingDestroy.Contains).ToList();
        if (remaining.Count > 0)
            await RunDestroy(t, remaining, res, opts.RemoveChildren, ctx).ConfigureAwait(false);

        // Reloads the space so newState reflects the changes; keeps the old space if the reload
        // returns null.
        acct.Space = await files.Store.GetSpaceAsync(acct.Space.Id, ctx.Ct).ConfigureAwait(false) ?? acct.Space;
        return new JsonObject
        {
            ["accountId"] = acct.Id,
            ["oldState"] = oldState,
            ["newState"] = StateOf(acct),
            ["created"] = res.Created.Count > 0 ? res.Created : null,
            ["updated"] = res.Updated.Count > 0 ? res.Updated : null,
            ["destroyed"] = res.Destroyed.Count > 0 ? JmapJson.ToArray(res.Destroyed.Distinct()) : null,
            ["notCreated"] = res.NotCreated.Count > 0 ? res.NotCreated : null,
            ["notUpdated"] = res.NotUpdated.Count > 0 ? res.NotUpdated : null,
            ["notDestroyed"] = res.NotDestroyed.Count > 0 ? res.NotDestroyed : null,
        };
    }

    /// <summary>The account a blob is looked up in, with its tree, when the caller can see the account.</summary>
    private async Task<(Account Account, Tree Tree)?> BlobOwnerAsync(Principal user, string accountId, string blobId,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(blobId) || await AccountAsync(user, accountId, ct).ConfigureAwait(false) is not { } account)
            return null;
        return (account, await LoadTreeAsync(account, ct).ConfigureAwait(false));
    }
}
