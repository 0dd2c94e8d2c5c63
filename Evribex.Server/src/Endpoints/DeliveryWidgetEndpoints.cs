/*
 * Issues short-lived widget tokens and serves the send or batch status they unlock. The POST
 * handler authorizes a key caller and checks that exactly one target exists under the caller's
 * filter. It then settles the origins and a lifetime capped by the key's app passwords, and
 * returns the issued token with ready-made status and stream URLs. The status and stream handlers
 * both go through ReadTokenAsync, which resolves the token, checks the origin and the per-key
 * rate, and sets CORS headers; they then read the target with the filter stored in the token.
 * RateKey gives one bucket per API key, so polls and streams of all tokens of a key count
 * together.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The embeddable delivery-status widget: an API key issues a short-lived read-only token for one
/// of its own sends or batches, and a browser reads that send or batch with the token alone
/// (status and a Server-Sent Events stream without addresses), only from the token's origins.
/// </summary>
internal static class DeliveryWidgetEndpoints
{
    /// <summary>Recipient cap of the status answer for send tokens with includeRecipients.</summary>
    private const int MaxRecipients = 200;

    /// <summary>
    /// Registers the three widget routes on the v1 group; only the issuing route authenticates a
    /// caller, the other two rely on the widget token alone.
    /// </summary>
    internal static void Map(RouteGroupBuilder v1)
    {
        v1.MapPost("/delivery/widget-token", async (
            DeliveryWidgetTokenRequest req,
            HttpContext http,
            DeliveryInsightService svc,
            DeliveryWidgetTokenService widgets,
            ApiKeyScopeService scopes,
            IMailStore store,
            CancellationToken ct) =>
        {
            // On failure the helper yields a null caller plus a finished error result, which is
            // returned unchanged.
            var (caller, err) = await DeliveryInsightEndpoints.AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            // Only API keys and OAuth tokens of a key may hand out widget tokens; a dashboard
            // session has no key the token could be bound to.
            if (caller.KeyId is not { } keyId || caller.Filter.TenantId is null)
            {
                return PublicApiV1Auth.Error(403, "API_KEY_REQUIRED", "Widget tokens are issued to API keys only.");
            }

            // A whitespace-only batchId counts as absent, so it cannot combine with a sendId to
            // pass the exactly-one check.
            var batchId = string.IsNullOrWhiteSpace(req.BatchId) ? null : req.BatchId.Trim();
            // The two null tests are equal exactly when both targets are given or both are
            // missing, and both cases are rejected.
            if ((req.SendId is null) == (batchId is null))
            {
                return PublicApiV1Auth.Error(400, "INVALID_TARGET", "Give exactly one of sendId or batchId.");
            }

            if (req.SendId is { } sendId)
            {
                // The lookup runs under the caller's filter, so a send outside that filter answers
                // 404 just like a missing one.
                if (await svc.Store.GetSendAsync(sendId, caller.Filter, ct) is null)
                {
                    return PublicApiV1Auth.Error(404, "SEND_NOT_FOUND", "No such send.");
                }
            }
            else
            {
                // Only the total is checked, so a batch with no recipients visible under the
                // filter counts as not found.
                var (total, _, _) = await svc.Store.SummarizeBatchAsync(batchId!, caller.Filter, ct);
                if (total == 0)
                {
                    return PublicApiV1Auth.Error(404, "BATCH_NOT_FOUND", "No such batch.");
                }
            }

            // Origins: the requested ones, which a key with configured origins must all allow;
            // none requested means the key's configured origins.
            var keyOrigins = scopes.Get(keyId)?.AllowedOrigins ?? new List<string>();
            List<string> origins;
            if (req.Origins is { Count: > 0 })
            {
                if (!DeliveryWidgetTokenService.TryNormalizeOrigins(req.Origins, out origins, out var originError))
                {
                    return PublicApiV1Auth.Error(400, "INVALID_ORIGIN", originError ?? "Invalid origin.");
                }

                // Matching is case-insensitive; a key with no configured origins accepts any
                // normalized list.
                if (keyOrigins.Count > 0 && origins.Any(o => !keyOrigins.Contains(o, StringComparer.OrdinalIgnoreCase)))
                {
                    return PublicApiV1Auth.Error(400, "ORIGIN_NOT_ALLOWED", "The API key does not allow every requested origin.");
                }
            }
            else if (!DeliveryWidgetTokenService.TryNormalizeOrigins(keyOrigins, out origins, out var keyOriginError))
            {
                return PublicApiV1Auth.Error(400, "INVALID_ORIGIN", keyOriginError ?? "Invalid origin on the API key.");
            }

            // Lifetime 60..86400 seconds (default one hour), never beyond the key's last
            // unexpired app password.
            var now = DateTimeOffset.UtcNow;
            // Requested lifetimes are clamped rather than rejected, e.g. ttlSeconds 10 yields the
            // minimum of 60 seconds and 999999 yields the maximum.
            var ttl = req.TtlSeconds is { } seconds
                ? TimeSpan.FromSeconds(Math.Clamp(seconds, (int)DeliveryWidgetTokenService.MinLifetime.TotalSeconds, (int)DeliveryWidgetTokenService.MaxLifetime.TotalSeconds))
                : DeliveryWidgetTokenService.DefaultLifetime;
            var expiresAtUtc = now + ttl;
            var passwords = await store.ListAppPasswordsAsync(keyId, ct);
            // The cap applies only when every app password has an expiry; one password without
            // expiry, or no passwords at all, leaves the lifetime uncapped. The latest expiry
            // wins, e.g. passwords ending in 10 and 30 minutes cut a one-hour token to 30 minutes.
            if (passwords.Count > 0 && passwords.All(p => p.ExpiresAtUtc is not null))
            {
                var keyExpiry = passwords.Max(p => p.ExpiresAtUtc!.Value);
                if (keyExpiry < expiresAtUtc)
                {
                    expiresAtUtc = keyExpiry;
                }
            }

            // Since ttl is at least the minimum lifetime, this is reached only when the latest
            // password expiry is already past.
            if (expiresAtUtc <= now)
            {
                return PublicApiV1Auth.Error(403, "API_KEY_EXPIRED", "The API key has no unexpired app password.");
            }

            // Recipient lists exist only for send tokens; for a batch the flag is dropped without
            // an error.
            var includeRecipients = req.IncludeRecipients && req.SendId is not null;
            var token = await widgets.IssueAsync(keyId, caller.Filter, req.SendId, batchId, includeRecipients, origins, expiresAtUtc, ct);
            // The URLs are built from the request's own scheme and host, so they point back at the
            // host the client used.
            var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            // The token goes into a query string, so it is percent-escaped once and reused in both
            // URLs.
            var escaped = Uri.EscapeDataString(token);
            return PublicApiV1Auth.Ok(new
            {
                token,
                expiresAtUtc,
                sendId = req.SendId,
                batchId,
                origins,
                includeRecipients,
                statusUrl = $"{baseUrl}/api/v1/delivery/widget/status?token={escaped}",
                streamUrl = $"{baseUrl}/api/v1/delivery/widget/stream?token={escaped}",
                scriptUrl = $"{baseUrl}/shared/delivery-widget.js",
            });
        });

        // Answers one status snapshot for the token's target, using the filter stored in the token
        // instead of caller credentials.
        v1.MapGet("/delivery/widget/status", async (
            string? token,
            HttpContext http,
            DeliveryInsightService svc,
            DeliveryWidgetTokenService widgets,
            CancellationToken ct) =>
        {
            var (widget, err) = await ReadTokenAsync(http, token, svc, widgets, ct);
            if (widget is null)
            {
                return err!;
            }

            var groups = new List<DeliveryBatchGroup>();
            List<DeliveryRecipientRecord>? recipients = null;
            if (widget.SendId is { } sendId)
            {
                // Rechecked on every read, so a send no longer visible under the token's filter
                // answers 404 even with a valid token.
                if (await svc.Store.GetSendAsync(sendId, widget.Filter, ct) is null)
                {
                    return PublicApiV1Auth.Error(404, "SEND_NOT_FOUND", "No such send.");
                }

                // Reads at most 5000 rows and groups them in memory by state, throttle reason and
                // provider. Each group keeps the earliest next attempt and the latest update,
                // matching the shape the batch summary returns.
                var rows = await svc.Store.ListRecipientsBySendAsync(sendId, 5000, ct);
                groups.AddRange(rows
                    .GroupBy(r => (r.State, r.ThrottleReason, r.Provider))
                    .Select(g => new DeliveryBatchGroup(g.Key.State, g.Key.ThrottleReason, g.Key.Provider, g.Count(),
                        g.Min(r => r.NextAttemptAtUtc), g.Max(r => (DateTimeOffset?)r.UpdatedAtUtc))));
                if (widget.IncludeRecipients)
                {
                    // The recipient list is the first 200 of the same rows in store order.
                    recipients = rows.Take(MaxRecipients).ToList();
                }
            }
            else
            {
                // Batches use the store's grouped summary directly, without reading recipient
                // rows.
                var (_, _, batchGroups) = await svc.Store.SummarizeBatchAsync(widget.BatchId!, widget.Filter, ct);
                groups.AddRange(batchGroups);
            }

            return PublicApiV1Auth.Ok(StatusJson(widget, groups, recipients));
        });

        // The lastEventId query value is handed unchanged to the shared stream loop.
        v1.MapGet("/delivery/widget/stream", async (
            string? token,
            long? lastEventId,
            HttpContext http,
            DeliveryInsightService svc,
            DeliveryWidgetTokenService widgets,
            IMailEventBus bus,
            IClusterCoordinator cluster,
            CancellationToken ct) =>
        {
            var (widget, err) = await ReadTokenAsync(http, token, svc, widgets, ct);
            if (widget is null)
            {
                return err!;
            }

            var rateKey = RateKey(widget);
            // Open streams are counted per key across all its widget tokens, so every exit must
            // release the slot in the finally below.
            if (!svc.TryEnterStream(rateKey, svc.MaxWidgetStreamsPerKey))
            {
                return PublicApiV1Auth.Error(429, "TOO_MANY_STREAMS", $"At most {svc.MaxWidgetStreamsPerKey} open widget streams per key.");
            }

            // The stream ends when the token expires.
            using var untilExpiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // An already expired token gets a zero delay, which cancels at once; a negative span
            // would make CancelAfter throw.
            var remaining = widget.ExpiresAtUtc - DateTimeOffset.UtcNow;
            untilExpiry.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
            try
            {
                // Reuses the delivery-insight stream loop with the token's filter and the shared
                // rate key as caller, and WidgetEventEnvelope as the event shape.
                await DeliveryInsightEndpoints.StreamAsync(http, svc, bus, cluster, new DeliveryCaller(widget.Filter, rateKey),
                    widget.BatchId, null, lastEventId, untilExpiry.Token, sendId: widget.SendId, envelope: WidgetEventEnvelope);
            }
            catch (OperationCanceledException)
            {
                // Client disconnect or token expiry — normal SSE lifecycle.
            }
            finally
            {
                // Runs on normal end, cancellation and error alike, keeping the per-key stream
                // count accurate.
                svc.LeaveStream(rateKey);
            }

            // The stream has already written the response, so an empty result completes it.
            return Results.Empty;
        });
    }

    /// <summary>
    /// The "w:" prefix marks widget traffic in the limiter's keys, and the "N" format writes the
    /// key id as 32 hex digits without hyphens.
    /// </summary>
    private static string RateKey(DeliveryWidgetToken widget) => "w:" + widget.KeyId.ToString("N");

    /// <summary>
    /// Reads the widget token from <c>?token=</c> or <c>Authorization: Bearer nxwt_...</c>, checks it,
    /// the calling origin and the key's request rate, and answers CORS for an allowed origin.
    /// </summary>
    private static async Task<(DeliveryWidgetToken? Token, IResult? Error)> ReadTokenAsync(
        HttpContext http, string? token, DeliveryInsightService svc, DeliveryWidgetTokenService widgets, CancellationToken ct)
    {
        // The query parameter wins; the Authorization header is read only when it is blank.
        var raw = token;
        if (string.IsNullOrWhiteSpace(raw))
        {
            var authorization = http.Request.Headers.Authorization.FirstOrDefault();
            if (authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
            {
                raw = authorization.Substring("Bearer ".Length).Trim();
            }
        }

        // A missing token is passed on as an empty string rather than null.
        var (widget, error) = await widgets.ReadAsync(raw?.Trim() ?? string.Empty, ct);
        if (widget is null || error is not null)
        {
            var message = error switch
            {
                DeliveryWidgetTokenService.ErrorExpired => "The widget token has expired.",
                DeliveryWidgetTokenService.ErrorRevoked => "The API key of the widget token was revoked.",
                _ => "Widget token missing or invalid.",
            };
            // When the service returns no code, the invalid code is used, so every failure carries
            // a code.
            return (null, PublicApiV1Auth.Error(401, error ?? DeliveryWidgetTokenService.ErrorInvalid, message));
        }

        // A browser from another origin is served only when the token names that origin.
        var origin = http.Request.Headers.Origin.ToString();
        // Requests without an Origin header skip the origin check and get no CORS headers.
        if (!string.IsNullOrEmpty(origin))
        {
            if (!DeliveryWidgetTokenService.OriginAllowed(widget, origin))
            {
                return (null, PublicApiV1Auth.Error(403, "ORIGIN_NOT_ALLOWED", "This origin may not use the widget token."));
            }

            http.Response.Headers.AccessControlAllowOrigin = origin;
            // Vary: Origin stops caches from serving one origin's allowed response to another
            // origin.
            http.Response.Headers.Vary = "Origin";
        }

        // The rate check comes after the token and origin checks, so rejected requests do not use
        // up the key's budget.
        if (!svc.TryAcquireRequest(RateKey(widget), out var retryAfter))
        {
            // Formatted with the invariant culture so the header value has no locale-specific
            // separators.
            http.Response.Headers.RetryAfter = retryAfter.ToString(CultureInfo.InvariantCulture);
            return (null, PublicApiV1Auth.Error(429, "RATE_LIMITED", $"At most {svc.RequestsPerMinute} Delivery Insight requests per minute and key.",
                new Dictionary<string, object?> { ["retryAfterSeconds"] = retryAfter }));
        }

        return (widget, null);
    }

    /// <summary>The DeliveryWidgetStatus shape: progress of the token's send or batch.</summary>
    private static object StatusJson(DeliveryWidgetToken widget, IReadOnlyList<DeliveryBatchGroup> groups, IReadOnlyList<DeliveryRecipientRecord>? recipients)
    {
        // Adds up the counts of every group in one state, whatever its throttle reason or
        // provider.
        int N(string state) => groups.Where(g => g.State == state).Sum(g => g.Count);
        // With no groups, total is 0, completed is false and progress is 0.
        var total = groups.Sum(g => g.Count);
        // Completion and progress count only terminal states, e.g. 30 terminal of 40 gives 75.0
        // percent, rounded to one decimal.
        var terminal = groups.Where(g => DeliveryStates.IsTerminal(g.State)).Sum(g => g.Count);
        // Only deferred groups count as retrying and feed the per-reason breakdown, where a group
        // without a throttle reason appears as "temporary".
        var deferred = groups.Where(g => g.State == "deferred").ToList();
        return new
        {
            kind = widget.SendId is null ? "batch" : "send",
            sendId = widget.SendId,
            batchId = widget.BatchId,
            total,
            delivered = N("delivered"),
            inFlight = N("scheduled") + N("queued"),
            retrying = deferred.Sum(g => g.Count),
            bounced = N("bounced"),
            suppressed = N("suppressed"),
            expired = N("expired"),
            cancelled = N("cancelled"),
            completed = total > 0 && terminal == total,
            progressPercent = total == 0 ? 0 : Math.Round(terminal * 100.0 / total, 1),
            nextAttemptAtUtc = groups.Where(g => !DeliveryStates.IsTerminal(g.State)).Min(g => g.NextAttemptAtUtc),
            lastUpdatedAtUtc = groups.Max(g => g.LastUpdatedAtUtc),
            retryByReason = deferred.GroupBy(g => g.ThrottleReason ?? "temporary").Select(x => new
            {
                reason = x.Key,
                count = x.Sum(g => g.Count),
                nextAttemptAtUtc = x.Min(g => g.NextAttemptAtUtc),
            }).OrderByDescending(x => x.count).ToList(),
            recipients = recipients?.Select(r => new
            {
                recipientId = r.RecipientId,
                email = r.Address,
                state = r.State,
                attempts = r.Attempts,
                nextAttemptAtUtc = r.NextAttemptAtUtc,
                throttleReason = r.ThrottleReason,
                lastSmtpCode = r.SmtpCode,
            }).ToList(),
            tokenExpiresAtUtc = widget.ExpiresAtUtc,
        };
    }

    /// <summary>The reduced widget event: no addresses, replies, tags or metadata.</summary>
    private static JsonObject WidgetEventEnvelope(DeliveryEventRecord e) => new()
    {
        ["seq"] = e.Seq,
        ["type"] = e.Type,
        ["createdAtUtc"] = e.CreatedAtUtc,
        ["sendId"] = e.SendId,
        ["recipientId"] = e.RecipientId,
        ["batchId"] = e.BatchId,
        ["state"] = e.State,
    };
}
