/*
 * Maps four campaign endpoints: throttle preview, delivery insights, send and create. The three
 * routes that take a campaign id load it from IMailStore and pass its stored tenant to
 * WebAuthnAndStepUpService.ResolveManageAsync before handing the work to a service. Create checks
 * the same right against the tenant named in the body. A missing campaign, a tenant mismatch and a
 * denied right all return 404 rather than 403. Create stores a new CampaignRecord and then calls
 * the rate-envelope step with that record.
 */
using System.Security.Claims;
using Evribex.Core.Abstractions;
using Evribex.Delivery;
using Evribex.Delivery.PurgeList;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for creating a campaign. TenantId is nullable only so the handler can reject a
/// missing value with tenant_required. Status is passed to the record without any check here.
/// </summary>
public record EspCampaignUpsertDto(
    Guid? TenantId,
    string Name,
    Guid? AudienceId,
    string? Subject,
    string? FromAddress,
    string? ReplyTo,
    string? HtmlBody,
    string? PlainBody,
    string Status,
    string? ComplianceMailingFooter,
    bool UseComplianceBodyTemplate,
    string? SegmentCriteriaJson);

/// <summary>
/// The whole body may be absent, and the send handler then treats DryRun as false.
/// </summary>
public record EspCampaignSendRequestDto(bool DryRun);

/// <summary>
/// ESP-style campaign API: campaign upsert, send with dry-run, throttle preview, delivery insights.
/// </summary>
public static class EspCampaignEndpoints
{
    /// <summary>
    /// Each handler takes its store and services as lambda parameters, so the framework binds them
    /// per request.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/esp/campaign-handoff/{id:guid}/throttle-preview",
            async (
                Guid id,
                Guid? tenantId,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                EspAudienceAndCampaignService svc,
                CancellationToken ct) =>
            {
                var campaign = await store.GetCampaignAsync(id, ct);
                if (campaign is null)
                {
                    return Results.NotFound(new { error = "not-found" });
                }

                // The optional tenantId query value only narrows the lookup. A mismatch gives the
                // same 404 body as a denied manage right, so the reply does not separate another
                // tenant's campaign from a forbidden one.
                if (tenantId is not null && tenantId.Value != campaign.TenantId)
                {
                    return Results.NotFound(new { error = "not-found-or-forbidden" });
                }

                // The right is checked against the campaign's stored tenant, not the query value.
                // A null result means the caller may not manage that tenant.
                var m = await auth.ResolveManageAsync(http, campaign.TenantId);
                if (m is null)
                {
                    return Results.NotFound(new { error = "not-found-or-forbidden" });
                }

                // A null preview is mapped to not-found even though the campaign row was found
                // above.
                var pre = await svc.ComputeThrottlePreviewAsync(id, ct);
                if (pre is null)
                {
                    return Results.NotFound(new { error = "not-found" });
                }

                return Results.Ok(pre);
            });

        app.MapGet("/api/esp/campaign-handoff/{id:guid}/delivery-insights",
            async (
                Guid id,
                Guid? tenantId,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                EspAudienceAndCampaignService svc,
                DeliveryInsightService insight,
                CancellationToken ct) =>
            {
                var campaign = await store.GetCampaignAsync(id, ct);
                if (campaign is null)
                {
                    return Results.NotFound(new { error = "not-found" });
                }

                if (tenantId is not null && tenantId.Value != campaign.TenantId)
                {
                    return Results.NotFound(new { error = "not-found-or-forbidden" });
                }

                var m = await auth.ResolveManageAsync(http, campaign.TenantId);
                if (m is null)
                {
                    return Results.NotFound(new { error = "not-found-or-forbidden" });
                }

                var rep = await insight.BuildInsightsAsync(id, ct);
                // The insight report marks absence with the Status string "not-found" rather than
                // null.
                if (rep.Status == "not-found")
                {
                    return Results.NotFound(new { error = "not-found" });
                }

                return Results.Ok(rep);
            });

        // Unlike the two GET routes, send reads no tenantId query value, so only the campaign's
        // own tenant is checked.
        app.MapPost("/api/esp/campaigns/{id:guid}/send",
            async (
                Guid id,
                EspCampaignSendRequestDto? req,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                EspAudienceAndCampaignService svc,
                CancellationToken ct) =>
            {
                var campaign = await store.GetCampaignAsync(id, ct);
                if (campaign is null)
                {
                    return Results.NotFound(new { error = "campaign-not-found" });
                }

                var m = await auth.ResolveManageAsync(http, campaign.TenantId);
                if (m is null)
                {
                    return Results.NotFound(new { error = "not-found-or-forbidden" });
                }

                // The send call needs a GUID actor, taken from the NameIdentifier claim. A caller
                // who passes the manage check but has no such GUID gets 404 unknown-actor.
                var actorId = ResolveSubject(http);
                if (actorId is null)
                {
                    return Results.NotFound(new { error = "unknown-actor" });
                }

                // Source label "human_api" is passed with the actor. The result's HttpStatus picks
                // the reply: 404 returns its Error, 403 returns an empty 403, and any status other
                // than 202 becomes 400. Only 202 returns the full result.
                var res = await svc.TrySendAutomationCampaignAsync(id, req?.DryRun ?? false, actorId.Value, "human_api", ct);
                if (res.HttpStatus == StatusCodes.Status404NotFound)
                {
                    return Results.NotFound(new { error = res.Error });
                }

                if (res.HttpStatus == StatusCodes.Status403Forbidden)
                {
                    return Results.StatusCode(403);
                }

                if (res.HttpStatus != StatusCodes.Status202Accepted)
                {
                    return Results.BadRequest(new { error = res.Error });
                }

                return Results.Accepted(value: res);
            });

        app.MapPost("/api/esp/campaigns", async (
            EspCampaignUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            // Create has no campaign to read a tenant from, so the tenant must come in the body.
            if (req.TenantId is null)
            {
                return Results.BadRequest(new { error = "tenant_required" });
            }

            var tenantId = req.TenantId.Value;
            var m = await auth.ResolveManageAsync(http, tenantId);
            if (m is null)
            {
                return Results.NotFound(new { error = "not-found-or-forbidden" });
            }

            // The id is a fresh Guid on every call and never comes from the request, so each POST
            // yields a new campaign id. The timestamp is set on the server in UTC.
            var row = new CampaignRecord(
                Guid.NewGuid(),
                tenantId,
                req.Name,
                req.AudienceId,
                req.Subject,
                req.FromAddress,
                req.ReplyTo,
                req.HtmlBody,
                req.PlainBody,
                req.Status,
                DateTimeOffset.UtcNow,
                req.ComplianceMailingFooter,
                req.UseComplianceBodyTemplate,
                req.SegmentCriteriaJson);
            await store.UpsertCampaignAsync(row, ct);
            // Runs only after the row is stored, and receives both the record and the tenant. The
            // reply returns just the new id.
            await svc.ApplyRateEnvelopeFromTenantDefaultsIfNoTenantCapsAsync(row, tenantId, ct);
            return Results.Ok(new { id = row.Id });
        });
    }

    /// <summary>
    /// Returns null when there is no user, no NameIdentifier claim, or a claim that is not a GUID;
    /// for example, a claim of "abc" gives null.
    /// </summary>
    private static Guid? ResolveSubject(HttpContext http)
    {
        var sub = http.User?.FindFirstValue(ClaimTypes.NameIdentifier);
        if (sub is null)
        {
            return null;
        }
        return Guid.TryParse(sub, out var g) ? g : null;
    }
}
