using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using System.Security.Cryptography;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Support;
using Evribex.Storage.Support;

namespace Evribex.Server.Endpoints;

/// <summary>
/// In-app support: users submit reports through the tenant product origin and
/// administrators review them in the admin review queue.
/// </summary>
public static class SupportTicketEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so "subject" and "Subject"
    /// both bind to SubmitDto.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    public static void MapSupportTicketEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/support/tickets");

        // Context for a reporter: their own tenant's product version and the fixed category
        // list, known at load. Submission carries the app identity (webmail or admin) and
        // the browser version explicitly, so support can reproduce the client, not the body.
        group.MapGet("/context",
            async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
            {
                // Null covers API keys, non-Bearer schemes, non-user principals and sessions not
                // present on this request; all answer 401 alike.
                var p = await RequireInteractiveUserAsync(http, store, auth, ct);
                if (p == null) return Results.Unauthorized();
                // The payload carries the caller's name and version, so no cache may keep it.
                http.Response.Headers.CacheControl = "no-store";
                return Results.Ok(new
                {
                    app = AppOf(http, p),
                    version = SystemUpdateService.CurrentVersion,
                    reporterName = p.Name,
                    categories = SupportTicketService.Categories,
                    limits = new
                    {
                        subjectMin = 3,
                        subjectMax = 150,
                        descriptionMin = 10,
                        descriptionMax = 5000,
                    },
                });
            });

        group.MapPost("",
            async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                   SupportTicketService tickets, CancellationToken ct) =>
            {
                var p = await RequireInteractiveUserAsync(http, store, auth, ct);
                if (p == null) return Results.Unauthorized();
                http.Response.Headers.CacheControl = "no-store";

                // 24 KiB caps the raw JSON; the 5000-character description limit is checked later
                // by the service, so this only stops oversized bodies early.
                var bytes = await ReadLimitedAsync(http.Request, 24 * 1024, ct);
                if (bytes == null)
                    return Results.Json(new { error = "TOO_LARGE" }, statusCode: 413);
                SubmitDto? dto;
                // Malformed JSON and a literal "null" body both end as INVALID_BODY rather than a
                // 500.
                try { dto = System.Text.Json.JsonSerializer.Deserialize<SubmitDto>(bytes, Json); }
                catch (System.Text.Json.JsonException) { dto = null; }
                if (dto == null) return Results.BadRequest(new { error = "INVALID_BODY" });

                // The app identity comes from the product context the Console is running in;
                // the submitter and their organization always come from the session. Nothing
                // the body supplies can attribute a report to another account.
                var result = await tickets.SubmitAsync(
                    p, AppOf(http, p),
                    new SupportTicketInput(dto.Subject, dto.Description, dto.Category, dto.View, dto.Language),
                    http.Request.Headers.UserAgent.ToString(), ct);

                if (result.Ok)
                    return Results.Ok(new { ok = true, ticketNumber = result.TicketNumber });
                if (result.Error == "RATE_LIMITED")
                {
                    // Invariant culture keeps the seconds as plain digits, as the Retry-After
                    // header requires.
                    http.Response.Headers.RetryAfter =
                        result.RetryAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return Results.Json(new { error = result.Error }, statusCode: 429);
                }
                // Any other failure is a validation error; Field names the offending input when
                // the service sets one.
                return Results.BadRequest(new { error = result.Error, field = result.Field });
            });

        // Admin review queue of the support inbox.
        var adminGroup = app.MapGroup("/api/admin/support/tickets");

        adminGroup.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                SupportTicketStore ticketStore, IOptions<SupportTicketOptions> options,
                                string? state, int? limit, CancellationToken ct) =>
        {
            var p = await RequireInteractiveUserAsync(http, store, auth, ct);
            if (p == null) return Results.Unauthorized();
            // Listing needs only admin-area access, while retry below needs the stricter tenant or
            // server admin role.
            if (!AdminRoles.HasAdminAreaAccess(p.Role)) return Results.Json(new { error = "FORBIDDEN" }, statusCode: 403);
            http.Response.Headers.CacheControl = "no-store";

            // Null scope means all tenants; only server admins get it, everyone else sees their
            // own tenant.
            Guid? tenantScope = AdminRoles.IsServerAdmin(p) ? null : p.TenantId;
            // Without a limit the list returns at most 100 rows; the store decides how it treats
            // other values.
            var rows = await ticketStore.ListAdminAsync(tenantScope, state, limit ?? 100, ct);
            return Results.Ok(new
            {
                ok = true,
                forwardEnabled = options.Value.ForwardEnabled,
                tickets = rows.Select(t => new
                {
                    id = t.TicketId, ticketNumber = t.TicketNumber, tenantId = t.TenantId,
                    reporterEmail = t.ReporterEmail, reporterName = t.ReporterName,
                    app = t.App, category = t.Category, subject = t.Subject, description = t.Description,
                    version = t.Version, view = t.View, language = t.Language,
                    createdAtUtc = t.CreatedAtUtc, state = t.State, attempts = t.Attempts,
                    nextAttemptAtUtc = t.NextAttemptAtUtc, forwardedAtUtc = t.ForwardedAtUtc,
                    lastError = t.LastError, remoteReference = t.RemoteReference,
                }),
            });
        });

        adminGroup.MapPost("/{ticketId:guid}/retry", async (Guid ticketId, HttpContext http, IMailStore store,
                                WebAuthnAndStepUpService auth, SupportTicketStore ticketStore,
                                SupportTicketForwarder forwarder, CancellationToken ct) =>
        {
            var p = await RequireInteractiveUserAsync(http, store, auth, ct);
            if (p == null) return Results.Unauthorized();
            if (!AdminRoles.IsTenantOrServerAdmin(p.Role)) return Results.Json(new { error = "FORBIDDEN" }, statusCode: 403);
            http.Response.Headers.CacheControl = "no-store";

            Guid? tenantScope = AdminRoles.IsServerAdmin(p) ? null : p.TenantId;
            // Scope the ticket check too, so a tenant admin probing a foreign id learns
            // nothing beyond "not found" and cannot requeue another tenant's report.
            var existing = await ticketStore.GetAsync(ticketId, ct);
            // A foreign tenant's id answers exactly like a missing one, so existence does not leak
            // across tenants.
            if (existing == null || (tenantScope is { } scoped && existing.TenantId != scoped))
                return Results.Json(new { error = "NOT_FOUND" }, statusCode: 404);
            // A delivered ticket is terminal; requeuing it would forward a second copy.
            if (existing.State == "sent")
                return Results.Json(new { error = "ALREADY_SENT" }, statusCode: 409);

            // The scope is passed again so the store can refuse the requeue itself if the ticket
            // changed tenant between the check and the update.
            var queued = await ticketStore.RequeueForAdminAsync(
                ticketId, tenantScope, DateTimeOffset.UtcNow, ct);
            // Wake only after a successful requeue; otherwise the forwarder would run for nothing.
            if (queued) forwarder.Wake();
            return Results.Ok(new { ok = queued, id = ticketId, ticketNumber = existing.TicketNumber });
        });
    }

    // ── helpers ────────────────────────────────────────────────────────

    private sealed record SubmitDto(
        string? Subject, string? Description, string? Category, string? View, string? Language);

    /// <summary>
    /// Load-time access: an interactive (human) session that is actually present.
    /// API keys are Principals too and never submit reports on a person's behalf.
    /// </summary>
    private static async Task<Principal?> RequireInteractiveUserAsync(
        HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        // Any API key header rejects the request, even if a session cookie is also present.
        if (http.Request.Headers.ContainsKey("X-Api-Key")) return null;
        var hdr = http.Request.Headers.Authorization.FirstOrDefault();
        // A non-Bearer Authorization header is refused here rather than falling back to cookies.
        if (hdr != null && !hdr.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;

        var (p, s) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (p == null || s == null || p.Type != PrincipalType.User) return null;
        var raw = HttpAuthHelper.ExtractRawToken(http);
        // Presence means either the Bearer or cookie token validates to this same principal, or,
        // with no Authorization header at all, a keyring session belongs to it. A valid token for
        // a different principal does not count.
        bool present = (auth.TryValidateSession(raw, out var present2) && present2 != null && present2.PrincipalId == p.Id) ||
                       (!http.Request.Headers.ContainsKey("Authorization") &&
                        HttpAuthHelper.GetValidKeyringSessions(http, auth).Any(x => x.Item2.PrincipalId == p.Id));
        return present ? p : null;
    }

    /// <summary>The product identity to file the report under, derived from the URL context.</summary>
    private static string AppOf(HttpContext http, Principal p)
        => HttpAuthHelper.IsAdminScopedRequest(http) && AdminRoles.HasAdminAreaAccess(p.Role)
            ? "admin"
            : "webmail";

    /// <summary>Read a body no larger than <paramref name="max"/>; null when it exceeds that.</summary>
    private static async Task<byte[]?> ReadLimitedAsync(HttpRequest request, int max, CancellationToken ct)
    {
        // A declared Content-Length over the cap fails before reading; chunked bodies have none
        // and are checked while reading.
        if (request.ContentLength is { } declared && declared > max) return null;
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before writing, so at most max bytes are ever buffered; a body of exactly
            // max bytes is accepted.
            if (ms.Length + read > max) return null;
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }
}
