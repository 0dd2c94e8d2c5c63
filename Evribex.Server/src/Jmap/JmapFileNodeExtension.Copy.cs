/*
 * Implements the JMAP FileNode/copy method. Each "create" entry names a visible source node, which
 * the file service copies to a parent in the destination account's tree, under a name that
 * ResolveNameAsync may change. A failing entry is recorded in notCreated and the loop moves on.
 * After each successful copy the new node is added to the destination tree, so later entries can
 * see it. When onSuccessDestroyOriginal is true, the copied source ids are passed to SetAsync,
 * which adds a second FileNode/set response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Security;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
    {
        public async Task<IReadOnlyList<JmapResponse>> CopyAsync(JmapCallContext ctx, JsonObject args)
        {
            var fromAccount = await RequireAccountAsync(ctx, args, "fromAccountId").ConfigureAwait(false);
            var dest = await RequireAccountAsync(ctx, args, "accountId").ConfigureAwait(false);
            var sourceTree = await LoadTreeAsync(fromAccount, ctx.Ct).ConfigureAwait(false);
            // For a same-account copy, one tree object serves as both source and destination, so
            // nodes added during the loop also appear in the source tree.
            var destTree = fromAccount.Id == dest.Id ? sourceTree : await LoadTreeAsync(dest, ctx.Ct).ConfigureAwait(false);
            // This is captured before any copy, so it is reported as oldState and compared with
            // ifInState.
            var oldState = StateOf(dest);
            var ifInState = JmapJson.Str(args, "ifInState");
            // A state mismatch aborts the whole method, not just one entry.
            if (ifInState is not null && ifInState != oldState) { throw new JmapMethodException("stateMismatch"); }
            var ifFromInState = JmapJson.Str(args, "ifFromInState");
            if (ifFromInState is not null && ifFromInState != StateOf(fromAccount)) { throw new JmapMethodException("stateMismatch"); }
            var opts = ReadOptions(args);
            var res = new SetResult();
            var pendingDestroy = new HashSet<string>(StringComparer.Ordinal);
            var destroyedFrom = new List<string>();
            foreach (var kv in (args["create"] as JsonObject) ?? new JsonObject())
            {
                var cid = kv.Key;
                if (kv.Value is not JsonObject o) { res.NotCreated[cid] = JmapJson.SetError("invalidArguments"); continue; }
                try
                {
                    var id = JmapJson.Str(o, "id") ?? throw Invalid("id of the node to copy is required.", "id");
                    // The id must be a Guid in the "N" format (32 hex digits). An unparsable id
                    // and a node outside the visible set both give the same notFound error.
                    if (!Guid.TryParseExact(id, "N", out var src) || !sourceTree.Visible.Contains(src))
                        throw new SetErrorException(JmapJson.SetError("notFound"));
                    var srcNode = sourceTree.All[src];
                    // An explicit parentId wins. Without one, a same-account copy goes beside its
                    // source, and a cross-account copy passes null to ParentKey.
                    var parentId = o.ContainsKey("parentId") ? ReadParentId(o) : fromAccount.Id == dest.Id ? sourceTree.ParentIdOf(srcNode) : null;
                    var parentKey = ParentKey(destTree, parentId, ctx, out var parentNode);
                    // The AddChild right is checked only when ParentKey returned a parent node.
                    if (parentNode is not null && !destTree.RightsOf(parentNode).HasFlag(FileRights.AddChild))
                        throw new SetErrorException(JmapJson.SetError("forbidden", "No right to add children here."));
                    // Copying a node into itself or one of its descendants would recurse. This can
                    // only happen within a single account's tree.
                    if (fromAccount.Id == dest.Id && parentNode is not null && (parentNode.Id == srcNode.Id || destTree.IsBelow(parentNode, srcNode.Id)))
                        throw Invalid("A directory cannot be copied into itself.", "parentId");
                    string name;
                    // The name defaults to the source node's name. A validation failure from
                    // FilePaths.ValidateName is reported as invalid against "name".
                    try { name = JmapJson.Str(o, "name") ?? srcNode.Name; name = FilePaths.ValidateName(name); }
                    catch (FileStorageException ex) { throw Invalid(ex.Message, "name"); }
                    var newName = await ResolveNameAsync(destTree, parentKey, name, null, opts, pendingDestroy, res, ctx).ConfigureAwait(false);
                    var (result, _) = await files.CopyAsync(Fctx(ctx), fromAccount.Space.Id, sourceTree.PathOf(srcNode), dest.Space.Id, FilePaths.Combine(FolderPath(destTree, parentKey), newName), false, true, ctx.Ct).ConfigureAwait(false);
                    // Adding the result to the tree and its visible set lets a later entry in the
                    // same request use the copy as its parent, or collide with its name.
                    destTree.Add(result);
                    destTree.Visible.Add(result.Id);
                    ctx.RecordCreated(cid, result.Id.ToString("N"));
                    var fields = new JsonObject { ["id"] = result.Id.ToString("N") };
                    // The name is reported back only when the resolved name differs from the
                    // requested one.
                    if (newName != name) { fields["name"] = newName; }
                    if (!result.IsFolder) { fields["blobId"] = BlobIdOf(result); }
                    res.Created[cid] = fields;
                    // The client's original id string is kept for the optional destroy step.
                    destroyedFrom.Add(id);
                }
                catch (SetErrorException ex) { res.NotCreated[cid] = ex.Error; }
                catch (FileStorageException ex) { res.NotCreated[cid] = ErrorOf(ex); }
            }
            // The space is reloaded so that newState reflects the copies. If the store returns
            // null, the previous space is kept.
            dest.Space = await files.Store.GetSpaceAsync(dest.Space.Id, ctx.Ct).ConfigureAwait(false) ?? dest.Space;
            var responses = new List<JmapResponse>
            {
                new("FileNode/copy", new JsonObject
                {
                    ["fromAccountId"] = fromAccount.Id,
                    ["accountId"] = dest.Id,
                    ["oldState"] = oldState,
                    ["newState"] = StateOf(dest),
                    ["created"] = res.Created.Count > 0 ? res.Created : null,
                    ["notCreated"] = res.NotCreated.Count > 0 ? res.NotCreated : null,
                    ["destroyed"] = res.Destroyed.Count > 0 ? JmapJson.ToArray(res.Destroyed.Distinct()) : null,
                }),
            };
            // The destroy step runs only when the flag is explicitly true and at least one copy
            // succeeded.
            if (JmapJson.Bool(args, "onSuccessDestroyOriginal") == true && destroyedFrom.Count > 0)
            {
                // onDestroyRemoveChildren is set so that folders that were copied along with their
                // contents can be destroyed.
                var dargs = new JsonObject { ["accountId"] = fromAccount.Id, ["destroy"] = JmapJson.ToArray(destroyedFrom), ["onDestroyRemoveChildren"] = true };
                var destroyFrom = JmapJson.Str(args, "destroyFromIfInState");
                if (destroyFrom is not null) { dargs["ifInState"] = destroyFrom; }
                // A method error from the destroy is turned into an "error" response, so the copy
                // response already in the list is still returned.
                try { responses.Add(new("FileNode/set", await SetAsync(dargs, ctx).ConfigureAwait(false))); }
                catch (JmapMethodException ex) { responses.Add(new("error", ex.ToJson())); }
            }
            return responses;
        }
    }
