/*
 * Applies a JMAP shareWith value to a folder by reconciling it with the owner's existing file
 * grants on that folder. Input is validated into a map from grantee to permissions. Existing
 * grantees missing from that map are added with SharePermissions.None, and each entry is then
 * upserted. Failures surface as SetErrorException, which carries a JMAP set-error object.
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
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Jmap;

public sealed partial class JmapFileNodeExtension : IJmapExtension, IJmapQuotaSource
{
    /// <summary>
    /// The exception message is the error's type, or serverError when the type is absent.
    /// </summary>
    private sealed class SetErrorException(JsonObject err) : Exception(err["type"]?.GetValue<string>() ?? "serverError")
    {
        public JsonObject Error { get; } = err;
    }

    /// <summary>
    /// Replaces the folder's share grants with the ones in <paramref name="value"/>;
    /// grantees no longer listed are set to no permissions.
    /// </summary>
    private async Task ApplyShareWithAsync(Tree t, FileNode folder, JsonNode? value, JmapCallContext ctx)
    {
        // Only an owning account whose space has an owner principal id may share; that id becomes
        // the grant owner.
        if (!t.Acct.IsOwner || t.Acct.Space.OwnerPrincipalId is not Guid ownerId)
            throw new SetErrorException(JmapJson.SetError("forbidden", "Only the owner may share.", new JsonArray("shareWith")));

        if (value is not null && value is not JsonObject)
            throw Invalid("shareWith must be an object or null.", "shareWith");

        var wanted = new Dictionary<Guid, SharePermissions>();
        // A null value acts as an empty object, so every existing grant is cleared to None.
        foreach (var (key, entry) in value as JsonObject ?? new JsonObject())
        {
            // Rejects non-GUID keys, the owner's own id and non-object values.
            if (!Guid.TryParse(key, out var granteeId) || granteeId == ownerId || entry is not JsonObject perms)
                throw Invalid($"Invalid shareWith entry '{key}'.", "shareWith");
            wanted[granteeId] = ToShare(perms);
        }

        // Grants are matched to the folder by its id in hyphen-free N format.
        var resourceId = folder.Id.ToString("N");
        var existing = sharing.ListGrantsByOwner(ownerId, ShareResourceKind.Files)
            .Where(g => g.ResourceId == resourceId)
            .ToList();
        foreach (var grant in existing.Where(g => !wanted.ContainsKey(g.GranteeId)))
            wanted[grant.GranteeId] = SharePermissions.None;

        foreach (var (granteeId, permissions) in wanted)
        {
            var result = await sharing.UpsertGrantAsync(
                new ShareGrantRequest(ownerId, ShareResourceKind.Files, resourceId, ShareGranteeKind.User, granteeId, permissions, true),
                ctx.User, ctx.Ct).ConfigureAwait(false);
            // Upserts run one at a time and stop at the first failure, so earlier grants stay
            // saved.
            if (!result.Succeeded)
                throw Invalid(result.ErrorMessage ?? "The share could not be saved.", "shareWith");
        }
    }
}
