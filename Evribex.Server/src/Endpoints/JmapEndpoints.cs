/*
 * Registers the HTTP routes for JMAP session discovery, the JSON RPC call, blob upload and
 * download, and a server-sent event stream of state changes. It also registers the browser Web
 * Push subscription routes and the administrator read and update of the cross-origin JMAP policy.
 * Each JMAP route first applies CORS headers through ApplyJmapCorsHeaders, then resolves the
 * caller through AuthenticateJmapUserAsync; a null principal leads to WriteJmapAuthChallenge and a
 * 401. Size and concurrency limits arrive as JmapRequestLimitException and are turned into
 * problem+json bodies by LimitProblem. The CORS policy comes from JmapCorsSettingsService when
 * that service is registered, and from configuration keys when it is not.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Jmap;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Security.Webmail;
using Evribex.Server.Jmap;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static holder for the route-mapping extension and the small helpers it shares; it keeps no state
/// between requests.
/// </summary>
public static class JmapEndpoints
{
    /// <summary>
    /// One-element method list, so each JMAP path answers a browser's OPTIONS preflight through
    /// HandleCorsPreflight.
    /// </summary>
    private static readonly string[] CorsPreflightMethods = ["OPTIONS"];

    /// <summary>
    /// Handler parameters are bound by minimal APIs, so every service named in a lambda must be
    /// registered. JmapCorsSettingsService is the exception: it is looked up with GetService and
    /// may be absent.
    /// </summary>
    public static void MapJmapAndWebPushEndpoints(this IEndpointRouteBuilder app)
    {
        // CORS preflight (JMAP)
        app.MapMethods("/.well-known/jmap", CorsPreflightMethods, HandleCorsPreflight);
        app.MapMethods("/jmap", CorsPreflightMethods, HandleCorsPreflight);
        app.MapMethods("/jmap/upload/{accountId}/", CorsPreflightMethods, HandleCorsPreflight);
        app.MapMethods("/jmap/download/{accountId}/{blobId}/{name}", CorsPreflightMethods, HandleCorsPreflight);
        app.MapMethods("/jmap/events", CorsPreflightMethods, HandleCorsPreflight);

        // ---------------------------------------------------------------
        // JMAP (RFC 8620/8621): discovery, RPC and upload/download
        // ---------------------------------------------------------------
        app.MapGet("/.well-known/jmap", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService sessionAuth, Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, JmapService jmap, CancellationToken ct) =>
        {
            // CORS headers are applied before authentication, so an allowed browser origin can
            // also read a 401 response.
            ApplyJmapCorsHeaders(http);
            // No exception recorder is passed here, so Basic decoding failures on discovery are
            // not recorded.
            var user = await AuthenticateJmapUserAsync(http, sessionAuth, protoAuth, store, ct);
            if (user is null)
            {
                WriteJmapAuthChallenge(http);
                return Results.Unauthorized();
            }
            // The base URL is built from the scheme and host of this request, so URLs in the
            // session resource point back at the host the client used.
            var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            var session = await jmap.BuildSessionResourceAsync(user, baseUrl, ct);
            return Results.Text(session.ToJsonString(), "application/json; charset=utf-8");
        });

        app.MapPost("/jmap", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService sessionAuth,
            Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, JmapService jmap,
            IOptions<SmtpOptions> smtpOpts, Evribex.Core.Diagnostics.IExceptionRecorder exceptionRecorder,
            IMailEventBus bus, CancellationToken ct) =>
        {
            ApplyJmapCorsHeaders(http);
            var user = await AuthenticateJmapUserAsync(http, sessionAuth, protoAuth, store, ct, exceptionRecorder);
            if (user is null)
            {
                WriteJmapAuthChallenge(http);
                return Results.Unauthorized();
            }
            // The stopwatch starts after authentication, so the traced milliseconds cover parsing
            // and processing but not login.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // "-" stands in the trace when the connection has no remote address.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "-";
            JsonNode? parsed;
            try
            {
                // Reads through this wrapper are capped at 10,000,000 bytes. The
                // InvalidDataException catch below treats an overrun as maxSizeRequest, and the
                // wrapper is disposed when the try block ends.
                await using var boundedBody = new Evribex.Core.Diagnostics.MaxBytesReadStream(
                    http.Request.Body, 10000000L);
                // MaxDepth 32 bounds nesting; a deeper document fails with a JsonException and is
                // answered with notJSON below.
                parsed = await JsonNode.ParseAsync(boundedBody,
                    documentOptions: new JsonDocumentOptions { MaxDepth = 32 }, cancellationToken: ct);
            }
            catch (InvalidDataException ex)
            {
                exceptionRecorder.Record(ex, "JMAP", "RpcBodyMaxBytes",
                    Evribex.Core.Diagnostics.ExceptionSeverity.Warning,
                    remoteIp: http.Connection.RemoteIpAddress?.ToString(), user: user.Name);
                // No status is given, so LimitProblem answers with 400.
                return LimitProblem(new JmapRequestLimitException("maxSizeRequest",
                    $"The request exceeds {10000000L} octets."));
            }
            catch (JsonException ex)
            {
                exceptionRecorder.Record(ex, "JMAP", "RpcParseJson",
                    Evribex.Core.Diagnostics.ExceptionSeverity.Info,
                    remoteIp: http.Connection.RemoteIpAddress?.ToString(), user: user.Name);
                // Malformed JSON gets the JMAP notJSON error type and a 400 status.
                return Results.BadRequest(new { type = "urn:ietf:params:jmap:error:notJSON" });
            }
            // Valid JSON that is not an object, such as an array, a number or the literal null
            // (which parses to C# null), gets the same notJSON answer.
            if (parsed is not JsonObject req)
                return Results.BadRequest(new { type = "urn:ietf:params:jmap:error:notJSON" });
            JsonObject resp;
            try
            {
                // Only JmapRequestLimitException is caught here; any other exception from
                // processing propagates out of the handler.
                resp = await jmap.ProcessRequestAsync(user, req, smtpOpts.Value.ServerHostName, ct,
                    resultReferenceBaseUrl: $"{http.Request.Scheme}://{http.Request.Host}");
            }
            catch (JmapRequestLimitException ex)
            {
                // A refused request is still traced, naming its methods and the limit message,
                // with no size or timing.
                bus.Publish(new LiveProtocolTraceEvent("JMAP", ip, user.Name, "S->C",
                    $"{TraceMethods(req)} -> limit {ex.Message}"));
                return LimitProblem(ex);
            }
            // The response is serialised once, so the traced byte count and the body sent describe
            // the same string.
            var text = resp.ToJsonString();
            // Traffic area (JMAP pane): compact one-liner per RPC - full bodies leak private
            // mail, and the responses can be megabytes of base64.
            bus.Publish(new LiveProtocolTraceEvent("JMAP", ip, user.Name, "S->C",
                $"{TraceMethods(req)} -> {TraceErrors(resp)} ({System.Text.Encoding.UTF8.GetByteCount(text)}B, {sw.ElapsedMilliseconds}ms)"));
            return Results.Text(text, "application/json; charset=utf-8");
        });

        app.MapPost("/jmap/upload/{accountId}/", async (string accountId, HttpContext http, IMailStore store,
            JmapService jmap, WebAuthnAndStepUpService sessionAuth, Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth,
            Evribex.Core.Diagnostics.IExceptionRecorder exceptionRecorder, CancellationToken ct) =>
        {
            ApplyJmapCorsHeaders(http);
            var user = await AuthenticateJmapUserAsync(http, sessionAuth, protoAuth, store, ct, exceptionRecorder);
            if (user is null)
            {
                WriteJmapAuthChallenge(http);
                return Results.Unauthorized();
            }
            // Mail text ids are case-insensitive in JMAP and this server stores GUIDs
            // canonically (lower case) - normalise before any ownership comparison.
            if (Guid.TryParse(accountId, out var accountGuid))
                accountId = accountGuid.ToString("D");
            // Account ownership is checked before a concurrency slot is taken, so a refused
            // account never holds a slot.
            if (!await jmap.MayUploadAsync(user, accountId, ct)) return Results.StatusCode(403);
            // A null slot means the user's concurrent upload limit is reached. The using
            // declaration releases a granted slot when the handler returns, so it covers the store
            // call below.
            using var slot = jmap.TryEnterRequest(user, upload: true);
            if (slot is null)
                return LimitProblem(new JmapRequestLimitException("maxConcurrentUpload",
                    $"At most {4} uploads may run at the same time."));
            // ContentLength is nullable and a null value compares false, so a body without a
            // declared length passes this check and relies on the 50,000,000 cap given to
            // StoreUploadAsync. A declared size above the cap is refused with 413 before any byte
            // is read.
            if (http.Request.ContentLength > 50000000L)
                return LimitProblem(new JmapRequestLimitException("maxSizeUpload",
                    $"The upload exceeds {50000000L} octets."), 413);
            BlobDescriptor blob;
            try
            {
                // Without a Content-Type header the blob is stored as application/octet-stream.
                blob = await jmap.StoreUploadAsync(user, accountId, http.Request.Body,
                    http.Request.ContentType ?? "application/octet-stream", ct, 50000000L);
            }
            catch (JmapUploadLimitException ex)
            {
                exceptionRecorder.Record(ex, "JMAP", "UploadMaxBytes",
                    Evribex.Core.Diagnostics.ExceptionSeverity.Warning,
                    remoteIp: http.Connection.RemoteIpAddress?.ToString(), user: user.Name);
                // OverQuota separates a full account from a single upload that exceeds the size
                // cap; the latter is answered as maxSizeUpload with 413.
                return ex.OverQuota
                    // 507 - the account's storage quota is exceeded.
                    ? Results.Json(new JsonObject { ["type"] = "overQuota", ["status"] = 507, ["detail"] = ex.Message },
                        contentType: "application/problem+json", statusCode: 507)
                    : LimitProblem(new JmapRequestLimitException("maxSizeUpload", ex.Message), 413);
            }
            // The blob id returned is the descriptor's Sha256Hex value. Location points at the
            // download route with the fixed name "blob", and size reports SizeRawBytes.
            return Results.Created($"/jmap/download/{accountId}/{blob.Sha256Hex}/blob",
                new { accountId, blobId = blob.Sha256Hex, type = http.Request.ContentType ?? "application/octet-stream", size = blob.SizeRawBytes });
        });

        app.MapGet("/jmap/download/{accountId}/{blobId}/{name}", async (string accountId, string blobId, string name,
            HttpContext http, IMailStore store, JmapService jmap, WebAuthnAndStepUpService sessionAuth,
            Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, CancellationToken ct) =>
        {
            ApplyJmapCorsHeaders(http);
            var user = await AuthenticateJmapUserAsync(http, sessionAuth, protoAuth, store, ct);
            if (user is null)
            {
                WriteJmapAuthChallenge(http);
                return Results.Unauthorized();
            }
            // Text ids are case-insensitive; an unparseable accountId is just one that is
            // not ours. A malformed blobId is a 404 from the lookup, not a 400.
            if (Guid.TryParse(accountId, out var accountGuid))
                accountId = accountGuid.ToString("D");
            else if (accountId.Length > 64 || !accountId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                return Results.NotFound();
            // A null result is answered with 404, whatever its cause, just like a rejected account
            // id above.
            var content = await jmap.OpenBlobAsync(user, accountId, blobId, ct);
            if (content is null) return Results.NotFound();
            // JMAP download (RFC 8620 s6.2): the response type comes from the "accept"
            // parameter unless it is missing or an unexpanded template; otherwise the
            // blob's own type is used.
            var accept = http.Request.Query["accept"].FirstOrDefault();
            // For example, accept=text/plain gives text/plain. A missing or empty parameter, or an
            // unexpanded template such as {type}, falls back to the blob's type and then to
            // application/octet-stream.
            var type = string.IsNullOrEmpty(accept) || accept.Contains('{')
                ? content.Type ?? "application/octet-stream"
                : accept;
            // A blob whose content cannot be opened also gives 404. The download helper receives
            // the URL name, with "download.bin" as its fallback name.
            var stream = await content.OpenReadAsync(ct);
            return stream is null ? Results.NotFound() : UntrustedFileResults.Download(stream, type, name, "download.bin");
        });

    // ---------------------------------------------------------------
        // JMAP EventSource (RFC 8620 s7.3): state-change push over SSE
        // ---------------------------------------------------------------
        app.MapGet("/jmap/events", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService sessionAuth,
            Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, IMailEventBus eventBus,
            JmapStateTracker tracker, CancellationToken ct) =>
        {
            ApplyJmapCorsHeaders(http);
            var user = await AuthenticateJmapUserAsync(http, sessionAuth, protoAuth, store, ct);
            if (user is null)
            {
                WriteJmapAuthChallenge(http);
                // The status is set directly because this handler writes the response itself
                // instead of returning an IResult.
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            http.Response.Headers.ContentType = "text/event-stream";
            http.Response.Headers.CacheControl = "no-cache";
            // A missing types parameter counts as "*".
            var typesRaw = http.Request.Query["types"].FirstOrDefault() ?? "*";
            // For example, types=Email, Mailbox gives the set {Email, Mailbox}, matched
            // case-sensitively. "*", an empty value or the literal {types} template passes null to
            // Diff instead of a set.
            IReadOnlySet<string>? types = typesRaw is "*" or "" or "{types}"
                ? null
                : typesRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToHashSet(StringComparer.Ordinal);
            // closeafter=state: the stream ends after the first state change is sent.
            var closeAfterState = string.Equals(http.Request.Query["closeafter"], "state", StringComparison.OrdinalIgnoreCase);
            // Ping is in seconds. A non-numeric value gives 0, meaning no pings; values are
            // clamped to 0..3600, and 1 to 29 is raised to 30. For example, ping=10 becomes 30 and
            // ping=5000 becomes 3600.
            var ping = int.TryParse(http.Request.Query["ping"], out var p) ? Math.Clamp(p, 0, 3600) : 0;
            if (ping > 0 && ping < 30) ping = 30;

            // The owner set is computed once here and captured by the bus filter below.
            var owners = JmapStateTracker.OwnersOf(await tracker.AccountIdsAsync(user, ct));
            // The baseline is the same value the client last derived from its session
            // or ChangesResponse, so a concurrent change reaches us as a state move.
            var last = await tracker.StatesAsync(user, ct);
            // Diffing from null to the baseline produces the opening StateChange event, which is
            // written before any change is awaited.
            await http.Response.WriteAsync("event: state\ndata: " + new JsonObject
            {
                ["@type"] = "StateChange",
                ["changed"] = JmapStateTracker.Diff(null, last, types),
            }.ToJsonString() + "\n\n", ct);
            // The flush pushes the opening event to the client at once instead of leaving it in a
            // response buffer.
            await http.Response.Body.FlushAsync(ct);

            // A mail event is only a hint that the state may have moved for this user;
            // the owner set is taken once when the stream starts, and the bounded
            // channel folds a burst of events into one pending signal.
            var signals = System.Threading.Channels.Channel.CreateBounded<bool>(
                new System.Threading.Channels.BoundedChannelOptions(1)
                    { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite });
            // stop is linked to the request token and is cancelled in finally, which ends the bus
            // subscription in the pump.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The pump is started with CancellationToken.None, so the task always runs and can
            // always be awaited in finally. Its only way out is cancellation of stop, which it
            // swallows.
            var pump = Task.Run(async () =>
            {
                try
                {
                    await foreach (var e in eventBus.SubscribeAsync(
                        t => JmapStateTracker.Concerns(t, user, owners), stop.Token))
                        signals.Writer.TryWrite(true);   // full now -> already flagged
                }
                catch (OperationCanceledException) { }
            }, CancellationToken.None);

            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // A fresh linked token is created each pass; with pings enabled it times out
                    // after ping seconds, so quiet periods are bounded.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    if (ping > 0) wait.CancelAfter(TimeSpan.FromSeconds(ping));
                    bool signalled;
                    // If wait times out while stop is still live, no signal arrived within the
                    // ping interval: a ping is sent and the loop waits again. If stop itself is
                    // cancelled, the exception passes this filter and reaches the outer catch.
                    try { signalled = await signals.Reader.WaitToReadAsync(wait.Token); }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                    {
                        // Doubled braces are literal braces in the interpolated string; ping=30
                        // sends "event: ping" with data {"interval":30}.
                        await http.Response.WriteAsync($"event: ping\ndata: {{\"interval\":{ping}}}\n\n", stop.Token);
                        await http.Response.Body.FlushAsync(stop.Token);
                        continue;
                    }
                    if (!signalled) break;           // channel completed
                    // Taking the single flag empties the channel, so the next bus event can set it
                    // again.
                    signals.Reader.TryRead(out _);

                    await Task.Delay(200, stop.Token); // settle a burst of events
                    // States are read fresh after the settle delay, so one read covers every event
                    // in the burst.
                    var cur = await tracker.StatesAsync(user, stop.Token);
                    var changed = JmapStateTracker.Diff(last, cur, types);
                    // The baseline advances even when nothing relevant changed, so the next diff
                    // starts from the latest states.
                    last = cur;
                    // A change outside the requested types gives an empty diff and sends nothing.
                    if (changed.Count == 0) continue;
                    await http.Response.WriteAsync("event: state\ndata: " + new JsonObject
                    {
                        ["@type"] = "StateChange",
                        ["changed"] = changed,
                    }.ToJsonString() + "\n\n", stop.Token);
                    await http.Response.Body.FlushAsync(stop.Token);
                    if (closeAfterState) break;  // RFC 8620 s7.3 closeafter=state
                }
            }
            catch (OperationCanceledException) { }
            finally { await stop.CancelAsync(); await pump; }
        });

        // ---------------------------------------------------------------
        // Web Push subscription (authenticated webmail session)
        // ---------------------------------------------------------------
        app.MapGet("/api/mail/push/vapid-public-key", async (WebPushService webPush, CancellationToken ct) =>
        {
            // This route performs no authentication check and returns whatever key EnsureKeyAsync
            // yields.
            var key = await webPush.EnsureKeyAsync(ct);
            return Results.Ok(new { publicKey = key });
        });

        app.MapPost("/api/mail/push/subscribe", async (WebPushSubscriptionDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService sessionAuth, WebPushService webPush, CancellationToken ct) =>
        {
            // Only the webmail session principal is used here; the second tuple element is
            // ignored.
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, sessionAuth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A blank endpoint is rejected before the store is touched.
            if (string.IsNullOrWhiteSpace(dto.Endpoint))
                return Results.BadRequest(new { error = "Push endpoint is required." });
            // The key is ensured before subscribing, as the key route above does.
            await webPush.EnsureKeyAsync(ct);
            // The caller's User-Agent header is passed along with the subscription.
            var (sub, err) = await webPush.SubscribeAsync(user.Id, dto, http.Request.Headers.UserAgent.ToString(), ct);
            // A null subscription returns the service's error text with status 400.
            if (sub is null) return Results.BadRequest(new { error = err });
            return Results.Ok(new { subscribed = true, createdAt = sub.CreatedAtUtc });
        });

        app.MapPost("/api/mail/push/unsubscribe", async (WebPushSubscriptionDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService sessionAuth, WebPushService webPush, CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, sessionAuth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A missing endpoint is passed as an empty string, and the service's removed value is
            // returned as it is.
            var removed = await webPush.UnsubscribeAsync(user.Id, dto.Endpoint ?? string.Empty, ct);
            return Results.Ok(new { removed });
        });

        app.MapPost("/api/mail/push/renew", async (WebPushRenewDto dto, HttpContext http, WebPushService webPush, CancellationToken ct) =>
        {
            // Called by the service worker's pushsubscriptionchange handler. The OLD
            // endpoint + auth secret authorise it, so no session credentials are
            // needed (the worker has none).
            if (dto.Subscription is null) return Results.BadRequest(new { error = "New subscription is required." });
            // Missing old endpoint or auth values are passed as empty strings, and RenewAsync
            // alone decides whether the renewal is allowed.
            var (ok, err) = await webPush.RenewAsync(dto.OldEndpoint ?? string.Empty, dto.OldAuth ?? string.Empty,
                dto.Subscription, http.Request.Headers.UserAgent.ToString(), ct);
            return ok ? Results.Ok(new { renewed = true }) : Results.BadRequest(new { error = err });
        });

        // Admin policy for browser-origin JMAP. Desktop/native clients and same-origin GUI
        // traffic are unaffected; this controls only cross-origin web applications.
        app.MapGet("/api/admin/jmap/cors", async (HttpContext http, WebAuthnAndStepUpService auth,
            IMailStore store, IConfiguration config, CancellationToken ct) =>
        {
            // The caller must hold the ServerAdmin role; any refusal result is returned unchanged.
            var (_, denied) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;
            // When the settings service is registered, its current snapshot is reported.
            var settings = http.RequestServices.GetService<JmapCorsSettingsService>();
            if (settings is not null)
            {
                var effective = settings.GetCurrent();
                return Results.Ok(new
                {
                    effective.Mode,
                    effective.AllowedOrigins,
                    effective.Configured,
                    effective.EffectiveFromConfig,
                    restartRequired = false,
                    validModes = JmapCorsSettingsService.ValidModes,
                    maxOrigins = 100,
                    effective.UpdatedAtUtc,
                    effective.UpdatedBy,
                });
            }
            // The fallback reads configuration. An unknown or missing mode becomes allowlist.
            // Origins are split on commas, semicolons and spaces, normalised, stripped of any that
            // normalise to null, and de-duplicated ignoring case, so the same origin listed twice
            // in different case counts once.
            var mode = JmapCorsSettingsService.NormalizeMode(config["Jmap:CorsMode"]) ?? "allowlist";
            var origins = (config["Jmap:CorsAllowedOrigins"] ?? string.Empty)
                .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(JmapCorsSettingsService.NormalizeOrigin)
                .Where(o => o is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)!
                .Cast<string>()
                .ToList();
            return Results.Ok(new
            {
                mode,
                allowedOrigins = origins,
                configured = false,
                effectiveFromConfig = origins.Count > 0 || !string.Equals(mode, "allowlist", StringComparison.Ordinal),
                restartRequired = false,
                validModes = JmapCorsSettingsService.ValidModes,
                maxOrigins = 100,
                updatedAtUtc = (DateTimeOffset?)null,
                updatedBy = (string?)null,
            });
        });

        // Updates the browser-origin JMAP CORS policy; the change applies immediately
        // and records the administrator who made it.
        app.MapPut("/api/admin/jmap/cors", async (JmapCorsSettingsUpdateDto dto, HttpContext http,
            WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct) =>
        {
            // The admin principal returned here is the name recorded as the author of the update.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;
            var settings = http.RequestServices.GetService<JmapCorsSettingsService>();
            // Without the settings service nothing can be stored, so 503 is returned.
            if (settings is null)
                return Results.Json(new { error = "JMAP CORS settings service is not registered." }, statusCode: 503);
            // The mode and origin list from the request are passed as they came, including nulls,
            // and UpdateAsync validates them.
            var (snapshot, error) = await settings.UpdateAsync(dto.Mode, dto.AllowedOrigins, admin.Name, ct);
            // A null snapshot means the update was refused; the error text is returned with 400.
            if (snapshot is null) return Results.BadRequest(new { error });
            return Results.Ok(new
            {
                snapshot.Mode,
                snapshot.AllowedOrigins,
                snapshot.Configured,
                snapshot.EffectiveFromConfig,
                restartRequired = false,
                validModes = JmapCorsSettingsService.ValidModes,
                maxOrigins = 100,
                snapshot.UpdatedAtUtc,
                snapshot.UpdatedBy,
            });
        });
    }

    // ----- JMAP request tracing (pure helpers) -----
    internal static string TraceMethods(JsonObject req)
    {
        // A missing, non-array or empty methodCalls property is traced as "(no calls)".
        if (req["methodCalls"] is not JsonArray calls || calls.Count == 0) return "(no calls)";
        // For example, with 10 calls the first 8 names are joined and " (+2)" is appended. A call
        // whose first element is not a string shows as "?".
        var names = calls.Take(8).Select(c => c is JsonArray a && a.Count > 0
            && a[0] is JsonValue v && v.TryGetValue<string>(out var n) ? n : "?");
        var more = calls.Count > 8 ? $" (+{calls.Count - 8})" : "";
        return string.Join(", ", names) + more;
    }

    internal static string TraceErrors(JsonObject resp)
    {
        // A response without a methodResponses array is traced as "ok".
        if (resp["methodResponses"] is not JsonArray rs) return "ok";
        // Only responses named "error" are counted, each by its type or the word "error". For
        // example, two unknownMethod errors give "2 error(s): unknownMethod", and at most 3
        // distinct types are listed.
        var errors = rs.OfType<JsonArray>()
            .Where(a => a.Count > 1 && a[0] is JsonValue v && v.TryGetValue<string>(out var n) && n == "error")
            .Select(a => a[1]?["type"]?.GetValue<string>() ?? "error")
            .ToList();
        return errors.Count == 0 ? "ok" : $"{errors.Count} error(s): {string.Join(", ", errors.Distinct().Take(3))}";
    }

    /// <summary>
    /// The status passed in overwrites any status in the exception's problem object, so the body
    /// and the HTTP status agree.
    /// </summary>
    internal static IResult LimitProblem(JmapRequestLimitException ex, int status = StatusCodes.Status400BadRequest)
    {
        var problem = ex.ToProblem();
        problem["status"] = status;
        return Results.Json(problem, contentType: "application/problem+json", statusCode: status);
    }

    /// <summary>
    /// A preflight gets the same CORS headers as a real request and an empty 204 response.
    /// </summary>
    private static IResult HandleCorsPreflight(HttpContext http)
    {
        ApplyJmapCorsHeaders(http);
        return Results.StatusCode(StatusCodes.Status204NoContent);
    }

    internal static void ApplyJmapCorsHeaders(HttpContext http)
    {
        // Requests without an Origin header get no CORS headers at all.
        var origin = http.Request.Headers.Origin.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(origin)) return;
        // Vary: Origin is added before the policy is resolved, so caches keep per-origin variants
        // even for refused origins.
        http.Response.Headers.Append("Vary", "Origin");
        var settings = http.RequestServices.GetService<JmapCorsSettingsService>();
        // A null result means the origin is not allowed, and no Access-Control headers are sent.
        var allowOrigin = settings is not null
            ? settings.ResolveAllowedOrigin(origin)
            : JmapCorsSettingsService.ResolveAllowedOriginFromConfig(
                http.RequestServices.GetRequiredService<IConfiguration>(), origin);
        if (allowOrigin is null) return;
        http.Response.Headers.AccessControlAllowOrigin = allowOrigin;
        http.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
        // Last-Event-ID and Cache-Control are allowed so browser event-stream clients can reach
        // /jmap/events.
        http.Response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type, Accept, Cache-Control, Last-Event-ID";
        http.Response.Headers.AccessControlExposeHeaders = "Retry-After, Content-Type";
        http.Response.Headers.AccessControlMaxAge = "86400";
    }

    /// <summary>
    /// Only the scheme and authority are compared, ignoring case. An Origin that is not an absolute
    /// URI, such as the literal "null", counts as cross-origin.
    /// </summary>
    internal static bool IsCrossOriginRequest(HttpContext http)
    {
        var origin = http.Request.Headers.Origin.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(origin)) return false;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri)) return true;
        var current = $"{http.Request.Scheme}://{http.Request.Host}";
        return !string.Equals(originUri.Scheme + "://" + originUri.Authority, current, StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteJmapAuthChallenge(HttpContext http)
    {
        // Basic is set first; if AppendChallenges adds nothing, a Bearer challenge is appended, so
        // the response always offers at least two schemes.
        http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex JMAP\"";
        Auth.ModernHttpAuth.AppendChallenges(http);
        if (http.Response.Headers.WWWAuthenticate.Count == 1)
            http.Response.Headers.Append("WWW-Authenticate", "Bearer realm=\"evribex JMAP\"");
    }

    /// <summary>
    /// The caller is tried in order: Negotiate or OAuth bearer, then a webmail session, then Basic
    /// credentials. Null means not authenticated.
    /// </summary>
    internal static async Task<Principal?> AuthenticateJmapUserAsync(HttpContext http, WebAuthnAndStepUpService sessionAuth,
        Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, IMailStore store, CancellationToken ct,
        Evribex.Core.Diagnostics.IExceptionRecorder? exceptionRecorder = null)
    {
        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        // Negotiate and OAuth bearer headers are handled only by ModernHttpAuth; its result, even
        // null, is returned with no fallback.
        if (authHeader is not null
            && (authHeader.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase)
                || Auth.ModernHttpAuth.IsOAuthBearer(http, authHeader)))
            return await Auth.ModernHttpAuth.TryAuthenticateAsync(http, "jmap", ct);
        var explicitCredential = !string.IsNullOrWhiteSpace(authHeader);
        // With no Authorization header, a cross-origin request is refused here, so a session is
        // accepted only from same-origin requests or requests without an Origin.
        if (!explicitCredential && IsCrossOriginRequest(http)) return null;

        // A valid session wins even when a Basic header is also present.
        var (session, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, sessionAuth, store, ct);
        if (session is not null) return session;
        if (authHeader?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) is true)
        {
            // When this helper returns true, authentication ends with no principal before the
            // credentials are decoded.
            if (Auth.HttpAuthHelper.TryGetBasicAuthAttempt(http, authHeader, out _)) return null;
            try
            {
                // Invalid base64 throws here and is handled by the catch below, which returns
                // null.
                var decoded = Convert.FromBase64String(authHeader["Basic ".Length..].Trim());
                var creds = Encoding.UTF8.GetString(decoded);
                var sep = creds.IndexOf(':');
                // sep > 0 requires a non-empty user name. The split is at the first colon, so
                // "ann:a:b" gives user ann and password "a:b".
                if (sep > 0)
                {
                    var userName = Auth.HttpAuthHelper.NormalizeBasicUser(creds[..sep]);
                    var pass = creds[(sep + 1)..];
                    var res = await protoAuth.AuthenticateCredentialsWithClientAsync(
                        userName, pass, "JMAP",
                        http.Connection.RemoteIpAddress, http.Request.Headers.UserAgent.ToString(), ct);
                    // Failed credentials fall through to the final null.
                    if (res.Succeeded) return res.Principal!;
                }
            }
            catch (Exception ex)
            {
                // The recorder is optional, so some callers leave decoding failures unrecorded.
                exceptionRecorder?.Record(ex, "JMAP", "BasicAuthDecode",
                    Evribex.Core.Diagnostics.ExceptionSeverity.Info,
                    remoteIp: http.Connection.RemoteIpAddress?.ToString());
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Both fields may be null and are passed to UpdateAsync unchanged.
    /// </summary>
    public sealed record JmapCorsSettingsUpdateDto(string? Mode, IReadOnlyList<string>? AllowedOrigins);
}
