using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services;

namespace Evribex.Server.Auth;

/// <summary>
/// Access check for mailbox-scoped API endpoints: the caller may act on its
/// own mailbox, or on another principal's mailbox when a share grants the
/// required permission set.
/// </summary>
public static class MailboxAccessGuard
{
    /// <summary>
    /// Returns <c>null</c> when <paramref name="actor"/> fulfils
    /// <paramref name="required"/> for <paramref name="ownerPrincipalId"/>'s
    /// mailbox (or <paramref name="mailboxId"/> within it). Without a
    /// <paramref name="mailboxId"/> the wildcard resource id is checked.
    /// Otherwise returns the HTTP result to surface: a JSON <c>403
    /// FORBIDDEN</c> body listing the required permissions, or a bare
    /// <c>404</c> when the owner principal is unknown, deleted or outside the
    /// actor's own tenant.
    /// </summary>
    public static async Task<IResult?> DenyAsync(
        SharingService sharing,
        IMailStore store,
        Principal actor,
        Guid ownerPrincipalId,
        Guid? mailboxId,
        SharePermissions required,
        CancellationToken ct)
    {
        if (ownerPrincipalId == actor.Id)
        {
            return null;
        }

        var owner = await store.GetPrincipalByIdAsync(ownerPrincipalId, ct);
        // Unknown, deleted and other-tenant owners all get the same bare 404, so the response does
        // not show whether the principal exists.
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId)
        {
            return Results.NotFound();
        }

        // Hyphenated "D" form; with no mailbox id, only the wildcard "*" is checked.
        var resourceId = mailboxId?.ToString("D") ?? "*";
        var granted = await sharing.GetEffectivePermissionsAsync(
            actor, ownerPrincipalId, ShareResourceKind.Mailbox, resourceId, ct);
        // Every bit of required must be granted; a partial grant is denied. A zero required set
        // passes for any live owner in the actor's tenant.
        if ((granted & required) == required)
        {
            return null;
        }

        // Lists the whole required set, not only the bits lacking.
        return Results.Json(
            new { error = "FORBIDDEN", detail = "Kein Zugriff auf dieses Postfach (fehlende Freigabe).", missing = SharePermissionEvaluator.ToNames(required) },
            statusCode: StatusCodes.Status403Forbidden);
    }
}
