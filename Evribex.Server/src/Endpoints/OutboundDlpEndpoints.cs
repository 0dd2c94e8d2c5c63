/*
 * Exposes outbound data-loss-prevention checks over HTTP: a mailbox pre-send check and admin
 * routes for policy, rules, live tests, the approval queue and the audit log. The pre-send check
 * authenticates the mailbox user and normalizes the To, Cc and Bcc addresses. It marks as external
 * each address whose domain the store does not map to an active domain of the user's tenant, then
 * passes the draft to OutboundDlpService.CheckDraft. Each admin route first calls
 * AdminEndpoints.RequireAdminAsync. Server admins act across all tenants, while tenant admins are
 * limited to their tenant id or to rules whose DomainScope is one of their tenant's domains, as
 * checked by DomainBelongsToTenantAsync. Service error codes are turned into 404, 403 or 400
 * responses.
 */
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Domain;
using Evribex.Security.Outbound;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Outbound data-loss prevention endpoints: mailbox pre-send checks, admin policy/rule/test,
/// and the approval queue.
/// </summary>
public static class OutboundDlpEndpoints
{
    /// <summary>
    /// Single registration entry point: it adds both route groups, the webmail group and the admin
    /// group, to the same route builder.
    /// </summary>
    public static void MapOutboundDlpEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app);
        MapAdmin(app);
    }

    /// <summary>
    /// These routes authenticate an ordinary mailbox principal rather than an admin, so any
    /// signed-in user can run the pre-send check on their own draft.
    /// </summary>
    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mail/dlp");

        group.MapPost("/check", async (
            DlpMailCheckRequestDto? req,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            // Only the principal is used; if authentication yields no user the request ends with
            // 401 before the body is read.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var allRecipients = (req.To ?? Array.Empty<string>())
                .Concat(req.Cc ?? Array.Empty<string>())
                .Concat(req.Bcc ?? Array.Empty<string>())
                .Select(ExtractEmailAddress)
                .Where(r => r.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Determine which recipients are external (domain not served by this tenant).
            var domainIsLocalCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Subset of allRecipients that the policy treats as leaving the tenant; its count also
            // drives hasExternalRecipients below.
            var externalRecipients = new List<string>();
            foreach (var rcpt in allRecipients)
            {
                // An address such as "user@" yields an empty domain and is skipped, so it is
                // counted neither as local nor as external.
                var domain = ExtractDomain(rcpt);
                if (string.IsNullOrEmpty(domain))
                {
                    continue;
                }
                // The cache means each distinct domain is looked up once per request; five
                // recipients at example.com cause a single store call.
                if (!domainIsLocalCache.TryGetValue(domain, out var isLocal))
                {
                    var d = await store.GetDomainByNameAsync(domain, ct);
                    // A domain counts as local only if it exists, is active and belongs to the
                    // caller's tenant; an unknown, inactive or other-tenant domain makes its
                    // recipients external.
                    isLocal = d is not null && d.IsActive && d.TenantId == user.TenantId;
                    domainIsLocalCache[domain] = isLocal;
                }
                if (!isLocal)
                {
                    externalRecipients.Add(rcpt);
                }
            }

            // A blank FromAddress falls back to the authenticated user's name; a given one is
            // normalized the same way as recipients.
            var from = string.IsNullOrWhiteSpace(req.FromAddress)
                ? user.Name
                : ExtractEmailAddress(req.FromAddress);

            var input = new DlpDraftInput(
                from,
                allRecipients,
                req.Subject,
                req.TextBody,
                req.HtmlBody,
                req.Attachments);

            // The service receives the full recipient list and the external subset separately,
            // plus whether the client says the message is already encrypted.
            var result = dlp.CheckDraft(input,
                hasExternalRecipients: externalRecipients.Count > 0,
                externalRecipients: externalRecipients,
                alreadyEncrypted: req.IsEncrypted);

            // The verdict is carried in the body; the HTTP status is 200 whatever the check
            // decides.
            return Results.Ok(result);
        });
    }

    /// <summary>
    /// Every route in this group authenticates through RequireAdminAsync and then branches on
    /// whether the caller is a ServerAdmin.
    /// </summary>
    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/admin/dlp");

        // Policy.
        group.MapGet("/policy", async (
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            // RequireAdminAsync returns either a ready response (for example a refusal) or the
            // admin principal; a non-null result is sent back unchanged.
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }
            // The policy object is read without a tenant argument, so every tenant admin sees the
            // same policy; only the stats are scoped.
            var policy = dlp.GetPolicy();
            // Stats are limited to the caller's tenant for tenant admins; passing null asks for
            // stats over all tenants.
            return Results.Ok(new
            {
                policy,
                stats = dlp.GetStats(admin.Role != AdminRole.ServerAdmin ? admin.TenantId : null),
                isServerAdmin = admin.Role == AdminRole.ServerAdmin
            });
        });

        group.MapPut("/policy", async (
            DlpPolicy? req,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            // Writing the policy is requested with ServerAdmin because the policy is not per
            // tenant and a change affects every tenant.
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            // The body is handed to the service as received, even when null; the handler itself
            // does no validation of it.
            var updated = await dlp.UpdatePolicyAsync(req, ct);
            return Results.Ok(new
            {
                ok = true,
                policy = updated,
                stats = dlp.GetStats(null)
            });
        });

        // Rules.
        group.MapGet("/rules", async (
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            // Server admins get the full rule list; tenant admins get global rules (blank
            // DomainScope) plus rules scoped to one of their domains, with one store lookup per
            // scoped rule.
            var all = dlp.ListRules();
            if (admin.Role != AdminRole.ServerAdmin)
            {
                var visible = new List<DlpRule>();
                foreach (var r in all)
                {
                    if (string.IsNullOrWhiteSpace(r.DomainScope) ||
                        await DomainBelongsToTenantAsync(admin, r.DomainScope!, store, ct))
                    {
                        visible.Add(r);
                    }
                }
                all = visible;
            }

            return Results.Ok(new
            {
                rules = all,
                isServerAdmin = admin.Role == AdminRole.ServerAdmin
            });
        });

        group.MapPost("/rules", async (
            DlpRuleUpsertDto req,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            // Tenant admins may only create rules bound to one of their own domains, so a rule
            // they create can never be global or belong to another tenant.
            if (admin.Role != AdminRole.ServerAdmin)
            {
                if (string.IsNullOrWhiteSpace(req.DomainScope))
                {
                    return Results.Json(new { error = "FORBIDDEN", message = "Tenant-Administratoren muessen eine eigene Domain als Geltungsbereich angeben." }, statusCode: 403);
                }
                if (!await DomainBelongsToTenantAsync(admin, req.DomainScope!, store, ct))
                {
                    return Results.Json(new { error = "FORBIDDEN", message = "Domain liegt ausserhalb Ihres Mandanten." }, statusCode: 403);
                }
            }

            // The service reports failure by returning a null rule with an optional code and
            // message; a missing code is sent as INVALID_RULE.
            var (created, err, msg) = await dlp.CreateRuleAsync(req, ct);
            if (created is null)
            {
                return Results.BadRequest(new { error = err ?? "INVALID_RULE", message = msg });
            }
            return Results.Ok(new { ok = true, rule = created });
        });

        group.MapPut("/rules/{id}", async (
            string id,
            DlpRuleUpsertDto req,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            // Existence is checked before permission, so an unknown id gives 404 for every caller.
            var existing = dlp.GetRule(id);
            if (existing is null)
            {
                return Results.NotFound(new { error = "NOT_FOUND", message = "DLP rule not found." });
            }

            if (admin.Role != AdminRole.ServerAdmin)
            {
                // A tenant admin needs both the stored scope and the requested scope to be domains
                // of their tenant, so an edit can neither touch a global or foreign rule nor move
                // a rule out of the tenant.
                if (string.IsNullOrWhiteSpace(existing.DomainScope)
                    || !await DomainBelongsToTenantAsync(admin, existing.DomainScope!, store, ct)
                    || string.IsNullOrWhiteSpace(req.DomainScope)
                    || !await DomainBelongsToTenantAsync(admin, req.DomainScope!, store, ct))
                {
                    return Results.Json(new { error = "FORBIDDEN", message = "Globale oder mandantenfremde Regeln duerfen nur durch Server-Administratoren bearbeitet werden." }, statusCode: 403);
                }
            }

            // A NOT_FOUND code from the service still maps to 404; any other failure becomes 400
            // with INVALID_RULE as the default code.
            var (updated, err, msg) = await dlp.UpdateRuleAsync(id, req, ct);
            if (updated is null)
            {
                return err == "NOT_FOUND"
                    ? Results.NotFound(new { error = err, message = msg })
                    : Results.BadRequest(new { error = err ?? "INVALID_RULE", message = msg });
            }
            return Results.Ok(new { ok = true, rule = updated });
        });

        group.MapDelete("/rules/{id}", async (
            string id,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            var existing = dlp.GetRule(id);
            if (existing is null)
            {
                return Results.NotFound(new { error = "NOT_FOUND", message = "DLP rule not found." });
            }

            if (admin.Role != AdminRole.ServerAdmin)
            {
                // Unlike the update check, only the stored scope matters here, since a delete
                // carries no new scope; global rules, though visible to tenant admins, can only be
                // deleted by server admins.
                if (string.IsNullOrWhiteSpace(existing.DomainScope)
                    || !await DomainBelongsToTenantAsync(admin, existing.DomainScope!, store, ct))
                {
                    return Results.Json(new { error = "FORBIDDEN", message = "Globale oder mandantenfremde Regeln duerfen nur durch Server-Administratoren geloescht werden." }, statusCode: 403);
                }
            }

            // A failed delete maps NOT_FOUND to 404 and anything else to 400, defaulting the code
            // to DELETE_FAILED.
            var (deleted, err, msg) = await dlp.DeleteRuleAsync(id, ct);
            if (!deleted)
            {
                return err == "NOT_FOUND"
                    ? Results.NotFound(new { error = err, message = msg })
                    : Results.BadRequest(new { error = err ?? "DELETE_FAILED", message = msg });
            }
            return Results.Ok(new { ok = true });
        });

        // Live test: evaluates a draft against the current policy and rules without creating
        // messages or pending approvals.
        group.MapPost("/test", async (
            DlpLiveTestRequestDto? req,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            // Unlike the webmail check, no external-recipient lookup is done here; external status
            // and encryption come straight from the request flags.
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            // Recipients get the same normalization as in the webmail check: display names
            // stripped, lowercased, filtered for '@' and deduplicated.
            var allRecipients = (req.Recipients ?? Array.Empty<string>())
                .Select(ExtractEmailAddress)
                .Where(r => r.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // With no FromAddress the draft is attributed to the admin's own name.
            var from = string.IsNullOrWhiteSpace(req.FromAddress)
                ? admin.Name
                : ExtractEmailAddress(req.FromAddress);

            var input = new DlpDraftInput(
                from,
                allRecipients,
                req.Subject,
                req.TextBody,
                req.HtmlBody,
                req.Attachments);

            // includeDisabledRules lets an admin see how rules that are currently switched off
            // would judge the draft.
            var checkResult = dlp.RunLiveTest(
                input,
                hasExternalRecipients: req.HasExternalRecipients,
                alreadyEncrypted: req.AlreadyEncrypted,
                includeDisabledRules: req.IncludeDisabledRules);

            return Results.Ok(checkResult);
        });

        // Approval queue
        group.MapGet("/approvals", async (
            string? status,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }
            // Null scope means all tenants (server admins); a tenant admin only sees approvals for
            // their own tenant.
            var scope = admin.Role != AdminRole.ServerAdmin ? (Guid?)admin.TenantId : null;
            // The status filter is passed through unchanged; it may be null.
            var list = dlp.ListApprovals(scope, status);
            // The pending count comes from a second query, so it stays the full pending total even
            // when the list is filtered, e.g. status=approved still reports how many items await a
            // decision.
            var pending = dlp.ListApprovals(scope, "pending").Count;
            return Results.Ok(new { approvals = list, pending });
        });

        group.MapPost("/approvals/{id}/approve", async (
            string id,
            DlpApprovalDecisionDto? body,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            var scope = admin.Role != AdminRole.ServerAdmin ? (Guid?)admin.TenantId : null;
            // For approvals the note text prefers Note over Reason; the tenant scope lets the
            // service refuse items outside the caller's tenant, which maps to 403.
            var (ok, code, message, summary) = await dlp.ApproveAsync(id, admin.Name, body?.Note ?? body?.Reason, scope, ct);
            if (!ok)
            {
                return code switch
                {
                    "NOT_FOUND" => Results.NotFound(new { error = code, message }),
                    "FORBIDDEN" => Results.Json(new { error = code, message }, statusCode: 403),
                    _ => Results.BadRequest(new { error = code ?? "APPROVE_FAILED", message })
                };
            }
            return Results.Ok(new { ok = true, approval = summary });
        });

        group.MapPost("/approvals/{id}/reject", async (
            string id,
            DlpApprovalDecisionDto? body,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }

            var scope = admin.Role != AdminRole.ServerAdmin ? (Guid?)admin.TenantId : null;
            // Rejection prefers Reason over Note, the reverse order of approval; error codes map
            // the same way, with REJECT_FAILED as the default.
            var (ok, code, message, summary) = await dlp.RejectAsync(id, admin.Name, body?.Reason ?? body?.Note, scope, ct);
            if (!ok)
            {
                return code switch
                {
                    "NOT_FOUND" => Results.NotFound(new { error = code, message }),
                    "FORBIDDEN" => Results.Json(new { error = code, message }, statusCode: 403),
                    _ => Results.BadRequest(new { error = code ?? "REJECT_FAILED", message })
                };
            }
            return Results.Ok(new { ok = true, approval = summary });
        });

        // Audit.
        group.MapGet("/audit", async (
            int? limit,
            string? action,
            string? q,
            HttpContext http,
            Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            OutboundDlpService dlp,
            CancellationToken ct) =>
        {
            var (admin, result) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (result is not null || admin is null)
            {
                return result;
            }
            var scope = admin.Role != AdminRole.ServerAdmin ? (Guid?)admin.TenantId : null;
            // limit defaults to 150 when absent; action and q are passed through as filters and
            // may be null.
            var entries = dlp.ListAudit(
                tenantId: scope,
                limit: limit ?? 150,
                actionFilter: action,
                query: q);
            // total is the number of entries returned, so it never exceeds the applied limit.
            return Results.Ok(new { entries, total = entries.Count });
        });
    }

    /// <summary>
    /// Returns whether a domain name maps to a domain owned by the admin's tenant; server admins
    /// pass without any store lookup.
    /// </summary>
    private static async Task<bool> DomainBelongsToTenantAsync(
        Principal admin,
        string domainName,
        Evribex.Core.Abstractions.IMailStore store,
        CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin)
        {
            return true;
        }

        // Example: " @Example.COM " becomes "example.com"; input that is empty after trimming
        // returns false without querying the store.
        var normalized = domainName.Trim().TrimStart('@').ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return false;
        }

        var domain = await store.GetDomainByNameAsync(normalized, ct);
        // Only tenant ownership is compared; the domain's IsActive flag is not checked here,
        // unlike the webmail recipient check.
        return domain is not null && domain.TenantId == admin.TenantId;
    }

    private static string ExtractEmailAddress(string raw)
    {
        var s = (raw ?? string.Empty).Trim();
        var lt = s.IndexOf('<');
        var gt = s.IndexOf('>');
        // The angle-bracket part is used only when a '<' comes before the first '>'; otherwise the
        // whole trimmed string is kept.
        if (lt >= 0 && gt > lt)
        {
            s = s[(lt + 1)..gt].Trim();
        }
        return s.ToLowerInvariant();
    }

    private static string ExtractDomain(string email)
    {
        var at = email.LastIndexOf('@');
        // An address without '@' or ending in '@' yields an empty string, which the caller treats
        // as "skip this recipient".
        if (at < 0 || at + 1 >= email.Length)
        {
            return string.Empty;
        }
        return email[(at + 1)..];
    }
}
