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
        if (o.RetryAfterSeconds is { } ra)
            http.Response.Headers["Retry-After"] = ra.ToString(CultureInfo.InvariantCulture);

        if (!string.IsNullOrEmpty(o.RateLimitCategory))
            http.Response.Headers["X-RateLimit-Category"] = o.RateLimitCategory;
        if (!string.IsNullOrEmpty(o.RateLimitProvider))
            http.Response.Headers["X-RateLimit-Provider"] = o.RateLimitProvider;

        if (!o.Succeeded)
        {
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

            return Results.Json(err, statusCode: o.HttpStatus);
        }

        if (o.SkippedAllSuppressed)
        {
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
            return OkWithDelivery(skip, o.Delivery);
        }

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
        if (string.IsNullOrEmpty(template) || variables is null || variables.Count <= 0 || !template.Contains("{{", StringComparison.Ordinal))
            return template;

        var sb = TripleBraceVarRegex.Replace(template, m =>
        {
            var key = m.Groups[1].Value;
            return TryResolveVariablePath(variables, key, out var val) ? val ?? string.Empty : m.Value;
        });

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
        if (vars.TryGetValue(path, out var single))
        {
            value = VariableObjectToString(single);
            return true;
        }

        var parts = path.Split('.');
        object? cur = vars;
        foreach (var seg in parts)
        {
            if (cur is IReadOnlyDictionary<string, object> rod)
            {
                var pair = rod.FirstOrDefault(kv => kv.Key.Equals(seg, StringComparison.OrdinalIgnoreCase));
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

        value = VariableObjectToString(cur);
        return true;
    }

    private static string VariableObjectToString(object? val)
    {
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
        if (string.IsNullOrEmpty(input) || subs is null || subs.Count <= 0) return input;
        var s = input;
        foreach (var (placeholder, value) in subs)
        {
            if (string.IsNullOrEmpty(placeholder)) continue;
            s = s.Replace(placeholder, value ?? string.Empty, StringComparison.Ordinal);
        }

        return s;
    }

    public static void MapTransactionalSendEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapEspStreamsAndPoolsAdminEndpoints();
        app.MapGroup("/api/v1").MapTransactionalSendEndpoints(new HttpContextAccessor());

        app.MapPost("/api/v1/send", async (
            TransactionalSendRequestDto body,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            ProtocolAuthenticator protocolAuth,
            CancellationToken ct) =>
        {
            var api = await protocolAuth.AuthenticateApiKeyRequestAsync(http.Request, ct).ConfigureAwait(false);
            if (api.AuthResult is null)
                return http.ParseCsrfFailureResult(api.CsrfFailureReason) ?? Results.Unauthorized();

            if (api.TenantId is null)
                return Results.Unauthorized();

            var tenantId = api.TenantId.Value;
            var keyId = api.ApiKeyId;
            var protocol = "api";
            var detail = $"{http.Request.Method} {http.Request.Path}";
            var optS = http.RequestServices.GetService<IOptionsMonitor<SmtpTlsOptions>>()?.CurrentValue;
            var debug = optS?.RateLimitDebugLog == true;
            var outcome = await TransactionalSendExecutionService.ExecuteSingleSendAsync(
                stepUp,
                api.AuthResult,
                body,
                http.Connection.RemoteIpAddress?.ToString(),
                ct,
                http,
                http.TraceIdentifier,
                filterTestMode: false,
                transactionalApi: true).ConfigureAwait(false);

            if (outcome.Succeeded || outcome.RateLimitCategory is not null || outcome.RetryAfterSeconds is not null || outcome.ErrorCode is not null)
            {
                try
                {
                    var detailLimited = detail;
                    if (debug && outcome.DebugNoMatchReason is not null)
                        detailLimited = detailLimited + "|noMatch=" + outcome.DebugNoMatchReason;
                    await store.InsertRateLimitLogAsync(new RateLimitLog
                    {
                        Id = Guid.NewGuid(),
                        CreatedAtUtc = DateTimeOffset.UtcNow,
                        Protocol = protocol,
                        Category = outcome.RateLimitCategory ?? "none",
                        IpAddress = http.Connection.RemoteIpAddress?.ToString(),
                        CredentialKeyId = keyId,
                        ConnectionId = http.TraceIdentifier,
                        Detail = detailLimited,
                        MatchedRuleId = outcome.RateLimitMatchedRuleId,
                        CardinalityKind = outcome.RateLimitCardinalityKind,
                        EnforcementMode = outcome.RateLimitEnforcementMode,
                        Decision = outcome.Succeeded ? "allow" : (outcome.RateLimitCategory is not null ? "block" : "error")
                    }, ct).ConfigureAwait(false);
                }
                catch { /* best effort */ }
            }

            return ToHttpResult(http, outcome);
        });

        app.MapPost("/api/v1/send/batch", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            ProtocolAuthenticator protocolAuth,
            CancellationToken ct) =>
        {
            const int maxBatch = 50;
            string? rawJson;
            using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8, leaveOpen: false))
                rawJson = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

            List<TransactionalSendRequestDto>? items;
            try
            {
                items = JsonSerializer.Deserialize<List<TransactionalSendRequestDto>>(
                    rawJson, new JsonSerializerOptions(JsonSerializerDefaults.Web)
                    {
                        PropertyNameCaseInsensitive = true
                    });
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                return Results.Json(new { error = "INVALID_JSON", message = "Request body must be a JSON array of message payloads." }, statusCode: StatusCodes.Status400BadRequest);
            }

            if (items is null || items.Count == 0)
                return Results.Json(new { error = "INVALID_BODY", message = "JSON array must contain at least one message object." }, statusCode: StatusCodes.Status400BadRequest);
            if (items.Count > maxBatch)
                return Results.Json(new { error = "BATCH_TOO_LARGE", message = $"At most {maxBatch} messages per batch (send fewer requests or split your batch).", maxBatch }, statusCode: StatusCodes.Status413PayloadTooLarge);

            var hdrBatch = StepUpAndApiKeys.ReadIdempotencyKey(http.Request);
            if (string.IsNullOrEmpty(hdrBatch))
                return Results.Json(
                    new { error = "IDEMPOTENCY_REQUIRED", message = "Send Idempotency-Key or X-Idempotency-Key: exactly one key K, and each item uses K:i for i=0..n‑1 (same order as the JSON array)." },
                    statusCode: StatusCodes.Status400BadRequest);

            var api = await protocolAuth.AuthenticateApiKeyRequestAsync(http.Request, ct).ConfigureAwait(false);
            if (api.AuthResult is null)
                return http.ParseCsrfFailureResult(api.CsrfFailureReason) ?? Results.Unauthorized();

            var outcomes = new List<SingleSendExecutionOutcome>();
            for (var i = 0; i < items.Count; i++)
            {
                var sub = HardenTransactionalBatchSubIdempotency(hdrBatch, i);
                if (sub is null)
                    return Results.Json(
                        new { error = "INVALID_IDEMPOTENCY_METHOD_OR_HEADER", message = "Batch requires an Idempotency-Key or X-Idempotency-Key value so each message can derive a deterministic child key K:i." },
                        statusCode: StatusCodes.Status400BadRequest);
                var o = await TransactionalSendExecutionService.ExecuteSingleSendAsync(
                    stepUp,
                    api.AuthResult,
                    items[i],
                    http.Connection.RemoteIpAddress?.ToString(),
                    ct,
                    http,
                    http.TraceIdentifier,
                    filterTestMode: false,
                    idempotencyOverride: sub,
                    transactionalApi: true).ConfigureAwait(false);
                outcomes.Add(o);
            }

            var allOk = outcomes.All(o => o.Succeeded);
            http.Response.StatusCode = allOk ? StatusCodes.Status200OK : StatusCodes.Status422UnprocessableEntity;

            return Results.Json(new
            {
                ok = allOk,
                results = outcomes.Select((o, i) => new
                {
                    index = i,
                    ok = o.Succeeded,
                    httpStatus = o.HttpStatus,
                    idempotentReplay = o.IdempotentReplay,
                    emailLogId = o.Result?.EmailLogId,
                    messageId = o.Result?.MessageIdHeader,
                    error = o.Succeeded ? null : (o.ErrorCode is null ? (object?)null : new { code = o.ErrorCode, message = o.ErrorMessage })
                }).ToArray()
            });
        });

        // --- API: credential admin ---
        app.MapPost("/api/admin/api-keys", async (
            CreateApiKeyRequestDto body,
            HttpContext http,
            IMailStore store,
            HotPathCache hotPath,
            IClusterCoordinator cluster,
            WebAuthnAndStepUpService stepUp,
            TransactionalSendPolicyService transactional,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();
            if (!TransactionalSendEndpoints.IsAdmin(auth, transactional)) return Results.Forbid();
            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            if (string.IsNullOrWhiteSpace(body.Label))
                return Results.BadRequest(new { error = "Label is required." });
            if (body.ExpiresAtUtc.HasValue && body.ExpiresAtUtc.Value <= DateTimeOffset.UtcNow)
                return Results.BadRequest(new { error = "expiresAtUtc must be in the future when provided." });
            var secret = CredentialHasher.CreateSecretToken(40);
            var id = Guid.NewGuid();
            var row = new ApiCredential
            {
                Id = id,
                Label = body.Label.Trim(),
                Kind = CredentialKindCodec.ToDb(Evribex.Core.CredentialKind.ApiKey),
                SecretHash = CredentialHasher.HashApiKeySecret(secret),
                IsEnabled = true,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Scopes = body.Scopes?.Any(s => !string.IsNullOrWhiteSpace(s)) == true
                    ? string.Join(',', body.Scopes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()))
                    : "send",
                ExpiresAtUtc = body.ExpiresAtUtc
            };
            // Mint the API key under the creator's tenant.
            await store.UpsertApiCredentialAsync(row, auth.TenantId, ct).ConfigureAwait(false);
            await StepUpEnforcementService.LogStepUpUsageAsync(store, auth, http, "key:create", true, $"apiKeyId={id}", ct).ConfigureAwait(false);
            await hotPath.InvalidateApiKeyPrincipalAsync().ConfigureAwait(false);
            try
            {
                await cluster.BroadcastHotPathReloadAsync().ConfigureAwait(false);
            }
            catch { }

            return Results.Json(new { id, apiKey = $"{id:N}.{secret}", prefix = id.ToString("N")[..8] });
        });

        app.MapPost("/api/admin/queue/{id:guid}/retry", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            OutboundMxDeliveryService mxDelivery,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            var tenantId = auth.TenantId;
            if (!await IsQueueItemOfTenantAsync(store, id, tenantId, ct).ConfigureAwait(false))
                return Results.NotFound();

            var compose = await store.GetEmailLogComposeForQueueAsync(id, ct).ConfigureAwait(false);
            // Tenant-scoped retry: ResetQueueItemForRetryAsync only updates queue items belonging to this tenant.
            var ok = await store.ResetQueueItemForRetryAsync(id, tenantId, ct).ConfigureAwait(false);
            if (!ok) return Results.NotFound();
            var optQ = http.RequestServices.GetRequiredService<IOptionsMonitor<SmtpTlsOptions>>().CurrentValue;
            await StepUpEnforcementService.LogStepUpUsageAsync(store, auth, http, "transactional:retry", true, $"queueId={id}", ct).ConfigureAwait(false);
            if (compose is not null)
            {
                var (recips, sub, html, txt, _, _, send, _, msgId) = compose;
                _ = mxDelivery.AttemptDeliveryForQueueItemAsync(
                    id,
                    recips,
                    sub.Value,
                    html.Value,
                    txt.Value,
                    msgId.Value,
                    optQ,
                    CancellationToken.None).ContinueWith(
                    t =>
                    {
                        if (t.Exception is not null)
                            System.Diagnostics.Debug.WriteLine($"Immediate API retry failed for queue {id}: {t.Exception.GetBaseException()}");
                    },
                    TaskScheduler.Default);
            }
            else
            {
                // Ensure `IMailEventBus` wiring so dispatcher knows about the reset item.
                await events.PublishAsync(new QueueUpdated(id, "due", http.TraceIdentifier), ct).ConfigureAwait(false);
            }

            return Results.Ok();
        });

        app.MapPost("/api/admin/queue/retry-all", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            OutboundMxDeliveryService mxDelivery,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            var opt = http.RequestServices.GetRequiredService<IOptionsMonitor<SmtpTlsOptions>>().CurrentValue;
            var tenantId = auth.TenantId;
            var activeQueue = await store.ListActiveQueueAsync(5000, ct).ConfigureAwait(false);
            var items = activeQueue.Where(q => q.TenantId == tenantId).ToList();
            var count = 0;
            foreach (var item in items)
            {
                var compose = await store.GetEmailLogComposeForQueueAsync(item.Id, ct).ConfigureAwait(false);
                // Tenant-scoped per-item retry: touches only this tenant's queue rows.
                var ok = await store.ResetQueueItemForRetryAsync(item.Id, tenantId, ct).ConfigureAwait(false);
                if (!ok) continue;
                count++;
                if (compose is not null)
                {
                    var (recips, sub, html, txt, _, _, send, _, msgId) = compose;
                    var qid = item.Id;
                    _ = mxDelivery.AttemptDeliveryForQueueItemAsync(
                        qid,
                        recips,
                        sub.Value,
                        html.Value,
                        txt.Value,
                        msgId.Value,
                        opt,
                        CancellationToken.None).ContinueWith(
                        t =>
                        {
                            if (t.Exception is not null)
                                System.Diagnostics.Debug.WriteLine($"Batch API retry failed for queue {qid}: {t.Exception.GetBaseException()}");
                        },
                        TaskScheduler.Default);
                }
            }

            await events.PublishAsync(new QueueUpdated(Guid.Empty, "due", http.TraceIdentifier), ct).ConfigureAwait(false);
            await StepUpEnforcementService.LogStepUpUsageAsync(store, auth, http, "transactional:retry-all", true, $"count={count}", ct).ConfigureAwait(false);
            return Results.Json(new { retriedHint = count });
        });

        app.MapDelete("/api/admin/queue/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            var tenantId = auth.TenantId;
            if (!await IsQueueItemOfTenantAsync(store, id, tenantId, ct).ConfigureAwait(false))
                return Results.NotFound();

            // Tenant-scoped delete — sweeps only this tenant's active queue rows.
            var cleared = await store.DeleteAllQueueItemsAsync(tenantId, ct).ConfigureAwait(false);
            await events.PublishAsync(new QueueUpdated(id, "deleted", http.TraceIdentifier), ct).ConfigureAwait(false);
            await StepUpEnforcementService.LogStepUpUsageAsync(store, auth, http, "transactional:delete-queue", true, $"entrySwept={id}", ct).ConfigureAwait(false);
            return Results.Json(new { cleared });
        });

        app.MapDelete("/api/admin/queue", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            IMailEventBus events,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            var tenantId = auth.TenantId;
            // Tenant-scoped clear — tenantId is from the validated session.
            var cleared = await store.DeleteAllQueueItemsAsync(tenantId, ct).ConfigureAwait(false);
            await events.PublishAsync(new QueueUpdated(Guid.Empty, "deleted", http.TraceIdentifier), ct).ConfigureAwait(false);
            await StepUpEnforcementService.LogStepUpUsageAsync(store, auth, http, "transactional:clear-queue", true, $"removed={cleared}", ct).ConfigureAwait(false);
            return Results.Json(new { cleared });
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
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            var admin = auth.ExpiresAtUtc == default && auth.CredentialKind == CredentialKind.AccessKey
                ? throw new InvalidOperationException("Session auth invalid.")
                : auth;

            if (!await IsQueueItemOfTenantAsync(store, id, admin.TenantId, ct).ConfigureAwait(false))
                return Results.NotFound();

            var q = await store.GetQueueItemByIdAsync(id, ct).ConfigureAwait(false);
            if (q is null) return Results.NotFound();
            string text;
            try
            {
                text = await blobs.ReadTextAsync(q.RawMessageBlobKey, ct).ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                // Blob was compacted/pruned — return 404 rather than a raw 500.
                var bad = Results.NotFound("Queue blob not found.");
                http.Response.Headers[HttpDiagReasonHeaders.DiagReasonHeaderName] = HttpDiagReasonCodes.SndDiagReqBlobMissing;
                return bad;
            }
            var result = Results.Text(text, "message/rfc822");

            // Strip large attachment bodies unless the caller explicitly asks for them. The raw stream often
            // carries Content-Disposition: attachment for PNG / binary parts with huge base64 — that forces
            // saved-file downloads and looks like an error in the queue UI. Scripts that need the full MIME
            // can call with ?attachments=true.
            var includeAtt = attachments == true;
            var mimeBytes = Encoding.UTF8.GetBytes(text);
            var msg = MimeKit.MimeMessage.Load(new MemoryStream(mimeBytes));
            var hadAttachments = msg.Attachments.Any();
            if (!includeAtt && hadAttachments)
            {
                foreach (var att in msg.Attachments)
                {
                    if (att is not MimeKit.MimePart part || part.Content is null) continue;
                    try
                    {
                        part.Content = new MimeKit.MimeContent(new MemoryStream());
                    }
                    catch { /* best effort; MIME serialization may still yield headers and body structure */ }
                }

                using var strippedMem = new MemoryStream();
                await msg.WriteToAsync(strippedMem, ct).ConfigureAwait(false);
                result = Results.File(
                    strippedMem.ToArray(),
                    "message/rfc822",
                    $"queue-{id:N}.eml",
                    enableRangeProcessing: false);
                http.Response.Headers[HttpDiagReasonHeaders.DiagReasonHeaderName] = HttpDiagReasonCodes.SndDiagReqAttachmentStrip;
            }

            return result;
        });

        app.MapGet("/api/admin/smtp-settings", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            SmtpQueueSettingsService queueSettings,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            var snap = await queueSettings.GetSnapshotAsync(ct).ConfigureAwait(false);
            var source = await queueSettings.GetConfigurationSourceLabelAsync(ct).ConfigureAwait(false);
            return Results.Json(new
            {
                source,
                smtp = snap.Tcp,
                queue = snap.Queue,
                limiter = snap.Limiter
            });
        });

        app.MapPut("/api/admin/smtp-settings", async (
            UpdateSmtpQueueSettingsDto body,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            SmtpQueueSettingsService queueSettings,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();

            try
            {
                await queueSettings.CommitAsync(body, ct).ConfigureAwait(false);
                return Results.Ok();
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapGet("/api/admin/transactional-send/policy", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            TransactionalSendPolicyService transactional,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();
            if (!IsAdmin(auth, transactional)) return Results.Forbid();
            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;

            var info = await transactional.GetAdminPolicyInfoAsync(ct).ConfigureAwait(false);
            return Results.Json(info);
        });

        app.MapPut("/api/admin/transactional-send/policy", async (
            UpdateTransactionalSendPolicyDto body,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            TransactionalSendPolicyService transactional,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();
            if (!IsAdmin(auth, transactional)) return Results.Forbid();
            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;

            var errs = transactional.TryValidateForUpdate(body);
            if (errs.Count > 0)
                return Results.BadRequest(new { errors = errs });

            // `IMailStore` abstraction has no interface accessor; branch via `as Evribex.Storage.PostgreSql.PostgreSqlMailStore`.
            if (store is not Evribex.Storage.PostgreSql.PostgreSqlMailStore pg)
                return Results.BadRequest(new { error = "This operation requires store-level settings support (PostgreSQL)." });

            // Targeted metadata write: only touches `app_adaptive_oauth_rotation`,
            // merging per-key so the rest of the provider blob (MXToken, OAuth,
            // Google/Microsoft send credentials) is preserved.
            try
            {
                var merged = await transactional.ApplyAdaptiveRotationUpdateAsync(pg, body, ct).ConfigureAwait(false);

                var rpm = Math.Max(1, merged.RotationRateLimitRequestsPerMinute);
                EmailDeliveryProviderRegistry.SetDeliveryPressureMultiplier(
                    SendingProviderSelection.Local, merged.ProviderPressureLocal);
                EmailDeliveryProviderRegistry.SetDeliveryPressureMultiplier(
                    SendingProviderSelection.Google, merged.ProviderPressureGoogle);
                EmailDeliveryProviderRegistry.SetDeliveryPressureMultiplier(
                    SendingProviderSelection.Microsoft, merged.ProviderPressureMicrosoft);
                EmailDeliveryProviderRegistry.SetDeliveryPressureMultiplier(
                    SendingProviderSelection.Auto, merged.ProviderPressureAuto);
                EmailDeliveryProviderRegistry.SetExtendedRotationCooldownRequestsPerMinute(rpm);
            }
            catch
            {
                // best-effort; in-memory rotation metadata is still in effect
            }

            var a = StepUpEnforcementService.TryGetSignInAttribution(http.Request);
            if (a is not null)
                await store.InsertAuditLogAsync(new AuditLog
                {
                    Id = Guid.NewGuid(),
                    OccurredAtUtc = DateTimeOffset.UtcNow,
                    ActorPrincipalId = auth.CredentialKind == CredentialKind.AccessKey ? auth.CredentialId.ToString("N") : auth.UserName,
                    ActorIpAddress = StepUpEnforcementService.TryGetClientIp(http),
                    Action = "transactional:policy-update",
                    TargetType = "PolicyMetadata",
                    TargetId = "rate",
                    OriginCountry = a.Country,
                    OriginIspDescription = a.Isp
                }, ct).ConfigureAwait(false);

            return Results.Json(await transactional.GetAdminPolicyInfoAsync(ct).ConfigureAwait(false));
        });

        app.MapPost("/api/admin/transactional-send/preset", async (
            ApplyTransactionalPresetRequestDto body,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            TransactionalSendPolicyService transactional,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();
            if (!IsAdmin(auth, transactional)) return Results.Forbid();
            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            var r = await transactional.TryApplyBuiltInPresetAsync(body.Preset, ct).ConfigureAwait(false);
            if (!r.Success)
                return Results.BadRequest(new { error = r.Error });
            if (!body.ResetRollingCounters)
                return Results.Json(await transactional.GetAdminPolicyInfoAsync(ct).ConfigureAwait(false));
            var removed = await transactional.ClearSentCountersAsync(ct).ConfigureAwait(false);
            return Results.Json(new { policyAfterPreset = await transactional.GetAdminPolicyInfoAsync(ct).ConfigureAwait(false), rollingBucketsCleared = removed });
        });

        app.MapPost("/api/admin/transactional-send/reset-counters", async (
            ResetTransactionalCountersRequestDto body,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService stepUp,
            TransactionalSendPolicyService transactional,
            CancellationToken ct) =>
        {
            var auth = await stepUp.AuthenticateSessionAsync(http.Request, ct).ConfigureAwait(false);
            if (auth is null)
                return Results.Unauthorized();
            if (!IsAdmin(auth, transactional)) return Results.Forbid();
            if (!StepUpEnforcementService.TryRequireSecuritySensitiveStepUp(auth, http, out var apiStepUp)) return apiStepUp!;
            if (!body.ClearRollingWindows && !body.ClearApprovalAudits)
                return Results.BadRequest(new { error = "Choose clearRollingWindows and/or clearApprovalAudits (or both)." });
            var removedSent = body.ClearRollingWindows ? await transactional.ClearSentCountersAsync(ct).ConfigureAwait(false) : 0;
            var removedAud = 0;
            if (body.ClearApprovalAudits)
                if (store is Evribex.Storage.PostgreSql.PostgreSqlMailStore pg)
                    removedAud = await pg.DeleteTransactionalApprovalAuditsAsync(ct).ConfigureAwait(false);
                else
                    return Results.BadRequest(new { error = "ClearApprovalAudits requires PostgreSQL use of that admin helper." });
            return Results.Ok(new { sentBucketRowsCleared = removedSent, auditsCleared = removedAud });
        });
    }

    /// <summary>
    /// Whether the active queue item with the given id belongs to the tenant.
    /// </summary>
    private static async Task<bool> IsQueueItemOfTenantAsync(IMailStore store, Guid id, Guid tenantId, CancellationToken ct)
    {
        var list = await store.ListActiveQueueAsync(5000, ct).ConfigureAwait(false);
        var item = list.FirstOrDefault(q => q.Id == id);
        return item?.TenantId == tenantId;
    }
}
