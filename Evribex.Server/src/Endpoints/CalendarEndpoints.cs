/*
 * Maps the mail calendar's HTTP surface onto minimal-API routes and delegates nearly all work to
 * CalendarService, MicrosoftTeamsService, SharingService, CalendarSettingsService and IMailStore.
 * Authenticated web routes resolve the principal first and return 401 when none is found, while
 * admin routes go through AdminEndpoints.RequireAdminAsync with a required role. The Teams connect
 * and callback routes share a nonce through a path-scoped cookie, so connect must run in the same
 * browser before the callback. The anonymous invite routes identify the invitation only by its
 * token and render server-built HTML whose inline script is unlocked by a per-response CSP nonce.
 * Small private helpers translate service results, language, time zone and base URL into HTTP
 * responses and mail context.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Calendar endpoints: the web mail calendar REST API, the Microsoft Teams connection, admin calendar
/// settings and shared calendars, and the public invitation pages for external replies.
/// </summary>
public static class CalendarEndpoints
{
    /// <summary>Microsoft-OAuth state cookie; Path-scoped to the callback URL.</summary>
    private const string MsOAuthCookie = "nx_ms_oauth";

    /// <summary>
    /// Registers every route in one call, so it is meant to run once at startup. Web calendar and
    /// Teams routes share the "/api/mail" group, while the admin, callback and invite routes are
    /// mapped on the root builder with absolute paths.
    /// </summary>
    public static void MapCalendarEndpoints(this IEndpointRouteBuilder app)
    {
        // ---------- calendar REST (web group) ----------------------------------
        var group = app.MapGroup("/api/mail");

        // Lists the calendars visible to the signed-in principal. The resolved user is the only
        // input CalendarService.ListForAsync receives, so what appears in the list is decided
        // there.
        group.MapGet("/calendars", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var list = await calendar.ListForAsync(user, ct);
            return Results.Ok(new { calendars = list });
        });

        // Returns events in a time window together with the CalDAV collection URL, the sync token
        // of the default event collection, the Teams connection state and the server's free/busy
        // scope. All query parameters are optional, and the window is normalised below before any
        // expansion happens.
        group.MapGet("/calendar/events", async (DateTimeOffset? from, DateTimeOffset? to, string? calendar, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendars,
            MicrosoftTeamsService teams, CalendarSettingsService settings, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            // Without explicit bounds the window runs from 62 days before now to 400 days after
            // now, which is 462 days and stays under the 800-day cap.
            var f = from ?? DateTimeOffset.UtcNow.AddDays(-62);
            var t = to ?? DateTimeOffset.UtcNow.AddDays(400);
            // An empty or inverted range is widened to exactly one day from the start. For
            // example, from = 10 March and to = 9 March yields 10 to 11 March. The 800-day cap
            // then applies to the corrected range, so from = 1 Jan 2025 with to = 1 Jan 2028 is
            // cut to 800 days after the start.
            if (t <= f) { t = f.AddDays(1); }
            // An overly wide range would expand huge amounts of recurring events — cap the window.
            if (t - f > TimeSpan.FromDays(800)) { t = f.AddDays(800); }
            // ListAsync throws UnauthorizedAccessException when the requested calendar exists but
            // is not readable by this user. That case is turned into a 403 with a FORBIDDEN code
            // instead of letting it surface as a server error.
            List<Dictionary<string, object?>> events;
            try { events = await calendars.ListAsync(user, f, t, ct, calendar); }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Kein Zugriff auf diesen Kalender." }, statusCode: 403);
            }
            // Sync token of the default event collection.
            var col = await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Event, "default", ct);
            // The base URL is resolved once and used for both the collection URL and the
            // well-known CalDAV URL. The user name is lowercased in the collection path, so
            // mixed-case account names map to one URL.
            var baseUrl = await BaseUrlAsync(http);
            // A null connection means Teams is not linked for this mailbox. The response then
            // reports connected = false and a null account, while available still reflects whether
            // Teams is configured server-wide.
            var connection = teams.GetConnection(user.Id);
            return Results.Ok(new
            {
                collection = $"{baseUrl}/dav/calendars/{user.Name.ToLowerInvariant()}/default/",
                wellKnown = $"{baseUrl}/.well-known/caldav",
                syncToken = col?.SyncToken,
                from = f,
                to = t,
                teams = new { available = teams.Available, connected = connection is not null, account = connection?.Account },
                freeBusyScope = settings.Current.FreeBusyScope,
                events,
            });
        });

        // Creates an event from the body. The mail context carries the base URL, the UI language
        // and the time zone used for any invitations the service sends. SaveResult maps the
        // outcome to 200, 404, 409 or 400.
        group.MapPost("/calendar/events", async (WebmailCalendarEventUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var r = await calendar.UpsertAsync(user, req, await CtxAsync(http, req.Language, req.TimeZone), ct);
            return SaveResult(r);
        });

        // Updates an existing event. The path segment is authoritative: the record copy overrides
        // any HrefName the client put in the body, so the body cannot redirect the write to
        // another event.
        group.MapPut("/calendar/events/{hrefName}", async (string hrefName, WebmailCalendarEventUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var r = await calendar.UpsertAsync(user, req with { HrefName = hrefName }, await CtxAsync(http, req.Language, req.TimeZone), ct);
            return SaveResult(r);
        });

        // Moves an event, presumably to another calendar or time as described by CalendarMoveDto.
        // The service reports conflicts through CalendarSaveResult, which SaveResult maps like
        // other saves.
        group.MapPost("/calendar/events/{hrefName}/move", async (string hrefName, CalendarMoveDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var r = await calendar.MoveAsync(user, hrefName, req, await CtxAsync(http, req.Language, req.TimeZone), ct);
            return SaveResult(r);
        });

        // Deletes an event or part of a recurring series. scope and recurrenceId select which
        // occurrences are removed, notify defaults to false so cancellations are only mailed on
        // request, and calendar selects a calendar other than the default.
        group.MapDelete("/calendar/events/{hrefName}", async (string hrefName, string? scope, DateTimeOffset? recurrenceId,
            bool? notify, string? lang, string? tz, string? calendar, string? ifMatch, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CalendarService calendars, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            // 409 on a change since the client's last sync, before any recurrence/cancellation side effect.
            if (!string.IsNullOrWhiteSpace(ifMatch)
                && await calendars.ChangedSinceAsync(user, hrefName, ifMatch, calendar, ct) is { } currentEtag)
            {
                // ChangedSinceAsync yields the current ETag only when it differs from the client's
                // If-Match value. The conflict is answered before DeleteAsync runs, so no
                // occurrence is removed and no cancellation mail is sent for a stale client view.
                return Results.Json(new { error = "EVENT_CONFLICT", message = "The event was changed on another device.", etag = currentEtag }, statusCode: 409);
            }
            // DeleteAsync reports success plus the affected occurrences. A false result becomes a
            // plain 404 with no body, unlike the structured errors SaveResult produces.
            var (ok, occurrences) = await calendars.DeleteAsync(user, hrefName, scope, recurrenceId, notify ?? false, await CtxAsync(http, lang, tz), ct, calendar);
            return ok ? Results.Ok(new { removed = true, occurrences }) : Results.NotFound();
        });

        // Records the user's own participation status on an event, optionally for one occurrence
        // via RecurrenceId. SendReply decides whether the organizer is mailed, using the language
        // and time zone from the request.
        group.MapPost("/calendar/events/{hrefName}/respond", async (string hrefName, CalendarRespondDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var r = await calendar.RespondAsync(user, hrefName, req.PartStat, req.Comment, req.RecurrenceId, req.SendReply, await CtxAsync(http, req.Language, req.TimeZone), ct);
            return SaveResult(r);
        });

        // Returns the public invitation link for an event. With reset = true the service may issue
        // a new token. A null link, for an unknown event or one without a link, becomes 404.
        group.MapPost("/calendar/events/{hrefName}/invite-link", async (string hrefName, bool? reset, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            // The base URL is passed so the returned link is absolute and points at the
            // "/invite/{token}" routes mapped further below.
            var link = await calendar.GetInviteLinkAsync(user, hrefName, reset ?? false, await BaseUrlAsync(http), ct);
            return link is null ? Results.NotFound() : Results.Ok(new { link });
        });

        // Downloads the stored iCalendar text of one event as a file named after its href. The raw
        // data is sent as UTF-8 with a text/calendar content type.
        group.MapGet("/calendar/events/{hrefName}/ics", async (string hrefName, string? calendar, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendars, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var item = await calendars.GetItemAsync(user, hrefName, ct, calendar);
            return item is null ? Results.NotFound() : Results.File(Encoding.UTF8.GetBytes(item.RawData), "text/calendar; charset=utf-8", item.HrefName);
        });

        // Streams one attachment embedded in an event, selected by its zero-based position in the
        // master component's attachment list.
        group.MapGet("/calendar/events/{hrefName}/attachments/{index:int}", async (string hrefName, int index, string? calendar, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendars, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var item = await calendars.GetItemAsync(user, hrefName, ct, calendar);
            // Each step can yield null: a missing item, an unparsable calendar object, or an
            // object without a master component. Any of these leaves files null, and the request
            // ends in 404.
            var files = item is null ? null : Protocols.Calendar.CalendarObject.Parse(item.RawData)?.Master is { } ev ? Protocols.Calendar.CalendarEventFields.GetAttachments(ev) : null;
            // The index must lie inside the list, and the entry must carry inline Data. An
            // attachment that exists only as a reference has no data and also returns 404.
            // Downloads go through UntrustedFileResults with a fallback file name.
            return files is not null && index >= 0 && index < files.Count && files[index].Data is not null
                ? UntrustedFileResults.Download(files[index].Data!, files[index].ContentType, files[index].FileName, "attachment.bin")
                : Results.NotFound();
        });

        // Free/busy lookup for a list of addresses over a UTC range. A missing Emails list is
        // treated as empty rather than rejected.
        group.MapPost("/calendar/freebusy", async (CalendarFreeBusyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            // The service result is returned unchanged. Which addresses are answered is left to
            // CalendarService, which has the user and the free/busy scope setting.
            return Results.Ok(await calendar.FreeBusyAsync(user, req.Emails ?? new List<string>(), req.StartUtc, req.EndUtc, ct));
        });

        // Answers an invitation that arrived as a mail message rather than through a stored event.
        // The message is parsed from its stored MIME blob and handed to the service with the
        // chosen participation status.
        group.MapPost("/messages/{messageId:guid}/calendar-response", async (Guid messageId, CalendarMessageAnswerDto req, HttpContext http, IMailStore store, IBlobStore blobs, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            // LoadMimeAsync returns null both for unknown ids and for messages owned by another
            // principal, so both cases give the same 404.
            var mime = await LoadMimeAsync(store, blobs, user, messageId, ct);
            if (mime is null) { return Results.NotFound(); }
            var r = await calendar.AnswerMessageInviteAsync(user, mime, req.PartStat, req.Comment, req.SendReply, await CtxAsync(http, req.Language, req.TimeZone), ct);
            return SaveResult(r);
        });

        // Applies a cancellation contained in a received mail to the user's calendar. The
        // response's removed field is whatever ApplyMessageCancelAsync reports.
        group.MapPost("/messages/{messageId:guid}/calendar-cancel", async (Guid messageId, HttpContext http, IMailStore store, IBlobStore blobs, WebAuthnAndStepUpService auth, CalendarService calendar, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var mime = await LoadMimeAsync(store, blobs, user, messageId, ct);
            if (mime is null) { return Results.NotFound(); }
            // No SaveResult mapping here: the endpoint always answers 200 once the message is
            // found, and the outcome is only in the removed value.
            return Results.Ok(new { removed = await calendar.ApplyMessageCancelAsync(user, mime, ct) });
        });

        // ---------- Microsoft Teams (per mailbox, own Entra tenant) ------------
        group.MapGet("/integrations/microsoft", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MicrosoftTeamsService teams, CancellationToken ct) =>
        {
            // Reports the Teams connection of the current mailbox. All connection fields are null
            // when no connection exists.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            var c = teams.GetConnection(user.Id);
            return Results.Ok(new { available = teams.Available, connected = c is not null, account = c?.Account, displayName = c?.DisplayName, connectedAtUtc = c?.ConnectedAtUtc });
        });

        // Starts the Microsoft sign-in. It creates a one-time nonce, asks the Teams service for
        // the authorize URL bound to it, and returns that URL for the client to open.
        group.MapPost("/integrations/microsoft/connect", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MicrosoftTeamsService teams, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            try
            {
                // 24 random bytes encode to a 32-character base64url string, which can go into
                // cookies and URLs without further escaping.
                var nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
                // The nonce is given to the service and also stored in the cookie. The callback
                // later passes both the returned state and the cookie value to CompleteAsync,
                // which can then tie the answer to this browser.
                var url = await teams.BuildAuthorizeUrlAsync(user.Id, await BaseUrlAsync(http), nonce, ct);
                // State-cookie pattern: the cookie binds the callback to this browser (CSRF/state).
                http.Response.Cookies.Append(MsOAuthCookie, nonce, new CookieOptions
                {
                    HttpOnly = true, Secure = http.Request.IsHttps, SameSite = SameSiteMode.Lax,
                    Path = "/api/mail/integrations/microsoft/callback", MaxAge = TimeSpan.FromMinutes(15),
                });
                // The cookie only travels to the callback path and expires after 15 minutes.
                // Secure follows the request scheme, so the flow still works over plain HTTP in
                // development.
                return Results.Ok(new { url });
            }
            catch (TeamsException ex) { return Results.BadRequest(new { error = "TEAMS_NOT_CONFIGURED", message = ex.Message }); }
        });

        // Removes the mailbox's Teams connection and always reports removed = true. Whether a
        // connection existed is not checked first.
        group.MapDelete("/integrations/microsoft", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MicrosoftTeamsService teams, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) { return Results.Unauthorized(); }
            await teams.DisconnectAsync(user.Id, ct);
            return Results.Ok(new { removed = true });
        });

        // Microsoft redirects the admin consent here — outside the app session, so this is an anonymous
        // endpoint that identifies the mailbox via the state cookie and redirects back to Settings.
        app.MapGet("/api/mail/integrations/microsoft/callback", async (string? code, string? state, string? error, string? error_description,
            HttpContext http, MicrosoftTeamsService teams, UserLanguageService languages, CancellationToken ct) =>
        {
            // The callback runs without an app session, so language comes from the anonymous
            // request, for example the Accept-Language header, and is used only for error
            // messages.
            var lang = languages.ForAnonymous(http);
            // The cookie value is read before it is deleted below, so this request still sees the
            // nonce while the browser drops it. A second use of the same callback then arrives
            // without the cookie.
            var nonceCookie = http.Request.Cookies[MsOAuthCookie];
            // Deleting must use the same Path the cookie was set with. Otherwise the browser
            // treats it as a different cookie and keeps the original.
            http.Response.Cookies.Delete(MsOAuthCookie, new CookieOptions { Path = "/api/mail/integrations/microsoft/callback" });
            // A provider error, a missing code or a missing state all end here. The message picks
            // "cancelled" for access_denied, a generic rejection when only code or state is
            // missing, and otherwise a text that includes the error code.
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state))
            {
                // The message is URI-escaped into the Settings redirect, so localized text with
                // spaces or non-ASCII characters stays a single query value.
                var msg = error == "access_denied" ? I18n.T(lang, "server.teams.signInCancelled")
                    : string.IsNullOrEmpty(error) ? I18n.T(lang, "server.teams.signInRejected")
                    : I18n.T(lang, "server.teams.signInRejectedCode", new { error });
                return Results.Redirect($"/mail/?settings=integrations&ms=error&msg={Uri.EscapeDataString(msg)}");
            }
            try
            {
                // CompleteAsync exchanges the code and checks state against the cookie nonce.
                // Success redirects to the integrations settings with ms=connected.
                await teams.CompleteAsync(code, state, nonceCookie, ct);
                return Results.Redirect("/mail/?settings=integrations&ms=connected");
            }
            catch (Exception ex) when (ex is TeamsException or HttpRequestException or System.Text.Json.JsonException)
            {
                // Only Teams, HTTP and JSON failures are caught. A TeamsException's own message is
                // shown, while network or parse failures get a generic localized "unreachable"
                // text. Other exception types propagate.
                return Results.Redirect($"/mail/?settings=integrations&ms=error&msg={Uri.EscapeDataString(ex is TeamsException te ? te.Message : I18n.T(lang, "server.teams.oauthUnreachable"))}");
            }
        });

        // ---------- admin REST -------------------------------------------------
        app.MapGet("/api/admin/calendar-settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            CalendarSettingsService settings, CancellationToken ct) =>
        {
            // Only server admins may read or change these server-wide settings. The guard's error
            // result is returned as is.
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }
            // The client secret is never returned. hasSecret only tells whether a protected value
            // is stored, and available reflects whether Teams is configured overall.
            var s = settings.Current;
            // redirectUri is the callback URL admins register with Microsoft. It is derived from
            // the public base URL, with any "/admin" segment removed from the string.
            return Results.Ok(new
            {
                freeBusyScope = s.FreeBusyScope,
                microsoft = new
                {
                    tenantId = s.Microsoft.TenantId,
                    clientId = s.Microsoft.ClientId,
                    hasSecret = s.Microsoft.ClientSecretProtected.Length > 0,
                    available = settings.TeamsConfigured,
                    redirectUri = MicrosoftTeamsService.RedirectUri(await BaseUrlAsync(http)).Replace("/admin", "", StringComparison.Ordinal),
                },
            });
        });

        // Partially updates calendar settings: each field left null in the request keeps its
        // current value.
        app.MapPut("/api/admin/calendar-settings", async (AdminCalendarSettingsDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CalendarSettingsService settings, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }

            // The scope is checked against the allowed set before anything is saved, so an invalid
            // scope rejects the whole request, including any secret change.
            if (req.FreeBusyScope is not null && !CalendarSettingsService.Scopes.Contains(req.FreeBusyScope))
            {
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be off, domain or tenant." });
            }
            // A non-blank secret is trimmed and protected through the server keyring before the
            // update callback runs, so the asynchronous work stays outside the synchronous
            // mutation.
            string? protectedSecret = null;
            if (!string.IsNullOrWhiteSpace(req.MicrosoftClientSecret))
            {
                protectedSecret = await keyring.ProtectAsync("ms-client-secret", req.MicrosoftClientSecret.Trim(), ct);
            }
            // The callback mutates the settings object in place. The order matters for the last
            // two steps: when a new secret and ClearMicrosoftSecret are both sent, the clear runs
            // last and the stored secret ends up empty.
            await settings.UpdateAsync(s =>
            {
                if (req.FreeBusyScope is not null) { s.FreeBusyScope = req.FreeBusyScope; }
                // A tenant id sent as blank text falls back to "organizations" instead of being
                // stored empty. Null leaves the stored tenant untouched.
                if (req.MicrosoftTenantId is not null) { s.Microsoft.TenantId = string.IsNullOrWhiteSpace(req.MicrosoftTenantId) ? "organizations" : req.MicrosoftTenantId.Trim(); }
                if (req.MicrosoftClientId is not null) { s.Microsoft.ClientId = req.MicrosoftClientId.Trim(); }
                if (protectedSecret is not null) { s.Microsoft.ClientSecretProtected = protectedSecret; }
                if (req.ClearMicrosoftSecret) { s.Microsoft.ClientSecretProtected = string.Empty; }
            }, ct);
            return Results.Ok(new { saved = true });
        });

        // Lists shared calendars, which are principals of type Room, with their current calendar
        // grants. Tenant admins may call it as well as server admins.
        app.MapGet("/api/admin/shared-calendars", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }
            // A null tenant filter makes server admins see every tenant, while tenant admins see
            // only their own.
            var all = await store.ListPrincipalsAsync(admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId, null, false, ct);
            var result = new List<object>();
            // Soft-deleted rooms, those with DeletedAtUtc set, are skipped. The delete route below
            // only marks rooms this way, so they stay in the store.
            foreach (var p in all.Where(ai => ai.Type == PrincipalType.Room && ai.DeletedAtUtc is null))
            {
                var grants = new List<object>();
                foreach (var grant in sharing.ListGrantsByOwner(p.Id, ShareResourceKind.Calendar))
                {
                    // Grantee ids are turned into readable names. A missing principal or domain
                    // falls back to the raw id text, and any other grantee kind such as tenant
                    // shows as "*".
                    var grantee = grant.GranteeKind switch
                    {
                        ShareGranteeKind.Principal => (await store.GetPrincipalByIdAsync(grant.GranteeId, ct))?.Name ?? grant.GranteeId.ToString(),
                        ShareGranteeKind.Domain => (await store.GetDomainByIdAsync(grant.GranteeId, ct))?.Name ?? grant.GranteeId.ToString(),
                        _ => "*",
                    };
                    // The grantee kind is sent as its lowercased enum name, and permissions are
                    // reduced to one level string by AccessLevel.
                    grants.Add(new { id = grant.Id, granteeType = grant.GranteeKind.ToString().ToLowerInvariant(), grantee, access = AccessLevel(grant.Permissions) });
                }
                result.Add(new { id = p.Id, displayName = p.DisplayName, address = p.Name, tenantId = p.TenantId, grants });
            }
            return Results.Ok(new { calendars = result });
        });

        // Creates a shared calendar as a new Room principal in the admin's own domain, then makes
        // sure its default DAV collections exist.
        app.MapPost("/api/admin/shared-calendars", async (AdminSharedCalendarDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }
            if (string.IsNullOrWhiteSpace(req.Name)) { return Results.BadRequest(new { error = "MISSING_NAME", message = "Bitte einen Namen angeben." }); }
            // The domain comes from the admin's account. An admin without a domain gets 400
            // NO_DOMAIN, because the address below needs a domain name.
            var domain = admin.DomainId is Guid did ? await store.GetDomainByIdAsync(did, ct) : null;
            if (domain is null) { return Results.BadRequest(new { error = "NO_DOMAIN", message = "Das Admin-Konto hat keine Domain." }); }
            // Each character that is not an ASCII letter or digit becomes '-', and dashes at both
            // ends are trimmed. For example, "Team Room!" becomes "team-room-" and then
            // "team-room". Inner runs of dashes remain.
            var slug = new string(req.Name.Trim().ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            // A name made only of symbols or non-ASCII letters leaves an empty slug, so a fixed
            // word is used instead.
            if (slug.Length == 0) { slug = "kalender"; }
            // The address is calendar-<slug>-<first six hex digits of a new Guid>@<domain>, so two
            // calendars with the same name still get distinct addresses. The principal is a Room
            // with the plain User role.
            var p = new Principal
            {
                TenantId = domain.TenantId, DomainId = domain.Id,
                Type = PrincipalType.Room,
                Name = $"calendar-{slug}-{Guid.NewGuid().ToString("N")[..6]}@{domain.Name}",
                DisplayName = req.Name.Trim(), Role = AdminRole.User, IsActive = true,
            };
            // The principal must be stored before its collections are created, because
            // EnsureDefaultDavCollectionsAsync works from the principal id.
            await store.UpsertPrincipalAsync(p, ct);
            await store.EnsureDefaultDavCollectionsAsync(p.Id, ct);
            return Results.Ok(new { id = p.Id, displayName = p.DisplayName });
        });

        // Retires a shared calendar: its grants are removed and the principal is marked inactive
        // and deleted, but its record stays in the store.
        app.MapDelete("/api/admin/shared-calendars/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }
            var p = await store.GetPrincipalByIdAsync(id, ct);
            // Ids of principals that are not rooms answer 404, so this route cannot retire
            // ordinary mailboxes.
            if (p is null || p.Type != PrincipalType.Room) { return Results.NotFound(); }
            // Tenant admins may only touch rooms in their own tenant. Server admins pass
            // regardless of tenant.
            if (admin.Role != AdminRole.ServerAdmin && p.TenantId != admin.TenantId) { return Results.Forbid(); }
            // Grants are removed first, so that once the room is marked deleted no grantee keeps
            // access through an existing share.
            await sharing.RemoveGrantsOfPrincipalAsync(p.Id, ct);
            // The record is copied with IsActive = false and a deletion time, so the list route
            // above stops showing it.
            await store.UpsertPrincipalAsync(p with { IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow }, ct);
            return Results.Ok(new { deleted = true });
        });

        // Creates or updates one grant on a shared calendar's default collection. Room existence
        // and tenant ownership are checked exactly as in the delete route.
        app.MapPut("/api/admin/shared-calendars/{id:guid}/access", async (Guid id, AdminCalendarAccessDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (admin, guardError) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardError is not null || admin is null) { return guardError; }
            var p = await store.GetPrincipalByIdAsync(id, ct);
            if (p is null || p.Type != PrincipalType.Room) { return Results.NotFound(); }
            if (admin.Role != AdminRole.ServerAdmin && p.TenantId != admin.TenantId) { return Results.Forbid(); }
            // The grantee must belong to the room's tenant. For "tenant" it is the room's own
            // tenant. For "domain" the trimmed, lowercased name must resolve to a domain of that
            // tenant. Any other type value is looked up as a principal address under the same
            // rule. A failed lookup yields null.
            var grantee = req.GranteeType switch
            {
                "tenant" => (ShareGranteeKind.Tenant, p.TenantId) as (ShareGranteeKind, Guid)?,
                "domain" => (await store.GetDomainByNameAsync((req.Grantee ?? string.Empty).Trim().ToLowerInvariant(), ct)) is { } dom && dom.TenantId == p.TenantId ? (ShareGranteeKind.Domain, dom.Id) : null,
                _ => (await store.GetPrincipalByAddressAsync((req.Grantee ?? string.Empty).Trim().ToLowerInvariant(), ct)) is { } gr && gr.TenantId == p.TenantId ? (ShareGranteeKind.Principal, gr.Id) : null,
            };
            // An unknown name and a grantee from another tenant give the same UNKNOWN_GRANTEE
            // answer.
            if (grantee is null) { return Results.BadRequest(new { error = "UNKNOWN_GRANTEE", message = "Benutzer oder Domain nicht gefunden." }); }
            // Unrecognised access strings map to None rather than an error, so the grant is stored
            // with no permissions.
            var perms = req.Access switch
            {
                "freebusy" => SharePermissions.FreeBusy,
                "read" => SharePermissions.Read,
                "write" => SharePermissions.ReadWrite,
                _ => SharePermissions.None,
            };
            // The grant targets the "default" calendar collection. The admin is passed to
            // SharingService, whose result code and message are returned on failure.
            var g = await sharing.UpsertGrantAsync(new ShareGrantRequest(p.Id, ShareResourceKind.Calendar, "default", grantee.Value.Item1, grantee.Value.Item2, perms, true), admin, ct);
            return g.Succeeded ? Results.Ok(new { saved = true }) : Results.BadRequest(new { error = g.ErrorCode, message = g.ErrorMessage });
        });

        // ---------- public invite pages ----------------------------------------
        app.MapGet("/invite/{token}", async (string token, string? answer, HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            // Invite pages have no user session, so language comes from the Accept-Language header
            // with "de" as fallback.
            var lang = Lang(http, null);
            // An unknown token gives a null view. The page still renders, showing the not-found
            // card, but with status 404.
            var view = await calendar.GetInviteViewAsync(token, ct, lang);
            // Per-response CSP nonce for the page's inline script.
            return Results.Content(InvitePage(view, token, answer, null, lang, InviteCsp(http)), "text/html; charset=utf-8", statusCode: view is null ? 404 : 200);
        });

        // Handles an answer posted from the invite page's form. The form carries answer, name,
        // email and comment, and the token in the path selects the invitation.
        app.MapPost("/invite/{token}", async (string token, HttpContext http, CalendarService calendar, BookingService limiter, CancellationToken ct) =>
        {
            // The form is read before the rate check, so the remote IP is the only request data
            // the limiter needs beyond the token.
            var form = await http.Request.ReadFormAsync(ct);
            var lang = Lang(http, null);
            // Without a known remote address every such request shares the single "unknown"
            // bucket.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // Answers trigger a scheduling mail to the organizer: caps per source IP and per invitation token.
            if (!limiter.RateOk($"invite-ip:{ip}", 20, TimeSpan.FromHours(1)) || !limiter.RateOk($"invite-token:{token}", 100, TimeSpan.FromDays(1)))
            {
                // When throttled, the page is rendered again with the current view and an error
                // note, and status 429. No answer is recorded.
                var throttled = await calendar.GetInviteViewAsync(token, ct, lang);
                return Results.Content(InvitePage(throttled, token, null, (false, I18n.T(lang, "server.calendar.tooManyAnswers")), lang, InviteCsp(http)), "text/html; charset=utf-8", statusCode: 429);
            }
            // A comment longer than 2000 characters is cut to 2000, matching the textarea's
            // maxlength. An empty comment is passed as null. The service returns a success flag
            // and a message shown in the note.
            var (ok, message) = await calendar.AnswerInviteLinkAsync(token, form["answer"].ToString(), form["name"].ToString(), form["email"].ToString(),
                form["comment"].ToString() is { Length: > 0 } c ? (c.Length > 2000 ? c[..2000] : c) : null, await CtxAsync(http, lang, null), ct);
            // The view is loaded after answering, so the re-rendered page shows the updated
            // participation status.
            var view = await calendar.GetInviteViewAsync(token, ct, lang);
            return Results.Content(InvitePage(view, token, null, (ok, message), lang, InviteCsp(http)), "text/html; charset=utf-8", statusCode: ok ? 200 : 400);
        }).DisableAntiforgery();

        // Offers the invitation as an .ics file, always named "termin.ics". A null result from the
        // service gives 404.
        app.MapGet("/invite/{token}/event.ics", async (string token, CalendarService calendar, CancellationToken ct) =>
        {
            var ics = await calendar.GetInviteIcsAsync(token, ct);
            return ics is null ? Results.NotFound() : Results.File(Encoding.UTF8.GetBytes(ics), "text/calendar; charset=utf-8", "termin.ics");
        });

        // Downloads one invitation attachment by the Id shown in the page's file links. It is sent
        // through the same untrusted-file helper as the authenticated attachment route.
        app.MapGet("/invite/{token}/files/{index:int}", async (string token, int index, CalendarService calendar, CancellationToken ct) =>
        {
            var file = await calendar.GetInviteAttachmentAsync(token, index, ct);
            return file is null ? Results.NotFound() : UntrustedFileResults.Download(file.Data!, file.ContentType, file.FileName, "attachment.bin");
        });
    }

    // ---------- helpers -----------------------------------------------------

    private static Task<string> BaseUrlAsync(HttpContext http) =>
        PublicBaseUrlGuard.ResolveAsync(http, http.RequestServices.GetRequiredService<IMailStore>(), http.RequestAborted);

    /// <summary>
    /// The highest flag wins: Write is tested before Read, and Read before FreeBusy. A value
    /// holding both Read and Write therefore reports "write", and a value with none of the three
    /// reports "none".
    /// </summary>
    private static string AccessLevel(SharePermissions p) =>
        p.HasFlag(SharePermissions.Write) ? "write" : p.HasFlag(SharePermissions.Read) ? "read" : p.HasFlag(SharePermissions.FreeBusy) ? "freebusy" : "none";

    /// <summary>
    /// An explicit language is tried first, then the Accept-Language header, and "de" is used when
    /// neither gives a supported UI language.
    /// </summary>
    private static string Lang(HttpContext http, string? requested) =>
        UiLanguages.Normalize(requested) ?? UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage.ToString()) ?? "de";

    /// <summary>
    /// Builds the mail context used for outgoing scheduling mail. A blank time zone falls back to
    /// "Europe/Berlin", otherwise the client's value is trimmed and passed on as is.
    /// </summary>
    private static async Task<CalendarMailContext> CtxAsync(HttpContext http, string? lang, string? tz) =>
        new(await BaseUrlAsync(http), Lang(http, lang), string.IsNullOrWhiteSpace(tz) ? "Europe/Berlin" : tz.Trim());

    /// <summary>
    /// Success returns the event identity, ETag and counts of sent invitations and cancellations,
    /// plus any Teams error. Failures map by code: EVENT_CONFLICT and EVENT_GONE give 409 with the
    /// current ETag, NOT_FOUND gives 404, and every other code gives 400.
    /// </summary>
    private static IResult SaveResult(CalendarSaveResult r) => r.Ok
        ? Results.Ok(new { hrefName = r.HrefName, uid = r.Uid, etag = r.ETag, invitationsSent = r.InvitationsSent, cancellationsSent = r.CancellationsSent, teamsError = r.TeamsError })
        : r.Error is "EVENT_CONFLICT" or "EVENT_GONE"
            ? Results.Json(new { error = r.Error, message = r.Message, etag = r.ETag }, statusCode: 409)
            : r.Error == "NOT_FOUND" ? Results.NotFound(new { error = r.Error, message = r.Message })
            : Results.BadRequest(new { error = r.Error, message = r.Message });

    /// <summary>
    /// Loads the stored MIME message for one of the user's messages, or null when it cannot be
    /// used.
    /// </summary>
    private static async Task<MimeMessage?> LoadMimeAsync(IMailStore store, IBlobStore blobs, Principal user, Guid messageId, CancellationToken ct)
    {
        var meta = await store.GetMessageByIdAsync(messageId, ct);
        // Ownership is checked before any blob is opened, so a message id from another principal
        // yields null exactly like a missing one.
        if (meta is null || meta.PrincipalId != user.Id) { return null; }
        // The blob is addressed by its SHA-256 hex. A missing blob also gives null rather than an
        // exception.
        await using var stream = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct);
        if (stream is null) { return null; }
        // The blob stream is copied fully into memory, and the position reset to 0 lets MimeKit
        // parse from the start. The whole message is held in memory during parsing.
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, ct);
        ms.Position = 0;
        return await MimeMessage.LoadAsync(ms, ct);
    }

    // ---------- public invite pages -------------------------------------

    private static string E(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Sets the Content-Security-Policy header on the response and returns the nonce that the
    /// inline script tag must carry. It writes a header, so it has to be called before the response
    /// body is produced.
    /// </summary>
    private static string InviteCsp(HttpContext http)
    {
        // 16 random bytes give a new nonce for every response, and that page's script tag carries
        // it. Scripts from the site's own origin, such as the theme script, are allowed by 'self'.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // The per-response nonce allows only the page's own inline script.
        http.Response.Headers.ContentSecurityPolicy =
            "default-src 'self'; script-src 'self' 'nonce-" + nonce + "'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'";
        return nonce;
    }

    /// <summary>
    /// Renders the whole invite page as one HTML string. v == null gives the not-found card. result
    /// adds a status note at the top. preselect highlights one answer button. Every dynamic value
    /// passes through E, HTML encoding, before it is appended.
    /// </summary>
    private static string InvitePage(CalendarInviteView? v, string token, string? preselect, (bool ok, string message)? result, string lang, string nonce)
    {
        var b = new StringBuilder();
        // Right-to-left UI languages add dir="rtl" to the root element. The lang attribute is the
        // resolved language code.
        b.Append($"<!doctype html><html lang=\"{lang}\"{(UiLanguages.Get(lang).RightToLeft ? " dir=\"rtl\"" : "")}><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // noindex/nofollow keeps search engines off token pages. The title uses the event title or
        // a localized fallback when no view exists.
        b.Append($"<meta name=\"robots\" content=\"noindex,nofollow\"><title>{E(v?.Title ?? I18n.T(lang, "server.calendar.invitation"))} · evribex</title><script src=\"/shared/public-theme.js?v=3\"></script>");
        // The inline style block depends on the CSP allowing 'unsafe-inline' styles. Dark colours
        // apply when the system prefers dark and the root is not marked light, or when
        // data-theme="dark" or the dark class is set.
        b.Append("""
<style>
:root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--blue:#1F5FBF;--ok:#15803D;--warn:#6B7280;--no:#B91C1C;--soft:#EEF4FC;--err-bg:#FDECEC;--err-fg:#9B1C1C;color-scheme:light}
@media (prefers-color-scheme:dark){:root:not([data-theme="light"]){--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#7FB2F0;--soft:#1B2738;--err-bg:#3A1717;--err-fg:#FCA5A5;color-scheme:dark}}
:root[data-theme="dark"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#7FB2F0;--soft:#1B2738;--err-bg:#3A1717;--err-fg:#FCA5A5;color-scheme:dark}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 "Segoe UI",system-ui,-apple-system,Helvetica,Arial,sans-serif}
main{max-width:640px;margin:0 auto;padding:24px 16px 48px}.logo{color:var(--text);display:block;margin:0 auto 18px}
.card{background:var(--card);border:1px solid var(--line);border-left:4px solid var(--blue);border-radius:10px;padding:20px}
h1{font-size:21px;margin:0 0 12px}table{border-collapse:collapse}td{padding:3px 14px 3px 0;vertical-align:top}td.l{color:var(--muted);white-space:nowrap}
.btns{display:flex;flex-wrap:wrap;gap:8px;margin-top:14px}button,.btn{border:0;border-radius:7px;padding:10px 16px;font:inherit;font-weight:600;color:#fff;cursor:pointer;text-decoration:none;display:inline-block}
.ok{background:var(--ok)}.tent{background:var(--warn)}.no{background:var(--no)}.teams{background:#4B53BC}.sec{background:transparent;color:var(--blue);border:1px solid var(--line)}
.sel{outline:3px solid var(--blue);outline-offset:2px}input,textarea{width:100%;padding:9px 10px;border:1px solid var(--line);border-radius:7px;background:var(--card);color:var(--text);font:inherit;margin-top:4px}
label{display:block;margin-top:10px;font-size:13px;color:var(--muted)}.note{padding:10px 12px;border-radius:7px;background:var(--soft);margin:0 0 14px}.err{background:var(--err-bg);color:var(--err-fg)}
.desc{white-space:pre-wrap;margin-top:14px}.foot{text-align:center;color:var(--muted);font-size:12px;margin-top:20px}a{color:var(--blue)}
</style></head><body><main>
""");
        // The logo is referenced from a shared SVG sprite by fragment id, which stays inside the
        // 'self' image and default sources.
        b.Append("<svg class=\"logo\" viewBox=\"0 0 450 142.9\" width=\"190\" height=\"60\" role=\"img\" aria-label=\"evribex\"><use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>");
        // The result note appears above the card. A failed answer gets the extra "err" class for
        // error colours.
        if (result is not null)
        {
            b.Append($"<p class=\"note{(result.Value.ok ? "" : " err")}\">{E(result.Value.message)}</p>");
        }
        // Only the not-found card is rendered for a null view. No form or links are emitted,
        // because they would need the event's data.
        if (v is null)
        {
            b.Append($"<div class=\"card\"><h1>{E(I18n.T(lang, "server.calendar.invitationNotFound"))}</h1><p>{E(I18n.T(lang, "server.calendar.linkInvalid"))}</p></div>");
        }
        else
        {
            // Shown in the event's time zone; the inline script adds the viewer's own zone when it differs.
            var tzAttr = v.AllDay ? "" : " data-tz=\"" + E(v.TimeZone) + "\"";
            // All-day events omit data-tz, and the inline script returns early for them anyway.
            b.Append("<div class=\"card\">");
            if (v.Cancelled)
            {
                b.Append($"<p class=\"note err\">{E(I18n.T(lang, "server.calendar.eventCanceled"))}</p>");
            }
            b.Append($"<h1>{E(v.Title.Length > 0 ? v.Title : I18n.T(lang, "server.calendar.event"))}</h1><table>");
            // data-start and data-end are UTC timestamps ending in Z, so the browser can parse
            // them in any zone. The visible text is formatted server-side in the event's time zone
            // by the mailer's FormatWhen.
            b.Append($"<tr><td class=\"l\">{E(I18n.T(lang, "server.invitation.when"))}</td><td id=\"when\" data-start=\"{v.Start.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}\" data-end=\"{v.End.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}\" data-allday=\"{(v.AllDay ? "1" : "0")}\" data-locale=\"{UiLanguages.Get(lang).Culture}\"{tzAttr}>{E(CalendarInvitationMailer.FormatWhen(v.Start, v.End, v.AllDay, new CalendarMailContext("", lang, v.TimeZone)))}</td></tr>");
            if (v.Recurrence.Length > 0)
            {
                b.Append($"<tr><td class=\"l\">{E(I18n.T(lang, "server.invitation.repeats"))}</td><td>{E(v.Recurrence)}</td></tr>");
            }
            if (v.Location.Length > 0)
            {
                b.Append($"<tr><td class=\"l\">{E(I18n.T(lang, "server.invitation.where"))}</td><td>{E(v.Location)}</td></tr>");
            }
            // The organizer shows as "Name <email>" when a name exists, otherwise just the email.
            // The angle brackets are encoded by E along with the rest.
            b.Append($"<tr><td class=\"l\">{E(I18n.T(lang, "server.invitation.organizer"))}</td><td>{E(v.OrganizerName.Length > 0 ? v.OrganizerName + " <" + v.OrganizerEmail + ">" : v.OrganizerEmail)}</td></tr>");
            if (v.Attendees.Count > 0)
            {
                b.Append($"<tr><td class=\"l\">{E(I18n.T(lang, "server.invitation.attendees"))}</td><td>");
                // Each attendee shows name or email, an "optional" marker when flagged, and a
                // localized status. Every part is encoded separately before being joined with
                // <br>.
                b.Append(string.Join("<br>", v.Attendees.Select(a => E(a.Name.Length > 0 ? a.Name : a.Email) + (a.IsOptional ? " (" + E(I18n.T(lang, "server.invitation.optional")) + ")" : "") + " <span style=\"color:var(--muted)\">· " + E(StatusText(a.PartStat, lang)) + "</span>")));
                b.Append("</td></tr>");
            }
            b.Append("</table>");
            // The Teams button appears only for absolute http or https URLs, so other schemes
            // never become a link. Cancelled events show no join button.
            if (Uri.TryCreate(v.TeamsUrl, UriKind.Absolute, out var teamsUri) && (teamsUri.Scheme == Uri.UriSchemeHttps || teamsUri.Scheme == Uri.UriSchemeHttp))
            {
                if (!v.Cancelled)
                {
                    b.Append($"<div class=\"btns\"><a class=\"btn teams\" href=\"{E(v.TeamsUrl)}\" rel=\"noopener\">{E(I18n.T(lang, "server.invitation.joinTeams"))}</a></div>");
                }
            }
            if (v.Description.Length > 0)
            {
                b.Append($"<div class=\"desc\">{E(v.Description)}</div>");
            }
            // Attachments are listed with their download links.
            if (v.Files.Count > 0)
            {
                b.Append($"<p style=\"margin:14px 0 4px;color:var(--muted)\">{E(I18n.T(lang, "server.calendar.attachments"))}</p>");
                foreach (var f in v.Files)
                {
                    // The token is HTML-encoded inside the link, and f.Id is the index that the
                    // files route expects.
                    b.Append($"<div><a href=\"/invite/{E(token)}/files/{f.Id}\">{E(f.FileName)}</a> <span style=\"color:var(--muted)\">({FormatSize(f.SizeBytes)})</span></div>");
                }
            }
            // Cancelled events get no answer form and no "add to calendar" link, only the
            // cancellation note and the details.
            if (!v.Cancelled)
            {
                // The GET route passes the answer query value here. It is compared
                // case-insensitively to pick which button gets the highlighted "sel" outline.
                // Unmatched values highlight nothing, but a non-empty value still shows the
                // confirmation hint.
                var pre = (preselect ?? string.Empty).ToUpperInvariant();
                b.Append($"<form method=\"post\" action=\"/invite/{E(token)}\" style=\"margin-top:18px;border-top:1px solid var(--line);padding-top:14px\">");
                // When the token is not tied to a known attendee, name and email inputs are shown
                // and email is required. Otherwise the current answer is shown, unless it is empty
                // or NEEDS-ACTION.
                if (v.AttendeeEmail is null)
                {
                    b.Append($"<label>{E(I18n.T(lang, "server.calendar.yourName"))}<input name=\"name\" autocomplete=\"name\" maxlength=\"120\"></label>");
                    b.Append($"<label>{E(I18n.T(lang, "server.calendar.yourEmail"))}<input name=\"email\" type=\"email\" required autocomplete=\"email\"></label>");
                }
                else if (v.MyPartStat.Length > 0 && v.MyPartStat != "NEEDS-ACTION")
                {
                    b.Append($"<p class=\"note\">{E(I18n.T(lang, "server.calendar.yourCurrentAnswer") + StatusText(v.MyPartStat, lang))}</p>");
                }
                // The hint only explains the highlight. The answer is recorded only when the
                // visitor actually clicks a button and the form is posted.
                if (pre.Length > 0)
                {
                    b.Append($"<p class=\"note\">{E(I18n.T(lang, "server.calendar.confirmHighlighted"))}</p>");
                }
                b.Append($"<label>{E(I18n.T(lang, "server.calendar.messageToOrganizer"))}<textarea name=\"comment\" rows=\"2\" maxlength=\"2000\"></textarea></label>");
                b.Append("<div class=\"btns\">");
                // Each button submits its lowercase value as the "answer" field, which the POST
                // route passes to AnswerInviteLinkAsync.
                b.Append($"<button class=\"ok{(pre == "ACCEPTED" ? " sel" : "")}\" name=\"answer\" value=\"accepted\">{E(I18n.T(lang, "server.invitation.accept"))}</button>");
                b.Append($"<button class=\"tent{(pre == "TENTATIVE" ? " sel" : "")}\" name=\"answer\" value=\"tentative\">{E(I18n.T(lang, "server.invitation.tentative"))}</button>");
                b.Append($"<button class=\"no{(pre == "DECLINED" ? " sel" : "")}\" name=\"answer\" value=\"declined\">{E(I18n.T(lang, "server.invitation.decline"))}</button>");
                b.Append($"<a class=\"btn sec\" href=\"/invite/{E(token)}/event.ics\">{E(I18n.T(lang, "server.calendar.addToCalendar"))}</a>");
                b.Append("</div></form>");
            }
            b.Append("</div>");
        }
        b.Append($"<p class=\"foot\">evribex · Sovereign Mail &amp; Groupware Server</p></main>");
        // The script tag carries the nonce from InviteCsp. Without a matching nonce the browser
        // would block this inline script under the page's policy.
        b.Append($"<script nonce=\"{nonce}\">");
        // When the viewer's browser time zone differs from the event's data-tz, a muted line is
        // appended with the date and start–end time in the viewer's zone and locale. All-day
        // events and parse errors leave the page unchanged.
        b.Append("""
(function(){var w=document.getElementById('when');if(!w||w.dataset.allday==='1')return;try{var s=new Date(w.dataset.start),e=new Date(w.dataset.end);
var tz=Intl.DateTimeFormat().resolvedOptions().timeZone;if(!tz||tz===w.dataset.tz)return;var lang=w.dataset.locale||'de-DE';
var d=s.toLocaleDateString(lang,{weekday:'short',day:'numeric',month:'short',year:'numeric'});var t=function(x){return x.toLocaleTimeString(lang,{hour:'2-digit',minute:'2-digit'})};
var p=document.createElement('div');p.style.color='var(--muted)';p.textContent=d+' '+t(s)+' - '+t(e)+' ('+tz+')';w.appendChild(p);}catch(_){}})();
""");
        b.Append("\n</script></body></html>");
        return b.ToString();
    }

    /// <summary>
    /// Maps a participation status case-insensitively to one localized template. Any value other
    /// than accepted, tentative or declined, NEEDS-ACTION included, uses the "OTHER" form.
    /// </summary>
    private static string StatusText(string partStat, string lang) => partStat.ToUpperInvariant() switch
    {
        "ACCEPTED" => I18n.T(lang, "server.calendar.partStat", new { status = "ACCEPTED" }),
        "TENTATIVE" => I18n.T(lang, "server.calendar.partStat", new { status = "TENTATIVE" }),
        "DECLINED" => I18n.T(lang, "server.calendar.partStat", new { status = "DECLINED" }),
        _ => I18n.T(lang, "server.calendar.partStat", new { status = "OTHER" }),
    };

    /// <summary>
    /// Below 1 MiB the size is whole kilobytes, rounded down but at least 1. For example, 500 bytes
    /// gives "1 KB" and 5000 bytes gives "4 KB". From 1 MiB up it shows one decimal, so 1,572,864
    /// bytes gives "1.5 MB". Invariant culture keeps the dot as decimal separator.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? Math.Max(1, bytes / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB" : (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
}

/// <summary>Admin create request for a shared-mailbox calendar.</summary>
public sealed record AdminSharedCalendarDto([property: JsonPropertyName("name")] string Name);
