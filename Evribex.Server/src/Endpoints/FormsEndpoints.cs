/*
 * Maps the subscription forms HTTP API: listing, loading, rendering and toggling forms, service
 * data views and a cluster health check, and it starts a background worker. Handlers with injected
 * services check access inline through RequireViewer or RequireAdmin. The static service routes
 * get the same checks from endpoint filters, which resolve the services from the request scope.
 * Every non-admin route needs the mail-view scope; admin routes also need the mail-admin scope and
 * the IsMailAdmin flag.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Forms;
using Evribex.Forms.Model;
using Evribex.Server.Model;
using Evribex.Server.Services;
using Evribex.Security.Auth;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Server.Endpoints;

public static class FormsEndpoints
{
    /// <summary>
    /// Wraps the rendered markup so that the render route returns a JSON object with one property,
    /// not a bare string.
    /// </summary>
    private sealed record RenderedFormOut(string RenderedHtml);
    /// <summary>
    /// Request body for the toggle route; Enabled is the new state to store.
    /// </summary>
    public sealed record AdminFormToggleDto(bool Enabled);
    public static IEndpointRouteBuilder MapFormsEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var g = endpoints.MapGroup("/api/subscription");

        g.MapGet("/{subId}/forms", async (string subId, string? lang, HttpContext http, IMailStore store,
                                          WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            if (!RequireViewer(http, store, auth, out var problem)) return problem!;
            var list = await forms.ListRenderableAsync(subId, ct);
            // Non-admins see only forms whose isEnabled member is true. The member is read by
            // runtime binding, so every item ListRenderableAsync returns must have a boolean
            // isEnabled at runtime.
            if (!AuthHelpers.Get(http).IsAdmin)
                list = list.Where(f => (bool)((dynamic)f).isEnabled).ToArray();
            return Results.Json(list);
        });

        g.MapGet("/{subId}/forms/{id}/instance", async (string subId, string id, HttpContext http, IMailStore store,
                                                       WebAuthnAndStepUpService auth, FormsService svc, CancellationToken ct) =>
        {
            if (!RequireViewer(http, store, auth, out var problem)) return problem!;
            // Passing IsAdmin lets the service decide which instances this caller may see; a null
            // result gives 404 before anything else is loaded.
            var inst = await svc.GetInstanceForViewerAsync(subId, id, AuthHelpers.Get(http).IsAdmin, ct);
            return inst is null ? Results.NotFound() : Results.Json(inst);
        });

        g.MapPost("/{subId}/forms/{id}/render", async (string subId, string id, HttpContext http, IMailStore store,
                                                       WebAuthnAndStepUpService auth, FormsService svc, CancellationToken ct) =>
        {
            if (!RequireViewer(http, store, auth, out var problem)) return problem!;
            var inst = await svc.GetInstanceForViewerAsync(subId, id, AuthHelpers.Get(http).IsAdmin, ct);
            if (inst is null) return Results.NotFound();
            // After the visibility check passes, the full instance is loaded again, because
            // rendering needs its Sys.Id, SavedData and Model.
            var form = await svc.GetInstanceAsync(subId, id, ct);
            if (form is null) return Results.NotFound();
            // Saved user data takes precedence; the form's model is used only when SavedData is
            // null.
            var renderedHtml = BuiltInForms.RenderFormHtml(form.Sys.Id, form.SavedData ?? form.Model);
            return Results.Json(new RenderedFormOut(renderedHtml));
        });

        // Admin-only
        g.MapGet("/{subId}/forms/admin", async (string subId, string? lang, HttpContext http, IMailStore store,
                                                WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            if (!RequireAdmin(http, store, auth, out var problem)) return problem!;
            var list = await forms.ListRenderableAsync(subId, ct);
            return Results.Json(list);
        });

        // The form is looked up by id alone; subId from the route is not bound to a parameter
        // here.
        g.MapPost("/{subId}/forms/{id}/toggle", async (string id, AdminFormToggleDto req, HttpContext http,
                                                       IMailStore store, WebAuthnAndStepUpService auth, FormsService forms, CancellationToken ct) =>
        {
            if (!RequireAdmin(http, store, auth, out var problem)) return problem!;
            var form = await forms.FindFormAsync(id, ct);
            if (form is null) return Results.NotFound();
            await forms.SetFormEnabledAsync(form, req.Enabled, ct);
            return Results.Ok(true);
        });

        // Map Service Data Endpoints
        g.MapGet("/{subId}/forms/service/{serviceName}/stats-mini", static (string subId, string serviceName) => SDB_Bootstrap.GetStatsMini(subId, serviceName)).AddEndpointFilter(ViewerFilter);

        g.MapGet("/{subId}/forms/service/{serviceName}/list", static (string subId, string serviceName) => SDB_Bootstrap.GetList(subId, serviceName)).AddEndpointFilter(ViewerFilter);

        g.MapGet("/{subId}/forms/service/{serviceName}", static (string subId, string serviceName) => SDB_Bootstrap.GetDetailed(subId, serviceName)).AddEndpointFilter(ViewerFilter);

        g.MapPost("/{subId}/forms/service/{serviceName}/trigger", static (string subId, string serviceName) => SDB_Bootstrap.TriggerNow(subId, serviceName)).AddEndpointFilter(AdminFilter);

        // Health status
        g.MapGet("/{subId}/forms/status", async (HttpContext http, IMailStore store, IClusterCoordinator cluster, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            if (!RequireViewer(http, store, auth, out var problem)) return problem!;
            
            // Each request opens its own database connection, using the connection string from the
            // MAIL_SERVER_CONNECTION_STRING environment variable, and disposes it when the handler
            // ends.
            await using var conn = new Npgsql.NpgsqlConnection(Environment.GetEnvironmentVariable("MAIL_SERVER_CONNECTION_STRING"));
            await conn.OpenAsync(ct);

            // Check Heartbeats
            var instances = await HeartbeatStore.GetActiveInstancesAsync(conn, ct: ct);
            int instanceCount = instances.Count;
            
            // Check Work Backlog
            long backlog = 0;
            // The backlog counts rows that are still pending as well as those claimed but not yet
            // finished. For example, 3 pending and 2 claimed rows report 5.
            using (var cmd = new Npgsql.NpgsqlCommand("SELECT COUNT(*) FROM sdb_work WHERE status = 'pending' OR status = 'claimed'", conn))
            {
                // COUNT(*) returns a bigint, so the cast to long matches; a null scalar falls back
                // to 0.
                backlog = (long)(await cmd.ExecuteScalarAsync(ct) ?? 0L);
            }

            return Results.Ok(new
            {
                activeInstances = instanceCount,
                pendingTasks = backlog,
                instances = instances.Select(i => new { id = i.InstanceId, lastSeen = i.LastSeenUtc, isSuspended = i.IsSuspended })
            });
        });

        // Initialize and start internal services (SDB Worker)
        var channel = System.Threading.Channels.Channel.CreateUnbounded<Func<CancellationToken, Task>>(new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true });
        // The worker reads from a channel that allows only a single reader. The channel is
        // unbounded, so items added to it never block or get rejected for lack of room.
        var worker = new SDB_Worker(channel.Reader);
        // The task is started and discarded, with no cancellation token. It starts once for each
        // call to MapFormsEndpoints, and any exception it throws is never observed here.
        _ = worker.ExecuteAsync(CancellationToken.None); // Background worker

        return endpoints;
    }

    // AUTH HELPERS
    static bool RequireViewer(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, out IResult? problem)
        => AuthHelpers.Require(http, store, auth, ProtoScopes.MailView, out problem);

    /// <summary>
    /// If the check fails, the filter returns the problem result without calling next, so the
    /// endpoint never runs.
    /// </summary>
    private static async ValueTask<object?> ViewerFilter(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        if (!RequireViewer(http, http.RequestServices.GetRequiredService<IMailStore>(), http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(), out var problem)) return problem;
        return await next(ctx);
    }

    private static async ValueTask<object?> AdminFilter(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        if (!RequireAdmin(http, http.RequestServices.GetRequiredService<IMailStore>(), http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(), out var problem)) return problem;
        return await next(ctx);
    }

    /// <summary>
    /// Admin access needs two checks. The first is the mail-admin scope through
    /// AuthHelpers.Require. The second is the IsMailAdmin flag on the caller, and a caller who
    /// passes the first but fails the second gets 403 Forbid.
    /// </summary>
    static bool RequireAdmin(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, out IResult? problem)
    {
        if (!AuthHelpers.Require(http, store, auth, ProtoScopes.MailAdmin, out problem)) return false;
        if (!AuthHelpers.Get(http).IsMailAdmin) { problem = Results.Forbid(); return false; }
        return true;
    }
}
