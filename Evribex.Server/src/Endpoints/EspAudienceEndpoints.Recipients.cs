using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Email;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

// ESP audiences and campaign recipients. All routes are authenticated (no
// AllowAnonymous) and tenant-scoped: the caller resolves a tenant membership through
// ITenantResolver, matching the EPP/DNS endpoint pattern. Cross-tenant access surfaces as
// 404 (NULL tenant) or 403 (tenant mismatch) by inheriting ResourceTenancy semantics. The
// campaign-recipient remove endpoint is the GDPR tombstone path — audit-recorded by the
// service, not hard-deleted from the store.
public static class EspAudienceEndpoints
{
    // POST /v1/campaigns/{id}/recipients
    public static async Task<IResult> AddRecipients(
        Guid id,
        Guid? tenantId,
        EspContactUpsertDto req,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        EspAudienceAndCampaignService svc,
        CancellationToken ct)
    {
        var resolver = http.RequestServices.GetRequiredService<ITenantResolver>();
        var resolution = resolver.Resolve(http.User, tenantId);
        // With no tenant, the response is 404. A caller with several memberships and no usable
        // tenantId gets 403 rather than having one picked for them.
        switch (resolution)
        {
            case NoTenantResolution:
                return Results.NotFound(ErrorResponse.Create("tenant_not_found", "Tenant not found"));
            case MultiMembershipUnresolved:
                return Results.Forbid();
        }
        // Only a primary-user or API-token resolution carries a tenant the caller may act on. Any
        // other resolution type falls through to null and is refused with 403.
        var authorized = resolution switch
        {
            PrimaryUserResolution p => p,
            ApiTokenResolution t => t,
            _ => null,
        };
        if (authorized is null) return Results.Forbid();

        // Tenant-ownership check up front so a bad campaign id (foreign tenant) surfaces as
        // 404 without spending rate-limit budget. Cross-tenant lookup returns null because
        // the underlying WHERE filter pairs the (id, tenant_id) tuple.
        var campaign = store.GetEspCampaign(id, authorized.TenantId);
        if (campaign is null)
            return Results.NotFound(ErrorResponse.Create("not_found", "Campaign not found"));

        // Step-up re-check runs after the tenant-ownership lookup so a foreign-tenant
        // campaign never reaches step-up.
        var stepUpRejection = TenantEndpoints.RequireRecentStepUp(
            http, auth, authorized.TenantId, TenantStepUpOperations.CampaignSend);
        if (stepUpRejection is not null) return stepUpRejection;

        // Only the canonical address reaches the service. The null-forgiving use below relies on
        // TryCreate returning true only with a value set.
        if (!EmailAddress.TryCreate(req.Email, out var canonical))
            return Results.BadRequest(ErrorResponse.Create(
                "invalid_request", "Email address is malformed."));

        var (ok, failureReason) = svc.TryAddRecipient(
            id, authorized.TenantId, canonical!, req.Attributes);
        // A rejection by the service is reported as 400 with its own reason text, so failureReason
        // is expected to be set whenever ok is false.
        if (!ok)
            return Results.BadRequest(ErrorResponse.Create("invalid_request", failureReason!));
        return Results.NoContent();
    }

    // DELETE /v1/campaigns/{id}/recipients/{email}?tenantId=
    public static async Task<IResult> RemoveRecipient(
        Guid id,
        string email,
        Guid? tenantId,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        EspAudienceAndCampaignService svc,
        CancellationToken ct)
    {
        var resolver = http.RequestServices.GetRequiredService<ITenantResolver>();
        var resolution = resolver.Resolve(http.User, tenantId);
        switch (resolution)
        {
            case NoTenantResolution:
                return Results.NotFound(ErrorResponse.Create("tenant_not_found", "Tenant not found"));
            case MultiMembershipUnresolved:
                return Results.Forbid();
        }
        var authorized = resolution switch
        {
            PrimaryUserResolution p => p,
            ApiTokenResolution t => t,
            _ => null,
        };
        if (authorized is null) return Results.Forbid();

        // Tenant-ownership check up front so a foreign-tenant campaign id yields 404 without
        // the store-level tombstone UPDATE acquiring a row lock.
        var campaign = store.GetEspCampaign(id, authorized.TenantId);
        if (campaign is null)
            return Results.NotFound(ErrorResponse.Create("not_found", "Campaign not found"));

        var stepUpRejection = TenantEndpoints.RequireRecentStepUp(
            http, auth, authorized.TenantId, TenantStepUpOperations.CampaignSend);
        if (stepUpRejection is not null) return stepUpRejection;

        string decoded;
        // The email arrives as a route segment that may still be percent-encoded, so it is
        // unescaped before validation. This lets the same address match its canonical stored form
        // however the client encoded it. An escape sequence that cannot be decoded is answered
        // with 400 rather than an exception.
        try { decoded = Uri.UnescapeDataString(email); }
        catch (UriFormatException)
        {
            return Results.BadRequest(ErrorResponse.Create(
                "invalid_request", "Email path parameter is malformed."));
        }
        // Validation runs on the decoded text, so a well-formed address that was encoded in the
        // path is still accepted.
        if (!EmailAddress.TryCreate(decoded, out var canonical))
            return Results.BadRequest(ErrorResponse.Create(
                "invalid_request", "Email path parameter is malformed."));

        var (ok, failureReason) = svc.TryRemoveRecipient(id, authorized.TenantId, canonical!);
        // A failed removal maps to 404 with the service's reason, unlike the add path, where a
        // failure is a 400.
        if (!ok)
            return Results.NotFound(ErrorResponse.Create("recipient_not_found", failureReason!));
        return Results.NoContent();
    }
}
