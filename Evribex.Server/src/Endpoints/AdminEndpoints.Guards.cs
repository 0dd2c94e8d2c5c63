using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeKit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Admin REST endpoints. All routes live under <c>/api/admin</c> and
/// require an authenticated principal with a sufficient admin role;
/// callers without it get 403.
/// </summary>
public static partial class AdminEndpoints
{
    /// <summary>Standard 403 body for endpoints gated by <see cref="Server.Features.FeatureGate"/> (Business+).</summary>
    internal static IResult BusinessLicenseRequired()
        => Results.Json(new
        {
            code            = "BUSINESS_LICENSE_REQUIRED",
            message         = "Diese Funktion gehört zu Business. Lizenz bestellen oder im Admin unter Lizenz & Cluster \"Business-Funktionen zur Demo aktivieren\".",
            messageEn       = "This feature is part of Business. Order a license or turn on \"Enable Business features for demo\" in Admin > License & cluster.",
            upgradeUrl      = "https://evribex.example/pricing",
        }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Returns the caller principal when authenticated and holding at least <paramref name="minRole"/>.
    /// </summary>
    internal static async Task<(Evribex.Core.Domain.Principal? Admin, IResult? Error)> RequireAdminAsync(
        HttpContext http,
        Evribex.Security.Auth.WebAuthnAndStepUpService auth,
        Evribex.Core.Abstractions.IMailStore store,
        Evribex.Core.Domain.AdminRole minRole,
        CancellationToken ct)
    {
        var (actor, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (actor is null)
            return (null, Results.Unauthorized());
        // An authenticated caller with too low a role gets 403, while a missing principal gets 401
        // above. Refused calls never reach the audit record below.
        if (!Evribex.Core.Domain.AdminRoles.MeetsAdminRequirement(actor.Role, minRole))
            return (null, Results.Json(new { code = "FORBIDDEN", message = $"Requires {minRole} privileges." }, statusCode: StatusCodes.Status403Forbidden));

        // Audit log admin actions so we have a forensic trail. Only
        // mutating methods (POST/PUT/DELETE) log — read-only admin
        // dashboards otherwise drown the log in noise.
        if (!HttpMethods.IsGet(http.Request.Method) &&
            !HttpMethods.IsHead(http.Request.Method) &&
            !HttpMethods.IsOptions(http.Request.Method))
        {
            // If the audit service is not registered, the action proceeds unlogged.
            http.RequestServices.GetService<Server.Services.SecurityAuditLogService>()?.Record(
                actor.Name,
                "Admin." + http.Request.Method,
                http.Request.Path.Value ?? "/api/admin",
                http.Connection.RemoteIpAddress,
                null,
                actor.TenantId);
        }

        return (actor, null);
    }

    /// <summary>True when the admin must not change or remove this resource (cross-tenant reads are elsewhere).</summary>
    private static bool CannotMutateTarget(Evribex.Core.Domain.Principal adminUser, Evribex.Core.Domain.MailDomain target)
        => !Evribex.Core.Domain.AdminRoles.CanManageDomain(adminUser, target);

    private static bool CannotMutateTarget(Evribex.Core.Domain.Principal adminUser, Evribex.Core.Domain.Principal target)
        => !Evribex.Core.Domain.AdminRoles.CanManagePrincipal(adminUser, target);

    /// <summary>
    /// Returns a machine code + German message when a pending mutation on
    /// <paramref name="target"/> would lock the platform out of server administration.
    /// <paramref name="targetRole"/> / <paramref name="targetActive"/> are the values
    /// the caller wants to set (post-change view).
    /// </summary>
    internal static async Task<(string Code, string Message)?> CheckAdminLockoutReasonAsync(
        Evribex.Core.Abstractions.IMailStore store,
        Evribex.Core.Domain.Principal caller,
        Evribex.Core.Domain.Principal target,
        Evribex.Core.Domain.AdminRole targetRole,
        bool targetActive,
        Evribex.Core.Domain.PrincipalType targetType,
        CancellationToken ct)
    {
        // Non-user principals can't hold admin administration rights — treat as None for safety checks.
        var post = targetType == Evribex.Core.Domain.PrincipalType.User ? targetRole : Evribex.Core.Domain.AdminRole.None;

        if (caller.Id == target.Id)
        {
            // Self-deactivation is checked before the role, so it wins when both change at once.
            if (!targetActive)
                return ("CANNOT_DEACTIVATE_SELF", "Das aktuell angemeldete Admin-Konto kann nicht selbst deaktiviert werden.");

            var callerIsServerOrTenant = caller.Role is Evribex.Core.Domain.AdminRole.ServerAdmin or Evribex.Core.Domain.AdminRole.TenantAdmin;
            // Pattern matching binds tighter than &&, so this reads (post is ServerAdmin or
            // TenantAdmin) && User. Dropping from ServerAdmin to TenantAdmin passes here and is
            // caught only by the last-ServerAdmin check below.
            var postIsAdmin = post is Evribex.Core.Domain.AdminRole.ServerAdmin or Evribex.Core.Domain.AdminRole.TenantAdmin
                              && targetType == Evribex.Core.Domain.PrincipalType.User;
            if (callerIsServerOrTenant && !postIsAdmin)
                return ("CANNOT_DEMOTE_SELF", "Die eigene Admin-Rolle kann nicht selbst entfernt werden.");
        }

        // This reads the stored state, while the next condition reads the requested state. The
        // check only matters when an active ServerAdmin stops being one.
        var targetIsActiveServerAdmin = target.Type == Evribex.Core.Domain.PrincipalType.User
                                        && target.Role == Evribex.Core.Domain.AdminRole.ServerAdmin
                                        && target.IsActive
                                        && target.DeletedAtUtc is null;

        var postStillServerAdmin = targetType == Evribex.Core.Domain.PrincipalType.User
                                   && post == Evribex.Core.Domain.AdminRole.ServerAdmin
                                   && targetActive;

        if (targetIsActiveServerAdmin && !postStillServerAdmin)
        {
            var all = await store.ListPrincipalsAsync(null, null, false, ct);
            // The target itself is excluded, and only active, undeleted User principals count as
            // remaining ServerAdmins.
            var otherServerAdmins = all.Any(p =>
                p.Id != target.Id
                && p.Type == Evribex.Core.Domain.PrincipalType.User
                && p.Role == Evribex.Core.Domain.AdminRole.ServerAdmin
                && p.IsActive
                && p.DeletedAtUtc is null);
            if (!otherServerAdmins)
                return ("LAST_SERVER_ADMIN", "Der letzte aktive ServerAdmin kann nicht herabgestuft, deaktiviert oder gelöscht werden. Bitte zuerst ein zweites ServerAdmin-Konto anlegen.");
        }

        // Null means the change keeps at least one way into server administration.
        return null;
    }

    internal static async Task<IResult?> CheckAliasDomainAddressAsync(
        Evribex.Core.Abstractions.IMailStore store,
        string cleanAddress,
        CancellationToken ct)
    {
        // LastIndexOf splits at the final '@'. An empty local part or empty domain yields null, so
        // this check makes no decision on malformed addresses.
        var at = cleanAddress.LastIndexOf('@');
        if (at <= 0 || at >= cleanAddress.Length - 1) return null;

        var localPart = cleanAddress[..at];
        var domainName = cleanAddress[(at + 1)..];

        var dom = await store.GetDomainByNameAsync(domainName, ct);
        // An unknown domain, or one without a primary, is not an alias domain and passes.
        if (dom?.PrimaryDomainId is not { } pid) return null;

        var primary = await store.GetDomainByIdAsync(pid, ct);
        // A primary id that no longer resolves produces no conflict.
        if (primary is null) return null;

        return Results.Conflict(new
        {
            code = "ALIAS_DOMAIN_ADDRESS",
            message = $"'{dom.Name}' ist eine Alias-Domain von '{primary.Name}'. " +
                      $"E-Mails an '{cleanAddress}' werden automatisch an '{localPart}@{primary.Name}' zugestellt; " +
                      $"bitte das Konto bzw. den Alias auf '{primary.Name}' anlegen.",
        });
    }

    internal static async Task<IResult?> CheckAdminLockoutAsync(
        Evribex.Core.Abstractions.IMailStore store,
        Evribex.Core.Domain.Principal caller,
        Evribex.Core.Domain.Principal target,
        Evribex.Core.Domain.AdminRole targetRole,
        bool targetActive,
        Evribex.Core.Domain.PrincipalType targetType,
        CancellationToken ct)
    {
        var reason = await CheckAdminLockoutReasonAsync(store, caller, target, targetRole, targetActive, targetType, ct);
        // A lockout reason becomes 409 Conflict, and null lets the caller continue.
        return reason is { } r
            ? Results.Conflict(new { code = r.Code, message = r.Message })
            : null;
    }

    /// <summary>
    /// Push a real-time <c>SessionRevoked</c> event to every realtime
    /// connection of <paramref name="principalId"/>, so an already-open
    /// tab learns about the revocation without waiting for its next API call.
    /// </summary>
    private static async Task NotifySessionRevokedAsync(HttpContext http, Guid principalId, CancellationToken ct)
    {
        // Without SignalR registered, no push is sent. The revoked session is then noticed only on
        // its next API call.
        var hubContext = http.RequestServices.GetService<Microsoft.AspNetCore.SignalR.IHubContext<Server.Hubs.WebmailHub>>();
        if (hubContext is not null)
        {
            // The per-principal group reaches every open tab or connection of that account.
            await hubContext.Clients.Group(Server.Hubs.WebmailHub.UserGroup(principalId))
                .SendAsync("SessionRevoked", new { principalId }, ct);
        }
    }

    /// <summary>
    /// True when the certificate's domain name or one of its subject alternative
    /// names matches <paramref name="host"/>, either exactly or via a single-label wildcard.
    /// </summary>
    internal static bool CertificateCoversHost(Evribex.Core.Domain.TlsCertificateRecord certificate, string host)
    {
        // The primary domain name is checked too, so a certificate whose SAN list omits it still
        // matches.
        foreach (var name in certificate.SubjectAlternativeNames.Append(certificate.DomainName))
        {
            // Only the certificate names are trimmed and lowercased. The host is compared
            // ordinally as given, so it must already be lowercase and have no trailing dot to
            // match.
            var candidate = name.Trim().TrimEnd('.').ToLowerInvariant();
            if (candidate == host)
                return true;

            // The host must have exactly one label before the wildcard suffix. For example, with
            // "*.example.com" (13 chars) and "mail.example.com" (16 chars), the first dot must sit
            // at 16 - 13 + 1 = 4, which it does. "a.b.example.com" puts it at 1, not 5, so it is
            // rejected.
            if (candidate.StartsWith("*.", StringComparison.Ordinal)
                && host.EndsWith(candidate[1..], StringComparison.Ordinal)
                && host.IndexOf('.') == host.Length - candidate.Length + 1)
                return true;
        }

        return false;
    }
}
