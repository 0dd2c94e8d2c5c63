/*
 * Maps the HTTP routes for notifications over SMS, push, Telegram, Signal and WhatsApp, in three
 * groups: tenant-admin routes that read and change provider settings, per-user routes that manage
 * a principal's own channels, and provider webhooks. Admin and user routes first authenticate the
 * caller, then hand the work to the injected NotificationService, which holds settings, per-user
 * prefs, counters and the audit list. This class only shapes requests and JSON responses. Service
 * failures come back as NotifyResult and are turned into HTTP status codes by ToResult. The three
 * POST webhooks carry no session: each has the service check the provider's secret or signature
 * before any JSON is parsed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Notifications;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Transactional notifications (sms/push): admin policy, user channel config and the inbound
/// webhooks the Telegram and WhatsApp (Waha) providers call us back on.
/// </summary>
public static partial class NotificationEndpoints
{
    /// <summary>Inbound chat bodies are a few KB at most; anything bigger is refused outright.</summary>
    private const int MaxWebhookBody = 256 * 1024;

    /// <summary>
    /// Registers every route below on the given builder. Handlers receive their services through
    /// parameter injection, and most re-run the caller check themselves before doing any work.
    /// </summary>
    public static void MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        // ── admin: policy, providers and the per-tenant audit trail ──────────────────────────────
        app.MapGet("/api/admin/notifications", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            // RequireAdminAsync yields either an admin principal or a ready-made deny result, and
            // the handler returns that deny as it is, so the refusal status comes from the helper.
            // Every admin route in this class asks for the TenantAdmin role.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            return Results.Ok(await AdminViewAsync(http, store, notify, ct));
        });

        app.MapPut("/api/admin/notifications", async (
            AdminNotifySettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // Validation runs before any secret is sealed or stored, so a rejected request changes
            // nothing. The first failing rule wins and its code and message go back as a 400.
            if (Validate(req) is { } bad) return Results.BadRequest(new { error = bad.Error, message = bad.Message });

            // plaintext ⇒ sealed copy; blank ⇒ keep what is stored.
            async Task<string?> SealAsync(string? plain, string purpose)
                => string.IsNullOrWhiteSpace(plain) ? null : await notify.ProtectAsync(purpose, plain, ct);

            // All secrets from the request are sealed here, before UpdateSettingsAsync, because
            // the update callback below contains no await and can only use values that are already
            // computed. A missing or blank field yields null, which the callback reads as "keep
            // the stored secret". Each secret is sealed under its own purpose label.
            var smsPw = await SealAsync(req.Sms?.Password, "notify-aspsms-password");
            var tgToken = await SealAsync(req.Telegram?.BotToken, "notify-telegram-token");
            var sigToken = await SealAsync(req.Signal?.ApiToken, "notify-signal-token");
            var waToken = await SealAsync(req.WhatsApp?.AccessToken, "notify-whatsapp-token");
            var waSecret = await SealAsync(req.WhatsApp?.AppSecret, "notify-whatsapp-appsecret");
            var wahaKey = await SealAsync(req.WhatsApp?.WahaApiKey, "notify-waha-apikey");
            var wahaHmac = await SealAsync(req.WhatsApp?.WahaHmacKey, "notify-waha-hmac");

            // The callback edits the stored settings in place, one field at a time. A null field
            // in the request leaves the stored value untouched, so a client can send only what
            // changed. Text values are trimmed before they are stored.
            await notify.UpdateSettingsAsync(s =>
            {
                if (req.Sms is { } sms)
                {
                    if (sms.Enabled is { } en) s.Sms.Enabled = en;
                    if (sms.UserKey is not null) s.Sms.UserKey = sms.UserKey.Trim();
                    if (smsPw is not null) s.Sms.PasswordProtected = smsPw;
                    // The clear flag is applied after the new password, so a request that carries
                    // both ends with an empty password.
                    if (sms.ClearPassword) s.Sms.PasswordProtected = string.Empty;
                    if (sms.Originator is not null) s.Sms.Originator = sms.Originator.Trim();
                    // The value is trimmed and a leading plus is dropped, so " +41" is stored as
                    // "41".
                    if (sms.DefaultCountryCode is not null) s.Sms.DefaultCountryCode = sms.DefaultCountryCode.Trim().TrimStart('+');
                    if (sms.TenantMonthlyLimit is { } l) s.Sms.TenantMonthlyLimit = l;
                    if (sms.MaxSegments is { } mx) s.Sms.MaxSegments = mx;
                    if (sms.ForceGsm7Bit is { } f7) s.Sms.ForceGsm7Bit = f7;
                }
                if (req.Push?.Enabled is { } pe) s.Push.Enabled = pe;
                if (req.Telegram is { } tg)
                {
                    if (tg.Enabled is { } en) s.Telegram.Enabled = en;
                    // A new token also blanks the stored bot username, so no name from the
                    // previous bot stays next to the new token.
                    if (tgToken is not null) { s.Telegram.BotTokenProtected = tgToken; s.Telegram.BotUsername = string.Empty; }
                    // Clearing the token also wipes the username and the webhook secret. Because
                    // this runs after the line above, clearing wins when a request sends a token
                    // and the clear flag together.
                    if (tg.ClearBotToken) { s.Telegram.BotTokenProtected = string.Empty; s.Telegram.BotUsername = string.Empty; s.Telegram.WebhookSecretProtected = string.Empty; }
                    // Only an actual mode change resets the webhook secret; resending the current
                    // mode keeps it. Validate has already limited the mode to polling or webhook.
                    if (tg.Mode is not null && tg.Mode != s.Telegram.Mode) { s.Telegram.Mode = tg.Mode; s.Telegram.WebhookSecretProtected = string.Empty; }
                }
                if (req.Signal is { } sg)
                {
                    if (sg.Enabled is { } en) s.Signal.Enabled = en;
                    if (sg.BaseUrl is not null) s.Signal.BaseUrl = sg.BaseUrl.Trim().TrimEnd('/');
                    if (sg.Number is not null) s.Signal.Number = sg.Number.Trim();
                    if (sigToken is not null) s.Signal.ApiTokenProtected = sigToken;
                    // As with the other secrets, clearing runs after setting, so sending both
                    // leaves the token empty.
                    if (sg.ClearApiToken) s.Signal.ApiTokenProtected = string.Empty;
                }
                if (req.WhatsApp is { } wa)
                {
                    if (wa.Enabled is { } en) s.WhatsApp.Enabled = en;
                    // Validate has already limited the provider to "cloud" or "waha"; the rest of
                    // this class branches on those two values.
                    if (wa.Provider is not null) s.WhatsApp.Provider = wa.Provider;
                    if (wa.BusinessNumber is not null) s.WhatsApp.BusinessNumber = wa.BusinessNumber.Trim();
                    if (wa.PhoneNumberId is not null) s.WhatsApp.PhoneNumberId = wa.PhoneNumberId.Trim();
                    // An empty or whitespace version resets to the built-in default instead of
                    // storing a blank. Null still means unchanged.
                    if (wa.ApiVersion is not null) s.WhatsApp.ApiVersion = string.IsNullOrWhiteSpace(wa.ApiVersion) ? "v21.0" : wa.ApiVersion.Trim();
                    if (waToken is not null) s.WhatsApp.AccessTokenProtected = waToken;
                    // Each WhatsApp secret follows the same pattern: a newly sealed value first,
                    // then the clear flag, so clearing wins when both are sent.
                    if (wa.ClearAccessToken) s.WhatsApp.AccessTokenProtected = string.Empty;
                    if (waSecret is not null) s.WhatsApp.AppSecretProtected = waSecret;
                    if (wa.ClearAppSecret) s.WhatsApp.AppSecretProtected = string.Empty;
                    if (wa.ReminderTemplate is not null) s.WhatsApp.ReminderTemplate = wa.ReminderTemplate.Trim();
                    if (wa.VipMailTemplate is not null) s.WhatsApp.VipMailTemplate = wa.VipMailTemplate.Trim();
                    if (wa.TestTemplate is not null) s.WhatsApp.TestTemplate = wa.TestTemplate.Trim();
                    // A blank template language resets to "de"; null leaves the stored language as
                    // it is.
                    if (wa.TemplateLanguage is not null) s.WhatsApp.TemplateLanguage = string.IsNullOrWhiteSpace(wa.TemplateLanguage) ? "de" : wa.TemplateLanguage.Trim();
                    // The same trimming applies as for the Signal URL, so a trailing slash is
                    // never stored.
                    if (wa.WahaUrl is not null) s.WhatsApp.WahaUrl = wa.WahaUrl.Trim().TrimEnd('/');
                    if (wa.WahaSession is not null) s.WhatsApp.WahaSession = wa.WahaSession.Trim();
                    if (wahaKey is not null) s.WhatsApp.WahaApiKeyProtected = wahaKey;
                    if (wa.ClearWahaApiKey) s.WhatsApp.WahaApiKeyProtected = string.Empty;
                    if (wahaHmac is not null) s.WhatsApp.WahaHmacKeyProtected = wahaHmac;
                    if (wa.ClearWahaHmacKey) s.WhatsApp.WahaHmacKeyProtected = string.Empty;
                }
                // Limits are copied only when present. Validate has already refused negative
                // values; zero passes through unchanged.
                if (req.Limits is { } lim)
                {
                    if (lim.PerUserPerHour is { } perUserHour) s.Limits.PerUserPerHour = perUserHour;
                    if (lim.PerUserPerDay is { } perUserDay) s.Limits.PerUserPerDay = perUserDay;
                    if (lim.PerTenantPerHour is { } perTenantHour) s.Limits.PerTenantPerHour = perTenantHour;
                    if (lim.PerTenantPerDay is { } perTenantDay) s.Limits.PerTenantPerDay = perTenantDay;
                    if (lim.VerificationsPerHour is { } verifications) s.Limits.VerificationsPerHour = verifications;
                }
            }, ct);
            // The response carries no settings; the current state is available from the GET route.
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/admin/notifications/test", async (
            AdminNotifyTestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // A missing channel is passed on as an empty string, so the service, not this route,
            // decides how to refuse it. The recipient is passed unchanged.
            var result = await notify.SendAdminTestAsync(admin, req.Channel ?? string.Empty, req.To, ct);
            return ToResult(result);
        });

        // ── admin: SMS credits ──────────────────────────────────────────────────────────────────
        app.MapPost("/api/admin/notifications/sms/credits", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // The sender is built from the current settings on each call. When it reports
            // IsConfigured as false, the route answers before any provider request is made.
            var sender = await notify.CreateSmsSenderAsync(ct);
            if (!sender.IsConfigured)
                return Results.BadRequest(new { error = "NOTIFY_NOT_CONFIGURED", message = "SMS is switched off or UserKey and password are missing." });

            // A provider failure here returns 400 with the provider status attached. ToResult
            // would have mapped NOTIFY_PROVIDER_ERROR to 502 instead.
            var result = await sender.CheckCreditsAsync(ct);
            return result.Ok
                ? Results.Ok(new { ok = true, credits = result.Credits })
                : Results.BadRequest(new { error = "NOTIFY_PROVIDER_ERROR", message = result.Error ?? "ASPSMS error.", status = result.Status });
        });

        // ── admin: one-tap Telegram wiring ──────────────────────────────────────────────────────
        app.MapPost("/api/admin/notifications/telegram/setup", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // The resolved public base URL is passed to the Telegram setup. AdminViewAsync derives
            // the displayed webhook addresses from the same resolver.
            var baseUrl = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);
            var result = await notify.SetupTelegramAsync(baseUrl, ct);
            // On success the service's message is returned. ToResult would drop it, because its
            // success body is only ok:true.
            return result.Ok
                ? Results.Ok(new { ok = true, message = result.Message })
                : ToResult(result);
        });

        // Reachability check of an external provider.
        app.MapPost("/api/admin/notifications/{channel}/check", async (
            string channel, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // Channel matching is exact and case-sensitive. Only "signal" and "waha" are handled;
            // any other value falls through to NOTIFY_UNKNOWN_CHANNEL.
            if (channel == "signal")
            {
                // A null client means the service found the settings incomplete, so no request is
                // made to the provider.
                var client = await notify.CreateSignalAsync(ct);
                if (client is null)
                    return Results.BadRequest(new { error = "NOTIFY_NOT_CONFIGURED", message = "Signal API URL or number is missing." });
                // The provider's info string is returned as it is on success and used as the error
                // message, with a prefix, on failure.
                var (ok, info) = await client.AboutAsync(ct);
                return ok ? Results.Ok(new { ok = true, info }) : Results.BadRequest(new { error = "NOTIFY_PROVIDER_ERROR", message = "Signal API: " + info });
            }
            if (channel == "waha")
            {
                var client = await notify.CreateWahaAsync(ct);
                if (client is null)
                    return Results.BadRequest(new { error = "NOTIFY_NOT_CONFIGURED", message = "WAHA URL is missing." });
                var (ok, info) = await client.GetSessionStatusAsync(ct);
                return ok ? Results.Ok(new { ok = true, info }) : Results.BadRequest(new { error = "NOTIFY_PROVIDER_ERROR", message = "WAHA: " + info });
            }
            return Results.BadRequest(new { error = "NOTIFY_UNKNOWN_CHANNEL", message = "Unknown channel." });
        });

        app.MapGet("/api/admin/notifications/audit", async (
            int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;

            // With no limit given, 200 entries are returned. The value is clamped to the range 1
            // to 2000, so 0 gives 1 and 5000 gives 2000.
            var take = Math.Clamp(limit ?? 200, 1, 2000);
            // Principal names are cached for this request only, so an id that appears in many
            // entries costs one store lookup. A principal the store cannot find is cached as an
            // empty name.
            var names = new Dictionary<Guid, string>();
            var rows = new List<object>();
            // The audit list is reversed before Take, so the last-stored entries come first and
            // the oldest ones are cut off by the limit.
            foreach (var e in notify.State.Audit.AsEnumerable().Reverse().Take(take))
            {
                // Entries without a principal (system sends) show an empty user.
                var who = string.Empty;
                // The cache is checked first and only a miss reaches the store. When PrincipalId
                // is null, who stays empty.
                if (e.PrincipalId is { } pid && !names.TryGetValue(pid, out who))
                {
                    var u = await store.GetPrincipalByIdAsync(pid, ct);
                    who = u?.Name ?? string.Empty;
                    names[pid] = who;
                }
                rows.Add(new
                {
                    atUtc = e.AtUtc,
                    user = who,
                    tenantId = e.TenantId,
                    e.Channel,
                    e.Kind,
                    e.Outcome,
                    e.RecipientMasked,
                    e.Segments,
                    e.ProviderStatus,
                    e.Actor
                });
            }
            return Results.Ok(new { items = rows });
        });

        // ── user ──────────────────────────────────────────────────────────────────────────────────
        app.MapGet("/api/mail/notifications", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            // The second tuple item is ignored. Without a signed-in principal the route returns
            // 401 before touching the service.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The response is the full user view, built from the current admin settings and this
            // user's prefs.
            return Results.Ok(UserView(user, notify, push));
        });

        app.MapPut("/api/mail/notifications", async (
            UserNotifyPrefsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Quiet hours are built only when the request includes them. A missing start, end or
            // zone takes the default shown, so {enabled:true} alone means 22:00 to 07:00 in
            // Europe/Zurich. A missing Quiet block is passed on as null.
            var quiet = req.Quiet is null ? null : new QuietHours
            {
                Enabled = req.Quiet.Enabled,
                Start = req.Quiet.Start ?? "22:00",
                End = req.Quiet.End ?? "07:00",
                TimeZone = req.Quiet.TimeZone ?? "Europe/Zurich"
            };
            // All preference fields go to the service, which does the checking. Success returns
            // the refreshed user view; failure goes through ToResult.
            var result = await notify.UpdatePrefsAsync(user, req.Channels, req.CalendarReminders, req.VipMail, req.VipSenders, quiet, req.Language, ct);
            return result.Ok ? Results.Ok(UserView(user, notify, push)) : ToResult(result);
        });

        app.MapDelete("/api/mail/notifications", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Opting out is unconditional here; the view returned afterwards shows the resulting
            // prefs.
            await notify.OptOutAllAsync(user, ct);
            return Results.Ok(UserView(user, notify, push));
        });

        app.MapPost("/api/mail/notifications/sms/start", async (
            UserNotifySmsStartDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // A missing number becomes an empty string, leaving rejection to the service. Language
            // is passed through as sent.
            var result = await notify.StartSmsVerificationAsync(user, req.Number ?? string.Empty, req.Language, ct);
            // Success returns only ok. The pending number and its expiry appear in the user view
            // while a code hash is stored.
            return result.Ok ? Results.Ok(new { ok = true }) : ToResult(result);
        });

        app.MapPost("/api/mail/notifications/sms/confirm", async (
            UserNotifySmsConfirmDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The code is passed as sent; ToResult maps NOTIFY_TOO_MANY_ATTEMPTS to 429.
            var result = await notify.ConfirmSmsVerificationAsync(user, req.Code, ct);
            return result.Ok ? Results.Ok(UserView(user, notify, push)) : ToResult(result);
        });

        app.MapDelete("/api/mail/notifications/sms", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            await notify.RemoveSmsAsync(user, ct);
            return Results.Ok(UserView(user, notify, push));
        });

        app.MapPost("/api/mail/notifications/link/{channel}", async (
            string channel, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // StartLinkAsync returns either an offer or a failed result, and a null offer means
            // the result holds the reason. This route does not check the channel against
            // NotificationChannels; the service handles unknown names.
            var (offer, result) = await notify.StartLinkAsync(user, channel, ct);
            if (offer is null) return ToResult(result);
            // The same link URL is returned both as text and as a QR code SVG, together with the
            // short code to show the user and the expiry.
            return Results.Ok(new
            {
                channel = offer.Channel,
                code = offer.DisplayCode,
                url = offer.Url,
                qrSvg = QrCodeSvgGenerator.GenerateSvg(offer.Url, 3),
                expiresAtUtc = offer.ExpiresAtUtc,
                verifyRequired = channel == "signal"
            });
        });

        app.MapDelete("/api/mail/notifications/link/{channel}", async (
            string channel, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, WebPushService push, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The known-channel check comes first, so an unknown name gets 400 without any change
            // to prefs.
            if (!NotificationChannels.IsKnown(channel))
                return Results.BadRequest(new { error = "NOTIFY_UNKNOWN_CHANNEL", message = "Unknown channel." });
            await notify.UnlinkAsync(user, channel, ct);
            return Results.Ok(UserView(user, notify, push));
        });

        app.MapPost("/api/mail/notifications/test/{channel}", async (
            string channel, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!NotificationChannels.IsKnown(channel))
                return Results.BadRequest(new { error = "NOTIFY_UNKNOWN_CHANNEL", message = "Unknown channel." });
            // The test goes to this user's own linked address on the chosen channel, and rate or
            // send errors map through ToResult.
            var result = await notify.SendUserTestAsync(user, channel, ct);
            return ToResult(result);
        });

        app.MapPost("/api/mail/notifications/devices", async (
            UserNotifyDeviceDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Platform, token and name are passed through unchanged; the service decides whether
            // the device is accepted.
            var result = await notify.RegisterDeviceAsync(user, req.Platform, req.Token, req.Name, ct);
            return ToResult(result);
        });

        app.MapDelete("/api/mail/notifications/devices/{id:guid}", async (
            Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, NotificationService notify, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The route answers 200 whatever the outcome; removed carries the service's boolean.
            var removed = await notify.RemoveDeviceAsync(user, id, ct);
            return Results.Ok(new { removed });
        });

        // ── inbound webhooks — authenticated by the provider's own secrets, never by a session ──
        app.MapPost("/api/notify/telegram/webhook", async (HttpContext http, NotificationService notify, CancellationToken ct) =>
        {
            // A missing header reads as an empty string. The secret is checked before the body is
            // read, so a caller without it gets 401 and the body is never buffered.
            var secret = http.Request.Headers["X-Telegram-Bot-Api-Secret-Token"].ToString();
            if (!await notify.VerifyTelegramSecretAsync(secret, ct)) return Results.Unauthorized();
            // Null means the body went over MaxWebhookBody.
            var body = await ReadBodyAsync(http, ct);
            if (body is null) return Results.BadRequest();
            try
            {
                // Malformed JSON throws JsonException and yields 400. A body that is the JSON
                // literal null parses to null and is acknowledged with 200 without being handled.
                if (JsonNode.Parse(body) is { } update) await notify.HandleTelegramUpdateAsync(update, ct);
            }
            catch (JsonException) { return Results.BadRequest(); }
            return Results.Ok();
        });

        // Cloud API verification handshake (Meta calls GET once when the webhook is registered).
        app.MapGet("/api/notify/whatsapp/webhook", (HttpContext http, NotificationService notify) =>
        {
            // This is the Cloud API subscription handshake. Every condition below must hold before
            // the challenge is echoed back.
            var q = http.Request.Query;
            var wa = notify.Settings.WhatsApp;
            var token = q["hub.verify_token"].ToString();
            // An empty stored verify token refuses every handshake, so an empty hub.verify_token
            // can never match. FixedTimeEquals returns false at once when the byte lengths differ,
            // and otherwise compares every byte without an early exit.
            var ok = wa.Enabled && wa.Provider == "cloud"
                && q["hub.mode"] == "subscribe"
                && wa.VerifyToken.Length > 0
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(wa.VerifyToken));
            // On success the hub.challenge value is echoed back as plain text. Any failed
            // condition returns 403.
            return ok ? Results.Text(q["hub.challenge"].ToString()) : Results.StatusCode(StatusCodes.Status403Forbidden);
        });

        app.MapPost("/api/notify/whatsapp/webhook", async (HttpContext http, NotificationService notify, CancellationToken ct) =>
        {
            // When WhatsApp is off, or the provider is not "cloud", the route answers 404 before
            // reading the body.
            if (notify.Settings.WhatsApp.Provider != "cloud" || !notify.Settings.WhatsApp.Enabled)
                return Results.NotFound();
            // The raw bytes are kept because the signature is checked over exactly these bytes,
            // before any parsing.
            var body = await ReadBodyAsync(http, ct);
            if (body is null) return Results.BadRequest();
            // A missing signature header becomes an empty string, and the service decides whether
            // that fails.
            if (!await notify.VerifyWhatsAppSignatureAsync(http.Request.Headers["X-Hub-Signature-256"].ToString(), body, ct))
                return Results.Unauthorized();
            try
            {
                // One payload can hold several messages. Each sender, text and media triple is
                // handed to HandleInboundAsync in order under the "whatsapp" channel. A
                // JsonException returns 400 even if earlier messages were already handled.
                foreach (var (from, body2, media) in WhatsAppCloudClient.ParseWebhook(JsonNode.Parse(body)))
                    await notify.HandleInboundAsync("whatsapp", from, body2, media, ct);
            }
            catch (JsonException) { return Results.BadRequest(); }
            return Results.Ok();
        });

        app.MapPost("/api/notify/waha/webhook", async (HttpContext http, NotificationService notify, CancellationToken ct) =>
        {
            // The body is read before verification because the HMAC covers the body. Both the HMAC
            // header and the algorithm header are passed to the service as they are.
            var body = await ReadBodyAsync(http, ct);
            if (body is null) return Results.BadRequest();
            if (!await notify.VerifyWahaSignatureAsync(
                    http.Request.Headers["X-Webhook-Hmac"].ToString(),
                    http.Request.Headers["X-Webhook-Hmac-Algorithm"].ToString(), body, ct))
                return Results.Unauthorized();
            try
            {
                // A null parse result is acknowledged with 200 and nothing is handled. Otherwise
                // the three items go in the same sender, text, media order as the Cloud route,
                // also under the "whatsapp" channel.
                if (WahaClient.ParseWebhook(JsonNode.Parse(body)) is { } inbound)
                    await notify.HandleInboundAsync("whatsapp", inbound.Item1, inbound.Item2, inbound.Item3, ct);
            }
            catch (JsonException) { return Results.BadRequest(); }
            return Results.Ok();
        });
    }

    /// <summary>
    /// Returns the body as bytes, or null when it is larger than MaxWebhookBody (256 KiB). Callers
    /// turn null into 400.
    /// </summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpContext http, CancellationToken ct)
    {
        // A declared length over the cap is refused without reading. Bodies that have no length
        // header, or a wrong one, are still capped by the loop below.
        if (http.Request.ContentLength is > MaxWebhookBody) return null;
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        // The body is read in 16 KiB chunks, and the size is checked after each write, so at most
        // one chunk past the cap is buffered. A body of exactly 262144 bytes passes; 262145 bytes
        // returns null.
        while ((read = await http.Request.Body.ReadAsync(buffer, ct)) > 0)
        {
            ms.Write(buffer, 0, read);
            if (ms.Length > MaxWebhookBody) return null;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Success always gives 200 with ok:true and drops the message. On failure, rate and limit
    /// codes give 429, send and provider codes give 502, and any other code, including null, gives
    /// 400. For example NOTIFY_MONTHLY_LIMIT returns 429 with its error and message.
    /// </summary>
    private static IResult ToResult(NotifyResult r) => r.Ok
        ? Results.Ok(new { ok = true })
        : Results.Json(new { error = r.Error, message = r.Message }, statusCode: r.Error switch
        {
            "NOTIFY_RATE_LIMITED" or "NOTIFY_TOO_SOON" or "NOTIFY_MONTHLY_LIMIT" or "NOTIFY_TOO_MANY_ATTEMPTS" => 429,
            "NOTIFY_SEND_FAILED" or "NOTIFY_PROVIDER_ERROR" or "NOTIFY_PROVIDER_UNREACHABLE" => 502,
            _ => 400
        });

    /// <summary>A chat base URL has to be a plain http(s) origin before we send anyone to it.</summary>
    private static bool IsHttpUrl(string s)
        => Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
           && u.UserInfo.Length == 0;

    /// <summary>
    /// Builds the admin GET payload: current settings, with each sealed secret reduced to a set or
    /// not-set flag, per-channel availability, webhook addresses built from the public base URL,
    /// and this month's SMS counts per tenant. The WhatsApp verify token is included as stored.
    /// </summary>
    private static async Task<object> AdminViewAsync(HttpContext http, IMailStore store, NotificationService notify, CancellationToken ct)
    {
        var s = notify.Settings;
        var baseUrl = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);

        // Tenant names are loaded once into a dictionary, so each counter row is named without
        // another store call.
        var tenants = (await store.ListTenantsAsync(ct)).ToDictionary(t => t.Id, t => t.Name);
        // Only counter keys that start with "sms|" and end with "|m|" plus the current UTC yyyyMM
        // are kept. Other channels and other months are skipped.
        var monthSuffix = "|m|" + DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture);
        var counters = notify.State.Counters
            .Where(kv => kv.Key.StartsWith("sms|", StringComparison.Ordinal) && kv.Key.EndsWith(monthSuffix, StringComparison.Ordinal))
            .Select(kv =>
            {
                // The second pipe-separated part of the key must be a Guid in 32-hex-digit "N"
                // form; anything else becomes Guid.Empty. A tenant missing from the list is shown
                // by its Guid string, and rows are sorted with the highest count first.
                var tenant = Guid.TryParseExact(kv.Key.Split('|')[1], "N", out var g) ? g : Guid.Empty;
                return new { tenantId = tenant, name = tenants.GetValueOrDefault(tenant, tenant.ToString()), smsThisMonth = kv.Value };
            })
            .OrderByDescending(x => x.smsThisMonth)
            .ToList();

        return new
        {
            sms = new
            {
                enabled = s.Sms.Enabled,
                provider = s.Sms.Provider,
                userKey = s.Sms.UserKey,
                passwordSet = s.Sms.PasswordProtected.Length > 0,
                originator = s.Sms.Originator,
                defaultCountryCode = s.Sms.DefaultCountryCode,
                tenantMonthlyLimit = s.Sms.TenantMonthlyLimit,
                maxSegments = s.Sms.MaxSegments,
                forceGsm7Bit = s.Sms.ForceGsm7Bit,
                available = notify.IsChannelAvailable("sms")
            },
            push = new
            {
                enabled = s.Push.Enabled,
                providerConfigured = false,
                available = notify.IsChannelAvailable("push")
            },
            telegram = new
            {
                enabled = s.Telegram.Enabled,
                tokenSet = s.Telegram.BotTokenProtected.Length > 0,
                botUsername = s.Telegram.BotUsername,
                mode = s.Telegram.Mode,
                secretSet = s.Telegram.WebhookSecretProtected.Length > 0,
                webhookUrl = baseUrl.TrimEnd('/') + "/api/notify/telegram/webhook",
                available = notify.IsChannelAvailable("telegram")
            },
            signal = new
            {
                enabled = s.Signal.Enabled,
                baseUrl = s.Signal.BaseUrl,
                number = s.Signal.Number,
                tokenSet = s.Signal.ApiTokenProtected.Length > 0,
                verifyRequired = true,
                available = notify.IsChannelAvailable("signal")
            },
            whatsapp = new
            {
                enabled = s.WhatsApp.Enabled,
                provider = s.WhatsApp.Provider,
                businessNumber = s.WhatsApp.BusinessNumber,
                phoneNumberId = s.WhatsApp.PhoneNumberId,
                apiVersion = s.WhatsApp.ApiVersion,
                tokenSet = s.WhatsApp.AccessTokenProtected.Length > 0,
                appSecretSet = s.WhatsApp.AppSecretProtected.Length > 0,
                verifyToken = s.WhatsApp.VerifyToken,
                webhookUrl = baseUrl.TrimEnd('/') + "/api/notify/whatsapp/webhook",
                reminderTemplate = s.WhatsApp.ReminderTemplate,
                vipMailTemplate = s.WhatsApp.VipMailTemplate,
                testTemplate = s.WhatsApp.TestTemplate,
                templateLanguage = s.WhatsApp.TemplateLanguage,
                wahaUrl = s.WhatsApp.WahaUrl,
                wahaSession = s.WhatsApp.WahaSession,
                wahaApiKeySet = s.WhatsApp.WahaApiKeyProtected.Length > 0,
                wahaHmacSet = s.WhatsApp.WahaHmacKeyProtected.Length > 0,
                wahaWebhookUrl = baseUrl.TrimEnd('/') + "/api/notify/waha/webhook",
                available = notify.IsChannelAvailable("whatsapp")
            },
            limits = s.Limits,
            smsThisMonth = counters
        };
    }

    /// <summary>
    /// Builds the user GET payload from this user's prefs plus the admin settings that affect what
    /// the client may offer.
    /// </summary>
    private static object UserView(Principal user, NotificationService notify, WebPushService push)
    {
        // A user with no prefs yet gets a blank prefs object for their id and tenant. It is used
        // only for display; this method stores nothing.
        var p = notify.Prefs(user.Id) ?? new UserNotificationPrefs { PrincipalId = user.Id, TenantId = user.TenantId };
        var admin = notify.Settings;
        // Availability is looked up for every channel in NotificationChannels.All and keyed by the
        // channel name.
        var providers = NotificationChannels.All.ToDictionary(c => c, c => notify.IsChannelAvailable(c));
        var whatsappProvider = admin.WhatsApp.Provider;
        // PNG media is reported for both WhatsApp providers; voice notes only when the provider is
        // "waha".
        var whatsappSupportsMedia = new { png = true, voiceNote = admin.WhatsApp.Provider == "waha" };
        // The pending number and expiry are shown only while PendingCodeHash is non-empty;
        // otherwise the number is empty and the expiry is null. The device count and the
        // per-principal maximum both come from WebPushService.
        return new
        {
            providers,
            whatsappProvider,
            whatsappSupportsMedia,
            channels = p.Channels,
            calendarReminders = p.CalendarReminders,
            vipMail = p.VipMail,
            vipSenders = p.VipSenders,
            quiet = p.Quiet,
            language = p.Language,
            sms = new
            {
                number = p.Sms.Number,
                verified = p.Sms.Verified,
                verifiedAtUtc = p.Sms.VerifiedAtUtc,
                pendingNumber = p.Sms.PendingCodeHash.Length > 0 ? p.Sms.PendingNumber : string.Empty,
                pendingExpiresAtUtc = p.Sms.PendingCodeHash.Length > 0 ? p.Sms.PendingExpiresAtUtc : null,
                defaultCountryCode = admin.Sms.DefaultCountryCode
            },
            telegram = Chat(p.Telegram),
            signal = Chat(p.Signal),
            whatsapp = Chat(p.WhatsApp),
            devices = new { count = push.ListFor(user.Id).Count, maxDevices = WebPushService.MaxPerPrincipal }
        };
    }

    /// <summary>
    /// An unlinked channel is rendered as null. A linked one exposes only its display name, address
    /// and link time.
    /// </summary>
    internal static object? Chat(ChatLink? c) => c is null ? null : new
    {
        displayName = c.DisplayName,
        address = c.Address,
        linkedAtUtc = c.LinkedAtUtc
    };
    /// <summary>
    /// Rejects what the settings cannot hold: a Telegram mode other than polling/webhook, a
    /// WhatsApp provider other than cloud/waha, a Signal or WAHA address that is no absolute
    /// http(s) URL, and negative counts or limits. Null fields are not checked (they keep the
    /// stored value).
    /// </summary>
    private static (string Error, string Message)? Validate(AdminNotifySettingsDto req)
    {
        // This local helper hides the class-level IsHttpUrl inside Validate. Null or blank counts
        // as valid, so a blank URL passes here and is stored as empty by the PUT handler.
        static bool IsHttpUrl(string? u) => string.IsNullOrWhiteSpace(u)
            || (Uri.TryCreate(u.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
        // Checks run in order and return the first failure. Comparisons are exact, so "Polling"
        // with a capital letter is refused.
        if (req.Telegram?.Mode is { } mode && mode is not ("polling" or "webhook"))
            return ("INVALID_TELEGRAM_MODE", "Telegram mode must be 'polling' or 'webhook'.");
        if (req.WhatsApp?.Provider is { } provider && provider is not ("cloud" or "waha"))
            return ("INVALID_WHATSAPP_PROVIDER", "WhatsApp provider must be 'cloud' or 'waha'.");
        if (!IsHttpUrl(req.Signal?.BaseUrl))
            return ("INVALID_SIGNAL_URL", "The Signal base URL must be an absolute http(s) URL.");
        if (!IsHttpUrl(req.WhatsApp?.WahaUrl))
            return ("INVALID_WAHA_URL", "The WAHA URL must be an absolute http(s) URL.");
        // Null counts pass, because "c is < 0" is false for null. PerUserPerDay set to -1 gives
        // INVALID_LIMIT, while 0 is accepted.
        int?[] counts =
        [
            req.Sms?.TenantMonthlyLimit, req.Sms?.MaxSegments,
            req.Limits?.PerUserPerHour, req.Limits?.PerUserPerDay, req.Limits?.PerTenantPerHour,
            req.Limits?.PerTenantPerDay, req.Limits?.VerificationsPerHour,
        ];
        if (counts.Any(c => c is < 0))
            return ("INVALID_LIMIT", "Counts and limits must not be negative.");
        // A null result means every check passed.
        return null;
    }
}
