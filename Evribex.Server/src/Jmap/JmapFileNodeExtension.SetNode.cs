/*
 * Applies one JMAP update to a file or folder node in a Tree. It applies the patch to the node's
 * current JSON form, diffs the result against it, and rejects changes to immutable or server-set
 * properties. It then handles each group in a fixed order: move or rename, content rewrite,
 * metadata, sharing, and subscription. After each storage call the Tree entry is replaced and the
 * local node rebound, so later steps work on the new path. It returns the properties the server
 * set differently from the request, or null.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    // Applies one update to a node: rename / move, content, metadata, sharing and subscription.
    // Returns the properties whose values the server set differently from the request, or null.
    private async Task<JsonObject?> SetNodeAsync(Tree t, string id, JsonObject patch, SetOptions opts, HashSet<string> pendingDestroy, SetResult res, JmapCallContext ctx)
    {
        // The id must be 32 hex digits without hyphens (the "N" format); a well-formed id that is
        // not in t.Visible gets the same notFound as a malformed one.
        if (!Guid.TryParseExact(id, "N", out var gid) || !t.Visible.Contains(gid))
            throw new SetErrorException(JmapJson.SetError("notFound"));
        var node = t.All[gid];

        // The patch is applied to the current JSON rather than read raw, so the diff holds only
        // values that really change; setting name to its current value causes no rename.
        var curr = ToJson(t, node, ctx.User);
        var prelim = JmapJson.ApplyPatch(curr, patch, out var perr)
            ?? throw new SetErrorException(JmapJson.SetError("invalidPatch", perr));
        var prelimDiff = JmapJson.Diff(curr, prelim);               // property-level diff (patch application)
        // parentId and role are left out of the type check because they are handled on their own
        // further down.
        CheckTypedProps(
            new JsonObject(prelimDiff.Where(kv => kv.Key is not ("parentId" or "role")).ToDictionary(kv => kv.Key, kv => kv.Value?.DeepClone()))!,
            node.IsFolder);

        if (prelimDiff.ContainsKey("@type") || prelimDiff.ContainsKey("id"))
            throw Invalid("@type and id are immutable.", "@type");
        if (prelimDiff.ContainsKey("myRights") || prelimDiff.ContainsKey("changed")) throw Invalid("Server-set property.", prelimDiff.ContainsKey("myRights") ? "myRights" : "changed");
        // Only a non-null role is refused, so a patch that sets role to null passes.
        if (prelimDiff.TryGetPropertyValue("role", out var roleVal) && roleVal is not null)
            throw new SetErrorException(JmapJson.SetError("forbidden", "Directory roles are not supported.", new JsonArray("role")));

        var rights = t.RightsOf(node);
        var updated = new JsonObject();

        // ---- name / parentId: move and / or rename. ----
        if (prelimDiff.ContainsKey("parentId") || prelimDiff.ContainsKey("name"))
        {
            // When the account is not whole, its root nodes can never be renamed or moved;
            // otherwise the node needs the Modify right.
            if ((!t.Acct.Whole && t.Acct.Roots.ContainsKey(node.Id)) || !rights.HasFlag(FileRights.Modify))
                throw new SetErrorException(JmapJson.SetError("forbidden", "No right to rename or move this node."));

            // A rename without a parentId change keeps the current parent.
            var newParent = prelimDiff.ContainsKey("parentId")
                ? ParentKey(t, ReadParentId(prelim), ctx, out _)
                : node.ParentId;
            // The cycle and rights checks run only when the new parent key is found in t.All.
            if (prelimDiff.ContainsKey("parentId") && t.All.TryGetValue(newParent, out var newParentNode))
            {
                // IsBelow stops a folder from being moved into its own subtree.
                if (newParentNode.Id == node.Id || t.IsBelow(newParentNode, node.Id))
                    throw Invalid("A node cannot be moved below itself.", "parentId");
                if (!t.RightsOf(newParentNode).HasFlag(FileRights.Modify))
                    throw new SetErrorException(JmapJson.SetError("forbidden", "No right to add children to the new parent."));
            }

            // The name is read from prelim, so a move without a rename still uses the current
            // name.
            var name = JmapJson.Str(prelim, "name") ?? throw Invalid("name must be a string.", "name");
            string safe;
            try { safe = FilePaths.ValidateName(name); }
            catch (FileStorageException e) { throw Invalid(e.Message, "name"); }

            // ResolveNameAsync may return a different name for the target folder than the one
            // validated.
            safe = await ResolveNameAsync(t, newParent, safe, node.Id, opts, pendingDestroy, res, ctx).ConfigureAwait(false);

            // A name that differs from the requested one is reported back to the client.
            if (safe != name) updated["name"] = safe;
            var source = t.PathOf(node);
            var target = FilePaths.Combine(FolderPath(t, newParent), safe);
            // No storage call is made when the path is unchanged, for example when only a no-op
            // name is sent.
            if (source != target)
            {
                var (moved, _) = await files.MoveAsync(Fctx(ctx), t.SpaceId, source, t.SpaceId, target, overwrite: false, ctx.Ct)
                    .ConfigureAwait(false);
                // Rebinding node makes the content and metadata steps below use the moved path.
                t.Replace(moved);
                node = moved;
            }
        }

        // ---- blobId / mediaType / modified : a content change (blob → file). "size" may come along
        // with a new blob and must then match its length; patching size alone is invalid. ----
        bool bodyChanged = prelimDiff.ContainsKey("blobId") && !string.Equals(JmapJson.Str(prelim, "blobId"), BlobIdOf(node), StringComparison.OrdinalIgnoreCase);
        // bodyChanged ignores a blobId equal to the current one (compared ignoring case), so
        // resending the same blob is not a content change.
        bool typeChanged = prelimDiff.ContainsKey("mediaType");
        // A folder's modified value is written as metadata instead, further down.
        bool modChanged = prelimDiff.ContainsKey("modified") && !node.IsFolder;
        if (prelimDiff.ContainsKey("blobId") && JmapJson.Str(prelim, "blobId") is null)
            throw Invalid("blobId cannot be null.", "blobId");
        // size may only accompany a real blob change, where it must equal the blob's length.
        if (prelimDiff.ContainsKey("size") && !bodyChanged) throw Invalid("size is server-set.", "size");
        if (bodyChanged || typeChanged || modChanged)
        {
            if (!rights.HasFlag(FileRights.Modify))
                throw new SetErrorException(JmapJson.SetError("forbidden", "No right to modify the content."));
            var mt = JmapJson.Str(prelim, "mediaType");
            if (mt is not null && !MediaTypeRegex().IsMatch(mt))
                throw Invalid("mediaType is not a valid media type.", "mediaType");

            Stream body;
            long length;
            // When only mediaType or modified changes, the current content is read and written
            // back with the new options.
            if (bodyChanged)
            {
                var blob = await LoadBlobAsync(t, JmapJson.Str(prelim, "blobId")!, ctx).ConfigureAwait(false);
                length = blob.Length!.Value;
                if (prelimDiff.ContainsKey("size") && JmapJson.Long(prelim, "size") != length)
                    throw Invalid("size does not match the blob.", "size");
                body = await OpenBlobStreamAsync(blob, ctx.Ct).ConfigureAwait(false);
            }
            else
            {
                body = await FileApi.OpenReadAsync(ctx.User, node, ct: ctx.Ct).ConfigureAwait(false);
                length = node.Size;
            }
            // A modified value that does not parse becomes null.
            DateTimeOffset? modified = modChanged && JmapJson.TryParseUtc(JmapJson.Str(prelim, "modified"), out var m) ? m : null;
            FileNode replaced;
            // await using disposes the body stream once PutAsync finishes, including when it
            // throws.
            await using (body)
            {
                (replaced, _) = await FileApi.PutAsync(Fctx(ctx), t.SpaceId, t.PathOf(node), body,
                        new FilePutOptions(mt ?? "application/octet-stream", null, false, length, modified), ctx.Ct)
                    .ConfigureAwait(false);
            }
            t.Replace(replaced);
            node = replaced;
            if (bodyChanged)
            {
                updated["size"] = node.Size;
                updated["blobId"] = BlobIdOf(node);
            }
            // mediaType is reported when the request gave none or when the stored type differs
            // from the one sent.
            if (mt is null || node.ContentType != mt) updated["mediaType"] = node.ContentType;
        }

        // ---- created / accessed (and a folder's modified) / executable → metadata. ----
        var meta = new Dictionary<string, string?>();
        // Timestamps are collected first so that one metadata write covers them all.
        foreach (var k in new[] { "created", "accessed" }.Concat(node.IsFolder ? ["modified"] : Array.Empty<string>()))
            if (prelimDiff.ContainsKey(k)) meta[k] = DateProp(prelim, k);
        // executable false or null stores null; only true stores "true".
        if (prelimDiff.ContainsKey("executable")) meta["executable"] = JmapJson.Bool(prelim, "executable") == true ? "true" : null;
        if (meta.Count > 0)
        {
            if (!rights.HasFlag(FileRights.Modify)) throw new SetErrorException(JmapJson.SetError("forbidden", "No right to modify this node."));
            await WriteMetaPropsAsync(t, node, meta, ctx, true).ConfigureAwait(false);
        }

        // ---- shareWith / isSubscribed ----
        if (prelimDiff.ContainsKey("shareWith") || patch.Any(kv => kv.Key.StartsWith("shareWith/", StringComparison.Ordinal)))
            await ApplyShareWithAsync(t, node, prelim["shareWith"], ctx).ConfigureAwait(false);
        if (prelimDiff.ContainsKey("isSubscribed"))
        {
            // An isSubscribed set to null is treated as true.
            var sub = JmapJson.Bool(prelim, "isSubscribed") ?? true;
            await prefs.UpdateAsync(ctx.User.Id, node.Id, e => e.IsSubscribed = sub, ctx.Ct).ConfigureAwait(false);
        }

        // Any change refreshes the server-set "changed" value in the reply.
        if (prelimDiff.Count > 0 && t.All.TryGetValue(node.Id, out var refreshed))
            updated["changed"] = ToJson(t, refreshed, ctx.User)["changed"]?.DeepClone();
        // Null means every stored value matches the request and nothing changed.
        return updated.Count == 0 ? null : updated;
    }
}
