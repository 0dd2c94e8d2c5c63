/*
 * Serves the admin HTTP API for live operational metrics, metric history, alert rules and targets,
 * live SMTP telemetry and MTA filter (milter and hook) configuration. Every handler first calls
 * AdminEndpoints.RequireAdminAsync and returns its refusal when one comes back. Write handlers run
 * in a fixed order: validate the DTO, demand step-up, protect any secrets asynchronously, then
 * rebuild the stored lists inside the settings service's update callback and return a fresh view.
 * The two Server-Sent Events endpoints share the static stream counters through TryEnterStream and
 * LeaveStream, and format their output with PrepareSse and WriteSseAsync.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Domain;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.Features;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Operations;
using Evribex.Protocols.Smtp.Filters;
using Evribex.Protocols.Smtp;

namespace Evribex.Server.Endpoints;

/// <summary>Admin operations: live metrics, history, SSE stream, threshold alerts.</summary>
public static class OperationsEndpoints
{
    // Long-lived streams are bounded by these concurrency caps.
    public const int MaxStreamsTotal = 32;
    /// <summary>
    /// The ops snapshot stream and the telemetry stream draw on the same per-principal counter, so
    /// four open snapshot streams also block a telemetry stream for that principal.
    /// </summary>
    public const int MaxStreamsPerPrincipal = 4;
    /// <summary>
    /// The telemetry maxRate query value is clamped to 1..MaxStreamRate and falls back to this
    /// value when absent, e.g. maxRate=500 becomes 200 and no maxRate becomes 20.
    /// </summary>
    public const int DefaultStreamRate = 20;
    public const int MaxStreamRate = 200;
    /// <summary>
    /// Open stream count per principal id; LeaveStream floors counts at zero and never removes
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, int> StreamsPerPrincipal = new();
    /// <summary>
    /// Process-wide count of open streams, changed only through Interlocked so concurrent requests
    /// see consistent values.
    /// </summary>
    private static int _streamsTotal;
    /// <summary>
    /// Web defaults give camelCase property names in every SSE data payload.
    /// </summary>
    private static readonly JsonSerializerOptions SseJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Extension method that maps every route in this class; it must be called on the app's route
    /// builder at startup.
    /// </summary>
    public static void MapOperationsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/admin/ops/snapshot", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsMetricsCollector metrics, OpsAlertService alerts, CancellationToken ct) =>
        {
            // Snapshot needs ServerAdmin; the same deny-or-continue check opens every handler
            // here.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            return Results.Ok(SnapshotPayload(metrics, alerts));
        });

        app.MapGet("/api/admin/ops/history", async (
            int? minutes, int? step, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsMetricsCollector metrics, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // A missing minutes value means 1440 (a full day), and the value is clamped to
            // 1..1440. The step defaults to 5 minutes for windows over 360 minutes and 1
            // otherwise, then is clamped to 1..60; e.g. minutes=720 with no step gives 5-minute
            // buckets, at most 144 of them.
            var window = Math.Clamp(minutes ?? 1440, 1, 1440);
            var stepMin = Math.Clamp(step ?? (window > 360 ? 5 : 1), 1, 60);
            // Points are grouped by T divided by the bucket length in milliseconds: with a
            // 5-minute step the divisor is 300000, so T=900000 and T=1199999 fall into bucket 3.
            // Each bucket's t is the T of its first grouped point.
            var points = metrics.History(window);
            // Downsample to step-minute buckets by averaging each metric.
            var bucketed = points
                .GroupBy(p => p.T / (stepMin * 60000L))
                .Select(g => new
                {
                    t = g.First().T,
                    v = OpsMetricCatalog.All.ToDictionary(
                        def => def.Key,
                        def =>
                        {
                            // Only points that carry a value for this metric count; a bucket where
                            // none does reports null rather than zero, and averages are rounded to
                            // two decimals.
                            var values = g.Select(p => p.V.GetValueOrDefault(def.Key)).Where(x => x.HasValue).Select(x => x!.Value).ToList();
                            return values.Count == 0 ? (double?)null : Math.Round(values.Average(), 2);
                        })
                })
                .ToList();
            return Results.Ok(new { minutes = window, step = stepMin, points = bucketed });
        });

        app.MapGet("/api/admin/ops/stream", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsMetricsCollector metrics, OpsAlertService alerts, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // The stream slot is taken only after authorization succeeds; the finally block below
            // gives it back however the loop ends.
            if (!TryEnterStream(admin.Id))
            {
                return Results.Json(new { code = "TOO_MANY_STREAMS", message = "Too many open streams." }, statusCode: StatusCodes.Status429TooManyRequests);
            }
            try
            {
                // Headers must be set before the first write, because the first WriteSseAsync
                // flush sends the response start.
                PrepareSse(http);
                // The do-while sends one snapshot at once and then one every 5 seconds; request
                // cancellation makes WaitForNextTickAsync throw, which ends the loop through the
                // catch below.
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
                do
                {
                    await WriteSseAsync(http, "snapshot", null, SnapshotPayload(metrics, alerts), ct);
                }
                while (await timer.WaitForNextTickAsync(ct));
            }
            catch (OperationCanceledException) { }
            finally
            {
                LeaveStream(admin.Id);
            }
            // The body has already been written as a stream, so nothing further is produced here.
            return Results.Empty;
        });

        // Live SMTP telemetry
        app.MapGet("/api/admin/telemetry/stream", async (
            string? types, string? direction, string? status, string? q, int? maxRate,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IMailEventBus bus, CancellationToken ct) =>
        {
            // Telemetry accepts TenantAdmin as well as ServerAdmin, unlike the other routes here.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // Admins below global scope only see events of their own tenant.
            var tenantId = admin.Role == AdminRole.ServerAdmin ? null : (Guid?)admin.TenantId;
            if (!TryEnterStream(admin.Id))
            {
                return Results.Json(new { code = "TOO_MANY_STREAMS", message = "Too many open telemetry streams." }, statusCode: StatusCodes.Status429TooManyRequests);
            }
            var filter = TelemetryStreamFilter.Parse(types, direction, status, q, tenantId);
            // Built with the same clamped rate that the hello event reports; the second argument
            // is passed as null.
            var limiter = new TelemetryRateLimiter(Math.Clamp(maxRate ?? DefaultStreamRate, 1, MaxStreamRate), null);
            // At most 1000 matched events wait here. When the client falls behind, DropOldest
            // silently discards the oldest ones; those losses are not counted in dropped, which
            // tracks only rate-limiter rejections.
            var queue = Channel.CreateBounded<TelemetryEventItem>(new BoundedChannelOptions(1000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });
            // A separate linked source lets the finally block stop the pump even when the request
            // itself has not been cancelled.
            using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The pump runs beside the response loop: it maps each bus event, keeps only those the
            // mapper turns into an item and the filter accepts, and writes them into the channel,
            // which is the sole link between the two tasks.
            var pump = Task.Run(async () =>
            {
                try
                {
                    await foreach (var ev in bus.SubscribeAsync(null, streamCts.Token))
                    {
                        var item = TelemetryEventMapper.Map(ev);
                        if (item != null && filter.Matches(item, ev))
                        {
                            queue.Writer.TryWrite(item);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });

            // id numbers delivered events only, so clients see gaps-free ids; dropped accumulates
            // limiter rejections until the next report.
            long id = 0, dropped = 0;
            try
            {
                PrepareSse(http);
                // The hello event echoes the effective filter (sorted event types, clamped rate,
                // tenant scope) so the client knows what it will receive.
                await WriteSseAsync(http, "hello", null, new
                {
                    types = filter.Types.OrderBy(t => t).ToArray(),
                    maxRate = Math.Clamp(maxRate ?? DefaultStreamRate, 1, MaxStreamRate),
                    tenantId = filter.TenantId
                }, ct);
                // Each pass waits up to 15 seconds for queued events and drains them, or sends a
                // heartbeat when none arrive.
                while (!ct.IsCancellationRequested)
                {
                    // Read with a heartbeat deadline: the ping needs a body write,
                    // which is what lets us detect disconnected clients.
                    bool has;
                    using (var hb = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The 15-second deadline cancels only hb; the when clause below tells this
                        // timeout apart from request cancellation, which instead falls through to
                        // the outer catch.
                        hb.CancelAfter(TimeSpan.FromSeconds(15));
                        try
                        {
                            has = await queue.Reader.WaitToReadAsync(hb.Token);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // A line starting with a colon is an SSE comment that clients ignore;
                            // writing it forces network I/O on an idle stream.
                            await http.Response.WriteAsync(": ping\n\n", ct);
                            // Rate-limit drops are reported only on these heartbeat ticks, so a
                            // "dropped" event appears after the queue has been empty for 15
                            // seconds, then the counter restarts at zero.
                            if (dropped > 0)
                            {
                                await WriteSseAsync(http, "dropped", null, new { count = dropped, reason = "rate limit" }, ct);
                                dropped = 0;
                            }
                            await http.Response.Body.FlushAsync(ct);
                            continue;
                        }
                    }
                    // WaitToReadAsync yields false only once the channel's writer is completed,
                    // which ends the stream.
                    if (!has)
                    {
                        break;
                    }
                    // Everything queued is drained in one pass; each item needs a limiter token,
                    // and items refused one are counted rather than sent.
                    while (queue.Reader.TryRead(out var item))
                    {
                        if (!limiter.TryTake())
                        {
                            dropped++;
                            continue;
                        }
                        // Pre-increment makes the first delivered event carry id 1.
                        await WriteSseAsync(http, item.Type, ++id, item.Data, ct);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The pump is stopped and awaited before the slot is released, so no subscription
                // outlives the stream; any exception from the pump is swallowed here.
                await streamCts.CancelAsync();
                try { await pump; } catch { }
                LeaveStream(admin.Id);
            }
            return Results.Empty;
        });

        app.MapGet("/api/admin/ops/alerts", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsAlertService alerts, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            return Results.Ok(AlertsView(alerts));
        });

        app.MapPut("/api/admin/ops/alerts", async (
            AdminAlertSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsAlertService alerts, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // Validation runs before step-up, so a malformed body is refused without spending a
            // step-up check.
            var error = ValidateAlerts(req);
            if (error != null)
            {
                return Results.BadRequest(new { code = "OPS_ALERT_INVALID", message = error });
            }
            if (await RequireStepUpAsync(http, auth, admin, ct) is { } stepUp)
            {
                return stepUp;
            }
            // Secrets are keyed by the index of the target in the request, because new targets
            // have no id yet; protecting them here keeps awaits out of the update callback.
            var secrets = new Dictionary<int, string>();
            for (var i = 0; i < (req.Targets?.Count ?? 0); i++)
            {
                if (!string.IsNullOrWhiteSpace(req.Targets![i].Secret))
                {
                    // Whitespace-only secrets are skipped and others are trimmed before protection
                    // under the "ops-alert-webhook-secret" purpose.
                    secrets[i] = await keyring.ProtectAsync("ops-alert-webhook-secret", req.Targets[i].Secret!.Trim(), ct);
                }
            }
            // The callback replaces whole lists: Targets and Rules are rebuilt only when the
            // request sends them, and a null list keeps the stored one.
            await alerts.UpdateSettingsAsync(s =>
            {
                if (req.Enabled.HasValue) s.Enabled = req.Enabled.Value;
                if (req.Targets != null)
                {
                    // Stored targets are looked up by id to carry secrets over. Order of
                    // precedence for each target: a newly sent secret, else empty when ClearSecret
                    // is set, else the stored secret for a matching id, else empty; e.g. an
                    // existing id with no Secret and no ClearSecret keeps its old secret.
                    var old = s.Targets.ToDictionary(t => t.Id);
                    s.Targets = req.Targets.Select((t, i) =>
                    {
                        // A target sent without an id gets a fresh one, so it can never match a
                        // stored target's secret.
                        var id = t.Id ?? Guid.NewGuid();
                        var protectedSecret = old.TryGetValue(id, out var prev) ? prev.SecretProtected : string.Empty;
                        if (t.ClearSecret) protectedSecret = string.Empty;
                        if (secrets.TryGetValue(i, out var fresh)) protectedSecret = fresh;
                        return new OpsAlertTarget
                        {
                            Id = id,
                            Name = (t.Name ?? string.Empty).Trim(),
                            Enabled = t.Enabled,
                            Type = t.Type.Trim().ToLowerInvariant(),
                            Address = (t.Address ?? string.Empty).Trim(),
                            SecretProtected = protectedSecret
                        };
                    }).ToList();
                }
                // Rules are rebuilt from the request; a missing operator becomes ">" and a missing
                // severity "warning", and ids are kept when sent so existing alert state stays
                // keyed to them.
                if (req.Rules != null)
                {
                    s.Rules = req.Rules.Select(r => new OpsAlertRule
                    {
                        Id = r.Id ?? Guid.NewGuid(),
                        Name = r.Name ?? string.Empty,
                        Enabled = r.Enabled,
                        Metric = r.Metric,
                        Operator = r.Operator ?? ">",
                        Threshold = r.Threshold,
                        ForMinutes = r.ForMinutes,
                        CooldownMinutes = r.CooldownMinutes,
                        RepeatMinutes = r.RepeatMinutes,
                        Severity = r.Severity ?? "warning",
                        NotifyRecovery = r.NotifyRecovery,
                        TargetIds = r.TargetIds ?? new List<Guid>()
                    }).ToList();
                }
                // Every save records the saving admin as MailSenderPrincipalId, overwriting the
                // previous value.
                s.MailSenderPrincipalId = admin.Id;
            }, ct);
            // The response comes from AlertsView after the update, so it reflects what was stored,
            // with secrets reduced to flags.
            return Results.Ok(AlertsView(alerts));
        });

        app.MapPost("/api/admin/ops/alerts/test", async (
            AdminAlertTestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsAlertService alerts, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // A test delivers to the configured targets, so it takes the same step-up as a save.
            if (await RequireStepUpAsync(http, auth, admin, ct) is { } stepUp)
            {
                return stepUp;
            }
            // A null result means the given rule or target id was not found and maps to 404.
            var result = await alerts.SendTestAsync(req.RuleId, req.TargetId, ct);
            return result == null
                ? Results.NotFound(new { code = "OPS_ALERT_NOT_FOUND", message = "Rule or target not found." })
                : Results.Ok(result);
        });

        app.MapGet("/api/admin/ops/alerts/history", async (
            int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OpsAlertService alerts, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // Defaults to 200 entries; the limit is passed on without clamping here.
            return Results.Ok(alerts.History(limit ?? 200));
        });

        // MTA filter registry
        app.MapGet("/api/admin/mta-filters", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MtaFilterSettingsService filters, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // Same view as returned after a save, so the client can show and compare both alike.
            return Results.Ok(FiltersView(filters));
        });

        app.MapPut("/api/admin/mta-filters", async (
            AdminMtaFiltersDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MtaFilterSettingsService filters, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            // Filter validation returns the first problem found, before any step-up or secret
            // work.
            var error = ValidateFilters(req);
            if (error != null)
            {
                return Results.BadRequest(new { code = "MTA_FILTER_INVALID", message = error });
            }
            if (await RequireStepUpAsync(http, auth, admin, ct) is { } stepUp)
            {
                return stepUp;
            }
            // Secrets are protected asynchronously per hook first, then applied
            // inside the synchronous settings update.
            var authSecrets = new Dictionary<int, string>();
            var hmacSecrets = new Dictionary<int, string>();
            // Hook secrets are indexed by request position like alert secrets; empty values are
            // skipped, but unlike alert secrets they are protected as sent, without trimming.
            for (var i = 0; i < (req.Hooks?.Count ?? 0); i++)
            {
                var h = req.Hooks![i];
                if (!string.IsNullOrEmpty(h.AuthHeaderValue))
                {
                    authSecrets[i] = await filters.ProtectAsync("mta-hook-auth-header", h.AuthHeaderValue, ct);
                }
                if (!string.IsNullOrEmpty(h.HmacSecret))
                {
                    hmacSecrets[i] = await filters.ProtectAsync("mta-hook-hmac", h.HmacSecret, ct);
                }
            }
            await filters.UpdateAsync(s =>
            {
                if (req.Milters != null)
                {
                    // Milters are stored as sent except that an empty Guid is replaced with a new
                    // id and the default action is lowercased, with "accept" when absent.
                    s.Milters = req.Milters.Select(m => new MilterConfig
                    {
                        Id = m.Id == Guid.Empty ? Guid.NewGuid() : m.Id,
                        Name = m.Name,
                        Enabled = m.Enabled,
                        Address = m.Address,
                        ApplyInbound = m.ApplyInbound,
                        ApplySubmission = m.ApplySubmission,
                        ConnectTimeoutSeconds = m.ConnectTimeoutSeconds,
                        CommandTimeoutSeconds = m.CommandTimeoutSeconds,
                        ContentTimeoutSeconds = m.ContentTimeoutSeconds,
                        DefaultAction = (m.DefaultAction ?? "accept").ToLowerInvariant(),
                        Order = m.Order
                    }).ToList();
                }
                if (req.Hooks != null)
                {
                    // Stored hooks are indexed by id so their protected secrets can be kept when
                    // the request omits them.
                    var old = s.Hooks.ToDictionary(h => h.Id);
                    s.Hooks = req.Hooks.Select((h, i) =>
                    {
                        var id = h.Id ?? Guid.NewGuid();
                        old.TryGetValue(id, out var prev);
                        // Precedence here differs from alert targets: the clear flag wins over a
                        // newly sent value, then a new value, then the stored one, then empty.
                        var authHeaderValue = h.ClearAuthHeaderValue
                            ? string.Empty
                            : authSecrets.TryGetValue(i, out var a) ? a : prev?.AuthHeaderValue ?? string.Empty;
                        var hmacSecret = h.ClearHmacSecret
                            ? string.Empty
                            : hmacSecrets.TryGetValue(i, out var m) ? m : prev?.HmacSecret ?? string.Empty;
                        // Defaults applied on save: stages ["data"] when none are sent, a
                        // 10-second timeout when TimeoutSeconds is zero or negative, and 10485760
                        // bytes (10 MiB) when MaxMessageBytes is zero or negative.
                        return new MtaHookConfig
                        {
                            Id = id,
                            Name = h.Name ?? string.Empty,
                            Enabled = h.Enabled,
                            Url = h.Url ?? string.Empty,
                            Stages = h.Stages ?? new List<string> { "data" },
                            ApplyInbound = h.ApplyInbound,
                            ApplySubmission = h.ApplySubmission,
                            AuthHeaderName = h.AuthHeaderName ?? string.Empty,
                            AuthHeaderValue = authHeaderValue,
                            HmacSecret = hmacSecret,
                            TimeoutSeconds = h.TimeoutSeconds <= 0 ? 10 : h.TimeoutSeconds,
                            DefaultAction = (h.DefaultAction ?? "accept").ToLowerInvariant(),
                            IncludeMessage = h.IncludeMessage,
                            MaxMessageBytes = h.MaxMessageBytes <= 0 ? 10485760L : h.MaxMessageBytes,
                            Order = h.Order
                        };
                    }).ToList();
                }
            }, ct);
            return Results.Ok(FiltersView(filters));
        });

        app.MapPost("/api/admin/mta-filters/test", async (
            AdminMtaFilterTestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MtaFilterSettingsService filters, SmtpFilterPipeline pipeline, IOptions<SmtpOptions> smtp, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || admin == null)
            {
                return deny!;
            }
            var host = smtp.Value.ServerHostName;
            // Kind is compared case-insensitively; any value other than "milter" is treated as a
            // hook test.
            if (string.Equals(req.Kind, "milter", StringComparison.OrdinalIgnoreCase))
            {
                // Milters are tested from their stored config, while hooks go through
                // RuntimeHookAsync, which returns the hook in the form the pipeline runs it.
                var milter = filters.Stored.Milters.FirstOrDefault(x => x.Id == req.Id);
                if (milter == null)
                {
                    return Results.NotFound(new { code = "MTA_FILTER_NOT_FOUND", message = "Milter not found." });
                }
                // The milter test is a static pipeline call, whereas the hook test below needs the
                // injected pipeline instance.
                var milterReport = await SmtpFilterPipeline.TestMilterAsync(milter, host, ct);
                return Results.Ok(milterReport);
            }
            var hook = await filters.RuntimeHookAsync(req.Id, ct);
            if (hook == null)
            {
                return Results.NotFound(new { code = "MTA_FILTER_NOT_FOUND", message = "Hook not found." });
            }
            var report = await pipeline.TestHookAsync(hook, host, ct);
            return Results.Ok(report);
        });
    }

    /// <summary>
    /// Step-up re-authentication for the writes here (alert settings and test sends, MTA filters):
    /// null when the X-Evribex-Step-Up token checks out, else the refusal. It runs before anything
    /// is stored or sent.
    /// </summary>
    private static Task<IResult?> RequireStepUpAsync(HttpContext http, WebAuthnAndStepUpService auth, Principal admin, CancellationToken ct) =>
        AuthAndSecurityEndpoints.RequireFactorStepUpAsync(http, auth, admin, http.Request.Headers["X-Evribex-Step-Up"].ToString(), ct);

    /// <summary>
    /// Builds the payload shared by the snapshot endpoint and every tick of the ops stream: current
    /// metric values, catalog metadata for each metric, the enabled rules whose state is "firing",
    /// and a count of enabled rules in "pending". Rules without a recorded state appear in neither.
    /// </summary>
    private static object SnapshotPayload(OpsMetricsCollector metrics, OpsAlertService alerts)
    {
        var snapshot = metrics.Snapshot();
        var settings = alerts.Settings;
        return new
        {
            snapshot,
            meta = OpsMetricCatalog.All.Select(m => new
            {
                m.Key, m.PrometheusName, m.Type, m.Unit, m.LabelDe, m.LabelEn, m.Alertable, def = m.DefaultOperator
            }),
            alerts = new
            {
                active = settings.Rules
                    .Where(r => r.Enabled && alerts.States.TryGetValue(r.Id, out var s) && s.Status == "firing")
                    .Select(r => new { ruleId = r.Id, name = r.Name, metric = r.Metric, severity = r.Severity, since = alerts.States[r.Id].FiringSinceUtc }),
                pending = settings.Rules.Count(r => r.Enabled && alerts.States.TryGetValue(r.Id, out var s) && s.Status == "pending")
            }
        };
    }

    /// <summary>
    /// Secrets are never echoed: each target only reports hasSecret, true when its protected secret
    /// is non-empty. Rules carry their current state, or null when the alert service holds none for
    /// that id.
    /// </summary>
    private static object AlertsView(OpsAlertService alerts)
    {
        var settings = alerts.Settings;
        return new
        {
            enabled = settings.Enabled,
            rules = settings.Rules.Select(r =>
            {
                alerts.States.TryGetValue(r.Id, out var st);
                return new
                {
                    r.Id, r.Name, r.Enabled, r.Metric, r.Operator, r.Threshold,
                    r.ForMinutes, r.CooldownMinutes, r.RepeatMinutes, r.Severity, r.NotifyRecovery, r.TargetIds,
                    state = st == null ? null : new { st.Status, st.LastValue, st.FiringSinceUtc, st.LastNotifiedUtc }
                };
            }),
            targets = settings.Targets.Select(t => new
            {
                t.Id, t.Name, t.Enabled, t.Type, t.Address, hasSecret = t.SecretProtected.Length > 0
            }),
            metrics = OpsMetricCatalog.All
                .Where(m => m.Alertable)
                .Select(m => new { key = m.Key, unit = m.Unit, labelDe = m.LabelDe, labelEn = m.LabelEn, def = m.DefaultOperator }),
            targetTypes = OpsAlertTarget.Types
        };
    }

    /// <summary>
    /// Milters are returned as stored, while hooks replace their auth header value and HMAC secret
    /// with has-flags; live call, failure and latency figures come from the static
    /// SmtpFilterMetrics counters, latency rounded to one decimal.
    /// </summary>
    private static object FiltersView(MtaFilterSettingsService filters)
    {
        var s = filters.Stored;
        return new
        {
            milters = s.Milters,
            hooks = s.Hooks.Select(h => new
            {
                h.Id, h.Name, h.Enabled, h.Url, h.Stages, h.ApplyInbound, h.ApplySubmission,
                h.AuthHeaderName, h.TimeoutSeconds, h.DefaultAction, h.IncludeMessage, h.MaxMessageBytes, h.Order,
                hasAuthHeaderValue = h.AuthHeaderValue.Length > 0,
                hasHmacSecret = h.HmacSecret.Length > 0
            }),
            live = new
            {
                calls = SmtpFilterMetrics.Calls,
                failures = SmtpFilterMetrics.Failures,
                avgMs = Math.Round(SmtpFilterMetrics.AverageLatencyMs, 1)
            },
            stages = MtaFilterSettingsService.StageNames,
            actions = MtaFilterSettingsService.DefaultActions
        };
    }

    /// <summary>
    /// Returns the first problem as a message, or null when the request may be saved. Limits are
    /// 100 rules and 50 targets; a null operator passes because the save then uses "&gt;";
    /// thresholds must be finite.
    /// </summary>
    internal static string? ValidateAlerts(AdminAlertSettingsDto req)
    {
        if (req.Rules?.Count > 100)
        {
            return "Too many rules (max. 100).";
        }
        if (req.Targets?.Count > 50)
        {
            return "Too many targets (max. 50).";
        }
        foreach (var rule in req.Rules ?? new List<AdminAlertRuleDto>())
        {
            var def = OpsMetricCatalog.Find(rule.Metric);
            if (def == null || !def.Alertable)
            {
                return $"Unknown metric '{rule.Metric}'.";
            }
            if (rule.Operator != null && !OpsAlertEngine.Operators.Contains(rule.Operator))
            {
                return $"Unknown operator '{rule.Operator}'.";
            }
            if (double.IsNaN(rule.Threshold) || double.IsInfinity(rule.Threshold))
            {
                return "Invalid threshold.";
            }
        }
        foreach (var target in req.Targets ?? new List<AdminAlertTargetDto>())
        {
            // The type is normalized the same way the save does, so " Email " passes as "email".
            var type = (target.Type ?? string.Empty).Trim().ToLowerInvariant();
            if (!OpsAlertTarget.Types.Contains(type))
            {
                return $"Unknown target type '{target.Type}'.";
            }
            var address = (target.Address ?? string.Empty).Trim();
            // The address must be 1 to 500 characters after trimming.
            if (address.Length == 0 || address.Length > 500)
            {
                return "Every target needs an address.";
            }
            if (type == "email" && !System.Net.Mail.MailAddress.TryCreate(address, out _))
            {
                return $"Invalid e-mail address '{address}'.";
            }
            // Webhook addresses must be absolute URLs with http or https; e-mail addresses must
            // parse as a MailAddress.
            if (type == "webhook" && (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)))
            {
                return $"Invalid webhook URL '{address}'.";
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first problem as a message or null; at most 20 milters and 20 hooks are allowed.
    /// </summary>
    internal static string? ValidateFilters(AdminMtaFiltersDto req)
    {
        if (req.Milters?.Count > 20 || req.Hooks?.Count > 20)
        {
            return "Too many entries (max. 20 each).";
        }
        foreach (var m in req.Milters ?? new List<MilterConfig>())
        {
            // A milter address that MilterEndpoint.TryParse cannot read is refused.
            if (MilterEndpoint.TryParse(m.Address) == null)
            {
                return $"Invalid milter address '{m.Address}' (inet:host:port, host:port or unix:/path).";
            }
            if (m.DefaultAction != null && !MtaFilterSettingsService.DefaultActions.Contains(m.DefaultAction.ToLowerInvariant()))
            {
                return $"Unknown default action '{m.DefaultAction}'.";
            }
        }
        foreach (var h in req.Hooks ?? new List<AdminMtaHookDto>())
        {
            if (!Uri.TryCreate(h.Url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return $"Invalid hook URL '{h.Url}'.";
            }
            // Stage names are checked after trimming and lowercasing, but the save stores the list
            // as sent.
            if (h.Stages != null && h.Stages.Any(x => !MtaFilterSettingsService.StageNames.Contains(x.Trim().ToLowerInvariant())))
            {
                return "Unknown stage (connect, ehlo, mail, rcpt, data).";
            }
            if (h.DefaultAction != null && !MtaFilterSettingsService.DefaultActions.Contains(h.DefaultAction.ToLowerInvariant()))
            {
                return $"Unknown default action '{h.DefaultAction}'.";
            }
        }
        return null;
    }

    /// <summary>
    /// Increments the global count first and undoes it at once if that passes MaxStreamsTotal; e.g.
    /// with 32 streams open the 33rd call reaches 33, decrements back to 32 and fails. When the
    /// per-principal count then goes over its cap, LeaveStream undoes both increments.
    /// </summary>
    private static bool TryEnterStream(Guid principalId)
    {
        if (Interlocked.Increment(ref _streamsTotal) > MaxStreamsTotal)
        {
            Interlocked.Decrement(ref _streamsTotal);
            return false;
        }
        var perPrincipal = StreamsPerPrincipal.AddOrUpdate(principalId, 1, (_, v) => v + 1);
        if (perPrincipal > MaxStreamsPerPrincipal)
        {
            LeaveStream(principalId);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reverses one TryEnterStream; the per-principal count never drops below zero.
    /// </summary>
    private static void LeaveStream(Guid principalId)
    {
        Interlocked.Decrement(ref _streamsTotal);
        StreamsPerPrincipal.AddOrUpdate(principalId, 0, (_, v) => Math.Max(0, v - 1));
    }

    /// <summary>
    /// Marks the response as an uncached event stream; the X-Accel-Buffering header asks
    /// nginx-style proxies not to buffer, and disabling body buffering lets each flush reach the
    /// client.
    /// </summary>
    private static void PrepareSse(HttpContext http)
    {
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.ContentType = "text/event-stream; charset=utf-8";
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
    }

    /// <summary>
    /// Writes one SSE frame, optional "id:" line, then "event:" and a single "data:" line of JSON,
    /// ending with a blank line; e.g. id 3 and event "x" give "id: 3\nevent: x\ndata: {...}\n\n".
    /// Flushing after every frame sends it to the client at once.
    /// </summary>
    private static async Task WriteSseAsync(HttpContext http, string evt, long? id, object data, CancellationToken ct)
    {
        var sb = new StringBuilder();
        if (id.HasValue)
        {
            sb.Append("id: ").Append(id.Value).Append('\n');
        }
        sb.Append("event: ").Append(evt).Append('\n');
        sb.Append("data: ").Append(System.Text.Json.JsonSerializer.Serialize(data, SseJson)).Append("\n\n");
        await http.Response.WriteAsync(sb.ToString(), ct);
        await http.Response.Body.FlushAsync(ct);
    }
}
