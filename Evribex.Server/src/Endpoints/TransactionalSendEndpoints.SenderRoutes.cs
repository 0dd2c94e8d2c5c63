using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Storage.Delivery;
using Evribex.Storage.Postgres;
using Npgsql;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    public static IEndpointRouteBuilder MapTransactionalSendEndpoints(
        this IEndpointRouteBuilder app,
        string pathPrefix)
    {
        // Trimming the trailing slash keeps "/api/" plus "/send" from producing a double slash. A
        // prefix of "/" becomes empty.
        pathPrefix = pathPrefix.TrimEnd('/');

        var group = app.MapGroup(pathPrefix);

        group.MapPost("/send", async (
            SendRequest request,
            HttpContext http,
            DeliveryService deliveryService,
            TransactionalQuotaService quotaService,
            RuntimeSettingsStore settingsStore,
            WebAuthnAndStepUpService auth,
            IMailStore store,
            NpgsqlConnection? db,
            CancellationToken ct) =>
        {
            // An idempotency key is optional, but when one is supplied it must parse as a Guid.
            // The request is rejected before any authentication work is done.
            if (request.IdempotencyKey is not null && !Guid.TryParse(request.IdempotencyKey, out _))
                return Results.BadRequest(new { error = "MALFORMED_IDEMPOTENCY_KEY" });

            // This throws UnauthorizedAccessException rather than returning a result, so refusal
            // does not go through the handler's return path.
            var principal = await RequireTransactionalSenderAsync(http, auth, store, ct);

            // Sub-tenant scoping: a non-server-admin who holds Transactional
            // may only queue for their own tenant.
            if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(principal)
                && request.TenantId is Guid requestedTenant
                && requestedTenant != principal.TenantId)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // The connection may be null; it is passed to EnqueueAsync as it stands.
            var send = await deliveryService.EnqueueAsync(request, db, ct);

            // Only count quota against a fresh insert. An idempotent replay
            // still returns Accepted=true (it's the same blob/queue id) but
            // the upstream IdempotentReplay flag tells us it didn't allocate
            // new send work — no point charging twice.
            if (send.Accepted && !send.IdempotentReplay)
            {
                lock (quotaService)
                {
                    quotaService.UsedToday++;
                }
            }

            return Results.Ok(send);
        });

        group.MapGet("/queue", async (
            HttpContext http,
            WebAuthnAndStepUpService auth,
            IMailStore store,
            CancellationToken ct) =>
        {
            var principal = await RequireTransactionalSenderAsync(http, auth, store, ct);
            var items = await store.ListActiveQueueAsync(limit: 500, ct);

            // Tenant scope: non-server-admin tenants only see their own
            // tenant's items.
            if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(principal))
            {
                // Filtering happens after the 500-row limit, so a tenant sees only its own items
                // among those first 500 active rows.
                var scoped = items.Where(q => q.TenantId == principal.TenantId).ToList();
                return Results.Ok(scoped);
            }

            return Results.Ok(items);
        });

        group.MapDelete("/queue/{id:guid}", async (
            Guid id,
            HttpContext http,
            WebAuthnAndStepUpService auth,
            IMailStore store,
            CancellationToken ct) =>
        {
            var principal = await RequireTransactionalSenderAsync(http, auth, store, ct);

            var queue = await store.ListActiveQueueAsync(limit: 500, ct);
            // The lookup only searches the active rows returned for this limit. An id outside them
            // answers 404 even if the row exists elsewhere.
            var item = queue.FirstOrDefault(q => q.Id == id);
            if (item is null)
                return Results.NotFound(new { error = "QUEUE_ITEM_NOT_FOUND", message = "Queue item is no longer active." });

            // Tenant scope: non-server-admin tenants can only operate on
            // their own tenant's items.
            if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(principal)
                && item.TenantId != principal.TenantId)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Cancelling parks the item with a fixed reason rather than deleting it, so it can
            // later be retried through the retry route.
            await store.MarkParkedAsync(id, "Cancelled by sender before SMTP attempt succeeded.", ct);
            return Results.Ok(new { id, parked = true });
        });

        // Per-item retry: the button operators reach for after fixing
        // whatever put the message in the parked pile.
        //
        // POST, not PATCH, because retry is a state transition not a
        // resource edit; matches the rest of this group's "imperative
        // verb on a queue item" shape.
        group.MapPost("/queue/{id:guid}/retry", async (
            Guid id,
            HttpContext http,
            WebAuthnAndStepUpService auth,
            IMailStore store,
            CancellationToken ct) =>
        {
            var principal = await RequireTransactionalSenderAsync(http, auth, store, ct);

            // This route searches up to 1000 active rows, while cancel and body search 500. An
            // item may be retryable here and still be reported as not found by those routes.
            var queue = await store.ListActiveQueueAsync(limit: 1000, ct);
            var item  = queue.FirstOrDefault(q => q.Id == id);
            if (item is null)
                return Results.NotFound(new { error = "QUEUE_ITEM_NOT_FOUND", message = "Queue item not found." });

            // Tenant scope: non-server-admin tenants can only operate on
            // their own tenant's items.
            if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(principal)
                && item.TenantId != principal.TenantId)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Retry is only reached for items present in the active queue list and within the
            // caller's tenant scope.
            await store.MarkQueuedForRetryAsync(id, ct);
            return Results.Ok(new { id, retried = true });
        });

        // Body download — returns the underlying .eml so an operator can
        // eyeball what failed without hunting for the blob store path. Two
        // modes via ?download=true: by default we return it inline as text;
        // pass ?download=true when you actually want a file save dialog.
        //
        // Tenant scope:
        //   * Server admin: any queue item.
        //   * Tenant operator with Transactional: only items in their own
        //     tenant. Items without a tenant are server-admin-only.
        //   * Either way the principal must hold the Admin or Transactional role.
        group.MapGet("/queue/{id:guid}/body", async (
            Guid id,
            HttpContext http,
            WebAuthnAndStepUpService auth,
            IMailStore store,
            IBlobStore blobStore,
            bool? download,
            CancellationToken ct) =>
        {
            // Here authentication is checked inline and refusal returns a 403 result. The other
            // routes go through RequireTransactionalSenderAsync, which throws instead.
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null
                || (principal.Role != AdminRole.ServerAdmin && principal.Role != AdminRole.User))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var queue = await store.ListActiveQueueAsync(limit: 500, ct);
            var item = queue.FirstOrDefault(q => q.Id == id);
            if (item is null)
                return Results.NotFound(new { error = "QUEUE_ITEM_NOT_FOUND", message = "Queue item is no longer active." });

            if (!AdminRoles.IsServerAdmin(principal)
                && item.TenantId != principal.TenantId)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // The blob is addressed by the item's SHA-256 hex. A null stream means the queue row
            // exists but its body does not.
            await using var stream = await blobStore.OpenReadAsync(item.BlobSha256Hex, ct);
            if (stream is null)
                return Results.NotFound(new { error = "BLOB_MISSING", message = "Underlying .eml blob not found." });

            // Cap the read at 2 MB; anything larger is truncated.
            const int maxBodyBytes = 2 * 1024 * 1024;
            using var ms = new MemoryStream();
            var buf = new byte[16 * 1024];
            int read;
            // The read never runs past 2 MB (2,097,152 bytes) because each call asks for at most
            // the bytes still allowed. For example, with 2,090,000 bytes buffered the next read
            // requests 7,152 rather than 16,384. The loop ends when the cap is reached or the
            // stream returns 0.
            while (ms.Length < maxBodyBytes &&
                   (read = await stream.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, maxBodyBytes - ms.Length)), ct)) > 0)
            {
                ms.Write(buf, 0, read);
            }
            var bytes = ms.ToArray();

            if (download == true)
            {
                // The "N" format gives 32 hex digits without hyphens, so the quoted filename needs
                // no escaping.
                http.Response.Headers["Content-Disposition"] =
                    $"attachment; filename=\"queue-{id:N}.eml\"";
                // Download mode returns the bytes unchanged as message/rfc822, truncated at the 2
                // MB cap if the blob is larger.
                return Results.Bytes(bytes, contentType: "message/rfc822");
            }

            // Inline: serve as text/plain. Invalid UTF-8 sequences are
            // replaced, and the raw RFC 822 wire form is shown.
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            return Results.Text(text, contentType: "text/plain; charset=utf-8");
        });

        return app;
    }

    /// <summary>
    /// The caller must be authenticated with the Admin or Transactional role. Tenant scoping is
    /// left to each route.
    /// </summary>
    private static async Task<Principal> RequireTransactionalSenderAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        CancellationToken ct)
    {
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null || (principal.Role != AdminRole.ServerAdmin && principal.Role != AdminRole.User))
            throw new UnauthorizedAccessException();
        return principal;
    }
}
