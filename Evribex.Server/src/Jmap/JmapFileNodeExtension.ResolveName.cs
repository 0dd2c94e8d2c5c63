/*
 * Chooses the name a node takes under a parent folder when a sibling already uses it. Names are
 * compared ordinally among the parent's children in the shared tree, excluding the node itself.
 * When the clashing sibling is destroyed or replaced, both the tree and the batch result are
 * updated so later steps in the same call see the change.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    /// <summary>Settles a name clash under a parent folder: a sibling already queued for
    /// destruction in the same batch is destroyed first; otherwise the "onExists" option decides
    /// between failing, taking a numbered free name, or replacing the existing node.</summary>
    private async Task<string> ResolveNameAsync(Tree t, Guid parentKey, string name, Guid? self,
        SetOptions opts, HashSet<string> pendingDestroy, SetResult res, JmapCallContext ctx)
    {
        // Excluding self means keeping a node's own current name is not a clash.
        FileNode? Sibling(string candidate) =>
            t.SiblingsOf(parentKey).FirstOrDefault(n => n.Id != self && string.Equals(n.Name, candidate, StringComparison.Ordinal));

        var existing = Sibling(name);
        if (existing is null)
            return name;
        var existingId = existing.Id.ToString("N");

        if (pendingDestroy.Contains(existingId))
        {
            // Destroying the queued sibling now lets one batch destroy "x" and reuse "x". It is
            // then dropped from pendingDestroy so it is not destroyed a second time.
            await RunDestroy(t, [existingId], res, opts.RemoveChildren, ctx).ConfigureAwait(false);
            pendingDestroy.Remove(existingId);
            // If the sibling is still present after the destroy, the onExists handling below still
            // applies.
            if (Sibling(name) is null)
                return name;
        }

        switch (opts.OnExists)
        {
            case "rename":
                // Tries suffixes 2 through 9999 in order. For example, if suffixes 2 and 3 are
                // taken, 4 is returned.
                for (var n = 2; n < 10000; n++)
                {
                    var candidate = FilePaths.NumberedName(name, n);
                    if (Sibling(candidate) is null)
                        return candidate;
                }
                throw new SetErrorException(JmapJson.SetError("alreadyExists", "No free name.", null));

            case "replace":
                if (!t.Visible.Contains(existing.Id))
                    throw new SetErrorException(JmapJson.SetError("forbidden", null, null));
                if (!t.RightsOf(existing).HasFlag(FileRights.Delete))
                    throw new SetErrorException(JmapJson.SetError("forbidden", "No right to replace the existing node.", null));
                // Here SiblingsOf lists the existing folder's own children.
                if (existing.IsFolder && t.SiblingsOf(existing.Id).Any() && !opts.RemoveChildren)
                    throw new SetErrorException(JmapJson.SetError("nodeHasChildren", "The existing directory has children.", null));

                await this.files.DeleteAsync(this.Fctx(ctx), t.SpaceId, t.PathOf(existing), ctx.Ct).ConfigureAwait(false);
                res.Destroyed.Add(existingId);
                // Descendants are listed as destroyed along with the replaced node.
                res.Destroyed.AddRange(Descendants(t, existing).Select(d => d.Id.ToString("N")));
                // Removing it from the tree keeps later Sibling lookups in this batch from finding
                // it.
                t.Remove(existing.Id);
                return name;

            // Any other onExists value fails. The error carries the clashing node's id.
            default:
                JsonObject error = JmapJson.SetError("alreadyExists", "A sibling has this name.", null);
                error["existingId"] = existingId;
                throw new SetErrorException(error);
        }
    }
}
