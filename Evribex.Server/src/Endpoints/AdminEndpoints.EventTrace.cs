/*
 * Maps an admin GET route that checks the caller's admin rights, then returns the most recent
 * entries from the shared trace buffer along with their count.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Server.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using WebAuthnMfa = Evribex.Security.Auth.WebAuthnAndStepUpService;
using Evribex.Server;
using Evribex.Server.Hubs;
using Evribex.Storage;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    public static IEndpointRouteBuilder MapAdminEventTraceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/v1/admin/events/trace", async (int? limit, HttpContext http, IMailStore store, WebAuthnMfa auth, AdminEventTraceBuffer traceBuffer, CancellationToken ct) =>
        {
            // Checks the caller against the ServerAdmin role; when the check fails, its prepared
            // denial result becomes the response.
            var (admin, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null || admin is null) return denied!;
            // A missing limit means 200, and any value is held to 1..400, so 0 gives 1 and 1000
            // gives 400.
            var take = Math.Clamp(limit ?? 200, 1, 400);
            // A null scope asks the buffer for entries from every tenant, while other roles see
            // only their own tenant.
            Guid? tenantScope = admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
            var items = traceBuffer.GetRecent(take, tenantScope);
            return TypedResults.Ok(new { count = items.Count, items });
        });
        return app;
    }
}
