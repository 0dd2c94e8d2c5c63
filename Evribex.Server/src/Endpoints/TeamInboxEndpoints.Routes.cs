/*
 * Serves the shared team inbox over HTTP as two route groups: webmail routes, where an
 * authenticated principal lists mailboxes and reads or changes threads, internal notes and
 * presence, and admin routes for the inbox policy, per-mailbox configuration and an overview. Each
 * handler first resolves the caller, through HttpAuthHelper for webmail or
 * AdminEndpoints.RequireAdminAsync for admin, and returns early on failure. It then validates
 * route and query input and hands the work to TeamInboxService. The TeamInboxResult it gets back
 * is turned into an HTTP response by ToHttpResult or ErrorResult. Nothing is cached here; every
 * dependency is injected per request.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Shared team inbox API for webmail users and admins.
/// </summary>
public static class TeamInboxEndpoints
{
    /// <summary>Registers canonical team inbox routes.</summary>
    public static void MapTeamInboxEndpoints(this IEndpointRouteBuilder app)
    {
        // Webmail and admin routes share the "team-inbox" suffix but sit under different prefixes,
        // so each group can apply its own authentication style.
        MapWebmail(app.MapGroup("/api/mail/team-inbox"));
        MapAdmin(app.MapGroup("/api/admin/team-inbox"));
    }

    /// <summary>
    /// Registers the user-facing routes. Every thread route needs a non-empty mailbox id and a
    /// percent-decoded thread key before it calls the service.
    /// </summary>
    private static void MapWebmail(RouteGroupBuilder g)
    {
        g.MapGet("/mailboxes", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            // Only the principal is used; the second tuple element is discarded.
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();

            // The handler does not check policy.Enabled itself; it returns the flag and the TTL
            // next to whatever mailbox list the service produces.
            var policy = teamInbox.GetPolicy();
            var mailboxes = await teamInbox.ListActiveMailboxesForUserAsync(viewer, ct).ConfigureAwait(false);
            return Results.Ok(new
            {
                teamInboxEnabled = policy.Enabled,
                presenceTtlSeconds = policy.PresenceTtlSeconds,
                mailboxes
            });
        });

        g.MapGet("/threads", async (
            Guid? mailboxId,
            string? status,
            string? assignee,
            string? priority,
            bool? slaBreached,
            string? tag,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            // mailboxId is nullable so that a missing query parameter binds as null instead of
            // failing binding. Guid.Empty is rejected the same way, which gives one 400 response
            // for both cases.
            if (mailboxId is null || mailboxId.Value == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "Query parameter mailboxId is required." });

            // The filter strings are passed through unparsed, so their interpretation and
            // validation happen in the service.
            var result = await teamInbox.ListThreadsAsync(
                viewer,
                mailboxId.Value,
                status,
                assignee,
                priority,
                slaBreached,
                tag,
                ct).ConfigureAwait(false);
            // On success the service value is serialized as the whole body, with no wrapper.
            return ToHttpResult(result);
        });

        g.MapGet("/threads/{threadKey}", async (
            string threadKey,
            Guid? mailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            if (mailboxId is null || mailboxId.Value == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "Query parameter mailboxId is required." });

            // Routing can leave escaped characters such as %2F in a route value. Unescaping turns
            // "a%2Fb" into "a/b" before lookup, so keys containing slashes can be addressed.
            var decoded = Uri.UnescapeDataString(threadKey);
            var result = await teamInbox.GetThreadDetailAsync(viewer, mailboxId.Value, decoded, ct).ConfigureAwait(false);
            return ToHttpResult(result);
        });

        g.MapPut("/threads/{threadKey}", async (
            string threadKey,
            Guid? mailboxId,
            TeamInboxThreadUpdateRequest req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            // The body's MailboxId takes precedence over the query string. If the body is null and
            // the query is X, X is used; if both are null, the value falls to Guid.Empty and the
            // next check returns 400.
            var mbId = req.MailboxId ?? mailboxId ?? Guid.Empty;
            if (mbId == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "mailboxId is required." });

            var decoded = Uri.UnescapeDataString(threadKey);
            var result = await teamInbox.UpdateThreadAsync(viewer, mbId, decoded, req, ct).ConfigureAwait(false);
            // Unlike ToHttpResult, success here wraps the updated thread as { ok, thread }, so
            // this handler checks the result itself.
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, thread = result.Value });
        });

        g.MapPost("/threads/{threadKey}/notes", async (
            string threadKey,
            Guid? mailboxId,
            TeamInboxNoteCreateRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            var mbId = req.MailboxId ?? mailboxId ?? Guid.Empty;
            if (mbId == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "mailboxId is required." });

            var decoded = Uri.UnescapeDataString(threadKey);
            var result = await teamInbox.AddInternalNoteAsync(
                viewer,
                mbId,
                decoded,
                req.Body,
                req.Subject,
                req.FromAddress,
                ct).ConfigureAwait(false);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            // A successful result carries both the created note and the updated thread, and both
            // are returned so the client can refresh the thread without a second request.
            return Results.Ok(new { ok = true, note = result.Value.Note, thread = result.Value.Thread });
        });

        g.MapDelete("/threads/{threadKey}/notes/{noteId}", async (
            string threadKey,
            string noteId,
            Guid? mailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            // Delete has no request body, so the mailbox id can come only from the query string.
            if (mailboxId is null || mailboxId.Value == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "Query parameter mailboxId is required." });

            var decoded = Uri.UnescapeDataString(threadKey);
            // The note id is decoded the same way as the thread key. The decoded form is echoed
            // back as noteId in the response.
            var decodedNoteId = Uri.UnescapeDataString(noteId);
            var result = await teamInbox.DeleteInternalNoteAsync(viewer, mailboxId.Value, decoded, decodedNoteId, ct)
                .ConfigureAwait(false);
            if (!result.Succeeded)
                return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
            return Results.Ok(new { ok = true, noteId = decodedNoteId, thread = result.Value });
        });

        g.MapPost("/threads/{threadKey}/presence", async (
            string threadKey,
            Guid? mailboxId,
            TeamInboxPresenceRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (viewer, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (viewer is null)
                return Results.Unauthorized();
            var mbId = req.MailboxId ?? mailboxId ?? Guid.Empty;
            if (mbId == Guid.Empty)
                return Results.BadRequest(new { code = "INVALID_MAILBOX_ID", message = "mailboxId is required." });

            var decoded = Uri.UnescapeDataString(threadKey);
            // req.Mode is passed through as is. The expiry that applies to presence is the
            // policy's PresenceTtlSeconds, which the /mailboxes route exposes.
            var result = await teamInbox.UpdatePresenceAsync(viewer, mbId, decoded, req.Mode, ct).ConfigureAwait(false);
            return ToHttpResult(result);
        });
    }

    /// <summary>
    /// Registers the admin routes. ComplianceAuditor is the lowest role accepted. Writes either
    /// require ServerAdmin outright or reject auditors explicitly.
    /// </summary>
    private static void MapAdmin(RouteGroupBuilder g)
    {
        g.MapGet("/policy", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            // RequireAdminAsync either yields the admin or a ready-made denial response, which is
            // returned unchanged.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct).ConfigureAwait(false);
            if (denied is not null || admin is null)
                return denied;
            // canManagePolicy is true only for ServerAdmin, which matches the role that PUT
            // /policy demands.
            return Results.Ok(new
            {
                policy = teamInbox.GetPolicy(),
                canManagePolicy = admin.Role == AdminRole.ServerAdmin
            });
        });

        g.MapPut("/policy", async (
            TeamInboxPolicyDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            // Changing the global policy needs ServerAdmin, which is stricter than the auditor
            // minimum used by the read routes.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct).ConfigureAwait(false);
            if (denied is not null || admin is null)
                return denied;
            var saved = await teamInbox.SavePolicyAsync(req, ct).ConfigureAwait(false);
            // The response carries the policy as the service saved it, not the raw request.
            return Results.Ok(new { ok = true, policy = saved });
        });

        // The :guid constraint makes routing reject a non-GUID segment before this handler runs.
        g.MapGet("/mailboxes/{principalId:guid}", async (
            Guid principalId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct).ConfigureAwait(false);
            if (denied is not null || admin is null)
                return denied;
            var detail = await teamInbox.GetAdminMailboxConfigAsync(admin, principalId, ct).ConfigureAwait(false);
            return ToHttpResult(detail);
        });

        g.MapPut("/mailboxes/{principalId:guid}", async (
            Guid principalId,
            TeamInboxMailboxConfigUpdateDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct).ConfigureAwait(false);
            if (denied is not null || admin is null)
                return denied;
            // The gate above admits auditors so that the role check can return a specific 403
            // body. Any role other than ComplianceAuditor continues.
            if (admin.Role == AdminRole.ComplianceAuditor)
                return ErrorResult(StatusCodes.Status403Forbidden, "FORBIDDEN", "Read-only administrators cannot change mailbox configuration.");

            var target = await store.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false);
            // A missing principal, a soft-deleted principal, or, for any role but ServerAdmin, one
            // in another tenant all get the same 404. A ServerAdmin may therefore edit mailboxes
            // across tenants.
            if (target is null || target.DeletedAtUtc.HasValue
                || (admin.Role != AdminRole.ServerAdmin && target.TenantId != admin.TenantId))
            {
                return Results.NotFound(new { code = "MAILBOX_NOT_FOUND", message = "Mailbox not found." });
            }

            // The saved principal is read by id. The admin is not passed, so the tenant checks
            // above are the only scoping on this write.
            var saved = await teamInbox.SaveMailboxConfigAsync(principalId, req, ct).ConfigureAwait(false);
            if (!saved.Succeeded)
                return ErrorResult(saved.StatusCode, saved.ErrorCode, saved.ErrorMessage);

            // After saving, the admin detail view is read again so the response holds both the
            // stored config and the refreshed detail.
            var detail = await teamInbox.GetAdminMailboxConfigAsync(admin, principalId, ct).ConfigureAwait(false);
            return Results.Ok(new { ok = true, config = saved.Value, detail = detail.Value });
        });

        g.MapGet("/overview", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            TeamInboxService teamInbox,
            CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct).ConfigureAwait(false);
            if (denied is not null || admin is null)
                return denied;
            // The admin is passed in, so the service decides which tenants' data the overview
            // covers.
            var overview = await teamInbox.GetAdminOverviewAsync(admin, ct).ConfigureAwait(false);
            return Results.Ok(overview);
        });
    }

    /// <summary>
    /// Maps a service result to HTTP. On success the bare value becomes a 200 body; on failure the
    /// result's status, code and message go to ErrorResult.
    /// </summary>
    private static IResult ToHttpResult<T>(TeamInboxResult<T> result)
    {
        if (result.Succeeded)
            return Results.Ok(result.Value);
        return ErrorResult(result.StatusCode, result.ErrorCode, result.ErrorMessage);
    }

    /// <summary>
    /// Builds a { code, message } body for a failure status. Null fields fall back to "ERROR" and
    /// "Request failed.", so clients always get both keys, except on 401.
    /// </summary>
    private static IResult ErrorResult(int statusCode, string? code, string? message)
    {
        object body = new { code = code ?? "ERROR", message = message ?? "Request failed." };
        // Results.Unauthorized carries no body, so a 401 drops the message. A 403 is written with
        // Results.Json rather than Results.Forbid, which would go through the authentication
        // handler and send no body. Any unlisted status, for example 409, keeps its code via the
        // Json fallback.
        return statusCode switch
        {
            StatusCodes.Status400BadRequest => Results.BadRequest(body),
            StatusCodes.Status401Unauthorized => Results.Unauthorized(),
            StatusCodes.Status403Forbidden => Results.Json(body, statusCode: StatusCodes.Status403Forbidden),
            StatusCodes.Status404NotFound => Results.NotFound(body),
            _ => Results.Json(body, statusCode: statusCode)
        };
    }
}
