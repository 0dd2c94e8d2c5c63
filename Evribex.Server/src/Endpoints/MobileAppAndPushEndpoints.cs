/*
 * Maps the HTTP routes a mobile mail app uses. Two anonymous well-known documents tie the app to
 * this host for link handling and credential sharing, and a group of push routes follows. Device
 * registration, unregistration and the test push authenticate the user session and hand the work
 * to MobileAppPushService; registration gathers one binding per principal from the request session
 * and from keyring sessions. The poll and notification-action routes skip session auth and instead
 * resolve a device entry from the bearer poll token returned at registration, so a device must
 * register before it can poll or act. Notification actions update or move messages through
 * IMailStore.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class MobileAppAndPushEndpoints
{
    /// <summary>
    /// Extension method called at startup to register every route below; each handler takes its
    /// services from dependency injection per request.
    /// </summary>
    public static void MapMobileAppAndPushEndpoints(this IEndpointRouteBuilder app)
    {
        // Apple association document, public and cached for an hour. The app identifier comes from
        // MobileApp:AppleAppId, with the built-in value used when the key is absent; the same
        // identifier is listed for universal links and for shared web credentials.
        app.MapGet("/.well-known/apple-app-site-association", (HttpContext http, IConfiguration config) =>
        {
            var appId = config["MobileApp:AppleAppId"] ?? "APPLE_TEAM_ID.com.garnonia.evribex";
            http.Response.Headers.CacheControl = "public, max-age=3600";
            return Results.Json(new
            {
                applinks = new
                {
                    details = new object[]
                    {
                        new
                        {
                            // Only paths matching these components open in the app: the webmail
                            // root, anything below it, and invitation links.
                            appIDs = new[] { appId },
                            components = new object[]
                            {
                                new Dictionary<string, string> { ["/"] = "/mail", ["comment"] = "Webmail" },
                                new Dictionary<string, string> { ["/"] = "/mail/*", ["comment"] = "Webmail deep links" },
                                new Dictionary<string, string> { ["/"] = "/invite/*", ["comment"] = "Calendar invitations" },
                            },
                        },
                    },
                },
                webcredentials = new { apps = new[] { appId } },
            });
        }).AllowAnonymous();

        // Android Digital Asset Links document naming the package allowed to handle this host's
        // links and share its login credentials, also cached for an hour.
        app.MapGet("/.well-known/assetlinks.json", (HttpContext http, IConfiguration config) =>
        {
            var packageName = config["MobileApp:AndroidPackageName"] ?? "com.garnonia.evribex";
            // A missing or empty section yields an empty array rather than null, so the fallback
            // check below sees Length 0.
            var fingerprints = config.GetSection("MobileApp:AndroidSha256Fingerprints").Get<string[]>() ?? Array.Empty<string>();
            // The built-in fingerprint is substituted only when nothing is configured and the
            // package name is the default one; a custom package name without fingerprints
            // publishes an empty list.
            if (fingerprints.Length == 0 && packageName.Equals("com.garnonia.evribex", StringComparison.Ordinal))
                fingerprints = new[] { "AD:18:F0:5E:AE:C8:F3:AA:8E:06:E1:60:6E:C0:E9:C4:80:FF:73:A6:A5:5C:3E:D0:71:05:1F:0A:22:44:33:13" };
            http.Response.Headers.CacheControl = "public, max-age=3600";
            return Results.Json(new object[]
            {
                new
                {
                    relation = new[] { "delegate_permission/common.handle_all_urls", "delegate_permission/common.get_login_creds" },
                    target = new
                    {
                        @namespace = "android_app",
                        package_name = packageName,
                        sha256_cert_fingerprints = fingerprints,
                    },
                },
            });
        }).AllowAnonymous();

        // Routes below share the /api/mail/push prefix; poll and ack-action opt out of the session
        // requirement with AllowAnonymous and authenticate with the poll token instead.
        var push = app.MapGroup("/api/mail/push");

        // Phone registers device for push; binds the current session and any valid keyring sessions.
        push.MapPost("/devices", async (
            MobileDeviceRegisterRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService authSvc,
            MobileAppPushService mobilePush,
            CancellationToken ct) =>
        {
            // Both the principal and its session grant are required, since the grant's expiry may
            // become the binding's expiry.
            var (principal, sessionGrant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null || sessionGrant is null)
                return Results.Unauthorized();

            var rawToken = HttpAuthHelper.ExtractRawToken(http);
            // The session hash is stored only when the raw request token validates on its own and
            // belongs to the same principal; otherwise the binding carries no hash and expires
            // MaxBindingLifetime from now rather than at the session's expiry.
            var includeApiSession = rawToken is not null
                && authSvc.TryValidateSession(rawToken, out var apiGrant)
                && apiGrant?.PrincipalId == principal.Id;

            var bindings = new List<MobileAppDeviceBinding>
            {
                new()
                {
                    PrincipalId = principal.Id,
                    SessionHash = includeApiSession ? WebAuthnAndStepUpService.HashSessionToken(rawToken!) : null,
                    ExpiresAtUtc = includeApiSession ? sessionGrant.ExpiresAtUtc : DateTimeOffset.UtcNow.Add(MobileAppPushService.MaxBindingLifetime),
                },
            };

            // Keyring sessions add further accounts signed in on the same device, each bound with
            // its own session hash and expiry.
            foreach (var (rawTok, grant) in HttpAuthHelper.GetValidKeyringSessions(http, authSvc))
            {
                // One binding per principal: a keyring session for the signed-in principal, or a
                // second session for an account already added, is skipped, so the first binding
                // wins.
                if (bindings.Any(b => b.PrincipalId == grant.PrincipalId))
                    continue;
                var p = await store.GetPrincipalByIdAsync(grant.PrincipalId, ct);
                // Inactive or soft-deleted principals are left out even when their session is
                // still valid.
                if (p is not null && p.IsActive && p.DeletedAtUtc is null)
                {
                    bindings.Add(new MobileAppDeviceBinding
                    {
                        PrincipalId = p.Id,
                        SessionHash = WebAuthnAndStepUpService.HashSessionToken(rawTok),
                        ExpiresAtUtc = grant.ExpiresAtUtc,
                    });
                }
            }

            // The service returns the device id and the poll token the device later sends as its
            // bearer on /poll and /ack-action, plus the current sequence and backlog to start
            // polling from.
            var (deviceId, pollToken, pollSeq, eventBacklog) = await mobilePush
                .RegisterOrUpdateDeviceAsync(bindings, req, ct)
                .ConfigureAwait(false);

            // The configured flags tell the app which delivery channels the server has set up;
            // accountsBound is a constant true.
            return Results.Ok(new
            {
                deviceId,
                pollToken,
                pollSeq,
                eventBacklog,
                apnsConfigured = mobilePush.IsApnsConfigured,
                fcmConfigured = mobilePush.IsFcmConfigured,
                relayConfigured = mobilePush.IsRelayConfigured,
                accountsBound = true,
            });
        });

        push.MapDelete("/devices/{deviceId}", async (
            string deviceId,
            bool? allAccounts,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService authSvc,
            MobileAppPushService mobilePush,
            CancellationToken ct) =>
        {
            // Only the principal is needed here; its id limits what the service may remove.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            // With allAccounts true the whole device is removed, but only when the signed-in
            // principal is bound to it. Any other value, including a missing one, limits the
            // removal to the signed-in principal's binding.
            var removed = await mobilePush.UnregisterDeviceAsync(
                    deviceId,
                    principal.Id,
                    allAccounts == true,
                    ct)
                .ConfigureAwait(false);
            // Returned with status 200 whether or not anything was removed.
            return Results.Ok(new { removed });
        });

        // Sends a test push event to the signed-in account.
        push.MapPost("/test", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService authSvc,
            MobileAppPushService mobilePush,
            CancellationToken ct) =>
        {
            // The event targets only the caller's own principal id, so a user can test only their
            // own account.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            // Title and body are fixed texts with the account name inserted, and the url opens
            // webmail for this account. The returned sequence number lets the caller spot the
            // event in a later poll.
            var evt = await mobilePush.PublishEventAsync(
                    principal.Id,
                    kind: "test",
                    title: "evribex Push aktiv",
                    body: $"Echtzeit-Benachrichtigungen für {principal.Name} sind verbunden.",
                    url: $"/mail/?account={principal.Id}",
                    ct: ct)
                .ConfigureAwait(false);
            return Results.Ok(new { ok = true, seq = evt.Seq });
        });

        // Device long-poll only (Bearer poll token — not the user session).
        push.MapGet("/poll", async (
            long? since,
            int? waitSec,
            HttpContext http,
            MobileAppPushService mobilePush,
            CancellationToken ct) =>
        {
            // The whole Authorization header, scheme included, is passed on; the service decides
            // whether it names a registered device.
            var bearer = http.Request.Headers.Authorization.ToString();
            var entry = mobilePush.AuthenticatePollToken(bearer);
            if (entry is null)
                return Results.Unauthorized();

            // A missing or negative since becomes 0, and the wait is clamped to 0..25 seconds:
            // waitSec=60 is passed as 25, while waitSec=-3 or none is passed as 0.
            var (latest, backlog, events) = await mobilePush.PollEventsAsync(
                    entry,
                    Math.Max(0, since ?? 0),
                    Math.Clamp(waitSec ?? 0, 0, 25),
                    ct)
                .ConfigureAwait(false);

            // Only these fields of each event reach the client, in a fixed camelCase shape.
            return Results.Ok(new
            {
                latestSeq = latest,
                backlog,
                events = events.Select(e => new
                {
                    seq = e.Seq,
                    kind = e.Kind,
                    principalId = e.PrincipalId,
                    accountEmail = e.AccountEmail,
                    mailboxId = e.MailboxId,
                    messageId = e.MessageId,
                    title = e.Title,
                    body = e.Body,
                    url = e.Url,
                    createdAtUtc = e.CreatedAtUtc,
                }),
            });
        }).AllowAnonymous();

        // Notification swipe / tap actions (poll token — not the user session).
        push.MapPost("/ack-action", async (
            MobilePushAckActionDto req,
            HttpContext http,
            IMailStore store,
            IMailEventBus eventBus,
            MobileAppPushService mobilePush,
            CancellationToken ct) =>
        {
            var bearer = http.Request.Headers.Authorization.ToString();
            // Same poll-token check as /poll; the user session plays no part.
            var entry = mobilePush.AuthenticatePollToken(bearer);
            if (entry is null)
                return Results.Unauthorized();

            // The target principal must be one of the device's active bound accounts, so a token
            // bound to one account cannot act on another account's mail.
            var allowed = await mobilePush.ActiveBoundPrincipalsAsync(entry, ct);
            if (!allowed.Contains(req.PrincipalId))
                return Results.Forbid();

            var meta = await store.GetMessageByIdAsync(req.MessageId, ct).ConfigureAwait(false);
            // A missing message, one owned by a different principal than the request names, or a
            // soft-deleted one all give 404, so callers cannot tell these cases apart.
            if (meta is null || meta.PrincipalId != req.PrincipalId || meta.DeletedAtUtc is not null)
                return Results.NotFound();

            // Actions match case-insensitively after trimming: " MarkRead " becomes "markread"; a
            // null action becomes empty and falls to the default.
            var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
            switch (action)
            {
                case "markread":
                {
                    // An already-seen message is left untouched and publishes no event, so
                    // repeated taps still succeed without a second write.
                    if ((meta.Flags & MessageFlags.Seen) == 0)
                    {
                        // Seen is added to the existing flags with keywords kept, and the event
                        // carries the ModSeq read before the update.
                        var flags = meta.Flags | MessageFlags.Seen;
                        await store.UpdateMessageFlagsAsync(meta.Id, flags, meta.Keywords, ct).ConfigureAwait(false);
                        eventBus.Publish(new MessageFlagsChangedEvent(
                            meta.PrincipalId,
                            meta.MailboxId,
                            meta.Id,
                            meta.Uid,
                            meta.ModSeq,
                            flags));
                    }
                    return Results.Ok(new { ok = true, action = "markRead" });
                }
                case "archive":
                {
                    var mailboxes = await store.ListMailboxesAsync(req.PrincipalId, ct).ConfigureAwait(false);
                    // The first mailbox marked Archive is used; with none, or when the message is
                    // already there, nothing moves but the response still reports success.
                    var archive = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Archive);
                    if (archive is not null && archive.Id != meta.MailboxId)
                        await store.MoveMessageAsync(meta.Id, archive.Id, ct).ConfigureAwait(false);
                    return Results.Ok(new { ok = true, action = "archive" });
                }
                case "delete":
                {
                    var mailboxes = await store.ListMailboxesAsync(req.PrincipalId, ct).ConfigureAwait(false);
                    // Delete means moving to the first Trash mailbox, not removing; with no Trash
                    // mailbox or the message already in it, nothing changes and success is still
                    // reported.
                    var trash = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash);
                    if (trash is not null && trash.Id != meta.MailboxId)
                        await store.MoveMessageAsync(meta.Id, trash.Id, ct).ConfigureAwait(false);
                    return Results.Ok(new { ok = true, action = "delete" });
                }
                default:
                    // Any other action, including an empty one, is rejected with 400.
                    return Results.BadRequest(new { error = "Unsupported action." });
            }
        }).AllowAnonymous();
    }
}
