/*
 * Holds the helpers behind the transactional send API and the routes this class maps. ToHttpResult
 * turns a send outcome into rate-limit headers and a JSON body for an error, an all-suppressed
 * skip, or a success. Merge variables are filled in from a dictionary that may nest further
 * dictionaries or JSON objects; triple-brace placeholders are inserted raw and double-brace ones
 * optionally HTML-encoded. Literal substitutions do plain ordinal replacements. The admin queue
 * routes follow one order: authenticate, require a tenant or server admin role, pass a step-up
 * check for changes, confine tenant admins to their tenant's items, then act, audit and publish
 * queue changes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Storage.Caching;
using Evribex.Server.Localization;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Microsoft.AspNetCore.Routing;
using Evribex.Protocols.Smtp;
using Evribex.Core.Events;

namespace Evribex.Server.Endpoints;

/// <summary>REST API for transactional sending (API key auth via <see cref="ProtocolAuthenticator"/>).</summary>
public static partial class TransactionalSendEndpoints
{
    internal static IResult ToHttpResult(HttpContext http, SingleSendExecutionOutcome o)
    {
        // Headers are set before the body is chosen, so failures and successes both carry
        // Retry-After and the rate-limit category and provider when present.
        if (o.RetryAfterSeconds is { } ra)
            http.Response.Headers["Retry-After"] = ra.ToString(CultureInfo.InvariantCulture);

        if (!string.IsNullOrEmpty(o.RateLimitCategory))
            http.Response.Headers["X-RateLimit-Category"] = o.RateLimitCategory;
        if (!string.IsNullOrEmpty(o.RateLimitProvider))
            http.Response.Headers["X-RateLimit-Provider"] = o.RateLimitProvider;

        if (!o.Succeeded)
        {
            // A missing code or message falls back to a default; the extra fields are copied in
            // afterwards and so replace any entry with the same key.
            var err = new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["error"] = o.ErrorCode ?? "SEND_FAILED",
                ["message"] = o.ErrorMessage ?? "Send failed."
            };
            if (o.ErrorExtra is not null)
            {
                foreach (var kv in o.ErrorExtra)
                    err[kv.Key] = kv.Value;
            }

            // The HTTP status comes from the outcome itself, not from a fixed error code.
            return Results.Json(err, statusCode: o.HttpStatus);
        }

        if (o.SkippedAllSuppressed)
        {
            // When every recipient was suppressed, there is no email log id, and the suppressed
            // list is returned instead.
            var skip = new
            {
                ok = true,
                idempotentReplay = o.IdempotentReplay,
                skippedAllSuppressed = true,
                emailLogId = (string?)null,
                category = o.EffectiveCategory,
                stream = o.StreamSlug,
                suppressedRecipients = o.SuppressedRecipients ?? Array.Empty<SuppressionEntryDto>()
            };
            // Passed to OkWithDelivery together with the outcome's Delivery value, like the
            // success body below.
            return OkWithDelivery(skip, o.Delivery);
        }

        // Without a reservation, priority and both queue counts report 0 and allocations is an
        // empty array.
        return OkWithDelivery(new
        {
            ok = true,
            idempotentReplay = o.IdempotentReplay,
            messageId = o.Result?.MessageIdHeader,
            alertFlag = o.Result?.AlertFlag,
            category = o.EffectiveCategory,
            stream = o.StreamSlug,
            scheduledSendUtc = o.Result?.ScheduledSendUtc,
            priority = o.Reservation?.Priority ?? 0,
            queuedImmediate = o.Reservation?.ImmediateCount ?? 0,
            queuedDeferredPendingCap = o.Reservation?.DeferredCount ?? 0,
            earliestDeferredUntilUtc = o.Reservation?.EarliestDeferredUntilUtc,
            allocations = o.Reservation?.Allocations ?? Array.Empty<TransactionalProviderAllocationDto>(),
            suppressedRecipients = o.SuppressedRecipients ?? Array.Empty<SuppressionEntryDto>(),
            oneClickUnsubscribeInjected = o.OneClickUnsubscribeInjected
        }, o.Delivery);
    }

    internal static string InterpolateMergeVariables(string template, IReadOnlyDictionary<string, object>? variables, bool htmlEncode)
    {
        // Returns the template unchanged, with no regex work, when there is nothing to substitute
        // or the template contains no "{{".
        if (string.IsNullOrEmpty(template) || variables is null || variables.Count <= 0 || !template.Contains("{{", StringComparison.Ordinal))
            return template;

        // The triple-brace pass runs first and inserts values without encoding; unresolved keys
        // are left as written.
        var sb = TripleBraceVarRegex.Replace(template, m =>
        {
            var key = m.Groups[1].Value;
            return TryResolveVariablePath(variables, key, out var val) ? val ?? string.Empty : m.Value;
        });

        // The double-brace pass HTML-encodes values only when htmlEncode is set; a resolved null
        // becomes empty, and an unresolved key keeps its placeholder text.
        return DoubleBraceVarRegex.Replace(sb, m =>
        {
            var key = m.Groups[1].Value;
            if (!TryResolveVariablePath(variables, key, out var val)) return m.Value;
            return htmlEncode ? System.Net.WebUtility.HtmlEncode(val ?? string.Empty) : val ?? string.Empty;
        });
    }

    private static bool TryResolveVariablePath(IReadOnlyDictionary<string, object> vars, string path, out string? value)
    {
        value = null;
        // A direct hit on the full key, dots included, wins over a nested walk and uses the
        // dictionary's own key comparison.
        if (vars.TryGetValue(path, out var single))
        {
            value = VariableObjectToString(single);
            return true;
        }

        // Each dot-separated segment is matched ignoring case against the current level; e.g.
        // "order.total" over {"Order": JSON {"Total": 12.5}} yields "12.5".
        var parts = path.Split('.');
        object? cur = vars;
        foreach (var seg in parts)
        {
            if (cur is IReadOnlyDictionary<string, object> rod)
            {
                var pair = rod.FirstOrDefault(kv => kv.Key.Equals(seg, StringComparison.OrdinalIgnoreCase));
                // A default pair has a null key, which is how a missing segment is detected.
                if (pair.Key is null) return false;
                cur = pair.Value;
                continue;
            }
            if (cur is IDictionary<string, object> d)
            {
                var pair = d.FirstOrDefault(kv => kv.Key.Equals(seg, StringComparison.OrdinalIgnoreCase));
                if (pair.Key is null) return false;
                cur = pair.Value;
                continue;
            }
            // Only JSON objects can be walked; arrays, scalars and other types met mid-path end
            // the lookup as unresolved.
            if (cur is JsonElement je && je.ValueKind == JsonValueKind.Object)
            {
                JsonElement? next = null;
                foreach (var prop in je.EnumerateObject())
                {
                    if (prop.Name.Equals(seg, StringComparison.OrdinalIgnoreCase))
                    {
                        next = prop.Value;
                        break;
                    }
                }

                if (next is null) return false;
                cur = next.Value;
                continue;
            }
            return false;
        }

        // A path ending on a null value resolves to an empty string, whereas a null met before the
        // last segment fails the lookup.
        value = VariableObjectToString(cur);
        return true;
    }

    private static string VariableObjectToString(object? val)
    {
        // JSON strings are unquoted and JSON null becomes empty, while numbers, objects and arrays
        // keep their raw JSON text. Other formattable values use the invariant culture, so 1.5
        // renders as "1.5" whatever the server locale.
        return val switch
        {
            null => string.Empty,
            string s => s,
            JsonElement je => je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? string.Empty,
                JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => je.GetRawText()
            },
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => val.ToString() ?? string.Empty
        };
    }

    private static string? ApplyLiteralSubstitutions(string? input, IReadOnlyDictionary<string, string>? subs)
    {
        // Null or empty input, or no substitutions, returns the input as it is.
        if (string.IsNullOrEmpty(input) || subs is null || subs.Count <= 0) return input;
        var s = input;
        // Replacements apply one after another in dictionary order, so a later placeholder can
        // also match text inserted by an earlier value.
        foreach (var (placeholder, value) in subs)
        {
            // An empty placeholder is skipped, since string.Replace rejects an empty search
            // string.
            if (string.IsNullOrEmpty(placeholder)) continue;
            s = s.Replace(placeholder, value ?? string.Empty, StringComparison.Ordinal);
        }

        return s;
    }

    /// <remarks>
    /// POST /api/v1/send is the v1 group's send route. A queue retry makes the item due now and
    /// publishes the queue change that wakes the outbound delivery worker, which delivers it.
    /// </remarks>
    public static void MapTransactionalSendEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapEspStreamsAndPoolsAdminEndpoints();
        app.MapGroup("/api/v1").MapTransactionalSendEndpoints(new HttpContextAccessor());

        app.MapPost("/api/v1/send/batch", SendTransactionalBatchAsync);

        // --- API: credential admin ---
        app.MapPost("/api/admin/api-keys", CreateApiKeyAsync);

        // One Handlers instance serves all the routes bound to its methods.
        var handlers = new Handlers();
        app.MapDelete("/api/admin/queue/{id:guid}", handlers.CancelQueueItemAsync);
        app.MapDelete("/api/admin/queue", handlers.ClearQueueAsync);

        app.MapPost("/api/admin/queue/{id:guid}/retry", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, stepUp, store, ct).ConfigureAwait(false);
            // Only tenant and server admins may act on the queue; anyone else, including an
            // unauthenticated caller, gets 403.
            if (admin is null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The step-up check comes before any lookup or change, and a refusal is returned as it
            // is.
            if (await RequireSecuritySensitiveStepUpAsync(http, stepUp, admin, ct).ConfigureAwait(false) is { } apiStepUp) return apiStepUp;
            // A tenant admin asking for another tenant's item, or for one not in the active list,
            // gets 404, the same as for a missing item.
            if (!AdminRoles.IsServerAdmin(admin) && !await IsQueueItemOfTenantAsync(store, id, admin.TenantId, ct).ConfigureAwait(false))
                return Results.NotFound();

            // False when the item has left the Queued or Deferred state in the meantime.
            var ok = await ResetQueueItemForRetryAsync(store, id, ct).ConfigureAwait(false);
            if (!ok) return Results.NotFound();
            LogStepUpUsage(http, admin, "transactional:retry", $"queueId={id}");
            // The queue change wakes the delivery worker, which picks the now-due item up.
            events.Publish(new QueueChangedEvent(id, QueueItemStatus.Queued, "Retry requested by " + admin.Name));
            return Results.Ok();
        });

        app.MapPost("/api/admin/queue/retry-all", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, stepUp, store, ct).ConfigureAwait(false);
            if (admin is null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            if (await RequireSecuritySensitiveStepUpAsync(http, stepUp, admin, ct).ConfigureAwait(false) is { } apiStepUp) return apiStepUp;
            // Only the first 5000 active items are considered per call.
            var activeQueue = await store.ListActiveQueueAsync(5000, ct).ConfigureAwait(false);
            var items = activeQueue.Where(q => AdminRoles.IsServerAdmin(admin) || q.TenantId == admin.TenantId).ToList();
            var count = 0;
            foreach (var item in items)
            {
                var ok = await ResetQueueItemForRetryAsync(store, item.Id, ct).ConfigureAwait(false);
                // Items that stopped being active between listing and reset are skipped, and they
                // are neither counted nor announced.
                if (!ok) continue;
                count++;
                events.Publish(new QueueChangedEvent(item.Id, QueueItemStatus.Queued, "Retry requested by " + admin.Name));
            }

            LogStepUpUsage(http, admin, "transactional:retry-all", $"count={count}");
            // The count covers only items actually reset.
            return Results.Json(new { retriedHint = count });
        });

        app.MapGet("/api/admin/queue/{id:guid}/raw", async (
            Guid id,
            bool? attachments,
            HttpContext http,
            IMailStore store,
            IBlobStore blobs,
            WebAuthnAndStepUpService stepUp,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, stepUp, store, ct).ConfigureAwait(false);
            if (admin is null || (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Reading the raw message needs no step-up, only the role and tenant checks.
            if (!AdminRoles.IsServerAdmin(admin) && !await IsQueueItemOfTenantAsync(store, id, admin.TenantId, ct).ConfigureAwait(false))
                return Results.NotFound();

            var q = await store.GetQueueItemAsync(id, ct).ConfigureAwait(false);
            if (q is null) return Results.NotFound();
            string text;
            try
            {
                text = await blobs.ReadTextAsync(q.BlobSha256Hex, ct).ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                // Blob was compacted/pruned — return 404 rather than a raw 500.
                return Results.NotFound("Queue blob not found.");
            }
            var result = Results.Text(text, "message/rfc822");

            // Strip large attachment bodies unless the caller explicitly asks for them. The raw stream often
            // carries Content-Disposition: attachment for PNG / binary parts with huge base64 — that forces
            // saved-file downloads and looks like an error in the queue UI. Scripts that need the full MIME
            // can call with ?attachments=true.
            var includeAtt = attachments == true;
            // The text is re-encoded as UTF-8 and parsed with MimeKit to find attachments.
            var mimeBytes = Encoding.UTF8.GetBytes(text);
            var msg = MimeKit.MimeMessage.Load(new MemoryStream(mimeBytes));
            var hadAttachments = msg.Attachments.Any();
            // With attachments=true, or with no attachments, the unparsed text is returned;
            // otherwise a rebuilt copy is sent.
            if (!includeAtt && hadAttachments)
            {
                foreach (var att in msg.Attachments)
                {
                    if (att is not MimeKit.MimePart part || part.Content is null) continue;
                    try
                    {
                        // Each attachment part keeps its headers, but its content becomes an empty
                        // stream.
                        part.Content = new MimeKit.MimeContent(new MemoryStream());
                    }
                    catch { /* best effort; MIME serialization may still yield headers and body structure */ }
                }

                using var strippedMem = new MemoryStream();
                await msg.WriteToAsync(strippedMem, ct).ConfigureAwait(false);
                // The stripped copy goes out as a file download named "queue-" plus the id in hex
                // without hyphens, with the .eml extension.
                result = Results.File(
                    strippedMem.ToArray(),
                    "message/rfc822",
                    $"queue-{id:N}.eml",
                    enableRangeProcessing: false);
            }

            return result;
        });
        app.MapGet("/api/admin/smtp-settings", handlers.GetSmtpSettingsAsync);
        app.MapPut("/api/admin/smtp-settings", handlers.UpdateSmtpSettingsAsync);
        app.MapGet("/api/admin/transactional-send/policy", handlers.GetTransactionalPolicyAsync);
        app.MapPut("/api/admin/transactional-send/policy", handlers.UpdateTransactionalPolicyAsync);
        app.MapPost("/api/admin/transactional-send/preset", handlers.ApplyTransactionalPresetAsync);
        app.MapPost("/api/admin/transactional-send/reset-counters", handlers.ResetTransactionalCountersAsync);
    }

    /// <summary>
    /// The security step-up of the admin writes here: the one-time X-Evribex-Step-Up token that
    /// POST /api/auth/step-up/* issues, checked and consumed by
    /// <see cref="AuthAndSecurityEndpoints.RequireFactorStepUpAsync"/>. Null when it checks out,
    /// else the refusal; it runs before anything is changed.
    /// </summary>
    private static Task<IResult?> RequireSecuritySensitiveStepUpAsync(HttpContext http, WebAuthnAndStepUpService auth, Principal admin, CancellationToken ct) =>
        AuthAndSecurityEndpoints.RequireFactorStepUpAsync(http, auth, admin, http.Request.Headers["X-Evribex-Step-Up"].ToString(), ct);

    /// <summary>Writes the use of a passed step-up, with what it allowed, to the security audit log.</summary>
    private static void LogStepUpUsage(HttpContext http, Principal admin, string action, string detail) =>
        http.RequestServices.GetService<SecurityAuditLogService>()?.Record(admin.Name, action, "step-up", http.Connection.RemoteIpAddress, detail, admin.TenantId);

    /// <summary>
    /// Makes an active queue item due now for another attempt (status Queued, lease and last error
    /// cleared). False when the item is no longer active.
    /// </summary>
    private static async Task<bool> ResetQueueItemForRetryAsync(IMailStore store, Guid id, CancellationToken ct)
    {
        var item = await store.GetQueueItemAsync(id, ct).ConfigureAwait(false);
        // Only Queued and Deferred items count as active; a missing item or any other status
        // returns false without touching the store.
        if (item is null || item.Status is not (QueueItemStatus.Queued or QueueItemStatus.Deferred)) return false;
        // Sets status Queued with the current UTC time as the moment the item is due.
        await store.CompleteOrDeferQueueItemAsync(id, QueueItemStatus.Queued, DateTimeOffset.UtcNow, null, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Whether the active queue item with the given id belongs to the tenant.
    /// </summary>
    private static async Task<bool> IsQueueItemOfTenantAsync(IMailStore store, Guid id, Guid tenantId, CancellationToken ct)
    {
        // Ownership is judged only against the first 5000 active items; an item outside that list,
        // or no longer active, counts as not the tenant's.
        var list = await store.ListActiveQueueAsync(5000, ct).ConfigureAwait(false);
        var item = list.FirstOrDefault(q => q.Id == id);
        return item?.TenantId == tenantId;
    }
}
