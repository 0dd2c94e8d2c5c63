/*
 * Registers the admin HTTP API for inbound-parse routes and their deliveries, with every handler
 * passing its work to InboundParseService. Reads (the route list, a single route, deliveries)
 * require a platform admin. Create, update and delete also accept organization admins through
 * CanMutate. Create binds the route to the caller's organization scope. Update and delete first
 * look up the route's owning organization, answering 404 if it is absent, and only then check that
 * the caller may act on that organization.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Evribex.Protocols.Http;
using Evribex.Security;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body shared by the create and update endpoints.
/// </summary>
public sealed record InboundParseRouteUpsertDto(string Domain, string OutputFormat, bool Enabled);

public static class InboundParseEndpoints
{
    public static void MapInboundParseEndpoints(this WebApplication app) => MapAdmin(app);

    private static void MapAdmin(WebApplication app)
    {
        app.MapGet("/api/inbound-parse/routes", async (
            int? limit,
            string? cursor,
            HttpContext http,
            InboundParseService inbound,
            CancellationToken ct) =>
        {
            // A missing principal makes the comparison false, so anonymous callers also get 403.
            if (http.AuthPrincipal()?.Admin != true) return Results.Forbid();

            var slice = await inbound.ListAsync(limit, cursor, ct);
            // The page is built from the service slice plus the caller's original limit and
            // cursor, and the next cursor comes from the slice.
            return HttpFeedSlice.Ok(
                http,
                HttpPage.OfConfigurable(slice, limit, cursor),
                HttpFeedSlice.AdminColumns,
                slice.NextCursor);
        });

        app.MapGet("/api/inbound-parse/routes/{id:guid}", async (
            Guid id,
            HttpContext http,
            InboundParseService inbound,
            CancellationToken ct) =>
        {
            if (http.AuthPrincipal()?.Admin != true) return Results.Forbid();

            var route = await inbound.GetAsync(id, ct);
            return route is null ? Results.NotFound() : Results.Ok(route);
        });

        app.MapPost("/api/inbound-parse/routes", async (
            InboundParseRouteUpsertDto req,
            HttpContext http,
            InboundParseService inbound,
            CancellationToken ct) =>
        {
            if (!CanMutate(http)) return Results.Forbid();
            var orgId = AdminScopes.OrgIdOf(http);
            // Without an organization scope the route would have no owner, so the request is
            // rejected with a 400 error keyed "organization".
            if (orgId is null) return Results.BadRequest(new { errors = new Dictionary<string, string[]> { ["organization"] = ["Organization scope is required."] } });

            var created = await inbound.CreateAsync(orgId.Value, req.Domain, req.OutputFormat, req.Enabled, ct);
            // The service result's Ok flag picks between returning the created route and a
            // VALIDATION_ERROR 400 carrying the service's error.
            return created.Ok ? Results.Ok(created.Value) : ApiReject.BadRequest("VALIDATION_ERROR", created.Error);
        });

        app.MapPut("/api/inbound-parse/routes/{id:guid}", async (Guid id, InboundParseRouteUpsertDto req, HttpContext http, InboundParseService inbound, CancellationToken ct) =>
        {
            if (!CanMutate(http)) return Results.Forbid();
            // The owner lookup comes before the ownership check, so an unknown id returns 404
            // rather than 403.
            var orgId = await inbound.LookupOrgIdAsync(id, ct);
            if (orgId is null) return Results.NotFound();
            // A non-null result from TryRequireOwning is the denial response and ends the request.
            var denied = AdminScopes.TryRequireOwning(http, orgId); if (denied is not null) return denied;

            var updated = await inbound.UpdateAsync(id, req.Domain, req.OutputFormat, req.Enabled, ct);
            return updated.Ok ? Results.Ok(updated.Value) : ApiReject.BadRequest("VALIDATION_ERROR", updated.Error);
        });

        app.MapDelete("/api/inbound-parse/routes/{id:guid}", async (Guid id, HttpContext http, InboundParseService inbound, CancellationToken ct) =>
        {
            if (!CanMutate(http)) return Results.Forbid();
            var orgId = await inbound.LookupOrgIdAsync(id, ct);
            if (orgId is null) return Results.NotFound();
            var denied = AdminScopes.TryRequireOwning(http, orgId); if (denied is not null) return denied;
            // A false result from DeleteAsync also maps to 404.
            return await inbound.DeleteAsync(id, ct) ? Results.NoContent() : Results.NotFound();
        });

        app.MapGet("/api/inbound-parse/routes/{id:guid}/deliveries", async (
            Guid id,
            int? limit,
            string? cursor,
            HttpContext http,
            InboundParseService inbound,
            CancellationToken ct) =>
        {
            if (http.AuthPrincipal()?.Admin != true) return Results.Forbid();

            var slice = await inbound.ListDeliveriesAsync(id, limit, cursor, ct);
            return HttpFeedSlice.Ok(
                http,
                HttpPage.OfConfigurable(slice, limit, cursor),
                HttpFeedSlice.AdminColumns,
                slice.NextCursor);
        });
    }

    /// <summary>
    /// True for a platform admin or an organization admin; a null principal yields false through
    /// the null-coalescing default.
    /// </summary>
    private static bool CanMutate(HttpContext http)
    {
        var p = http.AuthPrincipal();
        return p?.Admin == true || (p?.IsOrgAdmin ?? false);
    }
}
