/*
 * Accepts email send requests shaped like those of several hosted email APIs and turns each into a
 * TransactionalSendRequestDto for TransactionalSendEndpoints.ExecuteSingleUnitAsync, then reshapes
 * the outcome into the error and success bodies that each API uses. Every handler first calls
 * AuthorizeCompatAsync, which finds an API key in one of several header forms, checks its scopes,
 * works out the acting owner and returns a CompatCaller. Request bodies are read as JsonElement
 * and taken apart with the case-insensitive helpers at the end of the class. Batch handlers send
 * items one at a time in array order, and the whole route table is registered at most once per
 * route builder.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

/// <summary>Parity layer for officially supported ESPs: Resend, SendGrid, Postmark, and Mailgun.</summary>
public static partial class EspCompatEndpoints
{
    /// <summary>Maps official HTTP paths for Resend, SendGrid, Postmark, and Mailgun (plus /api/v1/compat/* aliases).</summary>
    public static void MapEspCompatEndpoints(this IEndpointRouteBuilder app)
    {
        // TryAdd returns false when this builder already has an entry, so a second call on the
        // same builder maps nothing and adds no duplicate routes.
        if (!s_mapped.TryAdd(app, new())) return;

        // Each handler is mapped twice, once at the path of the emulated API and once under
        // /api/v1/compat/<provider>/, so clients can use either base URL.
        app.MapPost("/emails", HandleResendSendAsync);
        app.MapPost("/api/v1/compat/resend/emails", HandleResendSendAsync);
        app.MapPost("/emails/batch", HandleResendBatchAsync);
        app.MapPost("/api/v1/compat/resend/emails/batch", HandleResendBatchAsync);
        // The guid route constraint keeps non-GUID ids from matching this route, so they never
        // reach the handler.
        app.MapGet("/emails/{id:guid}", HandleResendGetEmailAsync);
        app.MapGet("/api/v1/compat/resend/emails/{id:guid}", HandleResendGetEmailAsync);

        app.MapPost("/v3/mail/send", HandleSendGridSendAsync);
        app.MapPost("/api/v1/compat/sendgrid/v3/mail/send", HandleSendGridSendAsync);

        // Plain and template Postmark sends share one handler; the lambda fixes withTemplate,
        // whose only effect is to make TemplateId or TemplateAlias required.
        app.MapPost("/email", (HttpContext http, CancellationToken ct) => HandlePostmarkSendAsync(http, false, ct));
        app.MapPost("/api/v1/compat/postmark/email", (HttpContext http, CancellationToken ct) => HandlePostmarkSendAsync(http, false, ct));
        app.MapPost("/email/withTemplate", (HttpContext http, CancellationToken ct) => HandlePostmarkSendAsync(http, true, ct));
        app.MapPost("/api/v1/compat/postmark/email/withTemplate", (HttpContext http, CancellationToken ct) => HandlePostmarkSendAsync(http, true, ct));
        app.MapPost("/email/batch", HandlePostmarkBatchAsync);
        app.MapPost("/api/v1/compat/postmark/email/batch", HandlePostmarkBatchAsync);

        // The {domain} path segment becomes a route value for HandleMailgunSendAsync.
        app.MapPost("/v3/{domain}/messages", HandleMailgunSendAsync);
        app.MapPost("/api/v1/compat/mailgun/v3/{domain}/messages", HandleMailgunSendAsync);
    }

    /// <summary>
    /// Result of a successful AuthorizeCompatAsync: the authenticated API-key principal, the user
    /// the send is attributed to (null when the key is not pinned to a user and acts for no one),
    /// the key id used for sending (always Key.Id), and the scopes that were checked.
    /// </summary>
    private sealed record CompatCaller(
        Principal Key,
        Guid? OwnerId,
        Guid SendKeyId,
        IReadOnlyList<string> GrantedScopes);

    // ───────────────────────── Resend (Emails send) ─────────────────────────

    private static async Task<(CompatCaller? Caller, int Status, string ErrorCode, string Message)> AuthorizeCompatAsync(
        HttpContext http,
        bool allowDeliveryReadScope,
        CancellationToken ct)
    {
        // Looks for the caller in a fixed order: X-Postmark-Server-Token, then X-Api-Key, then the
        // Authorization header with Bearer or Basic. On failure it returns a null caller plus an
        // HTTP status, a code and a message, which each handler wraps in its own error shape. On
        // success the status is 200 and the code and message are empty. allowDeliveryReadScope
        // lets delivery.read stand in for mail.send; only the read endpoint passes true.
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        var authenticator = http.RequestServices.GetRequiredService<ProtocolAuthenticator>();
        // GetService rather than GetRequiredService: without ApiKeyScopeService, nxat_ tokens are
        // not recognised, scopes fall back to ApiScopes.LegacyScopes and no owner is resolved.
        var apiScopes = http.RequestServices.GetService<ApiKeyScopeService>();
        var remoteIp = http.Connection.RemoteIpAddress;
        Principal? key = null;
        IReadOnlyList<string>? grantedScopes = null;

        string? rawKey = null;
        // The Postmark header wins when both key headers are present. A whitespace-only value
        // counts as absent, so the next source is tried.
        if (http.Request.Headers.TryGetValue("X-Postmark-Server-Token", out var postmarkToken) && !string.IsNullOrWhiteSpace(postmarkToken))
            rawKey = postmarkToken.ToString().Trim();
        else if (http.Request.Headers.TryGetValue("X-Api-Key", out var apiKeyHeader) && !string.IsNullOrWhiteSpace(apiKeyHeader))
            rawKey = apiKeyHeader.ToString().Trim();

        // A key taken from either header is authenticated directly, and the Authorization header
        // is then not read at all.
        if (!string.IsNullOrWhiteSpace(rawKey))
        {
            var authResult = await authenticator.AuthenticateApiKeyAsync(rawKey, remoteIp, ct).ConfigureAwait(false);
            // Authenticating is not enough: the principal must be an API key that is active and
            // not soft-deleted, so any other principal type still gets 401.
            if (!authResult.Succeeded || authResult.Principal is not { Type: PrincipalType.ApiKey } candidate
                || !candidate.IsActive || candidate.DeletedAtUtc is not null)
            {
                return (null, 401, "INVALID_API_KEY", authResult.FailureReason ?? "Invalid API key.");
            }

            key = candidate;
        }
        else
        {
            // Only the first Authorization value is read. A header with any scheme other than
            // Bearer or Basic leaves key null and ends in the UNAUTHORIZED result below.
            var auth = http.Request.Headers.Authorization.FirstOrDefault();
            if (auth is { Length: > 0 })
            {
                if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // Slicing by the scheme's length keeps the token's own case, even though the
                    // scheme itself was matched case-insensitively.
                    var raw = auth["Bearer ".Length..].Trim();

                    // OAuth2 access token (nxat_…) → the granting API key, which then authenticates as
                    // usual (still requiring an app password, CIDR and the send scope). One auth path.
                    if (apiScopes is not null && raw.StartsWith("nxat_", StringComparison.Ordinal))
                    {
                        // A null result covers both unknown and expired tokens; each gets 401
                        // INVALID_TOKEN.
                        var oauth = await apiScopes.ReadAccessTokenAsync(raw, ct).ConfigureAwait(false);
                        if (oauth is null)
                            return (null, 401, "INVALID_TOKEN", "Access token is invalid or expired.");
                        // The token only names the key that granted it. Reloading the key here
                        // means a deactivated or deleted key stops its tokens at once.
                        var tokKey = await store.GetPrincipalByIdAsync(oauth.Value.KeyId, ct).ConfigureAwait(false);
                        if (tokKey is not { Type: PrincipalType.ApiKey } || !tokKey.IsActive || tokKey.DeletedAtUtc is not null)
                            return (null, 401, "INVALID_TOKEN", "API key was revoked.");

                        var appPasswords = await store.ListAppPasswordsAsync(tokKey.Id, ct).ConfigureAwait(false);
                        // An app password with a null expiry never expires. The key is refused
                        // when it has no app passwords, or when every one expires at or before
                        // now; one expired password plus one with no expiry passes.
                        if (appPasswords.Count == 0 || appPasswords.All(p => p.ExpiresAtUtc is { } e && e <= DateTimeOffset.UtcNow))
                            return (null, 401, "INVALID_TOKEN", "API key has expired.");
                        // At least one unexpired app password must allow the client IP. Its CIDR list is
                        // judged by CidrAllows.
                        if (!appPasswords.Any(p => !(p.ExpiresAtUtc is { } pe && pe <= DateTimeOffset.UtcNow) && ApiKeyScopeService.CidrAllows(remoteIp, p.AllowedCidrs)))
                            return (null, 401, "IP_NOT_ALLOWED", "Client IP not permitted for this API key.");

                        // Scopes come from the token rather than from the key, and setting them
                        // here stops the ??= below from replacing them.
                        key = tokKey;
                        grantedScopes = oauth.Value.Scopes;
                    }
                    else
                    {
                        // Any other bearer value is taken as a raw API key and follows the same
                        // authenticator path as the key headers.
                        var authResult = await authenticator.AuthenticateApiKeyAsync(raw, remoteIp, ct).ConfigureAwait(false);
                        if (!authResult.Succeeded || authResult.Principal is not { Type: PrincipalType.ApiKey } candidate
                            || !candidate.IsActive || candidate.DeletedAtUtc is not null)
                        {
                            return (null, 401, "INVALID_API_KEY", authResult.FailureReason ?? "Invalid API key.");
                        }

                        key = candidate;
                    }
                }
                else if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    var b64 = auth["Basic ".Length..].Trim();
                    string decoded;
                    try
                    {
                        // Invalid Base64 throws FormatException and is answered with 401. Bytes
                        // that are not valid UTF-8 do not throw; they decode with replacement
                        // characters.
                        decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                    }
                    catch (FormatException)
                    {
                        return (null, 401, "MALFORMED_BASIC_AUTH", "Invalid Base64 Basic Authorization header.");
                    }

                    // Splits at the first colon only, so a password that contains colons stays
                    // whole. With no colon, the whole text is the user and the password is empty.
                    var colon = decoded.IndexOf(':');
                    var user = colon >= 0 ? decoded[..colon].Trim() : decoded.Trim();
                    var pass = colon >= 0 ? decoded[(colon + 1)..].Trim() : string.Empty;

                    ProtocolAuthResult authResult;
                    // Three shapes are accepted. 'anything:smk_…' authenticates the password as a
                    // key. 'smk_…' alone, or with an empty password, authenticates the user part
                    // as a key. 'user:secret' goes through credential login for the 'api' service.
                    // An empty user with a password that is not a key, or a user with an empty
                    // non-key password, ends in EMPTY_CREDENTIALS.
                    if (pass.StartsWith("smk_", StringComparison.Ordinal))
                    {
                        authResult = await authenticator.AuthenticateApiKeyAsync(pass, remoteIp, ct).ConfigureAwait(false);
                    }
                    else if (user.StartsWith("smk_", StringComparison.Ordinal) && pass.Length == 0)
                    {
                        authResult = await authenticator.AuthenticateApiKeyAsync(user, remoteIp, ct).ConfigureAwait(false);
                    }
                    else if (user.Length > 0 && pass.Length > 0)
                    {
                        authResult = await authenticator.AuthenticateCredentialsAsync(user, pass, "api", remoteIp, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        return (null, 401, "EMPTY_CREDENTIALS", "Missing API key in Basic Authorization header.");
                    }

                    // Credential login must still yield an ApiKey principal; any other account
                    // that logs in is rejected here.
                    if (!authResult.Succeeded || authResult.Principal is not { Type: PrincipalType.ApiKey } candidate
                        || !candidate.IsActive || candidate.DeletedAtUtc is not null)
                    {
                        return (null, 401, "INVALID_API_KEY", authResult.FailureReason ?? "Invalid API key.");
                    }

                    key = candidate;
                }
            }
        }

        // Reached with no key when no header carried credentials, or when Authorization used a
        // scheme other than Bearer or Basic.
        if (key is null)
        {
            return (null, 401, "UNAUTHORIZED",
                "Missing API key (Bearer smk_..., X-Api-Key, X-Postmark-Server-Token, or Basic api:smk_...).");
        }

        // Scopes are taken in this order: the OAuth token's scopes, then the key's configured
        // scopes, then LegacyScopes when the scope service is absent or ScopesOf returns null.
        grantedScopes ??= apiScopes?.ScopesOf(key.Id) ?? ApiScopes.LegacyScopes;
        var authorized = ApiScopes.Grants(grantedScopes, "mail.send")
            || (allowDeliveryReadScope && ApiScopes.Grants(grantedScopes, "delivery.read"));
        if (!authorized)
        {
            // On the read endpoint either scope is enough, and the message names whichever
            // requirement applied.
            var required = allowDeliveryReadScope ? "delivery.read or mail.send" : "mail.send";
            return (null, 403, "INSUFFICIENT_SCOPE", $"This API key lacks the required scope ({required}).");
        }

        // A key pinned to a user (not tenant mode, with a UserId) always sends as that user, and
        // X-Evribex-Act-As is never read for it. A tenant-mode key acts as the user named in that
        // header, or as no user when the header is blank. Any other key leaves the owner null.
        Guid? ownerId = null;
        var scopeEntry = apiScopes?.Get(key.Id);
        if (scopeEntry is { IsTenantMode: false, UserId: { } pinnedUser })
            ownerId = pinnedUser;
        else if (scopeEntry is { IsTenantMode: true })
        {
            // The header value is trimmed and lower-cased before it is passed to the tenant
            // lookup.
            var actAsRaw = http.Request.Headers["X-Evribex-Act-As"].ToString().Trim().ToLowerInvariant();
            if (actAsRaw is { Length: > 0 })
            {
                var (target, deny) = await PublicApiV1Auth.ResolveTenantActAsAsync(store, scopeEntry, key, actAsRaw, ct).ConfigureAwait(false);
                if (deny is not null || target is null)
                {
                    // The deny result keeps its own status when it has one; otherwise the status
                    // is 403. Only 404 is reported as USER_NOT_FOUND, and every other status as
                    // ACT_AS_PRIVILEGED. A null target with no deny result also ends here, with
                    // 403.
                    var status = deny is IStatusCodeHttpResult { StatusCode: { } denyStatus } ? denyStatus : 403;
                    var code = status == 404 ? "USER_NOT_FOUND" : "ACT_AS_PRIVILEGED";
                    var message = status == 404 ? "No such user in the tenant of this key." : "This key may not act for the requested user.";
                    return (null, status, code, message);
                }

                ownerId = target.Id;
            }
        }

        // SendKeyId is always the authenticated key's id, even when the send is attributed to a
        // different owner.
        return (new CompatCaller(key, ownerId, key.Id, grantedScopes), 200, string.Empty, string.Empty);
    }

    /// <summary>
    /// Handles a single Resend-style send: authorize, parse one JSON object, build a scoped
    /// idempotency key, run one send unit and return {id}. Every error, auth failures included,
    /// uses the ResendError body.
    /// </summary>
    private static async Task<IResult> HandleResendSendAsync(HttpContext http, CancellationToken ct)
    {
        var (caller, status, errorCode, message) = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (caller is null) return ResendError(status, errorCode, message);

        JsonElement body;
        try
        {
            // Malformed JSON throws JsonException and becomes 400 invalid_json; other read
            // failures are not caught here.
            body = await http.Request.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return ResendError(400, "invalid_json", "Request body is not valid JSON.");
        }

        if (body.ValueKind != JsonValueKind.Object)
            return ResendError(400, "validation_error", "Expected a JSON object.");

        // The batch id is null for single sends, so the DTO carries no batch.
        var (dto, parseError) = ParseResendEmailObject(body, null);
        if (dto is null)
            return ResendError(400, "validation_error", parseError ?? "Invalid Resend email payload.");

        // The Idempotency-Key header takes priority over dto.IdempotencyKey.
        var idempotencyKey = http.Request.Headers.TryGetValue("Idempotency-Key", out var idemHeader) && !string.IsNullOrWhiteSpace(idemHeader)
            ? idemHeader.ToString().Trim()
            : dto.IdempotencyKey;

        // The client key is prefixed with the API key id and the acting owner, so the same client
        // key sent by different keys or for different act-as users never collides. For example,
        // header 'abc' with no owner gives 'resend:<key id, N format>:-:abc'.
        var scopedIdempotency = string.IsNullOrWhiteSpace(idempotencyKey)
            ? null
            : $"resend:{caller.Key.Id:N}:{caller.OwnerId?.ToString("N") ?? "-"}:{idempotencyKey}";

        var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
            http.RequestServices,
            caller.Key,
            caller.OwnerId,
            caller.SendKeyId,
            dto,
            scopedIdempotency,
            ct).ConfigureAwait(false);

        // Retry-After is set whenever the outcome carries it, on success and on failure.
        if (outcome.RetryAfterSeconds is { } retry)
            http.Response.Headers["Retry-After"] = retry.ToString(CultureInfo.InvariantCulture);

        if (!outcome.Succeeded)
        {
            // Error codes are lower-cased to match the other names in this body shape; a null code
            // becomes send_failed.
            return ResendError(
                outcome.HttpStatus,
                (outcome.ErrorCode ?? "send_failed").ToLowerInvariant(),
                outcome.ErrorMessage ?? "Send failed.");
        }

        // When Delivery is null the reported id falls back to Guid.Empty.
        var sendId = outcome.Delivery?.SendId ?? Guid.Empty;
        return Results.Ok(new { id = sendId.ToString() });
    }

    /// <summary>
    /// Handles a Resend-style batch: the body must be a JSON array of 1 to 500 email objects, and
    /// all of them share one new batch id. Every item is parsed before any is sent, so one
    /// malformed item rejects the whole batch and nothing is sent.
    /// </summary>
    private static async Task<IResult> HandleResendBatchAsync(HttpContext http, CancellationToken ct)
    {
        var (caller, status, errorCode, message) = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (caller is null) return ResendError(status, errorCode, message);

        JsonElement body;
        try
        {
            body = await http.Request.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return ResendError(400, "invalid_json", "Request body is not valid JSON.");
        }

        if (body.ValueKind != JsonValueKind.Array)
            return ResendError(400, "validation_error", "Expected a JSON array of email objects.");

        // The array is materialised so its length can be checked before any item is parsed.
        var items = body.EnumerateArray().ToArray();
        if (items.Length == 0)
            return ResendError(400, "validation_error", "Batch array must not be empty.");
        if (items.Length > 500)
            return ResendError(400, "validation_error", "At most 500 emails per batch are supported.");

        // One batch id per request, handed to every item through ParseResendEmailObject.
        var batchId = Evribex.Server.Services.DeliveryInsightService.NewBatchId();
        // There is no fallback to a key in the body here: without the header, batch items have no
        // idempotency key.
        var rawIdem = http.Request.Headers.TryGetValue("Idempotency-Key", out var idemHeader) && !string.IsNullOrWhiteSpace(idemHeader)
            ? idemHeader.ToString().Trim()
            : null;

        var parsedDtos = new List<TransactionalSendRequestDto>(items.Length);
        for (var i = 0; i < items.Length; i++)
        {
            if (items[i].ValueKind != JsonValueKind.Object)
                return ResendError(400, "validation_error", $"Item at index {i} is not a JSON object.");

            // Parse errors are prefixed with the item's index, e.g. 'Item[3]: Invalid scheduled_at
            // timestamp …'.
            var (dto, parseError) = ParseResendEmailObject(items[i], batchId);
            if (dto is null)
                return ResendError(400, "validation_error", $"Item[{i}]: {parseError}");
            parsedDtos.Add(dto);
        }

        var data = new List<object>(parsedDtos.Count);
        // Sends run one after another. The first failing item stops the loop and its error is
        // returned, while the items before it have already been submitted and their ids are not
        // reported.
        for (var i = 0; i < parsedDtos.Count; i++)
        {
            // The item index is appended, so a retried batch under the same header key replays
            // item by item. Like the single-send key, this key includes the acting OwnerId.
            var scopedIdempotency = rawIdem is null
                ? null
                : $"resend-batch:{caller.Key.Id:N}:{caller.OwnerId?.ToString("N") ?? "-"}:{rawIdem}:{i}";

            var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
                http.RequestServices,
                caller.Key,
                caller.OwnerId,
                caller.SendKeyId,
                parsedDtos[i],
                scopedIdempotency,
                ct).ConfigureAwait(false);

            if (!outcome.Succeeded)
            {
                // Unlike the single send, Retry-After is set here only on failure.
                if (outcome.RetryAfterSeconds is { } retry2)
                    http.Response.Headers["Retry-After"] = retry2.ToString(CultureInfo.InvariantCulture);

                return ResendError(outcome.HttpStatus, (outcome.ErrorCode ?? "send_failed").ToLowerInvariant(), $"Item[{i}]: {outcome.ErrorMessage}");
            }

            var sendId = outcome.Delivery?.SendId ?? Guid.Empty;
            data.Add(new { id = sendId.ToString() });
        }

        // Response ids follow the order of the request array.
        return Results.Ok(new { data });
    }

    /// <summary>
    /// Looks up one send by id for a Resend-style GET. The caller needs mail.send or delivery.read,
    /// and only sends that pass the DeliveryAccessFilter are found; any other send gives the same
    /// 404 as an unknown id.
    /// </summary>
    private static async Task<IResult> HandleResendGetEmailAsync(
        Guid id,
        HttpContext http,
        DeliveryInsightService insight,
        CancellationToken ct)
    {
        var (caller, status, errorCode, message) = await AuthorizeCompatAsync(http, true, ct).ConfigureAwait(false);
        if (caller is null) return ResendError(status, errorCode, message);

        var reader = http.RequestServices.GetService<ApiKeyScopeService>();
        var readScope = reader?.Get(caller.Key.Id);
        // A key pinned to a user filters by that user and passes no key id. Any other key filters
        // by the acting owner and also passes its own key id.
        var filter = readScope is { IsTenantMode: false, UserId: { } pinned }
            ? new DeliveryAccessFilter(caller.Key.TenantId, pinned, null)
            : new DeliveryAccessFilter(caller.Key.TenantId, caller.OwnerId, caller.Key.Id);
        var send = await insight.Store.GetSendAsync(id, filter, ct).ConfigureAwait(false);
        if (send is null)
            return ResendError(404, "not_found", "Email not found.");

        // At most 5000 recipients are loaded, and their addresses form the to list.
        var recipients = await insight.Store.ListRecipientsBySendAsync(id, 5000, ct).ConfigureAwait(false);
        // Events are fetched from five minutes before the send was created, up to 50 of them, and
        // are used only to pick last_event.
        var events = await insight.Store.ListEventsAsync(
            filter,
            afterSeq: 0,
            since: send.CreatedAtUtc.AddMinutes(-5),
            until: null,
            batchId: null,
            tag: null,
            sendId: id,
            limit: 50,
            ct).ConfigureAwait(false);

        var lastEvent = ResolveResendLastEvent(recipients, events);

        // Only id, the recipients, the sender, the creation time and last_event come from stored
        // data; subject, html and text are always null, and cc, bcc and scheduled_at are always
        // empty arrays.
        return Results.Ok(new
        {
            @object = "email",
            id = send.SendId.ToString(),
            to = recipients.Select(r => r.Address).ToArray(),
            from = send.Sender,
            created_at = send.CreatedAtUtc,
            subject = (string?)null,
            html = (string?)null,
            text = (string?)null,
            cc = Array.Empty<string>(),
            bcc = Array.Empty<string>(),
            scheduled_at = Array.Empty<string>(),
            last_event = lastEvent,
        });
    }

    /// <summary>
    /// Engagement events outrank delivery state: complained beats clicked, which beats opened,
    /// whatever order the events arrived in. Without any of those, the first recipient's State is
    /// taken for the whole send and mapped to Resend names; for example 'deferred' becomes
    /// delivery_delayed, 'expired' becomes bounced, and any unknown state becomes queued.
    /// </summary>
    private static string ResolveResendLastEvent(
        IReadOnlyList<DeliveryRecipientRecord> recipients,
        IReadOnlyList<DeliveryEventRecord> events)
    {
        if (events.Any(e => e.Type == "delivery.complained"))
            return "complained";
        if (events.Any(e => e.Type == "delivery.clicked"))
            return "clicked";
        if (events.Any(e => e.Type == "delivery.opened"))
            return "opened";

        // A send that has no recipients yet is reported as queued.
        if (recipients.Count == 0)
            return "queued";

        var aggregateState = recipients[0].State;
        return aggregateState switch
        {
            "delivered" => "delivered",
            "bounced" or "expired" => "bounced",
            "suppressed" => "suppressed",
            "cancelled" => "canceled",
            "deferred" => "delivery_delayed",
            "scheduled" => "scheduled",
            _ => "queued",
        };
    }

    // ───────────────────────── Resend parsers ─────────────────────────

    private static (TransactionalSendRequestDto? Dto, string Error) ParseResendEmailObject(
        JsonElement obj,
        string? defaultBatchId)
    {
        // Maps one Resend email object to a TransactionalSendRequestDto, matching property names
        // case-insensitively. Only an unparsable scheduled_at fails the parse; a missing from or
        // to still yields a DTO, and an absent to becomes an empty list.
        var from = GetStringCI(obj, "from");
        var to = ReadStringOrArrayCI(obj, "to");
        var cc = ReadStringOrArrayCI(obj, "cc");
        var bcc = ReadStringOrArrayCI(obj, "bcc");
        // reply_to is preferred; replyTo is read only when reply_to is absent or is neither a
        // string nor an array.
        var replyTo = ReadStringOrArrayCI(obj, "reply_to") ?? ReadStringOrArrayCI(obj, "replyTo");
        var subject = GetStringCI(obj, "subject") ?? string.Empty;
        var html = GetStringCI(obj, "html");
        var text = GetStringCI(obj, "text");
        var headers = ReadStringDictionaryCI(obj, "headers");
        List<SendAttachmentDto>? attachments = null;
        // Attachment entries that are not objects are skipped without error.
        if (TryGetPropertyCI(obj, "attachments", out var attEl) && attEl.ValueKind == JsonValueKind.Array)
        {
            attachments = new List<SendAttachmentDto>();
            foreach (var a in attEl.EnumerateArray())
            {
                if (a.ValueKind != JsonValueKind.Object) continue;

                var filename = GetStringCI(a, "filename") ?? GetStringCI(a, "name");
                // The content type defaults to application/octet-stream when neither spelling is
                // present.
                var contentType = GetStringCI(a, "content_type") ?? GetStringCI(a, "contentType") ?? "application/octet-stream";
                string? base64;

                // content may be a Base64 string, which is passed on as given, or an array of
                // numbers, which is re-encoded as Base64. Any other kind leaves the content null.
                if (TryGetPropertyCI(a, "content", out var contentEl))
                {
                    if (contentEl.ValueKind == JsonValueKind.String)
                    {
                        base64 = contentEl.GetString();
                    }
                    else if (contentEl.ValueKind == JsonValueKind.Array)
                    {
                        // Handle byte-array content in JSON
                        var bytes = new List<byte>();
                        foreach (var item in contentEl.EnumerateArray())
                        {
                            // Elements that are not numbers from 0 to 255 are dropped, e.g. [72,
                            // 300, 105] keeps 72 and 105.
                            if (item.TryGetByte(out var b)) bytes.Add(b);
                        }
                        base64 = Convert.ToBase64String(bytes.ToArray());
                    }
                    else
                    {
                        base64 = null;
                    }
                }
                else
                {
                    base64 = null;
                }

                attachments.Add(new SendAttachmentDto(filename, contentType, base64, null));
            }
        }

        List<string>? tags = null;
        Dictionary<string, string>? tagsDictionary = null;
        // Tags feed two outputs: up to 10 sanitized labels, and a name-to-value dictionary that
        // has no count limit.
        if (TryGetPropertyCI(obj, "tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
        {
            tags = new List<string>();
            tagsDictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var tagEl in tagsEl.EnumerateArray())
            {
                if (tagEl.ValueKind == JsonValueKind.Object)
                {
                    var name = GetStringCI(tagEl, "name");
                    var value = GetStringCI(tagEl, "value");
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // Example: {name:'env', value:'prod'} gives the label candidate 'env:prod'
                        // and the dictionary entry env → prod; with an empty value it gives just
                        // 'env' and env → ''.
                        var raw = string.IsNullOrWhiteSpace(value) ? name! : $"{name}:{value}";
                        var sanitized = SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(raw);
                        // Once 10 labels exist, further labels are dropped, but the dictionary
                        // still records each pair.
                        if (sanitized.Length > 0 && tags.Count < 10)
                            tags.Add(sanitized);

                        // The dictionary key is the trimmed name, and a repeated name overwrites
                        // the earlier value.
                        tagsDictionary[name.Trim()] = value ?? string.Empty;
                    }
                }
                else if (tagEl.ValueKind == JsonValueKind.String)
                {
                    // Bare string tags become labels only and add nothing to the dictionary.
                    var s = SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(tagEl.GetString() ?? string.Empty);
                    if (s.Length > 0 && tags.Count < 10) tags.Add(s);
                }
            }
        }

        DateTimeOffset? scheduledUtc = null;
        var scheduledRaw = GetStringCI(obj, "scheduled_at") ?? GetStringCI(obj, "scheduledAt");
        // A blank schedule leaves scheduledUtc null. A non-blank value that
        // TryParseFlexibleSchedule rejects fails the whole item.
        if (!string.IsNullOrWhiteSpace(scheduledRaw) && !TryParseFlexibleSchedule(scheduledRaw, out scheduledUtc))
            return (null, $"Invalid scheduled_at timestamp '{scheduledRaw}'.");

        // The DTO is built positionally, so the argument order must match the record's parameter
        // list exactly, as in the SendGrid and Postmark builders.
        var dto = new TransactionalSendRequestDto(
            from,
            to ?? new List<string>(),
            cc,
            bcc,
            subject,
            html,
            text,
            attachments,
            null, null, null, null, null, null, null,
            headers,
            defaultBatchId,
            tags,
            tagsDictionary,
            null,
            replyTo,
            null, null, null, null,
            scheduledUtc,
            null, null, null, null, null, null, null, null, null, null);

        return (dto, null!);
    }

    /// <summary>
    /// Builds the Resend-style error body {statusCode, name, message}, with the HTTP status equal
    /// to statusCode.
    /// </summary>
    private static IResult ResendError(int statusCode, string name, string message)
    {
        return Results.Json(new
        {
            statusCode,
            name,
            message,
        }, statusCode: statusCode);
    }

    // ───────────────────────── SendGrid (Mail Send) ─────────────────────────

    private static async Task<IResult> HandleSendGridSendAsync(HttpContext http, CancellationToken ct)
    {
        // Handles a SendGrid-style v3 send. Top-level fields act as shared defaults, and each
        // personalization becomes its own send unit under one batch id. Body-level validation
        // fails before anything is sent, but a personalization that is not an object is only found
        // when the loop reaches it. Success returns 202 with no body.
        var auth = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (auth.Caller is null)
            return SendGridError(auth.Status, auth.Message, auth.ErrorCode);
        var caller = auth.Caller;

        JsonElement body;
        try
        {
            body = await http.Request.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return SendGridError(400, "Request body is not valid JSON.", "INVALID_JSON");
        }

        if (body.ValueKind != JsonValueKind.Object)
            return SendGridError(400, "Expected a JSON object.", "INVALID_PAYLOAD");

        var globalFrom = ReadSendGridEmailObject(body, "from");
        // globalName holds the from email address; globalDisplay holds its display name.
        var globalName = globalFrom.Email;
        var globalDisplay = globalFrom.DisplayName;

        var replyTo = new List<string>();
        var rt = ReadSendGridEmailObject(body, "reply_to");
        // reply_to and every reply_to_list entry with a non-blank address are combined into one
        // list; entries with no address are dropped.
        if (!string.IsNullOrEmpty(rt.Email))
            replyTo.Add(FormatEmailWithName(rt.Email, rt.DisplayName));
        if (TryGetPropertyCI(body, "reply_to_list", out var rtList) && rtList.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in rtList.EnumerateArray())
            {
                var (addr, name) = ParseSendGridAddressElement(el);
                if (!string.IsNullOrWhiteSpace(addr))
                    replyTo.Add(FormatEmailWithName(addr, name));
            }
        }

        var globalSubject = GetStringCI(body, "subject") ?? string.Empty;

        // Gather global content blocks (text/plain and text/html)
        string? globalText = null;
        string? globalHtml = null;
        if (TryGetPropertyCI(body, "content", out var contentArr) && contentArr.ValueKind == JsonValueKind.Array)
        {
            // Only the first text/plain block and the first text/html block are kept. The short
            // forms 'plain' and 'html' are accepted too, and other types are ignored.
            foreach (var block in contentArr.EnumerateArray())
            {
                if (block.ValueKind != JsonValueKind.Object) continue;
                var type = (GetStringCI(block, "type") ?? string.Empty).Trim().ToLowerInvariant();
                var value = GetStringCI(block, "value");
                if (type == "text/plain" || type == "plain")
                {
                    globalText ??= value;
                }
                else if (type == "text/html" || type == "html")
                {
                    globalHtml ??= value;
                }
            }
        }

        Guid? globalTemplateIdGuid = null;
        string? globalTemplateAlias = null;
        var globalTemplateIdStr = GetStringCI(body, "template_id");
        if (!string.IsNullOrWhiteSpace(globalTemplateIdStr))
        {
            // A template_id that parses as a GUID selects a template by id; any other non-blank
            // value is kept as an alias.
            if (Guid.TryParse(globalTemplateIdStr.Trim(), out var gtId))
                globalTemplateIdGuid = gtId;
            else
                globalTemplateAlias = globalTemplateIdStr.Trim();
        }

        List<string>? categoriesLabels = null;
        string? trafficClass = null;
        if (TryGetPropertyCI(body, "categories", out var catsEl) && catsEl.ValueKind == JsonValueKind.Array)
        {
            categoriesLabels = new List<string>();
            foreach (var catEl in catsEl.EnumerateArray())
            {
                if (catEl.ValueKind == JsonValueKind.String)
                {
                    var name = catEl.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // The first category equal to critical, transactional, notification or
                        // marketing, in any case, sets the traffic class; later matches only
                        // become labels.
                        if (trafficClass == null && name.ToLowerInvariant() is "critical" or "transactional" or "notification" or "marketing")
                            trafficClass = name.ToLowerInvariant();

                        var sanitized = SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(name);
                        // Category labels are capped at 10 after sanitizing.
                        if (sanitized.Length > 0 && categoriesLabels.Count < 10)
                            categoriesLabels.Add(sanitized);
                    }
                }
            }
        }

        var globalCustomArgs = ReadStringDictionaryCI(body, "custom_args");
        var globalHeaders = ReadStringDictionaryCI(body, "headers");

        // send_at is read only when it is a JSON integer that fits in a long; a string or a
        // fractional value is treated as absent.
        long? globalSendAt = TryGetInt64CI(body, "send_at");
        var batchHint = GetStringCI(body, "batch_id");
        bool? trackOpens = null;
        string? trackClicksNoHtml = null;
        if (TryGetPropertyCI(body, "tracking_settings", out var trackingSettings) && trackingSettings.ValueKind == JsonValueKind.Object)
        {
            // Each tracking flag stays null unless its enable field is a JSON boolean.
            if (TryGetPropertyCI(trackingSettings, "open_tracking", out var ot)
                && ot.ValueKind == JsonValueKind.Object
                && TryGetPropertyCI(ot, "enable", out var oe)
                && oe.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                trackOpens = oe.GetBoolean();
            }

            if (TryGetPropertyCI(trackingSettings, "click_tracking", out var clickTracking)
                && clickTracking.ValueKind == JsonValueKind.Object
                && TryGetPropertyCI(clickTracking, "enable", out var ce)
                && ce.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                // Click tracking is turned into a mode string: true gives all, false gives none.
                trackClicksNoHtml = ce.GetBoolean() ? "all" : "none";
            }
        }

        // Adapt flat attachments.
        List<SendAttachmentDto>? globalAttachments = null;
        if (TryGetPropertyCI(body, "attachments", out var attEl) && attEl.ValueKind == JsonValueKind.Array)
        {
            globalAttachments = new List<SendAttachmentDto>();
            foreach (var a in attEl.EnumerateArray())
            {
                if (a.ValueKind != JsonValueKind.Object) continue;
                var content = GetStringCI(a, "content");
                var filename = GetStringCI(a, "filename");
                var type = GetStringCI(a, "type") ?? "application/octet-stream";
                // Attachment content is passed on unchanged, and the type defaults to
                // application/octet-stream.
                globalAttachments.Add(new SendAttachmentDto(filename, type, content, null));
            }
        }

        // personalizations must be an array with 1 to 500 entries.
        if (!TryGetPropertyCI(body, "personalizations", out var personalizationsArr) || personalizationsArr.ValueKind != JsonValueKind.Array)
            return SendGridError(400, "The personalizations array is required.", "MISSING_PERSONALIZATIONS");

        var personalizations = personalizationsArr.EnumerateArray().ToArray();
        if (personalizations.Length == 0)
            return SendGridError(400, "At least one personalization is required.", "EMPTY_PERSONALIZATIONS");
        if (personalizations.Length > 500)
            return SendGridError(400, "At most 500 personalizations per request are allowed.", "TOO_MANY_PERSONALIZATIONS");

        // A client batch_id is sanitized. If that leaves nothing, a new batch id is generated, and
        // the id used is echoed in X-Batch-Id.
        var sharedBatchId = !string.IsNullOrWhiteSpace(batchHint)
            ? SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(batchHint)
            : string.Empty;

        if (string.IsNullOrEmpty(sharedBatchId))
        {
            sharedBatchId = Evribex.Server.Services.DeliveryInsightService.NewBatchId();
        }

        Guid? representativeSendId = null;

        // Each personalization reads its own to, cc and bcc; an empty cc or bcc list is passed as
        // null.
        for (var pIdx = 0; pIdx < personalizations.Length; pIdx++)
        {
            var p = personalizations[pIdx];
            if (p.ValueKind != JsonValueKind.Object)
                return SendGridError(400, $"personalizations[{pIdx}] must be a JSON object.", "INVALID_PERSONALIZATION");

            var toList = ReadSendGridAddressArray(p, "to");
            var ccList = ReadSendGridAddressArray(p, "cc");
            var bccList = ReadSendGridAddressArray(p, "bcc");

            var pFrom = ReadSendGridEmailObject(p, "from");
            // The personalization's from address and display name override the global ones
            // separately, so a personalization that gives only a name keeps the global address.
            var senderEmail = !string.IsNullOrWhiteSpace(pFrom.Email) ? pFrom.Email! : globalName;
            var senderDisplay = !string.IsNullOrWhiteSpace(pFrom.DisplayName) ? pFrom.DisplayName : globalDisplay;

            var subject = GetStringCI(p, "subject");
            // A blank personalization subject falls back to the global subject.
            var personalizedSubject = !string.IsNullOrWhiteSpace(subject) ? subject : globalSubject;

            // Time control
            var pSendAt = TryGetInt64CI(p, "send_at");
            // A personalization's send_at wins over the global one; when both are absent there is
            // no schedule.
            var finalSendAt = pSendAt ?? globalSendAt;

            // Headers & Custom Args
            var personalizedCustomArgs = MergeDictionaries(globalCustomArgs, ReadStringDictionaryCI(p, "custom_args"), StringComparer.Ordinal);
            // Personalization entries override global entries with the same key, e.g. global
            // {a:1,b:2} with {b:3} gives {a:1,b:3}. custom_args keys compare case-sensitively,
            // header names case-insensitively.
            var personalizedHeaders = MergeDictionaries(globalHeaders, ReadStringDictionaryCI(p, "headers"), StringComparer.OrdinalIgnoreCase);

            var dynamicTemplateData = ReadObjectDictionaryCI(p, "dynamic_template_data");
            var substitutions = ReadStringDictionaryCI(p, "substitutions");

            // Every unit gets the global html, text and attachments; substitutions and the
            // personalization's own subject go to ExecuteSingleUnitAsync as separate arguments.
            var dto = new TransactionalSendRequestDto(
                senderEmail!,
                toList,
                ccList.Count > 0 ? ccList : null,
                bccList.Count > 0 ? bccList : null,
                personalizedSubject,
                globalHtml,
                globalText,
                globalAttachments,
                null, null, null, null, null,
                trafficClass,
                null,
                personalizedHeaders,
                sharedBatchId,
                categoriesLabels?.Count > 0 ? categoriesLabels : null,
                personalizedCustomArgs,
                senderDisplay,
                replyTo.Count > 0 ? replyTo : null,
                null, null, null, null,
                null,
                finalSendAt,
                globalTemplateIdGuid,
                globalTemplateAlias,
                dynamicTemplateData,
                null,
                null,
                trackOpens,
                trackClicksNoHtml,
                null,
                null);

            // Units run in personalization order with a null idempotency key. The extra arguments
            // carry the substitutions and the raw personalization subject, which is null when the
            // personalization had none.
            var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
                http.RequestServices,
                caller.Key,
                caller.OwnerId,
                caller.SendKeyId,
                dto,
                null,
                ct,
                null,
                null,
                false,
                false,
                substitutions,
                subject,
                null).ConfigureAwait(false);

            // The first failing personalization ends the request with its error; earlier
            // personalizations have already been submitted.
            if (!outcome.Succeeded)
            {
                if (outcome.RetryAfterSeconds is { } retry)
                    http.Response.Headers["Retry-After"] = retry.ToString(CultureInfo.InvariantCulture);

                return SendGridError(outcome.HttpStatus, outcome.ErrorMessage ?? "Send failed.", outcome.ErrorCode);
            }

            // Only the first successful send id is kept, and it is reported in X-Message-Id.
            representativeSendId ??= outcome.Delivery?.SendId;
        }

        var messageIdStr = (representativeSendId ?? Guid.Empty).ToString();
        http.Response.Headers["X-Message-Id"] = messageIdStr;
        http.Response.Headers["X-Batch-Id"] = sharedBatchId;

        return Results.StatusCode(StatusCodes.Status202Accepted);
    }

    /// <summary>
    /// Builds the SendGrid-style error body: one entry in errors, field always null, and error_id
    /// holding the internal code.
    /// </summary>
    private static IResult SendGridError(int statusCode, string message, string? errorCode = null)
    {
        return Results.Json(new
        {
            errors = new[]
            {
                new
                {
                    message,
                    field = (string?)null,
                    error_id = errorCode,
                },
            },
        }, statusCode: statusCode);
    }

    /// <summary>
    /// Reads one address property that may be a string or an {email, name} object; an absent
    /// property or any other kind gives (null, null).
    /// </summary>
    private static (string? Email, string? DisplayName) ReadSendGridEmailObject(JsonElement parent, string propName)
    {
        if (!TryGetPropertyCI(parent, propName, out var el))
            return (null, null);

        return ParseSendGridAddressElement(el);
    }

    private static (string? Email, string? DisplayName) ParseSendGridAddressElement(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            // A string is split into address and display name by
            // TransactionalSendEndpoints.SplitFrom.
            return TransactionalSendEndpoints.SplitFrom(el.GetString());
        }

        if (el.ValueKind == JsonValueKind.Object)
        {
            var email = GetStringCI(el, "email");
            var name = GetStringCI(el, "name");
            return (email, name);
        }

        return (null, null);
    }

    /// <summary>
    /// Collects formatted addresses from an array property. A missing or non-array property gives
    /// an empty list, and entries with no address are skipped.
    /// </summary>
    private static List<string> ReadSendGridAddressArray(JsonElement parent, string propName)
    {
        var result = new List<string>();
        if (!TryGetPropertyCI(parent, propName, out var arrEl) || arrEl.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var el in arrEl.EnumerateArray())
        {
            var (email, name) = ParseSendGridAddressElement(el);
            if (!string.IsNullOrWhiteSpace(email))
            {
                result.Add(FormatEmailWithName(email!, name));
            }
        }

        return result;
    }

    // ───────────────────────── Postmark (Email) ─────────────────────────

    private static async Task<IResult> HandlePostmarkSendAsync(HttpContext http, bool withTemplate, CancellationToken ct)
    {
        // Handles a Postmark-style single send. Errors use PostmarkError, which puts a numeric
        // ErrorCode in the body next to the HTTP status: auth status 401 gives code 10, other auth
        // failures keep their status with code 403, bad JSON gives 422 with 402, and a parse
        // failure gives 422 with 300.
        var (caller, httpStatus, pmCode, message) = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (caller is null)
            return PostmarkError(httpStatus, httpStatus == StatusCodes.Status401Unauthorized ? 10 : 403, message);

        JsonElement body;
        try
        {
            body = await http.Request.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return PostmarkError(422, 402, "Invalid JSON input.");
        }

        if (body.ValueKind != JsonValueKind.Object)
            return PostmarkError(422, 402, "Expected a JSON object.");

        // rawToDisplay is the To string exactly as sent, and it is echoed back unchanged in the
        // response.
        var (dto, rawToDisplay, parseError) = ParsePostmarkEmailObject(body, withTemplate, null);
        if (dto is null)
            return PostmarkError(422, 300, parseError ?? "Invalid Postmark email request.");

        var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
            http.RequestServices,
            caller.Key,
            caller.OwnerId,
            caller.SendKeyId,
            dto,
            null,
            ct).ConfigureAwait(false);

        if (outcome.RetryAfterSeconds is { } retry)
            http.Response.Headers["Retry-After"] = retry.ToString(CultureInfo.InvariantCulture);

        if (!outcome.Succeeded)
        {
            // Every failure except 429 is reported as 422, whatever status the send returned. A
            // suppressed-recipient failure gets code 406; all others get 300.
            var postmarkHttp = outcome.HttpStatus == StatusCodes.Status429TooManyRequests
                ? StatusCodes.Status429TooManyRequests
                : StatusCodes.Status422UnprocessableEntity;
            var postmarkCodeResult = outcome.ErrorCode == "ALL_RECIPIENTS_SUPPRESSED" ? 406 : 300;
            return PostmarkError(postmarkHttp, postmarkCodeResult, outcome.ErrorMessage ?? "Send failed.");
        }

        // SubmittedAt is the time this response is built, not a stored send time.
        return Results.Json(new Dictionary<string, object?>
        {
            ["To"] = rawToDisplay,
            ["SubmittedAt"] = DateTimeOffset.UtcNow,
            ["MessageID"] = (outcome.Delivery?.SendId ?? Guid.Empty).ToString(),
            ["ErrorCode"] = 0,
            ["Message"] = "OK",
        });
    }

    /// <summary>
    /// Handles a Postmark-style batch: a bare array, or an object with a Messages array, holding 1
    /// to 500 entries. Unlike the Resend batch, each entry gets its own result, and a bad or failed
    /// entry does not stop the rest. The response is 200 with one result per entry, in request
    /// order.
    /// </summary>
    private static async Task<IResult> HandlePostmarkBatchAsync(HttpContext http, CancellationToken ct)
    {
        var (caller, status, pmCode, message) = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (caller is null)
            return PostmarkError(status, status == StatusCodes.Status401Unauthorized ? 10 : 403, message);

        JsonElement raw;
        try
        {
            raw = await http.Request.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return PostmarkError(422, 402, "Invalid JSON input.");
        }

        JsonElement arr = raw;
        // Messages is matched case-insensitively; an object without it is left as is and fails the
        // array check below.
        if (raw.ValueKind == JsonValueKind.Object
            && TryGetPropertyCI(raw, "Messages", out var innerArr)
            && innerArr.ValueKind == JsonValueKind.Array)
        {
            arr = innerArr;
        }

        if (arr.ValueKind != JsonValueKind.Array)
            return PostmarkError(422, 402, "Expected a JSON array of Postmark messages.");

        var rawItems = arr.EnumerateArray().ToArray();
        if (rawItems.Length == 0 || rawItems.Length > 500)
            return PostmarkError(422, 402, "Postmark batch must contain between 1 and 500 messages.");

        var sharedBatchId = Evribex.Server.Services.DeliveryInsightService.NewBatchId();
        var results = new List<Dictionary<string, object?>>(rawItems.Length);
        foreach (var item in rawItems)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                results.Add(new Dictionary<string, object?>
                {
                    ["ErrorCode"] = 402,
                    ["Message"] = "Batch entry is not a JSON object.",
                });
                continue;
            }

            // Template mode is decided per entry by whether TemplateId or TemplateAlias is
            // present, whatever their values.
            var isTemplate = TryGetPropertyCI(item, "TemplateId", out _) || TryGetPropertyCI(item, "TemplateAlias", out _);
            var (dto, rawToDisplay, parseError) = ParsePostmarkEmailObject(item, isTemplate, sharedBatchId);
            if (dto is null)
            {
                results.Add(new Dictionary<string, object?>
                {
                    ["To"] = rawToDisplay,
                    ["ErrorCode"] = 300,
                    ["Message"] = parseError ?? "Invalid message.",
                });
                continue;
            }

            // No Retry-After is set for batch entries; a 429 outcome shows up only as code 300 in
            // its entry.
            var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
                http.RequestServices,
                caller.Key,
                caller.OwnerId,
                caller.SendKeyId,
                dto,
                null,
                ct).ConfigureAwait(false);

            if (outcome.Succeeded)
            {
                results.Add(new Dictionary<string, object?>
                {
                    ["To"] = rawToDisplay,
                    ["SubmittedAt"] = DateTimeOffset.UtcNow,
                    ["MessageID"] = (outcome.Delivery?.SendId ?? Guid.Empty).ToString(),
                    ["ErrorCode"] = 0,
                    ["Message"] = "OK",
                });
            }
            else
            {
                results.Add(new Dictionary<string, object?>
                {
                    ["To"] = rawToDisplay,
                    ["SubmittedAt"] = DateTimeOffset.UtcNow,
                    ["MessageID"] = Guid.Empty.ToString(),
                    ["ErrorCode"] = outcome.ErrorCode == "ALL_RECIPIENTS_SUPPRESSED" ? 406 : 300,
                    ["Message"] = outcome.ErrorMessage ?? "Send failed.",
                });
            }
        }

        return Results.Json(results);
    }

    /// <summary>
    /// Maps a Postmark message object to a DTO and returns the raw To text for echoing. The only
    /// failure is a template send that names neither a template id nor an alias; a missing From or
    /// To is not checked here.
    /// </summary>
    private static (TransactionalSendRequestDto? Dto, string RawToDisplay, string Error) ParsePostmarkEmailObject(
        JsonElement obj,
        bool withTemplate,
        string? defaultBatchId)
    {
        var from = GetStringCI(obj, "From");
        var to = GetStringCI(obj, "To");
        var cc = GetStringCI(obj, "Cc");
        var bcc = GetStringCI(obj, "Bcc");
        var replyTo = GetStringCI(obj, "ReplyTo");
        var subject = GetStringCI(obj, "Subject") ?? string.Empty;
        var html = GetStringCI(obj, "HtmlBody");
        var text = GetStringCI(obj, "TextBody");
        var tag = GetStringCI(obj, "Tag");
        var messageStream = GetStringCI(obj, "MessageStream");

        bool? trackOpens = null;
        // TrackOpens counts only when it is a JSON boolean; any other kind leaves it null.
        if (TryGetPropertyCI(obj, "TrackOpens", out var trackEl)
            && trackEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            trackOpens = trackEl.GetBoolean();
        }

        string? trackClicks = null;
        var rawTrackClicks = GetStringCI(obj, "TrackLinks");
        if (!string.IsNullOrWhiteSpace(rawTrackClicks))
        {
            // TrackLinks is normalised by NormalizeTrackClicksMode; a blank value leaves
            // trackClicks null.
            trackClicks = EspStreamsAndIpPoolService.NormalizeTrackClicksMode(rawTrackClicks);
        }

        var metadata = ReadStringDictionaryCI(obj, "Metadata");

        Dictionary<string, string>? headers = null;
        if (TryGetPropertyCI(obj, "Headers", out var headersArr) && headersArr.ValueKind == JsonValueKind.Array)
        {
            // Headers arrive as an array of {Name, Value}. Names compare case-insensitively, a
            // later duplicate wins, and entries with a blank name or a non-string Value are
            // dropped.
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in headersArr.EnumerateArray())
            {
                if (h.ValueKind != JsonValueKind.Object) continue;
                var name = GetStringCI(h, "Name");
                var value = GetStringCI(h, "Value");
                if (!string.IsNullOrWhiteSpace(name) && value is not null)
                {
                    headers[name.Trim()] = value;
                }
            }
        }

        List<SendAttachmentDto>? attachments = null;
        if (TryGetPropertyCI(obj, "Attachments", out var attEl) && attEl.ValueKind == JsonValueKind.Array)
        {
            attachments = new List<SendAttachmentDto>();
            foreach (var a in attEl.EnumerateArray())
            {
                if (a.ValueKind != JsonValueKind.Object) continue;
                var name = GetStringCI(a, "Name");
                var content = GetStringCI(a, "Content");
                var type = GetStringCI(a, "ContentType") ?? "application/octet-stream";
                // Content is taken as given, and ContentType defaults to application/octet-stream.
                attachments.Add(new SendAttachmentDto(name, type, content, null));
            }
        }

        Guid? templateIdGuid = null;
        string? templateAlias = GetStringCI(obj, "TemplateAlias");
        // A TemplateId string that parses as a GUID sets the id. A non-GUID string or a number
        // becomes the alias only when TemplateAlias is absent, e.g. TemplateId 12345 with no alias
        // gives alias '12345'.
        if (TryGetPropertyCI(obj, "TemplateId", out var tIdEl))
        {
            if (tIdEl.ValueKind == JsonValueKind.String)
            {
                var s = tIdEl.GetString()?.Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    if (Guid.TryParse(s, out var gId))
                        templateIdGuid = gId;
                    else if (templateAlias is null)
                        templateAlias = s;
                }
            }
            else if (tIdEl.ValueKind == JsonValueKind.Number && templateAlias is null)
            {
                templateAlias = tIdEl.GetRawText();
            }
        }

        // This check runs after TemplateId is resolved, so a numeric or non-GUID TemplateId on its
        // own satisfies it.
        if (withTemplate && templateIdGuid is null && string.IsNullOrWhiteSpace(templateAlias))
            return (null, to!, "TemplateId or TemplateAlias is required for /email/withTemplate.");

        // TemplateModel is turned into plain .NET values by JsonElementToDictionary, with
        // case-insensitive keys.
        var templateModel = ReadObjectDictionaryCI(obj, "TemplateModel");

        List<string>? tags = null;
        // The single Tag becomes at most one label, and it is dropped when sanitizing leaves it
        // empty.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            var sanitized = SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(tag);
            if (sanitized.Length > 0)
                tags = new List<string>(1) { sanitized };
        }

        // Address strings become lists; a null or blank string gives an empty list, which turns cc
        // and bcc into null below.
        var tos = SplitRfc5322AddressList(to);
        var ccs = SplitRfc5322AddressList(cc);
        var bccs = SplitRfc5322AddressList(bcc);

        var dto = new TransactionalSendRequestDto(
            from!,
            tos,
            ccs.Count > 0 ? ccs : null,
            bccs.Count > 0 ? bccs : null,
            subject,
            html,
            text,
            attachments,
            null, null, null, null, null, null, null,
            headers,
            defaultBatchId,
            tags,
            metadata,
            null,
            string.IsNullOrWhiteSpace(replyTo) ? null : new[] { replyTo! },
            null, null, null, null,
            null,
            null,
            templateIdGuid,
            templateAlias,
            templateModel,
            null,
            messageStream,
            trackOpens,
            trackClicks,
            null,
            null);

        return (dto, to!, null!);
    }

    /// <summary>
    /// Builds the Postmark-style error body {ErrorCode, Message}, with the HTTP status chosen
    /// separately.
    /// </summary>
    private static IResult PostmarkError(int httpStatus, int postmarkCode, string message)
    {
        return Results.Json(new Dictionary<string, object?>
        {
            ["ErrorCode"] = postmarkCode,
            ["Message"] = message,
        }, statusCode: httpStatus);
    }

    // ───────────────────────── Mailgun (Messages) ─────────────────────────

    private static IResult MailgunError(int status, string message)
    {
        // Builds the Mailgun-style error body, which holds only message.
        return Results.Json(new
        {
            message,
        }, statusCode: status);
    }

    // ───────────────────────── JSON & Mime Helpers ─────────────────────────

    private static bool TryGetPropertyCI(JsonElement obj, string name, out JsonElement value)
    {
        // Tries an exact property match first, then scans for a case-insensitive one and returns
        // the first in document order; e.g. 'to' finds 'To'. A non-object element always returns
        // false, so callers may pass any element.
        if (obj.ValueKind == JsonValueKind.Object)
        {
            if (obj.TryGetProperty(name, out value))
                return true;

            foreach (var prop in obj.EnumerateObject())
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static string? GetStringCI(JsonElement obj, string name)
    {
        // A property that is present but not a string, including JSON null or a number, reads as
        // null.
        return TryGetPropertyCI(obj, name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    private static long? TryGetInt64CI(JsonElement obj, string name)
    {
        // Only JSON numbers that fit in a long are returned; 1.5 or "10" give null.
        return TryGetPropertyCI(obj, name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var val)
            ? val
            : null;
    }

    private static List<string>? ReadStringOrArrayCI(JsonElement obj, string name)
    {
        // Returns null when the property is absent or of another kind, but an empty list for a
        // blank string or an array with no usable strings, so callers can tell missing from empty.
        if (!TryGetPropertyCI(obj, name, out var el))
            return null;

        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // One string may hold several addresses and is split by SplitRfc5322AddressList.
                return SplitRfc5322AddressList(raw);
            }
            return new List<string>();
        }

        if (el.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    // Array items are only trimmed, not split, so one item holding two addresses
                    // stays as one entry.
                    list.Add(item.GetString()!.Trim());
                }
            }
            return list;
        }

        return null;
    }

    private static Dictionary<string, string>? ReadStringDictionaryCI(JsonElement obj, string name)
    {
        if (!TryGetPropertyCI(obj, name, out var el) || el.ValueKind != JsonValueKind.Object)
            return null;

        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in el.EnumerateObject())
        {
            // Non-string values are stored as their raw JSON text, e.g. 5 becomes "5"; JSON null
            // becomes an empty string.
            dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                ? (prop.Value.GetString() ?? string.Empty)
                : prop.Value.ValueKind == JsonValueKind.Null || prop.Value.ValueKind == JsonValueKind.Undefined
                    ? string.Empty
                    : prop.Value.GetRawText();
        }
        // An empty object reads as null, the same as an absent one.
        return dict.Count > 0 ? dict : null;
    }

    private static Dictionary<string, object>? ReadObjectDictionaryCI(JsonElement obj, string name)
    {
        if (!TryGetPropertyCI(obj, name, out var el) || el.ValueKind != JsonValueKind.Object)
            return null;

        return JsonElementToDictionary(el);
    }

    /// <summary>
    /// Parses JSON text into a dictionary; invalid JSON or a root that is not an object gives null
    /// instead of throwing.
    /// </summary>
    private static Dictionary<string, object>? TryParseJsonObjectDictionary(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? JsonElementToDictionary(doc.RootElement)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<string, object> JsonElementToDictionary(JsonElement obj)
    {
        // Keys are case-insensitive, so when two names differ only in case, the later one
        // overwrites the earlier.
        var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in obj.EnumerateObject())
        {
            dict[prop.Name] = JsonElementToNetValue(prop.Value)!;
        }
        return dict;
    }

    private static object? JsonElementToNetValue(JsonElement el)
    {
        // Numbers become long when integral and in range, otherwise double, e.g. 3 gives 3L and
        // 2.5 gives 2.5. Arrays become object?[] and objects become nested dictionaries,
        // recursively.
        return el.ValueKind switch
        {
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.String => el.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.TryGetDouble(out var d) ? (object)d : el.GetRawText(),
            JsonValueKind.Object => JsonElementToDictionary(el),
            JsonValueKind.Array => el.EnumerateArray().Select(JsonElementToNetValue).ToArray(),
            _ => el.GetRawText()
        };
    }

    /// <summary>
    /// Turns a JSON object of address → variables into a lookup keyed by the lower-cased result of
    /// ExtractBareEmail on each address. Values that are not objects are skipped. Invalid JSON
    /// throws from JsonDocument.Parse, because nothing here catches it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseMailgunRecipientVariables(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        var outerDict = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return outerDict;

        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                var innerDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var innerProp in prop.Value.EnumerateObject())
                {
                    // Inner values follow the same rule as ReadStringDictionaryCI: strings as
                    // given, null as empty, anything else as raw JSON text.
                    innerDict[innerProp.Name] = innerProp.Value.ValueKind == JsonValueKind.String
                        ? (innerProp.Value.GetString() ?? string.Empty)
                        : innerProp.Value.ValueKind == JsonValueKind.Null || innerProp.Value.ValueKind == JsonValueKind.Undefined
                            ? string.Empty
                            : innerProp.Value.GetRawText();
                }

                // When two keys reduce to the same bare address, the later entry replaces the
                // earlier.
                outerDict[MailDeliveryPipeline.ExtractBareEmail(prop.Name).ToLowerInvariant()] = innerDict;
            }
        }
        return outerDict;
    }

    /// <summary>
    /// Returns null when both inputs are null or empty. Otherwise it builds a new dictionary in
    /// which entries from second override those from first; the comparer decides whether keys that
    /// differ only in case collide.
    /// </summary>
    private static Dictionary<string, string>? MergeDictionaries(IReadOnlyDictionary<string, string>? first, IReadOnlyDictionary<string, string>? second, StringComparer comparer)
    {
        if ((first is null || first.Count == 0) && (second is null || second.Count == 0))
            return null;

        var result = new Dictionary<string, string>(comparer);
        if (first is not null)
        {
            foreach (var kv in first)
                result[kv.Key] = kv.Value;
        }
        if (second is not null)
        {
            foreach (var kv in second)
                result[kv.Key] = kv.Value;
        }
        return result;
    }

    private static List<string> SplitRfc5322AddressList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new List<string>();

        // MimeKit parsing keeps quoted display names that contain commas together, and each
        // mailbox is returned in its string form.
        if (MimeKit.InternetAddressList.TryParse(raw.Trim(), out var list) && list.Mailboxes.Any())
        {
            return list.Mailboxes.Select(m => m.ToString()).ToList();
        }

        // When MimeKit cannot parse the text or finds no mailboxes, the text is split on commas
        // and semicolons instead, with entries trimmed and empty ones dropped.
        return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Reads a yes/no style flag, trimmed and compared without case; anything unrecognised, blank
    /// included, gives null rather than false.
    /// </summary>
    private static bool? ParseMailgunBool(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return raw.Trim().ToLowerInvariant() switch
        {
            "yes" or "true" or "on" or "1" => true,
            "off" or "no" or "false" or "0" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Tries three schedule formats in order: an integer of Unix seconds, a general date/time
    /// string, and a mail-style date through MimeKit DateUtils. It returns false only when none of
    /// them applies, and on success scheduledUtc is always in UTC.
    /// </summary>
    private static bool TryParseFlexibleSchedule(string raw, out DateTimeOffset? scheduledUtc)
    {
        scheduledUtc = null;
        var s = raw.Trim();

        // An integer must be above 1,000,000,000 to count as Unix seconds; smaller integers fall
        // through to the date parsers. Math.Min caps larger values at the latest time
        // DateTimeOffset can represent, so FromUnixTimeSeconds does not throw.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix) && unix > 1_000_000_000L)
        {
            scheduledUtc = DateTimeOffset.FromUnixTimeSeconds(Math.Min(unix, DateTimeOffset.MaxValue.ToUnixTimeSeconds()));
            return true;
        }

        // A string with no offset is read as UTC, not as local time.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dtOff))
        {
            scheduledUtc = dtOff.ToUniversalTime();
            return true;
        }

        // Tried last, for dates in the format used by mail headers.
        if (MimeKit.Utils.DateUtils.TryParse(s, out var rfc))
        {
            scheduledUtc = rfc.ToUniversalTime();
            return true;
        }

        return false;
    }

    // One-shot registration marker; pruned when the host (and its route builder) is collected.
    private static readonly ConditionalWeakTable<IEndpointRouteBuilder, object> s_mapped = new();
}
