/*
 * Exposes admin-only HTTP endpoints for reviewing held senders, managing mailbox movement rules
 * and previewing an outbound sweep. Every request needs the admin policy, and every endpoint that
 * changes state, or that stages a sweep, also needs a valid WebAuthn step-up; otherwise it returns
 * 401 with step_up_required before touching the store. Sender actions write trust entries through
 * IMailStore under keys that MailboxManagementService.ResolveTrustAsync later reads, so approvals
 * and blocks made here decide how later mail from that connection or domain is treated.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Security.Cryptography;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

public static class MailboxManagementEndpoints
{
    public static void MapMailboxManagementEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // -------- Sender approval queue ------------------------------------

        endpoints.MapGet("/api/sender-approval/pending",
            async (IMailStore store, CancellationToken ct) =>
            {
                // Reads are gated only by the admin policy, with no step-up, and the store's list
                // is returned unchanged.
                var pending = await store.ListPendingSenderApprovalsAsync(ct);
                return Results.Ok(pending);
            })
            .RequireAuthorization(AdminPolicy.Name);

        // Applies one of four trust decisions to the connection or the sender domain of the given
        // message; the message only supplies the key, and the decision is stored against that key.
        endpoints.MapPost("/api/sender-approval/{messageId:guid}/act",
            async (Guid messageId, SenderActionDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailboxManagementService mm, CancellationToken ct) =>
            {
                // Step-up is required for any mailbox-management mutation.
                if (!auth.IsStepUpValid(http))
                {
                    return Results.Json(new { error = "step_up_required", message = "Re-authenticate via WebAuthn before changing trust state." }, statusCode: StatusCodes.Status401Unauthorized);
                }

                // The message is loaded before the action is inspected, so a missing message gives
                // 404 even when the body is empty or the action is unknown.
                var detail = await store.GetMessageDetailAsync(messageId, ct);
                if (detail is null) return Results.NotFound();

                var s = await store.GetSettingsAsync(ct);
                // With no authenticated name, the configured inbound owner email is recorded as
                // the reviewer instead.
                var reviewer = http.User?.Identity?.Name ?? s.InboundOwnerExplicitEmail;

                // Action names match case-insensitively; the connection actions key on
                // ConnectionTag, the key ResolveTrustAsync checks first.
                if (string.Equals(req?.Action, "approveConnection", StringComparison.OrdinalIgnoreCase))
                {
                    if (detail.Connection is null) return Results.BadRequest(new { error = "no_connection" });
                    // Each action takes its own expiry setting, so an approval and a block of the
                    // same key can last for different periods; the note is passed on as-is and may
                    // be null.
                    await store.UpsertTrustStateAsync(detail.Connection.ConnectionTag, "Approved", s.ConnectionApprovalExpiryDays, reviewer, req?.Note, ct);
                    return Results.Ok(new { ok = true, action = "approveConnection" });
                }
                if (string.Equals(req?.Action, "blockConnection", StringComparison.OrdinalIgnoreCase))
                {
                    if (detail.Connection is null) return Results.BadRequest(new { error = "no_connection" });
                    await store.UpsertTrustStateAsync(detail.Connection.ConnectionTag, "Blocked", s.BlockUnknownConnectionExpiryDays, reviewer, req?.Note, ct);
                    return Results.Ok(new { ok = true, action = "blockConnection" });
                }
                if (string.Equals(req?.Action, "approveSenderDomain", StringComparison.OrdinalIgnoreCase))
                {
                    // A message that was not parsed, or that has no From header, is rejected with
                    // no_from.
                    var fromEmail = detail.Parsed?.Headers.GetFirst(Evribex.Protocols.Headers.KnownHeaders.From);
                    if (string.IsNullOrWhiteSpace(fromEmail)) return Results.BadRequest(new { error = "no_from" });
                    // Produces a key of the form "from-domain:<domain>", the same string
                    // ResolveTrustAsync builds for its fallback lookup, so a domain decision made
                    // here applies to all later senders at that domain.
                    var canonicalKey = MailboxManagementService.CanonicalSenderKey(fromEmail);
                    await store.UpsertTrustStateAsync(canonicalKey, "Approved", s.SenderApprovalExpiryDays, reviewer, req?.Note, ct);
                    return Results.Ok(new { ok = true, action = "approveSenderDomain" });
                }
                if (string.Equals(req?.Action, "blockSenderDomain", StringComparison.OrdinalIgnoreCase))
                {
                    var fromEmail = detail.Parsed?.Headers.GetFirst(Evribex.Protocols.Headers.KnownHeaders.From);
                    if (string.IsNullOrWhiteSpace(fromEmail)) return Results.BadRequest(new { error = "no_from" });
                    var canonicalKey = MailboxManagementService.CanonicalSenderKey(fromEmail);
                    await store.UpsertTrustStateAsync(canonicalKey, "Blocked", s.BlockUnknownSenderExpiryDays, reviewer, req?.Note, ct);
                    return Results.Ok(new { ok = true, action = "blockSenderDomain" });
                }

                // Reached by a null body, a null action or any other action string.
                return Results.BadRequest(new { error = "unknown_action" });
            })
            .RequireAuthorization(AdminPolicy.Name);

        // -------- Settings movement rules ----------------------------------

        endpoints.MapGet("/api/mailbox/rules", async (IMailStore store, CancellationToken ct) =>
        {
            var rules = await store.ListMovementRulesAsync(ct);
            return Results.Ok(rules);
        })
            .RequireAuthorization(AdminPolicy.Name);

        endpoints.MapPost("/api/mailbox/rules", async (MovementRule rule, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            if (!auth.IsStepUpValid(http))
            {
                return Results.Json(new { error = "step_up_required", message = "Re-authenticate via WebAuthn before changing mailbox-management state." }, statusCode: StatusCodes.Status401Unauthorized);
            }
            // Clients cannot choose the Id; the record returned with 201 carries whatever the
            // store assigned.
            rule.Id = Guid.Empty; // server-assigned
            var created = await store.CreateMovementRuleAsync(rule, ct);
            return Results.Json(created, statusCode: StatusCodes.Status201Created);
        })
            .RequireAuthorization(AdminPolicy.Name);

        endpoints.MapDelete("/api/mailbox/rules/{ruleId:guid}", async (Guid ruleId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailboxManagementService mm, CancellationToken ct) =>
        {
            if (!auth.IsStepUpValid(http))
            {
                return Results.Json(new { error = "step_up_required", message = "Re-authenticate via WebAuthn before changing mailbox-management state." }, statusCode: StatusCodes.Status401Unauthorized);
            }
            // No existence check is made here; 204 follows as soon as the store call completes.
            await store.DeleteMovementRuleAsync(ruleId, ct);
            return Results.NoContent();
        })
            .RequireAuthorization(AdminPolicy.Name);

        // -------- Outbound dry-run -----------------------------------------

        endpoints.MapPost("/api/mailbox/outbound-sweep", async (SweepRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailboxManagementService mm, CancellationToken ct) =>
        {
            if (!auth.IsStepUpValid(http))
            {
                return Results.Json(new { error = "step_up_required", message = "Re-authenticate via WebAuthn before staging outbound sweeps." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            // A null body or a blank Liner previews every liner, and each row reports whether the
            // outbound reviewer would hold it.
            var preview = await mm.DryRunOutboundSweepAsync(req?.Liner, req?.Subject, ct);
            return Results.Ok(preview);
        })
            .RequireAuthorization(AdminPolicy.Name);
    }
}

/// <summary>
/// Body of the sender-action endpoint; Action must be one of the four names checked there, and Note
/// is stored alongside the trust entry.
/// </summary>
public sealed class SenderActionDto
{
    public string? Action { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Body of the outbound dry run; a blank Liner means all liners, and Subject is handed to the
/// reviewer for each one.
/// </summary>
public sealed class SweepRequestDto
{
    public string? Liner { get; set; }
    public string? Subject { get; set; }
}
