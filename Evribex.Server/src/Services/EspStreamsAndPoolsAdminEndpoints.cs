/*
 * Registers the administrative HTTP endpoints for ESP streams, IP pools and per-stream monthly
 * quotas: one read route and three write routes. Each handler resolves the caller through
 * HttpAuthHelper, checks the caller's role, and delegates the work to EspStreamsAndIpPoolService.
 * After a successful write, the handler returns a freshly loaded admin snapshot rather than
 * echoing the request. The s_mapped table records each route builder that has already been mapped.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Microsoft.AspNetCore.Routing;
using Evribex.Server.Auth;

namespace Evribex.Server.Services;

/// <summary>
/// ESP stream registry + IP pools + per-stream monthly quotas.
/// </summary>
public static class EspStreamsAndPoolsAdminEndpoints
{
    // Keyed per route builder; entries clear when that builder is GC'd.
    private static readonly ConditionalWeakTable<IEndpointRouteBuilder, object> s_mapped = [];

    public static void MapEspStreamsAndPoolsAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // A second call with the same builder returns here, so the routes are not registered twice
        // on that builder.
        if (s_mapped.TryGetValue(app, out _))
            return;
        s_mapped.Add(app, new object());

        // Read access covers server and tenant admins; every write route below is narrower.
        app.MapGet("/api/admin/esp/streams-pools", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, EspStreamsAndIpPoolService espSvc, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // A null principal fails this property pattern, so an unauthenticated caller gets 403,
            // the same as a caller with the wrong role.
            if (admin is not { Role: AdminRole.ServerAdmin or AdminRole.TenantAdmin })
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            var snapshot = await espSvc.GetAdminSnapshotAsync(admin, store, ct);
            return Results.Ok(snapshot);
        });

        app.MapPut("/api/admin/esp/streams", async (UpdateEspStreamsRequestDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, EspStreamsAndIpPoolService espSvc, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is not { Role: AdminRole.ServerAdmin })
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            var (ok, code, message) = await espSvc.UpdateStreamsAsync(admin, req, ct, store);
            if (!ok)
            {
                // Only the known service codes are mapped to specific statuses. For example,
                // "STREAM_ID_CONFLICT" becomes 409, while any other code, including null, falls
                // through to 400.
                var status = code switch
                {
                    "FORBIDDEN_TENANT" or "FORBIDDEN_POOL" => StatusCodes.Status403Forbidden,
                    "STREAM_ID_CONFLICT" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status400BadRequest
                };
                return Results.Json(new { ok = false, code, message }, statusCode: status);
            }

            // The snapshot is loaded again after the update, so the response shows the state as
            // stored.
            var snapshot = await espSvc.GetAdminSnapshotAsync(admin, store, ct);
            return Results.Ok(new { ok = true, esp = snapshot });
        });

        app.MapPut("/api/admin/esp/pools", async (UpdateEspPoolsRequestDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, EspStreamsAndIpPoolService espSvc, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // Unlike the other routes, this one splits the checks. A missing principal gets a bare
            // 403, while an authenticated caller who is not a server admin gets the response built
            // by TenantScopeGuard.ServerAdminOnly.
            if (admin is null)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            if (!AdminRoles.IsServerAdmin(admin))
                return TenantScopeGuard.ServerAdminOnly(null);

            // The pool update receives neither the principal nor the store. Every failure code
            // returns 400.
            var (ok, code, message) = await espSvc.UpdatePoolsAsync(req, ct);
            if (!ok)
                return Results.BadRequest(new { ok = false, code, message });

            var snapshot = await espSvc.GetAdminSnapshotAsync(admin, store, ct);
            return Results.Ok(new { ok = true, esp = snapshot });
        });

        app.MapPut("/api/admin/esp/monthly-quotas", async (UpdateEspMonthlyQuotasRequestDto req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            EspStreamsAndIpPoolService espSvc, CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is not { Role: AdminRole.ServerAdmin })
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Here the service chooses the HTTP status itself, and this route passes it through
            // unchanged.
            var (ok, http_code, code, message) = await espSvc.UpdateMonthlyQuotasAsync(admin, req, store, ct);
            if (!ok)
                return Results.Json(new { ok = false, code, message }, statusCode: http_code);

            var snapshot = await espSvc.GetAdminSnapshotAsync(admin, store, ct);
            return Results.Ok(new { ok = true, esp = snapshot });
        });
    }
}
