/*
 * Registers three settings routes. Each one resolves the caller's actor context, passes it or its
 * parts to CentralSignatureService, and returns the result as JSON with the shared owAppResult
 * options. The handlers keep no state, and every dependency is bound or injected per request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Security.Outbound;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Central Domain Signature HTTP surface.
/// </summary>
internal static class CentralSignatureEndpoints
{
    /// <summary>
    /// Returns the same builder so further mappings can chain onto it.
    /// </summary>
    internal static IEndpointRouteBuilder MapCentralSignatureEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPut("/api/settings/central/sync", async (
            string id, SignatureCampaignUpsertDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CentralSignatureService svc, CancellationToken ct) =>
        {
            // Resolved first because the actor carries the identity and organisation the save runs
            // under.
            var actor = AuthServices.ResolveActorContext(http.Request, auth);
            var result = await svc.SaveSettingsAsync(req, actor, store, ct);
            return Microsoft.AspNetCore.Http.Results.Json(result, owAppResult.JsonOpts);
        }).WithName("PutCentralSignatureSync");

        endpoints.MapGet("/api/settings/central/general", async (
            string email, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            CentralSignatureService svc, CancellationToken ct) =>
        {
            var actor = AuthServices.ResolveActorContext(http.Request, auth);
            // User, organisation and client IP all come from the resolved session, and a missing
            // IP is passed as an empty string rather than null.
            var result = await svc.PullSignaturesAsync(actor.UserEmail, actor.OrgDomain, actor.Session.IpAddress ?? "", ct);
            return Microsoft.AspNetCore.Http.Results.Json(result, owAppResult.JsonOpts);
        }).WithName("GetCentralSignatureGeneral");

        endpoints.MapPut("/api/settings/central/validation", async (
            string email, UserProfileOverride req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            CentralSignatureService svc, CancellationToken ct) =>
        {
            var actor = AuthServices.ResolveActorContext(http.Request, auth);
            // Scopes the override to the caller's organisation, while the target address binds
            // from the query string.
            var result = await svc.PushUserProfileOverrideAsync(actor.OrgDomain, email, req,
                actor.Session.IpAddress ?? "", ct);
            return Microsoft.AspNetCore.Http.Results.Json(result, owAppResult.JsonOpts);
        }).WithName("PutCentralSignatureValidation");

        return endpoints;
    }
}
