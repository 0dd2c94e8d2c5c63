using System.Globalization;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The Delivery Insight API — send and batch summaries, per-recipient send states, event
/// history and the live event-stream feed. <c>delivery.read</c> to use; per-tenant API
/// keys see only their own traffic, integrations see only their own sends, and an
/// organization owner session sees every tenant.
/// </summary>
public static class DeliveryInsightEndpoints
{
    /// <summary>Page cap for the send list.</summary>
    public const int MaxPage = 200;

    /// <summary>Page cap for a history page and for one stream replay pass.</summary>
    public const int MaxEventsPage = 500;

    internal static void Map(RouteGroupBuilder v1)
    {
        v1.MapGet("/sends/{sendId:guid}", async (Guid sendId, HttpContext http, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (caller, err) = await AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            var send = await svc.Store.GetSendAsync(sendId, caller.Filter, ct);
            if (send is null)
            {
                return PublicApiV1Auth.Error(404, "SEND_NOT_FOUND", "No such send.");
            }

            // At most 5000 recipients are loaded. The state counts come from that same list, so
            // they cover only the recipients returned.
            var recipients = await svc.Store.ListRecipientsBySendAsync(sendId, 5000, ct);
            var counts = recipients.GroupBy(r => r.State).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            return PublicApiV1Auth.Ok(DeliveryInsightService.SendJson(send, counts, recipients));
        });

        v1.MapGet("/sends", async (
            string? tag,
            string? status,
            string? batchId,
            DateTimeOffset? since,
            DateTimeOffset? until,
            int? limit,
            string? cursor,
            HttpContext http,
            DeliveryInsightService svc,
            CancellationToken ct) =>
        {
            var (caller, err) = await AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            // Status is matched case-insensitively after trimming. A blank value means no status
            // filter.
            var normalizedStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();
            if (normalizedStatus is not null && !DeliveryStates.All.Contains(normalizedStatus))
            {
                return PublicApiV1Auth.Error(400, "INVALID_STATUS",
                    "status must be one of: " + string.Join(", ", DeliveryStates.All) + ".");
            }

            var (sinceUtc, untilUtc, windowErr) = Window(svc, since, until);
            if (windowErr is not null)
            {
                return windowErr;
            }

            // A limit outside 1..200 is clamped, not rejected. For example, 0 becomes 1 and 1000
            // becomes 200.
            var take = Math.Clamp(limit ?? 50, 1, MaxPage);
            var offset = PublicApiV1Auth.DecodeCursor(cursor);
            var (items, total) = await svc.Store.ListSendsAsync(
                caller.Filter, sinceUtc, untilUtc, NormalizeTag(tag), normalizedStatus,
                string.IsNullOrWhiteSpace(batchId) ? null : batchId.Trim(), offset, take, ct);
            // States are counted in one query for the whole page. A send missing from the result
            // gets an empty count map instead of failing.
            var counts = await svc.Store.CountStatesAsync(items.Select(s => s.SendId).ToList(), ct);
            var data = items.Select(s => DeliveryInsightService.SendJson(
                s, counts.TryGetValue(s.SendId, out var c) ? c : new Dictionary<string, int>())).ToList();
            return PublicApiV1Auth.PageSlice(data, offset, take, total);
        });

        v1.MapGet("/batches/{batchId}", async (string batchId, HttpContext http, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (caller, err) = await AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            var id = (batchId ?? string.Empty).Trim();
            // An empty or overlong batch id answers the same 404 as an unknown batch, so no lookup
            // runs for it.
            if (id.Length == 0 || id.Length > 100)
            {
                return PublicApiV1Auth.Error(404, "BATCH_NOT_FOUND", "No such batch.");
            }

            var (total, lastActivityUtc, groups) = await svc.Store.SummarizeBatchAsync(id, caller.Filter, ct);
            // A batch counts as missing when nothing in it is visible through the caller's filter,
            // so out-of-scope batches look the same as nonexistent ones.
            if (total == 0)
            {
                return PublicApiV1Auth.Error(404, "BATCH_NOT_FOUND", "No such batch.");
            }

            return PublicApiV1Auth.Ok(DeliveryInsightService.BatchSummary(id, total, lastActivityUtc, groups));
        });

        v1.MapGet("/events", async (
            long? after,
            DateTimeOffset? since,
            DateTimeOffset? until,
            string? batchId,
            string? tag,
            Guid? sendId,
            int? limit,
            HttpContext http,
            DeliveryInsightService svc,
            IClusterCoordinator cluster,
            CancellationToken ct) =>
        {
            var (caller, err) = await AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            var (sinceUtc, untilUtc, windowErr) = Window(svc, since, until);
            if (windowErr is not null)
            {
                return windowErr;
            }

            // Read only up to (now − settle): events appended mid-read are picked up by the
            // next page via the seq cursor. No-op locally; a brief read fence in a cluster.
            untilUtc = DeliveryInsightStore.SafeUntil(svc.Store.Dialect, DateTimeOffset.UtcNow, untilUtc, cluster.IsClusterActive);
            var take = Math.Clamp(limit ?? 100, 1, MaxEventsPage);
            // A negative or missing "after" becomes 0, which starts from the beginning of the log
            // within the window.
            var rows = await svc.Store.ListEventsAsync(
                caller.Filter, Math.Max(0L, after ?? 0L), sinceUtc, untilUtc,
                string.IsNullOrWhiteSpace(batchId) ? null : batchId.Trim(),
                NormalizeTag(tag), sendId, take + 1, ct);
            // One extra row is fetched so hasMore is known without a count query. For example,
            // limit 100 reads 101 rows, and 101 rows give hasMore true with 100 returned.
            var more = rows.Count > take;
            var page = rows.Take(take).ToList();
            return Results.Json(new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["data"] = page.Select(DeliveryInsightService.EventEnvelope).ToList(),
                ["pagination"] = new
                {
                    limit = take,
                    hasMore = more,
                    // Resume cursor: the last row's seq (a string — past JS's 2^53).
                    nextCursor = page.Count > 0 ? page[^1].Seq.ToString(CultureInfo.InvariantCulture) : (string?)null
                }
            }, PublicApiV1Auth.Json);
        });

        v1.MapGet("/events/stream", async (
            string? batchId,
            string? tag,
            long? lastEventId,
            HttpContext http,
            DeliveryInsightService svc,
            IMailEventBus bus,
            IClusterCoordinator cluster,
            CancellationToken ct) =>
        {
            var (caller, err) = await AuthorizeAsync(http, svc, ct);
            if (caller is null)
            {
                return err!;
            }

            // The stream slot is taken only after authorization and the rate check. The finally
            // block releases it on every exit, including a disconnect, so a key's open-stream
            // count cannot leak.
            if (!svc.TryEnterStream(caller.RateKey))
            {
                return PublicApiV1Auth.Error(429, "TOO_MANY_STREAMS", $"At most {svc.MaxStreamsPerKey} open event streams per key.");
            }

            try
            {
                await StreamAsync(http, svc, bus, cluster, caller, string.IsNullOrWhiteSpace(batchId) ? null : batchId.Trim(),
                    NormalizeTag(tag), lastEventId, ct);
            }
            catch (OperationCanceledException)
            {
                // Client disconnect — normal SSE lifecycle.
            }
            finally
            {
                svc.LeaveStream(caller.RateKey);
            }

            return Results.Empty;
        });

        DeliveryInterventionEndpoints.Map(v1);
        DeliveryWidgetEndpoints.Map(v1);
    }

    /// <summary>
    /// Tags are compared lowercased and trimmed, and a blank tag is the same as none.
    /// </summary>
    private static string? NormalizeTag(string? tag) =>
        string.IsNullOrWhiteSpace(tag) ? null : tag.Trim().ToLowerInvariant();

    /// <summary>
    /// Resolves the event window: defaults the <c>since</c> lower bound to the last 24 hours
    /// and clamps it to the retention window; defaults the upper bound to open (now). An
    /// <c>until</c> before <c>since</c> is a 400.
    /// </summary>
    private static (DateTimeOffset SinceUtc, DateTimeOffset? UntilUtc, IResult? Error) Window(
        DeliveryInsightService svc, DateTimeOffset? since, DateTimeOffset? until)
    {
        var now = DateTimeOffset.UtcNow;
        var floor = now - svc.Retention;
        // Both bounds are converted to UTC before comparing. A since older than the retention
        // window is raised to it silently rather than rejected.
        var sinceUtc = since?.ToUniversalTime() ?? now.AddHours(-24);
        if (sinceUtc < floor)
        {
            sinceUtc = floor;
        }

        DateTimeOffset? untilUtc = null;
        if (until is { } u)
        {
            // The check uses the clamped since. For example, with 7 days of retention, a since 30
            // days ago and an until 10 days ago give a 400, even though until follows the since
            // that was sent.
            if (u.ToUniversalTime() < sinceUtc)
            {
                return (sinceUtc, null, PublicApiV1Auth.Error(400, "INVALID_WINDOW", "until must be after since."));
            }

            untilUtc = u.ToUniversalTime();
        }

        return (sinceUtc, untilUtc, null);
    }

    internal static async Task<(DeliveryCaller? Caller, IResult? Error)> AuthorizeAsync(HttpContext http, DeliveryInsightService svc, CancellationToken ct, string scope = "delivery.read")
    {
        // A bearer that is not an API key is tried as a dashboard session first;
        // everything else goes to the public API key check.
        string? bearer = http.Request.Headers.Authorization.FirstOrDefault()?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true
            ? http.Request.Headers.Authorization.FirstOrDefault()!.Substring("Bearer ".Length).Trim()
            : null;
        DeliveryCaller? caller = null;
        // Only a request with no API-key candidate, and a bearer without the "nxat_" prefix, is
        // tried as a dashboard session. If that yields no principal, or a public-key principal,
        // the public key check below decides.
        var sessionCredential = HttpAuthHelper.ExtractApiKeyCandidate(http) is null
                                && !(bearer?.StartsWith("nxat_", StringComparison.Ordinal) ?? false);
        if (sessionCredential)
        {
            var store = http.RequestServices.GetRequiredService<IMailStore>();
            var dashboardAuth = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, dashboardAuth, store, ct);
            if (principal is not null && principal.Type != PrincipalType.ApiKey)
            {
                // Owners see every tenant, admins their whole tenant, and any other role only
                // traffic tied to their own principal id.
                var filter = principal.Role switch
                {
                    AdminRole.ServerAdmin => DeliveryAccessFilter.All,
                    AdminRole.TenantAdmin => new DeliveryAccessFilter(principal.TenantId, null, null),
                    _ => new DeliveryAccessFilter(principal.TenantId, principal.Id, null),
                };
                var isAdmin = principal.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin;
                caller = new DeliveryCaller(filter, "p:" + principal.Id.ToString("N"),
                    principal.Name, principal.Id, principal.TenantId, Admin: isAdmin);
            }
        }

        if (caller is null)
        {
            var (c, err) = await PublicApiV1Auth.AuthorizeAsync(http, scope, false, ct);
            if (c is null)
            {
                return (null, err);
            }

            // Integration key: the tenant filter narrowed by the verified integration, so it
            // sees only its own traffic.
            if (c.IsTenantIntegration)
            {
                caller = new DeliveryCaller(new DeliveryAccessFilter(c.TenantId, c.Actor?.Id, c.Key.Id), "k:" + c.Key.Id.ToString("N"),
                    "apikey:" + c.Key.Id.ToString("N"), c.Key.Id, c.TenantId, Admin: false, KeyId: c.Key.Id);
            }
            else
            {
                // A key bound to a user is scoped to that user's traffic. A key without one is
                // scoped to sends made with the key itself.
                var userId = c.Entry?.UserId;
                caller = userId is { } u
                    ? new DeliveryCaller(new DeliveryAccessFilter(c.TenantId, u, null), "k:" + c.Key.Id.ToString("N"),
                        "apikey:" + c.Key.Id.ToString("N"), c.Key.Id, c.TenantId, Admin: false, KeyId: c.Key.Id)
                    : new DeliveryCaller(new DeliveryAccessFilter(c.TenantId, null, c.Key.Id), "k:" + c.Key.Id.ToString("N"),
                        "apikey:" + c.Key.Id.ToString("N"), c.Key.Id, c.TenantId, Admin: false, KeyId: c.Key.Id);
            }
        }

        // Admits the request against the per-key rate limit or answers 429 with Retry-After.
        if (!svc.TryAcquireRequest(caller.RateKey, out var retryAfter))
        {
            http.Response.Headers.RetryAfter = retryAfter.ToString(CultureInfo.InvariantCulture);
            return (null, PublicApiV1Auth.Error(429, "RATE_LIMITED", $"At most {svc.RequestsPerMinute} Delivery Insight requests per minute and key.", new Dictionary<string, object?> { ["retryAfterSeconds"] = retryAfter }));
        }

        return (caller, null);
    }

    /// <summary>
    /// The live feed: replays the durable event log from the cursor (<c>Last-Event-ID</c>,
    /// <c>?lastEventId=</c>, or the current head when neither is given), then tails it,
    /// woken by matching bus events or by a 5s heartbeat poll.
    /// </summary>
    internal static async Task StreamAsync(HttpContext http, DeliveryInsightService svc, IMailEventBus bus,
        IClusterCoordinator cluster, DeliveryCaller c, string? batchId, string? tag, long? lastEventIdQuery,
        CancellationToken ct, TimeSpan? window = null, Guid? sendId = null,
        Func<DeliveryEventRecord, System.Text.Json.Nodes.JsonObject>? envelope = null)
    {
        // The stream replays at most `window` of history each pass, bounding the per-pass
        // query. A reconnecting client resumes from its `Last-Event-ID`.
        var replay = window is { } w && w < svc.StreamWindow ? w : svc.StreamWindow;
        // Callers that pass no envelope get the same event shape as the history endpoint.
        envelope ??= DeliveryInsightService.EventEnvelope;

        long cursor;
        var headerId = http.Request.Headers["Last-Event-ID"].ToString().Trim();
        // NumberStyles.None rejects signs and whitespace, so "-1" or "+5" falls through to the
        // query parameter or the current head. The header wins over the query value when both are
        // valid.
        if (long.TryParse(headerId, NumberStyles.None, CultureInfo.InvariantCulture, out var lastEventId) && lastEventId >= 0)
        {
            cursor = lastEventId;
        }
        else if (lastEventIdQuery is { } fromQuery && fromQuery >= 0)
        {
            cursor = fromQuery; // native EventSource resumes with this query param, no custom header
        }
        else
        {
            // With no resume point the stream starts at the current head, so a fresh client gets
            // only events appended after it connects, not a backlog.
            cursor = await svc.Store.GetMaxEventSeqAsync(ct);
        }

        // In a cluster, a commit's wake can arrive before the commit is visible to other
        // backends' snapshots: lag each read's upper bound by the settle delay so an
        // in-flight row is deferred, not skipped past (locally the delay is zero and this
        // is a no-op).
        var settle = DeliveryInsightStore.CursorSettleDelay(svc.Store.Dialect, cluster.IsClusterActive);

        using var signal = new SemaphoreSlim(0); // released on each matching bus event (cap 1)
        using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Listen to the bus on its own task; each matching event wakes the loop below.
        var tenant = c.Filter.TenantId;
        var pump = Task.Run(async () =>
        {
            try
            {
                await foreach (var streamEvent in bus.SubscribeAsync(
                    e => e is DeliveryEventsAppendedEvent { TenantId: var evtTenant } && (tenant is null || evtTenant == tenant),
                    streamCts.Token))
                {
                    // The semaphore count stays at most one, so a burst of appends during a slow
                    // write wakes the loop once rather than queuing one pass per event.
                    if (signal.CurrentCount == 0)
                    {
                        signal.Release(); // coalesce: one pending wake
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
        try
        {
        http.Response.StatusCode = 200;
        http.Response.ContentType = "text/event-stream; charset=utf-8";
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        // Response buffering is disabled and X-Accel-Buffering is set so each flushed event
        // reaches the client at once instead of sitting in a server or proxy buffer.
        http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();
        // "retry: 3000" tells EventSource clients to wait 3s before reconnecting. The comment line
        // echoes the starting cursor and carries no event.
        await http.Response.WriteAsync($"retry: 3000\n: connected, resume from {cursor}\n\n", ct);
        await http.Response.Body.FlushAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            var now = DateTimeOffset.UtcNow;
            // The lower time bound moves with the clock, so each pass covers at most the replay
            // window. A cursor whose rows fall behind that window resumes at the first row still
            // inside it.
            var rows = await svc.Store.ListEventsAsync(
                c.Filter, cursor, now - replay,
                settle > TimeSpan.Zero ? now - settle : null,
                batchId, tag, sendId, MaxEventsPage, ct);
            if (rows.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var row in rows)
                {
                    sb.Append("id: ").Append(row.Seq.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append("event: ").Append(row.Type).Append('\n');
                    sb.Append("data: ").Append(envelope(row).ToJsonString(PublicApiV1Auth.Json)).Append("\n\n");
                    // The cursor advances row by row, so the next query starts after the last seq
                    // written even if a later write fails.
                    cursor = row.Seq;
                }

                await http.Response.WriteAsync(sb.ToString(), ct);
                await http.Response.Body.FlushAsync(ct);
                // Only a page of exactly MaxEventsPage rows loops again without waiting. A shorter
                // page means the log is drained up to the current upper bound.
                if (rows.Count == MaxEventsPage)
                {
                    continue; // a full page may have more behind it — keep draining
                }
            }

            // Wake on signal, else every 5s to heartbeat and poll.
            var signalled = await signal.WaitAsync(TimeSpan.FromSeconds(5), ct);
            // When settle is zero a signalled wake re-queries at once. When the wait times out a
            // ping is sent instead of a delay, so an idle stream writes about every 5s.
            if (signalled && settle > TimeSpan.Zero)
            {
                // Let the committing transaction settle, then catch up with everything.
                await Task.Delay(settle, ct);
            }
            else if (!signalled)
            {
                // SSE comment — clients ignore it; keeps the connection alive.
                await http.Response.WriteAsync(": ping\n\n", ct);
                await http.Response.Body.FlushAsync(ct);
            }
        }
        }
        finally
        {
            // Cancels the linked token so the bus subscription ends, then awaits the pump so it
            // never outlives this response or touches the disposed semaphore.
            await streamCts.CancelAsync();
            try
            {
                await pump;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
