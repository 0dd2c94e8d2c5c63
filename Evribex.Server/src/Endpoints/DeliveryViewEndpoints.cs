using System.Globalization;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The viewing surface for the delivery log, in two groups.
///
/// <para><b>/api/mail/delivery/*</b> is the signed-in account's own status,
/// filtered to exactly what that account sent. A delivery report carries
/// recipient addresses, so this view needs a session: no key works here.
/// Without Business the view covers the last 24 hours; with Business it reaches
/// back to the retention window.</para>
///
/// <para><b>/api/admin/delivery/*</b> is the other half: an administrator reading the
/// whole operation, every account and API key, narrowed by query rather than by
/// access. Tenant admins see only their own tenant, a server admin sees everything,
/// over any window back to the retention floor.</para>
/// </summary>
public static class DeliveryViewEndpoints
{
    /// <summary>The free window: the last 24 hours.</summary>
    public static readonly TimeSpan FreeWindow = TimeSpan.FromHours(24);

    /// <summary>Page-size cap.</summary>
    public const int MaxPage = 100;

    /// <summary>Registers both read groups.</summary>
    public static void MapDeliveryViewEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app.MapGroup("/api/mail/delivery"));
        MapAdmin(app.MapGroup("/api/admin/delivery"));
    }

    // ---- /api/mail/delivery/* : the signed-in account's own view -----------

    /// <summary>The own-view identity: who, under which tier, over which window.</summary>
    private sealed record OwnView(DeliveryCaller Caller, bool Business, TimeSpan Window);

    /// <summary>
    /// Session auth for the own view. 401 with no session, 403 for a key
    /// (a delivery report is recipient addresses).
    /// </summary>
    private static async Task<(OwnView? view, IResult? error)> OwnAsync(
        HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
        LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct)
    {
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null) return (null, Results.Unauthorized());
        // A key is turned away even when it is valid, because the reply lists recipient addresses
        // and this view serves sessions only.
        if (principal.Type == PrincipalType.ApiKey)
        {
            return (null, Results.Json(new
            {
                error = "SESSION_REQUIRED",
                message = "Only a signed-in account sees its delivery status here.",
            }, statusCode: StatusCodes.Status403Forbidden));
        }
        var caller = new DeliveryCaller(
            new DeliveryAccessFilter(principal.TenantId, principal.Id),
            "p:" + principal.Id.ToString("N"));
        // The rate check runs before the licence lookup, so a throttled caller costs no further
        // store or licence work.
        if (!svc.TryAcquireRequest(caller.RateKey, out var wait))
        {
            // Retry-After is written with the invariant culture so the seconds are always plain
            // digits.
            http.Response.Headers.RetryAfter = wait.ToString(CultureInfo.InvariantCulture);
            return (null, Results.Json(new
            {
                error = "RATE_LIMITED",
                message = "Too many requests, please wait a moment.",
                retryAfterSeconds = wait,
            }, statusCode: StatusCodes.Status429TooManyRequests));
        }
        // Without Business the log still exists, just the last 24 hours of it.
        var business = await gate.BusinessFeaturesAvailableAsync(ct);
        // The window is settled once per request and used both for the query floor and for the
        // retentionHours the client sees.
        return (new OwnView(caller, business, business ? svc.Retention : FreeWindow), null);
    }

    private static void MapWebmail(RouteGroupBuilder g)
    {
        g.MapGet("/sends", async (
            string? status, string? batchId, string? tag,
            DateTimeOffset? since, int? offset, int? limit,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (view, fail) = await OwnAsync(http, store, auth, gate, svc, ct);
            // The tuple always holds one side or the other, so when view is null fail is set and
            // the ! never yields a null result.
            if (fail is not null || view is null) return fail!;
            if (!TryState(status, out var state)) return InvalidState();
            var now = DateTimeOffset.UtcNow;
            var floor = now - view.Window;
            // A client may ask for less than the window, never more, and never reach
            // before it. No `to`: the list runs up to now.
            var from = since?.ToUniversalTime() is { } asked && asked > floor ? asked : floor;
            // A negative offset is read as 0.
            var skip = Math.Max(0, offset ?? 0);
            // A missing limit gives 25, and anything outside 1..100 is pulled to the nearer end,
            // so limit=0 gives 1 and limit=500 gives 100.
            var take = Math.Clamp(limit ?? 25, 1, MaxPage);
            var (items, total) = await svc.Store.ListSendsAsync(
                view.Caller.Filter, from, until: null, Tag(tag), state, Clean(batchId), skip, take, ct);
            // States are counted only for the sends on this page, not for everything that matched.
            var counts = await svc.Store.CountStatesAsync(
                items.Select(x => x.SendId).ToList(), ct);
            var data = items.Select(x => DeliveryInsightService.SendJson(
                x, counts.TryGetValue(x.SendId, out var c) ? c : new Dictionary<string, int>())).ToList();
            return Results.Json(new
            {
                business = view.Business,
                retentionHours = (int)view.Window.TotalHours,
                from,
                offset = skip,
                limit = take,
                total,
                data,
            }, PublicApiV1Auth.Json);
        });

        g.MapGet("/sends/{sendId:guid}", async (
            Guid sendId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (view, fail) = await OwnAsync(http, store, auth, gate, svc, ct);
            if (fail is not null || view is null) return fail!;
            var send = await svc.Store.GetSendAsync(sendId, view.Caller.Filter, ct);
            // Outside the window a send is simply not there: the same answer the list
            // gives, rather than a 403 that confirms it exists.
            if (send is null || send.CreatedAtUtc < DateTimeOffset.UtcNow - view.Window)
                return NotFound("SEND_NOT_FOUND");
            // Recipients are capped at 5000 per detail, so for a larger send the per-state counts
            // cover only the rows returned, not the whole send.
            var recipients = await svc.Store.ListRecipientsBySendAsync(sendId, 5000, ct);
            // Ordinal grouping keeps states as stored: "sent" and "Sent" would count as two keys,
            // not one.
            var counts = recipients.GroupBy(r => r.State, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);
            return Results.Json(DeliveryInsightService.SendJson(send, counts, recipients),
                PublicApiV1Auth.Json);
        });

        g.MapGet("/batches/{batchId}", async (
            string batchId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (view, fail) = await OwnAsync(http, store, auth, gate, svc, ct);
            if (fail is not null || view is null) return fail!;
            return await BatchAsync(svc, batchId, view.Caller.Filter,
                since: view.Business ? null : DateTimeOffset.UtcNow - view.Window, ct);
        });

        g.MapGet("/stream", async (
            string batchId, long? lastEventId,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc,
            IMailEventBus bus, IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (view, fail) = await OwnAsync(http, store, auth, gate, svc, ct);
            if (fail is not null || view is null) return fail!;
            // The stream slot is taken only after sign-in and rate checks pass, and the finally
            // block gives it back on every way out, cancellation included; without it a dropped
            // stream would hold its slot for good.
            if (!svc.TryEnterStream(view.Caller.RateKey))
                return Results.Json(new
                {
                    error = "TOO_MANY_STREAMS",
                    message = $"At most {svc.MaxStreamsPerKey} open status streams per account.",
                }, statusCode: StatusCodes.Status429TooManyRequests);
            try
            {
                await DeliveryInsightEndpoints.StreamAsync(http, svc, bus, cluster,
                    view.Caller, Clean(batchId), null, lastEventId, ct, window: view.Window);
            }
            catch (OperationCanceledException)
            {
                // The reader closed or the node is shutting down: a normal end.
            }
            finally
            {
                svc.LeaveStream(view.Caller.RateKey);
            }
            // The response has already been written by the stream, so nothing more is sent.
            return Results.Empty;
        });
    }

    // ---- /api/admin/delivery/* : the operator's all-accounts view ----------

    /// <summary>
    /// Administrator auth plus the feature gate. Tenant admins stay in their tenant
    /// by construction, because every query filters on the identity we return here.
    /// </summary>
    private static async Task<(Principal? admin, IResult? error)> AdminAsync(
        HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
        LicenseFeatureGate gate, CancellationToken ct)
    {
        var (admin, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        // A failed check with no result of its own still answers 401, never a null result.
        if (fail is not null || admin is null) return (null, fail ?? Results.Unauthorized());
        if (admin.Type == PrincipalType.ApiKey)
        {
            // Keys have their own read API; this page needs a session.
            return (null, Results.Json(new
            {
                error = "SESSION_REQUIRED",
                message = "Keys use GET /api/v1/sends; this page needs a signed-in administrator.",
            }, statusCode: StatusCodes.Status403Forbidden));
        }
        // Licensing is enforced on the server, so hiding the menu item would prove nothing.
        if (!await gate.BusinessFeaturesAvailableAsync(ct))
            return (null, Results.Json(new
            {
                error = "BUSINESS_LICENSE_REQUIRED",
                message = "Diese Funktion gehört zu Business. Lizenz bestellen oder im Admin unter Lizenz & Cluster \"Business-Funktionen zur Demo aktivieren\".",
                messageEn = "This feature is part of Business. Order a license or turn on \"Enable Business features for demo\" in Admin > License & cluster.",
            }, statusCode: StatusCodes.Status403Forbidden));
        return (admin, null);
    }

    /// <summary>
    /// The administrator's filter: their own tenant under them, every tenant under a
    /// server admin. Optional <paramref name="account"/> and
    /// <paramref name="apiKeyId"/> narrow by query: an account (a mailbox address)
    /// and an SMTP key.
    /// </summary>
    private static async Task<DeliveryAccessFilter?> AdminFilterAsync(
        Principal admin, IMailStore store, string? account, Guid? apiKeyId, CancellationToken ct)
    {
        // A null tenant means no tenant filter, which only a server admin gets.
        Guid? tenant = admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
        Guid? principal = null;
        if (!string.IsNullOrWhiteSpace(account))
        {
            // An account that does not exist, or sits in another tenant, is a filter
            // with no rows rather than an error, so this reveals nothing about other
            // tenants.
            var principalByAddress = await store.GetPrincipalByAddressAsync(account.Trim(), ct);
            // Under a server admin the tenant is null, so an address in any tenant matches; under
            // a tenant admin only an address inside that tenant becomes a filter.
            if (principalByAddress is null || (tenant.HasValue && principalByAddress.TenantId != tenant.Value))
                return null;
            principal = principalByAddress.Id;
        }
        return new DeliveryAccessFilter(tenant, principal, apiKeyId);
    }

    /// <summary>The shared window clamp: default 24h, never before the retention floor.</summary>
    private static (DateTimeOffset from, DateTimeOffset? to) AdminWindow(
        DeliveryInsightService svc, DateTimeOffset? since, DateTimeOffset? until)
    {
        var now = DateTimeOffset.UtcNow;
        var floor = now - svc.Retention;
        // With no since the admin window opens 24 hours back; with a since older than retention it
        // is raised to the floor. With 30 days' retention, since = 90 days ago becomes now minus
        // 30 days.
        var from = since?.ToUniversalTime() ?? now.AddHours(-24);
        if (from < floor) from = floor;
        DateTimeOffset? to = until is null ? null : until.Value.ToUniversalTime();
        // An until before from is pulled up to from, so an inverted range gives an empty window
        // instead of an error.
        if (to is not null && to < from) to = from;
        return (from, to);
    }

    private static void MapAdmin(RouteGroupBuilder g)
    {
        g.MapGet("/sends", async (
            string? account, Guid? apiKeyId, string? batchId, string? tag, string? status,
            DateTimeOffset? since, DateTimeOffset? until, int? offset, int? limit,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, store, auth, gate, ct);
            if (fail is not null || admin is null) return fail!;
            if (!TryState(status, out var state)) return InvalidState();
            var (from, to) = AdminWindow(svc, since, until);
            var skip = Math.Max(0, offset ?? 0);
            var take = Math.Clamp(limit ?? 25, 1, MaxPage);
            var filter = await AdminFilterAsync(admin, store, account, apiKeyId, ct);
            // The store is not queried at all; the shape matches a real empty page so clients need
            // not tell the cases apart.
            if (filter is null)
                return Results.Json(new { offset = skip, limit = take, total = 0,
                    from, data = Array.Empty<object>() }, PublicApiV1Auth.Json);
            var (items, total) = await svc.Store.ListSendsAsync(
                filter, from, to, Tag(tag), state, Clean(batchId), skip, take, ct);
            var counts = await svc.Store.CountStatesAsync(
                items.Select(x => x.SendId).ToList(), ct);
            var names = new Names(store);
            var data = new List<Dictionary<string, object?>>();
            foreach (var s in items)
            {
                var row = DeliveryInsightService.SendJson(
                    s, counts.TryGetValue(s.SendId, out var c) ? c : new Dictionary<string, int>());
                row["account"] = await names.OfAsync(s.OwnerPrincipalId, ct);
                row["apiKeyId"] = s.ApiKeyId;
                row["apiKey"] = await names.OfAsync(s.ApiKeyId, ct);
                // Only a server admin sees the tenant id, since only a server admin's view spans
                // tenants.
                if (admin.Role == AdminRole.ServerAdmin) row["tenantId"] = s.TenantId;
                data.Add(row);
            }
            return Results.Json(new { offset = skip, limit = take, total, from, data },
                PublicApiV1Auth.Json);
        });

        g.MapGet("/recipients", async (
            string? account, Guid? apiKeyId, string? batchId, string? tag, string? status,
            DateTimeOffset? since, DateTimeOffset? until, int? offset, int? limit,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, store, auth, gate, ct);
            if (fail is not null || admin is null) return fail!;
            if (!TryState(status, out var state)) return InvalidState();
            var (from, to) = AdminWindow(svc, since, until);
            var skip = Math.Max(0, offset ?? 0);
            // Recipient pages default to 50 rows, twice the send list, under the same 100 cap.
            var take = Math.Clamp(limit ?? 50, 1, MaxPage);
            var filter = await AdminFilterAsync(admin, store, account, apiKeyId, ct);
            if (filter is null)
                return Results.Json(new { offset = skip, limit = take, total = 0,
                    from, data = Array.Empty<object>() }, PublicApiV1Auth.Json);
            var (items, total) = await svc.Store.PageRecipientsAsync(
                filter, from, to, Clean(batchId), Tag(tag), state, skip, take, ct);
            var names = new Names(store);
            var data = new List<object>();
            foreach (var r in items)
                data.Add(new
                {
                    sendId = r.SendId,
                    batchId = r.BatchId,
                    account = await names.OfAsync(r.OwnerPrincipalId, ct),
                    apiKey = await names.OfAsync(r.ApiKeyId, ct),
                    createdAt = r.CreatedAtUtc,
                    recipient = DeliveryInsightService.RecipientJson(r),
                });
            return Results.Json(new { offset = skip, limit = take, total, from, data },
                PublicApiV1Auth.Json);
        });

        g.MapGet("/sends/{sendId:guid}", async (
            Guid sendId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, store, auth, gate, ct);
            if (fail is not null || admin is null) return fail!;
            // No account or key narrowing here: a tenant admin reads any send in their tenant, a
            // server admin any send at all.
            var filter = admin.Role == AdminRole.ServerAdmin
                ? DeliveryAccessFilter.All : new DeliveryAccessFilter(admin.TenantId, null);
            var send = await svc.Store.GetSendAsync(sendId, filter, ct);
            if (send is null) return NotFound("SEND_NOT_FOUND");
            var recipients = await svc.Store.ListRecipientsBySendAsync(sendId, 5000, ct);
            var counts = recipients.GroupBy(r => r.State, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);
            var detail = DeliveryInsightService.SendJson(send, counts, recipients);
            var names = new Names(store);
            detail["account"] = await names.OfAsync(send.OwnerPrincipalId, ct);
            detail["apiKeyId"] = send.ApiKeyId;
            detail["apiKey"] = await names.OfAsync(send.ApiKeyId, ct);
            return Results.Json(detail, PublicApiV1Auth.Json);
        });

        g.MapGet("/batches/{batchId}", async (
            string batchId, string? account, Guid? apiKeyId,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            LicenseFeatureGate gate, DeliveryInsightService svc, CancellationToken ct) =>
        {
            var (admin, fail) = await AdminAsync(http, store, auth, gate, ct);
            if (fail is not null || admin is null) return fail!;
            var filter = await AdminFilterAsync(admin, store, account, apiKeyId, ct);
            // A filter that matches nothing yields the batch's own 404, the same answer as an
            // unknown batch.
            if (filter is null) return NotFound("BATCH_NOT_FOUND");
            return await BatchAsync(svc, batchId, filter, since: null, ct);
        });
    }

    // ---- shared --------------------------------------------------------------

    /// <summary>
    /// The batch summary, clamped to a window when one is given. A batch with no
    /// rows in the window is the same 404 as an unknown one.
    /// </summary>
    private static async Task<IResult> BatchAsync(
        DeliveryInsightService svc, string batchId, DeliveryAccessFilter filter,
        DateTimeOffset? since, CancellationToken ct)
    {
        var id = (batchId ?? string.Empty).Trim();
        // A blank or over-long id is answered with the same 404 as an unknown batch, so it never
        // reaches the store and the caller cannot tell a rejected id from a missing one.
        if (id.Length == 0 || id.Length > MaxPage) return NotFound("BATCH_NOT_FOUND");
        // One aggregate pass over the whole visible history, not a page of rows,
        // so a large batch summarizes completely.
        var (matched, first, groups) =
            await svc.Store.SummarizeBatchInWindowAsync(id, filter, since, ct);
        if (matched == 0) return NotFound("BATCH_NOT_FOUND");
        return Results.Json(DeliveryInsightService.BatchSummary(id, matched, first, groups),
            PublicApiV1Auth.Json);
    }

    private static bool TryState(string? status, out string? state)
    {
        // An empty or blank status means no state filter and is accepted; any other value is
        // trimmed and lowered before it is compared with the known states.
        state = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToLowerInvariant();
        // Success is reported with a null state when no filter was asked for, so the caller can
        // pass it straight on.
        return state is null || DeliveryStates.All.Contains(state);
    }

    private static IResult InvalidState() =>
        Results.Json(new
        {
            error = "INVALID_STATUS",
            message = "status must be one of: " + string.Join(", ", DeliveryStates.All) + ".",
        }, statusCode: StatusCodes.Status400BadRequest);

    private static IResult NotFound(string code) =>
        Results.Json(new { error = code, message = "Not found." },
            statusCode: StatusCodes.Status404NotFound);

    /// <summary>Normalize an optional tag (empty string means "no tag").</summary>
    private static string? Tag(string? tag) =>
        string.IsNullOrWhiteSpace(tag) ? null : tag.Trim().ToLowerInvariant();

    /// <summary>Normalize an optional free-text identifier (a batch id).</summary>
    private static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Resolves ids to display names, once per id: the account, or the key's
    /// display name for an API send.
    /// </summary>
    private sealed class Names(IMailStore store)
    {
        private readonly Dictionary<Guid, string?> _cache = new();

        /// <summary>
        /// A null id gives a null name without a lookup, which is how a send with no API key shows
        /// an empty key name.
        /// </summary>
        public async Task<string?> OfAsync(Guid? id, CancellationToken ct)
        {
            if (id is null) return null;
            var g = id.Value;
            // The cache lives for one request only: a page of 100 sends from one account and key
            // makes two lookups, not 200.
            if (_cache.TryGetValue(g, out var known)) return known;
            var p = await store.GetPrincipalByIdAsync(g, ct);
            // A missing principal is cached as null as well, so an unknown id costs one lookup per
            // request, not one per row.
            return _cache[g] = p is null ? null
                : p.Type == PrincipalType.ApiKey
                    ? (string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName)
                    : p.Name; // the sender's mailbox address
        }
    }
}
