using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Protocols;
using Evribex.Security;
using Evribex.Server.Configuration;
using Evribex.Server.Services;
using Evribex.Server.Services.Detection;
using Evribex.Server.Services.Sieve;
using Evribex.Server.Services.Spam;
using Evribex.Server.Services.Spf;
using Evribex.Sieve.Lexing;
using Evribex.Sieve.Parsing;
using Evribex.Storage;
using FilterOp = Evribex.Server.Endpoints.FilterOp;

namespace Evribex.Server.Endpoints;

public static class WebmailEndpoints
{
    public static IEndpointRouteBuilder MapWebmailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Vacation handling is delegated entirely to the shared pipeline, which reports either
        // success or a ready-made failure result.
        endpoints.MapPut("/api/mail/vacation", async (UpdateVacationSettingsDto dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            LocalMailDeliveryAndComposeService delivery, CalendarService calendar, WebmailUserSettingsService settings,
            AutoReplyService autoReply, CancellationToken ct) =>
        {
            // Ties the step-up service's lifetime to the response, so it is disposed when the
            // request completes, whichever path returns.
            http.Response.RegisterForDispose(auth);
            // The step-up check runs before authentication, so a denied request never reaches the
            // store.
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            var (done, failure) = await LocalMailWebmailPipelineShared.ApplyVacationFromDtoAsync(dto, http, store, delivery, calendar, settings, autoReply, ct)
                .ConfigureAwait(false);
            // On failure the pipeline supplies the result to return, hence the null-forgiving
            // operator.
            if (!done)
                return failure!;
            return Evribex.Server.Http.ApiError.Ok();
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        endpoints.MapPut("/api/mail/forwarding/settings", async (UpdateForwardingSettingsDto dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            LocalMailDeliveryAndComposeService delivery,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } deniedU) return deniedU;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, delivery, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                if (!string.IsNullOrWhiteSpace(dto.ForwardingAddress) &&
                    !MailAddressUtil.TryNormalize("x@" + dto.ForwardingAddress?.Trim().TrimStart('@') + ".invalid", out var host))
                {
                    if (!dto.ForwardingAddress!.Contains('@') ||
                        !MailAddressUtil.TryNormalize(dto.ForwardingAddress.Trim(), out _))
                        return Evribex.Server.Http.ApiError.BadRequest("Invalid forwarding address.", "invalid_forwarding_address");
                    _ = host;
                }
                // The trimmed address, or an empty string, is stored as the name alongside the
                // address itself.
                var name = (dto.ForwardingAddress ?? string.Empty).Trim();
                // A blank address is stored as null, so clearing the field removes the target
                // while Enabled and KeepCopy are still saved.
                await store.UpsertUserMailForwardingAsync(id.Value, name, dto.Enabled, string.IsNullOrWhiteSpace(dto.ForwardingAddress) ? null : dto.ForwardingAddress?.Trim(), dto.KeepCopy, ct).ConfigureAwait(false);
                return Evribex.Server.Http.ApiError.Ok();
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        endpoints.MapPut("/api/mail/notification", async (NotificationPrefsDto dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            LocalMailDeliveryAndComposeService delivery,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, delivery, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                await store.UpsertUserNotificationPreferencesAsync(id.Value, dto.NotifyNewMail, dto.DesktopNotificationsEnabled,
                    dto.DesktopNotifyOnNew, dto.DesktopSound, dto.ReadingPanePreference, ct).ConfigureAwait(false);
                return Evribex.Server.Http.ApiError.Ok();
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        // The body is nullable: a missing body or an empty rule list clears all of the user's
        // rules rather than failing.
        endpoints.MapPut("/api/mail/rules", async (SaveVisualRulesDto? dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            LocalMailDeliveryAndComposeService delivery,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, delivery, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                if (dto?.Rules is null || dto.Rules.Count == 0)
                {
                    await store.ClearAllFilterRulesForUserAsync(id.Value, ct);
                    return Evribex.Server.Http.ApiError.Ok();
                }

                List<MailFilterRule> parsed;
                try
                {
                    // Every rule is converted before anything is written, so one invalid rule
                    // rejects the whole save and the stored set stays unchanged.
                    parsed = dto.Rules.Select(r => r.ToDomain()).ToList();
                }
                catch (Exception ex2) when (ex2 is ArgumentException or InvalidOperationException)
                {
                    return Evribex.Server.Http.ApiError.BadRequest(ex2.Message, "invalid_rule");
                }
                // The converted list replaces the user's whole rule set rather than being merged
                // into it.
                await store.ReplaceFilterRulesForUserAsync(id.Value, parsed, ct).ConfigureAwait(false);
                return Evribex.Server.Http.ApiError.Ok();
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        endpoints.MapPost("/api/mail/rules/test", async (TestRulesRequestDto dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, default!, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                if (dto.Rules is null || dto.Rules.Count == 0)
                    return Evribex.Server.Http.ApiError.BadRequest("At least one rule is required for the test.", "rules_required");
                // Caps a dry run at 50 rules, since each rule is evaluated against every inbox
                // message.
                if (dto.Rules.Count > 50)
                    return Evribex.Server.Http.ApiError.BadRequest("Too many rules in a single test (max 50).", "too_many_rules");

                List<MailFilterRule> parsed;
                try
                {
                    parsed = dto.Rules.Select(r => r.ToDomain()).ToList();
                }
                catch (Exception ex2) when (ex2 is ArgumentException or InvalidOperationException)
                {
                    return Evribex.Server.Http.ApiError.BadRequest(ex2.Message, "invalid_rule");
                }
                var results = await MailFilterRuleCore.TestRulesAsync(store, id.Value, parsed, ct).ConfigureAwait(false);
                // Results are copied field by field into fresh response objects.
                var responses = results.Select(r => new TestRuleResultResponse
                {
                    FilterRuleName = r.FilterRuleName, Matched = r.Matched, Reason = r.Reason, Error = r.Error
                }).ToList();
                // The list is wrapped in a "results" property rather than returned as a bare
                // array.
                return Results.Ok(new { results = responses });
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        endpoints.MapPost("/api/mail/masked", async (CreateMaskedEmailDto dto, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, default!, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                var list = (await store.GetMaskedEmailsForUserAsync(id.Value, ct).ConfigureAwait(false)).ToList();
                // The limit of 64 is checked against existing aliases before the new address is
                // validated.
                if (list.Count >= 64)
                    return Evribex.Server.Http.ApiError.BadRequest("You have the maximum number of per-site aliases.", "masked-email-limit");
                var address = (dto.Address ?? string.Empty).Trim();
                if (!MailAddressUtil.TryNormalize(address, out var norm) || norm is null)
                    return Evribex.Server.Http.ApiError.BadRequest("Address is not a valid e-mail address.", "invalid_address");
                // An address already owned by this same user's mailbox is allowed; only another
                // user's ownership is rejected.
                var ex = await store.GetMailboxOwnerUserIdByAddressAsync(norm, ct).ConfigureAwait(false);
                if (ex is not null && ex.Value != id.Value)
                    return Evribex.Server.Http.ApiError.BadRequest("That address belongs to another mailbox.", "mailbox_taken");
                // For an address already in the list, ReturnIfExists true turns the request into a
                // plain success; otherwise it gets 409 with code address-exists.
                if (list.Any(a => a.Address.Equals(norm, StringComparison.OrdinalIgnoreCase)))
                    return Evribex.Server.Http.ApiError.Json(dto.ReturnIfExists is true ? Results.Ok(new { status = "ok" }) : Results.Problem("This per-site address is already in your list.", statusCode: 409, extensions: new Dictionary<string, object?> { ["code"] = "address-exists" }));
                // The normalized form is stored, and the label is trimmed, becoming empty when
                // absent.
                await store.AddMaskedEmailForUserAsync(id.Value, norm, (dto.Label ?? "").Trim(), ct).ConfigureAwait(false);
                return Evribex.Server.Http.ApiError.Ok();
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                return Evribex.Server.Http.ApiError.Hide(ex, "Could not create the per-site address.");
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();

        endpoints.MapDelete("/api/mail/masked/{address}", async (string address, HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
            try
            {
                var id = await OwkLocalMailExt.AuthenticateWebSessionUserIdAsync(http, store, default!, ct).ConfigureAwait(false);
                if (id is null) return Results.Unauthorized();
                var raw = (address ?? string.Empty).Trim();
                if (raw.Length == 0) return Evribex.Server.Http.ApiError.BadRequest("An address is required.", "address_required");
                // The route value is normalized the same way as on creation, so removal targets
                // the stored normalized form.
                if (!MailAddressUtil.TryNormalize(raw, out var norm) || norm is null) return Evribex.Server.Http.ApiError.BadRequest("Invalid address.", "invalid_address");
                await store.RemoveMaskedEmailForUserAsync(id.Value, norm, ct).ConfigureAwait(false);
                return Evribex.Server.Http.ApiError.Ok();
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();
        // This endpoint authenticates through the web session and runs the write step-up check.
        endpoints.MapPost("/api/mail/manage-link", async (HttpContext http, IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth,
            LocalMailDeliveryAndComposeService delivery, CancellationToken ct) =>
        {
            http.Response.RegisterForDispose(auth);
            if (await auth.EnforceWriteStepUpAsync(http, ct) is { } denied) return denied;
#pragma warning disable ASP0020
            var user = await delivery.DropboxUserFromWebSessionAsync(http.Request, http.Response, http.RequestAborted).ConfigureAwait(false);
#pragma warning restore ASP0020
            if (user is null)
                return Results.Unauthorized();
            // A null token means no link: the offline flag picks 503 with code
            // manage_link_offline, otherwise 429 with code manage_link_rate_limited.
            var (offline, token) = await ManageLinkTokens.IssueRemoteILoginTokenAsync(user.UserId, store, ct).ConfigureAwait(false);
            if (token is null)
                return offline
                    ? Results.Problem("Storage is in remote read replica mode; manage link tokens cannot be issued from this node.",
                        statusCode: StatusCodes.Status503ServiceUnavailable, extensions: new Dictionary<string, object?> { ["code"] = "manage_link_offline" })
                    : Evribex.Server.Http.ApiError.Json(Results.StatusCode(StatusCodes.Status429TooManyRequests), "manage_link_rate_limited");
            // The link is built from the request's own scheme and host, and the token is escaped
            // as a query value.
            var o = string.Concat(http.Request.Scheme, "://", http.Request.Host.Value);
            var url = o + "/manage?token=" + Uri.EscapeDataString(token!);
            // The reported lifetime comes from OwkSettings.ManageLinkTokenTtlSeconds, so the
            // client knows when the link expires.
            return Results.Ok(new { url, expiresInSeconds = OwkSettings.ManageLinkTokenTtlSeconds });
        }).DisableAntiforgery().RequireRateLimiting(AuthPolicy.WriteRateLimit).ExcludeFromDescription();
        return endpoints;
    }
}
