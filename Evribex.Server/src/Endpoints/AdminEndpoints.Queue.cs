/*
 * Registers a read-only endpoint that returns up to 200 active delivery queue jobs to TenantAdmin
 * or higher, narrowed to the caller's tenant unless the caller is a ServerAdmin.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    private static void MapQueueEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/delivery-queue", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;

            var queue = await store.ListActiveQueueAsync(200, ct);

            // A DomainAdmin only sees the queue items of senders in their own tenant.
            if (!AdminRoles.IsServerAdmin(adminUser!))
            {
                // Jobs with a null TenantId are dropped here, so only ServerAdmins see queue items
                // that have no tenant.
                queue = queue.Where(q => q.TenantId is not null && q.TenantId == adminUser!.TenantId).ToList();
            }

            return Results.Ok(queue);
        })
        .WithSummary("Get active delivery queue jobs");
    }
}
