using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Auth;

/// <summary>
/// The ONE enforcement point for tenant isolation of the mail/admin management APIs.
///
/// Two rules:
///   1. Server-wide config is ServerAdmin-only.
///   2. Anything naming an account, domain or tenant resolves the target NOW and checks whose
///      it is, against the CALLER's tenant.
/// </summary>
public static class TenantScopeGuard
{
    public const string ServerAdminOnlyError = "SERVER_ADMIN_ONLY";

    /// <summary>403 for a server-wide change by a non-ServerAdmin.</summary>
    public static IResult ServerAdminOnly(string what = null) =>
        Results.Json(new
        {
            error = ServerAdminOnlyError,
            error_de = string.IsNullOrEmpty(what) ? "Nur ein ServerAdmin darf diese serverweite Einstellung ändern." : $"Nur ein ServerAdmin darf {what}.",
            error_en = "Only a server administrator may change this server-wide setting."
        }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Admit a target ADDRESS only if it resolves to an existing domain inside the caller's
    /// tenant. Returns null when the target is in-tenant, otherwise the error to send — so every
    /// caller does `var denied = await ...; if (denied is not null) return denied;`.
    ///
    /// Addressing by PrincipalId uses <see cref="CheckPrincipalIdInTenantAsync"/> instead.
    /// </summary>
    public static async Task<IResult> CheckAddressInTenantAsync(
        IMailStore store, string address, Guid tenantId, CancellationToken ct)
    {
        // The address is lowercased before validation, so the error message echoes the normalised
        // form.
        var a = (address ?? string.Empty).Trim().ToLowerInvariant();
        if (!MailNameRules.IsValidAddress(a))
            return Results.BadRequest(new { error = "INVALID_ADDRESS", error_de = $"'{a}' ist keine gültige E-Mail-Adresse.", error_en = "Invalid mail address." });

        if (await IsAddressInTenantAsync(store, a, tenantId, ct)) return null;
        // An address that passes validation but has an unknown or foreign domain gets the same 403
        // for both cases.
        return DomainNotInTenant(AdminRoles.DomainOf(a));
    }

    /// <summary>
    /// Does this ADDRESS resolve to a domain in the caller's tenant? For callers that want the
    /// answer without the 403.
    /// </summary>
    public static async Task<bool> IsAddressInTenantAsync(IMailStore store, string address, Guid tenantId, CancellationToken ct)
    {
        var domainName = AdminRoles.DomainOf(address);
        // An address with no domain part is never in a tenant and costs no store lookup.
        if (domainName.Length == 0) return false;
        var domain = await store.GetDomainByNameAsync(domainName, ct);
        return domain is not null && domain.TenantId == tenantId;
    }

    /// <summary>
    /// Admit a DOMAIN selected by ID. Null when no domain is given or it is in the caller's tenant.
    /// </summary>
    public static async Task<IResult> CheckDomainIdInTenantAsync(
        IMailStore store, Guid? domainId, Guid tenantId, CancellationToken ct)
    {
        // A missing id means there is nothing to check; it is allowed through rather than denied.
        if (domainId is not { } id) return null;
        var d = await store.GetDomainByIdAsync(id, ct);
        // An unknown id and a foreign domain both give 403; for an unknown id the message echoes
        // the raw id.
        return d is not null && d.TenantId == tenantId ? null : DomainNotInTenant(d?.Name ?? id.ToString());
    }

    /// <summary>
    /// Admit an account selected by ID. Null when no account is given or it is in the caller's tenant.
    /// </summary>
    public static async Task<IResult> CheckPrincipalIdInTenantAsync(
        IMailStore store, Guid? principalId, Guid tenantId, CancellationToken ct)
    {
        // As with domains, a null id passes unchecked.
        if (principalId is not { } id) return null;
        var p = await store.GetPrincipalByIdAsync(id, ct);
        // An account that does not exist is answered the same way as one in another tenant.
        return p is not null && p.TenantId == tenantId ? null
            : Results.Json(new { error = "PRINCIPAL_NOT_IN_TENANT", error_de = "Das Konto gehört nicht zu Ihrem Mandanten.", error_en = "The account does not belong to your tenant." }, statusCode: StatusCodes.Status403Forbidden);
    }

    public static IResult DomainNotInTenant(string domainName) =>
        Results.Json(new
        {
            error = "DOMAIN_NOT_IN_TENANT",
            error_de = $"Die Domain '{domainName}' gehört nicht zu Ihrem Mandanten.",
            error_en = "The domain does not belong to your tenant."
        }, statusCode: StatusCodes.Status403Forbidden);
}
