/*
 * Creates and destroys file nodes for a JMAP set call, working against an in-memory Tree that
 * mirrors one file space. CreateAsync checks the incoming JSON, picks a name under the parent,
 * writes the folder or the uploaded blob through the file services, and then registers the node in
 * the tree along with its metadata, sharing and subscription preferences. RunDestroy keeps only
 * visible ids, handles them shallowest first, checks rights and children, deletes through the file
 * service, and prunes the tree and the collection preferences. Both report per-id outcomes through
 * the shared SetResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    #region Creates (MKCOL/PUT, §5.3)
    async Task<FileNode> CreateAsync(JsonObject o, Tree t, JmapCallContext ctx, SetOptions opts,
        HashSet<string> pendingDestroy, SetResult res)
    {
        // An explicit @type wins; otherwise a blobId implies File. An @type key that is present
        // but does not read as a string becomes the empty string, so the check below rejects it;
        // with neither key the node is a Directory.
        var type = JmapJson.Str(o, "@type")
                   ?? (JmapJson.Str(o, "blobId") != null ? "File" : o.ContainsKey("@type") ? string.Empty : "Directory");
        if (type != "File" && type != "Directory")
            throw Invalid($"@type '{type}' is not supported.", ["@type"]);
        var isFolder = type == "Directory";
        if (o.ContainsKey("id")) throw Invalid("id is server-set.", ["id"]);
        CheckTypedProps(o, isFolder);
        var pid = ParentKey(t, ReadParentId(o), ctx, out var parentNode);
        if (parentNode != null && !t.RightsOf(parentNode).HasFlag(FileRights.AddChildren))
            throw new SetErrorException(JmapJson.SetError("forbidden", "No right to add children here."));
        // For example, a parent at depth 62 gives 64 and is allowed, while a parent at depth 63
        // gives 65 and is rejected.
        if (parentNode != null && t.DepthOf(parentNode) + 2 > 64)
            throw Invalid("maxFileNodeDepth exceeded.", ["parentId"]);
        var name = JmapJson.Str(o, "name") ?? throw Invalid("name is required.", ["name"]);
        string validName;
        try { validName = FilePaths.ValidateName(name); }
        catch (FileStorageException x) { throw Invalid(x.Message, ["name"]); }
        // Conflicts are settled with the set options and the ids pending destruction in this same
        // call.
        var resolvedName = await ResolveNameAsync(t, pid, validName, null, opts, pendingDestroy, res, ctx)
            .ConfigureAwait(false);
        var rel = FilePaths.Combine(FolderPath(t, pid), resolvedName);
        var meta = new Dictionary<string, string>();
        if (DateProp(o, "created") is { } crt)
            meta["created"] = crt;
        if (DateProp(o, "accessed") is { } acc)
            meta["accessed"] = acc;
        var mod = DateProp(o, "modified");
        FileNode outNode;
        if (isFolder)
        {
            outNode = await files.CreateFolderAsync(Fctx(ctx), t.SpaceId, rel, ctx.Ct).ConfigureAwait(false);
            // Folders get their modified time as metadata, while files pass it to PutAsync
            // instead.
            if (mod != null)
                meta["modified"] = mod;
        }
        else
        {
            var blobId = JmapJson.Str(o, "blobId")
                         ?? throw Invalid("blobId is required for a File.", ["blobId"]);
            var bc = await LoadBlobAsync(t, blobId, ctx).ConfigureAwait(false);
            var length = bc.Length.Value;
            if (JmapJson.Long(o, "size") is { } s && s != length)
                throw Invalid("size does not match the blob.", ["size"]);
            var mediaType = JmapJson.Str(o, "mediaType");
            if (mediaType != null && !MediaTypeRegex().IsMatch(mediaType))
                throw Invalid("mediaType is not a valid media type.", ["mediaType"]);
            // The parse result is ignored because modified is only used below when mod is
            // non-null.
            _ = JmapJson.TryParseUtc(mod, out var modified);
            await using var stream = await OpenBlobStreamAsync(bc, ctx.Ct).ConfigureAwait(false);
            (outNode, _) = await FileApi.PutAsync(Fctx(ctx), t.SpaceId, rel, stream,
                    new FilePutOptions(mediaType, null, true, length,
                        mod == null ? null : modified), ctx.Ct).ConfigureAwait(false);
            if (JmapJson.Bool(o, "executable").GetValueOrDefault())
                meta["executable"] = "true";
        }
        // The node must be in the tree before the metadata writes and before the final lookup,
        // which returns the tree's entry rather than outNode.
        t.Add(outNode);
        t.Visible.Add(outNode.Id);
        await WriteMetaPropsAsync(t, outNode, meta, ctx, false).ConfigureAwait(false);
        if (isFolder && o["shareWith"] is JsonObject so && so.Count > 0)
            await ApplyShareWithAsync(t, outNode, so, ctx).ConfigureAwait(false);
        if (isFolder && JmapJson.Bool(o, "isSubscribed") == false)
            await prefs.UpdateAsync(ctx.User.Id, outNode.Id, static e => e.IsSubscribed = false, ctx.Ct).ConfigureAwait(false);
        return t.All[outNode.Id];
    }

    async Task RunDestroy(Tree t, IReadOnlyList<string> ids, SetResult res, bool removeChildren, JmapCallContext ctx)
    {
        var byId = new List<FileNode>();
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            // Only 32-hex-digit "N" GUIDs that are visible in the tree are accepted, and Distinct
            // makes a repeated id produce a single result.
            if (!Guid.TryParseExact(id, "N", out var g) || !t.Visible.Contains(g))
                res.NotDestroyed[id] = JmapJson.SetError("notFound");
            else
                byId.Add(t.All[g]);
        }
        var targetIds = byId.Select(n => n.Id).ToHashSet();
        // Ancestors are handled before their descendants, so deleting a folder with removeChildren
        // removes its subtree from the tree before those children come up.
        var byPath = byId.OrderBy(n => t.DepthOf(n));
        foreach (var node in byPath)
        {
            var id = node.Id.ToString("N");
            // The node already went with an ancestor deleted earlier in this loop, so it counts as
            // destroyed.
            if (!t.All.ContainsKey(node.Id))
            {
                res.Destroyed.Add(id);
                continue;
            }
            var rights = t.RightsOf(node);
            // A root of an account that sees only part of the space can never be destroyed here.
            var accountScoped = !t.Acct.Whole && t.Acct.Roots.ContainsKey(node.Id);
            if (accountScoped || !rights.HasFlag(FileRights.Delete))
            {
                res.NotDestroyed[id] = JmapJson.SetError("forbidden", "No right to destroy this node.");
                continue;
            }

            var descendants = Descendants(t, node).ToList();
            // Without removeChildren, a folder may go only when every descendant is also in this
            // request; a lone child outside the list blocks it.
            if (!removeChildren && descendants.Any(d => !targetIds.Contains(d.Id)))
            {
                res.NotDestroyed[id] = JmapJson.SetError("nodeHasChildren");
                continue;
            }
            try
            {
                await files.DeleteAsync(Fctx(ctx), t.SpaceId, t.PathOf(node), ctx.Ct).ConfigureAwait(false);
                res.Destroyed.Add(id);
                if (removeChildren)
                    res.Destroyed.AddRange(descendants.Select(d => d.Id.ToString("N")));
                t.Remove(node.Id);
                // Preferences are kept per folder, so the ids of every removed folder, including
                // the node itself, are dropped.
                var removed = descendants.Where(d => d.IsFolder).Select(d => d.Id).ToList();
                if (node.IsFolder)
                    removed.Add(node.Id);
                await prefs.RemoveCollectionsAsync(removed, ctx.Ct).ConfigureAwait(false);
            }
            catch (FileStorageException x)
            {
                // On a storage failure the tree and preferences are left untouched, and only this
                // id is reported.
                res.NotDestroyed[id] = ErrorOf(x);
            }
        }
    }
    #endregion
}
