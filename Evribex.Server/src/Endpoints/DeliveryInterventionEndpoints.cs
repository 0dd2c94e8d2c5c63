/*
 * Registers admin HTTP routes that cancel or retry pending delivery recipients for a whole send, a
 * batch or a single recipient, redirect one recipient, and list, add or release suppressed
 * addresses. Every handler first authorizes the caller through
 * DeliveryInsightEndpoints.AuthorizeAsync and returns its deny result when no caller comes back.
 * The caller's filter, scope and tenant then bound every store lookup. The send and batch routes
 * gather open recipient rows and hand them to RunAsync, which dispatches to
 * DeliveryInterventionService. Suppression writes are recorded in the security audit log.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using Evribex.Protocols.Delivery;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Admin interventions over the delivery log (v1.6.0, FEAT_1 §8 + HOWTO_2
/// §18): retry / cancel / redirect a failed recipient or a whole send (never
/// sent mail, never a successful recipient), and add or release suppressions.
///
/// Every intervention is an admin write (delivery.write). Redirect is
/// DIFFERENT: it creates a NEW recipient row (never mutates the old bounce),
/// reported back as the item's new recipient id.
/// </summary>
public static class DeliveryInterventionEndpoints
{
    /// <summary>Hard cap on recipients one bulk intervention touches.</summary>
    public const int MaxRecipientsPerAction = 10_000;

    /// <summary>Maps the intervention routes into the admin API group.</summary>
    internal static void Map(RouteGroupBuilder v1)
    {
        // ---- per-row actions ----
        v1.MapPost("/sends/{sendId:guid}/{action}", async (Guid sendId, string action, HttpContext http,
            DeliveryInsightService svc, DeliveryInterventionService act, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.write");
            if (c is null) return deny!;
            // The send is looked up through the caller's filter, so a send outside the caller's
            // view is reported as 404, the same as a missing one.
            var send = await svc.Store.GetSendAsync(sendId, c.Filter, ct);
            if (send is null) return PublicApiV1Auth.Error(404, "SEND_NOT_FOUND", "No such send.");
            // Only OPEN rows (scheduled/queued/deferred) are touched; rows
            // already in a terminal state are left as they are.
            var rows = await svc.Store.ListRecipientsAsync(sendId: sendId, batchId: null, filter: c.Filter,
                states: OpenStates, limit: MaxRecipientsPerAction, ct: ct);
            // The action name is checked only inside RunAsync, after authorization and lookup. An
            // unknown action on a missing send therefore yields 404, not 400. The listing above is
            // limited to MaxRecipientsPerAction rows.
            return await RunAsync(http, act, c, action, rows, $"send {sendId}", ct);
        });

        v1.MapPost("/batches/{batchId}/{action}", async (string batchId, string action, HttpContext http,
            DeliveryInsightService svc, DeliveryInterventionService act, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.write");
            if (c is null) return deny!;
            // A null route value becomes empty. A trimmed id that is empty or longer than 100
            // characters is answered as not found without querying the store.
            var id = (batchId ?? string.Empty).Trim();
            if (id.Length == 0 || id.Length > 100)
                return PublicApiV1Auth.Error(404, "BATCH_NOT_FOUND", "No such batch.");
            // 404 when the batch truly does not exist (even all rows out of
            // scope) — an honest not-found, not a silent zero-fate success.
            var (count, _, _) = await svc.Store.SummarizeBatchAsync(id, c.Filter, ct);
            // Only the count from the summary is used; the other two tuple values are discarded.
            if (count == 0) return PublicApiV1Auth.Error(404, "BATCH_NOT_FOUND", "No such batch.");
            // Only OPEN rows (scheduled/queued/deferred); a fully-finished
            // batch yields no rows to act on.
            var rows = await svc.Store.ListRecipientsAsync(sendId: null, batchId: id,
                filter: c.Filter, states: OpenStates,
                limit: MaxRecipientsPerAction, ct: ct);
            return await RunAsync(http, act, c, action, rows, $"batch {id}", ct);
        });

        v1.MapPost("/sends/{sendId:guid}/recipients/{recipientId:guid}/{action}", async (Guid sendId,
            Guid recipientId, string action, HttpContext http, DeliveryInsightService svc,
            DeliveryInterventionService act, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.write");
            if (c is null) return deny!;
            var row = await svc.Store.GetRecipientAsync(recipientId, c.Filter, ct);
            // A recipient reached through a different send's path is answered as not found, so the
            // pair in the URL must match.
            if (row is null || row.SendId != sendId)
                return PublicApiV1Auth.Error(404, "RECIPIENT_NOT_FOUND", "No such recipient.");
            // Redirect is handled only on this per-recipient route. On the send and batch routes
            // it falls to RunAsync's default branch and returns 400.
            if (action == "redirect")
            {
                DeliveryRedirectRequest? req = null;
                try { req = await http.Request.ReadFromJsonAsync<DeliveryRedirectRequest>(
                    PublicApiV1Auth.Json, ct); }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
                if (string.IsNullOrWhiteSpace(req?.To))
                    return PublicApiV1Auth.Error(400, "INVALID_ADDRESS",
                        "Body { \"to\": \"new@example.com\" } required.");
                // The service returns either an item or an error. The error's own status, code and
                // message are passed straight through.
                var (item, err) = await act.RedirectAsync(row, req.To, c.Actor,
                    http.Connection.RemoteIpAddress?.ToString(), ct);
                if (err is not null) return PublicApiV1Auth.Error(err.Status, err.Code, err.Message);
                return PublicApiV1Auth.Ok(new
                {
                    action,
                    attempted = 1,
                    applied = item!.Applied ? 1 : 0,
                    items = new[] { ItemJson(item!) }
                });
            }
            // The single row is wrapped in a one-element list. Unlike the send and batch routes,
            // it is not filtered by OpenStates here.
            return await RunAsync(http, act, c, action, [row], $"send {sendId}", ct);
        });

        // ---- suppression list (admin) ----
        v1.MapGet("/suppressions", async (string? q, string? reason, string? scope, int? limit,
            string? cursor, HttpContext http, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.read");
            if (c is null) return deny!;
            // With no limit given, 50 rows are taken. Out-of-range values are clamped, so limit=0
            // becomes 1 and limit=500 becomes 200.
            var take = Math.Clamp(limit ?? 50, 1, 200);
            var offset = PublicApiV1Auth.DecodeCursor(cursor);
            // scope=all is the operator's global set (no list scope); anything
            // else is THIS key's own list.
            var all = c.Admin && string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase);
            var tenant = all ? c.Filter.TenantId : c.TenantId;
            var liScope = all ? null : c.ScopeId;
            // A caller that has no scope id can list only through the global set, so it is refused
            // here.
            if (!all && liScope is null)
                return PublicApiV1Auth.Error(403, "NO_SUPPRESSION_LIST", "This caller has no suppression list.");
            // The search text and reason are trimmed and lowercased, and blank values become null,
            // meaning no filter on that field.
            var (rows, total) = await svc.Store.ListSuppressionsAsync(tenant, liScope,
                string.IsNullOrWhiteSpace(q) ? null : q.Trim().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(reason) ? null : reason.Trim().ToLowerInvariant(),
                offset, take, ct);
            return PublicApiV1Auth.PageSlice(
                rows.Select(s => (object)DeliveryInsightService.SuppressionJson(s, all)).ToList(),
                offset, take, total);
        });

        v1.MapPost("/suppressions", async (DeliverySuppressionAddRequest req, HttpContext http,
            DeliveryInsightService svc, SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.write");
            if (c is null) return deny!;
            // Adding needs both a scope and a tenant. The patterns bind them as non-null values
            // for the records written below.
            if (c.ScopeId is not Guid scopeId || c.TenantId is not Guid tenantId)
                return PublicApiV1Auth.Error(403, "NO_SUPPRESSION_LIST", "This caller has no suppression list.");
            var raw = req.Emails ?? Array.Empty<string>();
            // Append and ToList build a new list, so req.Emails itself is not changed. The size
            // limit is checked on this raw list, before duplicates are removed. For example, 1000
            // emails plus one email gives 1001 and returns 400.
            if (req.Email is not null) raw = raw.Append(req.Email).ToList();
            if (raw.Count == 0 || raw.Count > 1000)
                return PublicApiV1Auth.Error(400, "INVALID_ADDRESS", "Give 1 to 1000 addresses in emails.");
            var addresses = raw.Select(a => MailDeliveryPipeline.ExtractBareEmail((a ?? string.Empty).Trim())
                .ToLowerInvariant()).Distinct(StringComparer.Ordinal).ToList();
            // Validation is all-or-nothing: one bad address rejects the whole request before
            // anything is written.
            if (addresses.Any(a => !a.Contains('@')
                || !MailDeliveryPipeline.IsValidEnvelopeAddress(a)))
                return PublicApiV1Auth.Error(400, "INVALID_ADDRESS",
                    "Every entry must be a valid email address.");
            if (req.ExpiresAtUtc is DateTimeOffset exp && exp <= DateTimeOffset.UtcNow)
                return PublicApiV1Auth.Error(400, "INVALID_EXPIRY", "expiresAtUtc must be in the future.");
            var added = 0;
            // One timestamp is shared by every record written in this request.
            var now = DateTimeOffset.UtcNow;
            foreach (var a in addresses)
            {
                // Idempotent: an address already suppressed (manual or
                // hard-bounce) is left alone and not counted.
                var wasNew = await svc.Store.UpsertSuppressionAsync(new DeliverySuppressionRecord
                {
                    TenantId = tenantId, ScopeId = scopeId, Address = a, Reason = "manual",
                    Diagnostic = string.IsNullOrWhiteSpace(req.Note)
                        ? null : req.Note.Trim()[..Math.Min(req.Note.Trim().Length, 200)],
                    CreatedAtUtc = now,
                    ExpiresAtUtc = req.ExpiresAtUtc?.ToUniversalTime()
                }, replace: true, ct: ct);
                // Only writes that the store reports as new are counted. For example, three
                // addresses of which one was already suppressed give added=2 with attempted=3.
                if (wasNew) added++;
            }
            // The audit entry records how many addresses there were, not the addresses themselves.
            audit.Record(c.Actor, "DeliveryInsight.SuppressionAdded", "suppression list",
                http.Connection.RemoteIpAddress?.ToString(), $"{addresses.Count} address(es)", tenantId);
            // The response is 201 even when added is 0.
            return PublicApiV1Auth.Ok(new { added, attempted = addresses.Count }, status: 201);
        });

        v1.MapDelete("/suppressions/{address}", async (string address, HttpContext http,
            DeliveryInsightService svc, SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (c, deny) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct, "delivery.write");
            if (c is null) return deny!;
            if (c.ScopeId is not Guid scopeId)
                return PublicApiV1Auth.Error(403, "NO_SUPPRESSION_LIST", "This caller has no suppression list.");
            // The route value is unescaped, reduced to its bare address and lowercased, matching
            // how addresses are normalized when added, so the lookup key lines up with the stored
            // form.
            var bare = MailDeliveryPipeline.ExtractBareEmail(Uri.UnescapeDataString(address ?? string.Empty).Trim())
                .ToLowerInvariant();
            // Deletion is keyed by the caller's scope and the normalized address, so a caller can
            // only release entries from its own list.
            var removed = await svc.Store.DeleteSuppressionAsync(scopeId, bare, ct);
            if (!removed) return PublicApiV1Auth.Error(404, "NOT_SUPPRESSED",
                "The address is not on the suppression list of this app.");
            audit.Record(c.Actor, "DeliveryInsight.SuppressionReleased", "suppression list",
                http.Connection.RemoteIpAddress?.ToString(), "1 address", c.TenantId);
            return PublicApiV1Auth.Ok(new { address = bare });
        });
    }

    /// <summary>Runs a non-redirect action over the given rows and reports how
    /// many of them it applied to.</summary>
    static async Task<IResult> RunAsync(HttpContext http, DeliveryInterventionService act,
        DeliveryCaller c, string action, IReadOnlyList<DeliveryRecipientRecord> rows,
        string target, CancellationToken ct)
    {
        IReadOnlyList<DeliveryActionItem> items;
        // An unknown remote IP becomes an empty string here, whereas the redirect path passes
        // null.
        var ip = http.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        // Action names match exactly and are case-sensitive, so "Cancel" falls to the 400 default.
        switch (action)
        {
            case "cancel":
                items = await act.CancelAsync(rows, c.Actor, ip, target, ct);
                break;
            case "retry":
                items = await act.RetryAsync(rows, c.Actor, ip, target, ct);
                break;
            default:
                return PublicApiV1Auth.Error(400, "UNKNOWN_ACTION", "action must be 'cancel', 'retry' or 'redirect'.");
        }
        // Only the counts are returned, not the per-row items. attempted is the length of the
        // service's result list, and applied counts the items whose Applied flag is set.
        return PublicApiV1Auth.Ok(new
        {
            action,
            attempted = items.Count,
            applied = items.Count(i => i.Applied)
        });
    }

    /// <summary>
    /// Maps an action item to the camelCase response shape used by the redirect reply, including
    /// the id of the newly created recipient.
    /// </summary>
    static object ItemJson(DeliveryActionItem i) => new
    {
        recipientId = i.RecipientId, email = i.Email, state = i.State,
        applied = i.Applied, reason = i.Reason, newRecipientId = i.NewRecipientId
    };

    /// <summary>
    /// These are the states the send and batch routes pass to the recipient listing, so rows in any
    /// other state are never gathered there.
    /// </summary>
    static readonly string[] OpenStates =
    [
        "scheduled", "queued", "deferred"
    ];
}
