/*
 * Registers the services behind the public API and mounts its routes. Each /api/v1 handler then
 * runs the same sequence: authorize against one required scope, return the denial unchanged when
 * no caller comes back, call the shared calendar, room, booking, contact, directory, sharing or
 * webhook service, and shape the result as JSON through PublicApiV1Auth. The token endpoint is
 * where a key's id and secret become an access token. Several handlers answer a resource the
 * caller may not see with the same 404 as a missing one. Most list routes hand complete lists to
 * PublicApiV1Auth.Page for cursor paging, while the contact list pages before it parses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Booking;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Server.Localization;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The public web API, version 1: calendar, contacts, rooms and directory
/// behind one resource-oriented API.
///
/// Protected routes under <c>/api/v1</c> authenticate with a Bearer access
/// token from the client-credentials grant and reuse the CalDAV/CardDAV
/// service layer, so there is exactly one implementation of the iCalendar
/// scheduling rules.
/// </summary>
public static partial class PublicApiV1Endpoints
{
    /// <summary>
    /// Extension entry point for startup. It returns the same collection, so the call can be
    /// chained with other registrations.
    /// </summary>
    public static IServiceCollection AddEvribexPublicApi(this IServiceCollection services)
    {
        // A service that is both injected and run in the background is registered once as a
        // singleton, then given to AddHostedService through a factory that resolves that
        // singleton. Requests and the hosted lifecycle therefore share one instance.
        // AddHostedService<T> by type would build a second, separate object.
        services.AddSingleton<ApiKeyScopeService>();
        services.AddHostedService(sp => sp.GetRequiredService<ApiKeyScopeService>());

        services.AddSingleton<WebhookService>();
        services.AddHostedService(sp => sp.GetRequiredService<WebhookService>());
        // WebhookEventSource is registered by type only, so the container builds its own instance
        // and nothing in this file resolves it elsewhere.
        services.AddHostedService<WebhookEventSource>();

        // The delivery insight: each delivery attempt is recorded through
        // IDeliveryOutcomeSink.
        services.AddSingleton<DeliveryInsightService>();
        // Same forwarding pattern as above, so the hosted DeliveryInsightService is the object
        // that IDeliveryOutcomeSink hands out a few lines below.
        services.AddHostedService(sp => sp.GetRequiredService<DeliveryInsightService>());
        services.AddSingleton<PostmasterTelemetryService>();
        services.AddHostedService(sp => sp.GetRequiredService<PostmasterTelemetryService>());
        // The outcome sink interface resolves to the existing DeliveryInsightService singleton, so
        // outcomes recorded through the interface reach the instance that also runs as a hosted
        // service.
        services.AddSingleton<IDeliveryOutcomeSink>(sp => sp.GetRequiredService<DeliveryInsightService>());
        // IInboundReportSink, and ITransactionalDispatchService further down, are bound straight
        // to implementation types, so each gets its own singleton and shares it with no other
        // registration.
        services.AddSingleton<IInboundReportSink, DeliveryReportInbox>();
        // Registered as a singleton only, with no hosted-service entry, so it lives only as an
        // injectable dependency.
        services.AddSingleton<DeliveryInterventionService>();

        // ESP streams and IP pools, the transactional relay bridge and the
        // transactional dispatch.
        services.AddSingleton<DeliveryWidgetTokenService>();
        services.AddSingleton<EspStreamsAndIpPoolService>();
        services.AddHostedService(sp => sp.GetRequiredService<EspStreamsAndIpPoolService>());
        // Outbound endpoint selection is answered by the ESP streams and IP pool singleton itself,
        // so selection sees the same pool state that its hosted loop maintains.
        services.AddSingleton<IOutboundEndpointSelector>(sp =>
            sp.GetRequiredService<EspStreamsAndIpPoolService>());
        services.AddSingleton<SmtpTransactionalRelayBridgeService>();
        // The relay bridge interface forwards to the concrete singleton registered just above, so
        // both names hand out one object.
        services.AddSingleton<ISmtpTransactionalRelayBridge>(sp =>
            sp.GetRequiredService<SmtpTransactionalRelayBridgeService>());
        services.AddSingleton<ITransactionalDispatchService, TransactionalDispatchService>();

        // Templates and personalization: the renderer is one singleton that
        // also runs as a hosted service.
        services.AddSingleton<EmailTemplateService>();
        // The renderer interface and the hosted service both resolve the one EmailTemplateService
        // registered above.
        services.AddSingleton<IEmailTemplateRenderer>(sp => sp.GetRequiredService<EmailTemplateService>());
        services.AddHostedService(sp => sp.GetRequiredService<EmailTemplateService>());

        // Open / click tracking and custom tracking domains.
        services.AddSingleton<EmailTrackingAndDomainsService>();
        // Tracking rewrites and the hosted tracking/domain work share one
        // EmailTrackingAndDomainsService instance through the same forwarding pattern.
        services.AddSingleton<IEmailTrackingRewriter>(sp => sp.GetRequiredService<EmailTrackingAndDomainsService>());
        services.AddHostedService(sp => sp.GetRequiredService<EmailTrackingAndDomainsService>());

        // Inbound Parse: incoming deliveries matched against inbound routes.
        services.AddSingleton<InboundParseService>();
        // Inbound Parse is reached by other code through IInboundParseGateway, which forwards to
        // the same singleton that runs in the background.
        services.AddSingleton<IInboundParseGateway>(sp => sp.GetRequiredService<InboundParseService>());
        services.AddHostedService(sp => sp.GetRequiredService<InboundParseService>());

        // Audience segments and per-recipient topic opt-out suppression.
        services.AddSingleton<EspAudienceAndCampaignService>();
        // Topic-suppression checks are answered by the audience and campaign singleton, which is
        // also started as a hosted service.
        services.AddSingleton<IEspTopicSuppressionCheck>(sp => sp.GetRequiredService<EspAudienceAndCampaignService>());
        services.AddHostedService(sp => sp.GetRequiredService<EspAudienceAndCampaignService>());

        // Outbound webhooks; the flag decides whether private targets are
        // allowed.
        services.AddHttpClient("evribex-webhooks")
            .ConfigurePrimaryHttpMessageHandler(sp => WebhookService.CreateHandler(
                sp.GetRequiredService<IConfiguration>()
                    .GetValue("PublicApi:Webhooks:AllowPrivateTargets", false)));
        // By this point the named "evribex-webhooks" client above has its primary handler built by
        // WebhookService.CreateHandler from the PublicApi:Webhooks:AllowPrivateTargets setting,
        // which falls back to false when the key is absent.
        return services;
    }

    /// <summary>Mounts <c>/api/v1/*</c> and the related admin endpoints.</summary>
    public static void MapPublicApiV1Endpoints(this IEndpointRouteBuilder app)
    {
        // Every Map* helper below gets this group, so relative routes such as /calendars become
        // /api/v1/calendars. The admin, ESP, template, tracking, inbound-parse and audience
        // endpoints are mapped on the root builder instead of the group.
        var v1 = app.MapGroup("/api/v1");
        MapMeta(v1);
        MapCalendar(v1);
        MapRooms(v1);
        MapBooking(v1);
        MapContacts(v1);
        MapDirectoryAndSharing(v1);
        MapWebhooks(v1);
        // Delivery insight is the only externally defined route set mounted inside the /api/v1
        // group rather than on the root builder.
        DeliveryInsightEndpoints.Map(v1);
        PublicApiV1AdminEndpoints.Map(app);
        // ESP compatibility facades.
        EspCompatEndpoints.MapEspCompatEndpoints(app);

        // Stored templates, test renders and merge variable reference.
        EmailTemplateEndpoints.MapEmailTemplateEndpoints(app);
        // Tracking defaults and custom tracking / inbound-parse hostnames.
        EmailTrackingAndDomainsEndpoints.MapEmailTrackingAndDomainsEndpoints(app);
        // Inbound Parse routes and ledger.
        InboundParseEndpoints.MapInboundParseEndpoints(app);
        // Audience segments and topic unsubscribe.
        EspAudienceEndpoints.MapEspAudienceEndpoints(app);
    }

    // ---- response helpers ----------------------------------------------

    private static string BaseUrl(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";

    /// <summary>
    /// Picks the response language in a fixed order: an explicitly requested value that normalizes,
    /// then whatever the Accept-Language header yields, and "de" when both give null. For example,
    /// no requested value and a header that matches nothing gives "de".
    /// </summary>
    private static string Lang(HttpContext http, string? requested)
        => UiLanguages.Normalize(requested) ?? UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage) ?? "de";

    /// <summary>
    /// Thin wrappers that fix the status code for PublicApiV1Auth.Error and pass the code and
    /// message through unchanged.
    /// </summary>
    private static IResult BadRequest(string code, string message)
        => PublicApiV1Auth.Error(400, code, message);

    /// <summary>
    /// Used wherever a missing resource and one the caller may not see must look the same to the
    /// client.
    /// </summary>
    private static IResult NotFound(string code, string message)
        => PublicApiV1Auth.Error(404, code, message);

    // ---- /api/v1/me ----------------------------------------------------

    private static void MapMeta(RouteGroupBuilder v1)
    {
        // The OpenAPI description of this API version.
        v1.MapGet("/openapi.json", (HttpContext http)
            => Results.Text(PublicApiV1OpenApi.Build(BaseUrl(http)), "application/json; charset=utf-8"));

        // Which scopes exist. Public: callers decide before registering a key.
        v1.MapGet("/scopes", () => PublicApiV1Auth.Ok(new
        {
            scopes = ApiScopes.Catalog.Select(s => new
            {
                name = s.Name,
                area = s.Area,
                available = s.Available,
                description = s.DescriptionDe,
                descriptionEn = s.DescriptionEn
            }),
            // Webhook event types with their required read scopes.
            webhookEvents = WebhookService.EventCatalog.Select(e => new
            {
                type = e.Event,
                description = e.De,
                descriptionEn = e.En,
                requiresScopes = WebhookService.ScopesForEvent(e.Event)
            })
        }));

        // Whoami -- the token test, and handy for connecting clients.
        v1.MapGet("/me", async (HttpContext http, CancellationToken ct) =>
        {
            // An empty scope string together with requireUser: false lets tokens without a bound
            // mailbox call whoami too. For those tokens caller.Actor is null, and mailbox below is
            // then null.
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, string.Empty, requireUser: false, ct);
            // kind is the actor's Name lowercased. accessMode reads the scope entry's Mode and
            // falls back to "legacy" when caller.Entry is null.
            return caller is null ? deny!
                : PublicApiV1Auth.Ok(new
                {
                    apiKeyId = caller.Key.Id,
                    apiKeyName = caller.Key.DisplayName,
                    tenantId = caller.TenantId,
                    // Scope mode of the API key; "legacy" when no entry exists.
                    accessMode = caller.Entry?.Mode ?? "legacy",
                    via = caller.Via,
                    scopes = caller.Scopes,
                    mailbox = caller.Actor is null ? null : new
                    {
                        principalId = caller.Actor.Id,
                        kind = caller.Actor.Name.ToLowerInvariant(),
                        displayName = caller.Actor.DisplayName
                    }
                });
        });

        // ---- client-credentials grant (RFC 6749 §4.4) -------------------
        v1.MapPost("/oauth/token", async (HttpContext http, ProtocolAuthenticator protoAuth,
            ApiKeyScopeService scopes, IMailStore store, CancellationToken ct) =>
        {
            // Set before any check, so every error answer from this endpoint also carries
            // no-store, not just the issued token.
            http.Response.Headers.CacheControl = "no-store";
            // The form body is read only after the content type is confirmed. A JSON body is
            // rejected here with invalid_request.
            if (!http.Request.HasFormContentType)
            {
                return OAuthError("invalid_request", "Use application/x-www-form-urlencoded.");
            }

            var form = await http.Request.ReadFormAsync(ct);
            // The comparison is exact and case-sensitive. A missing grant_type reads as an empty
            // string and also ends in unsupported_grant_type.
            if (form["grant_type"].ToString() != "client_credentials")
            {
                return OAuthError("unsupported_grant_type", "Only client_credentials is supported.");
            }

            // The form fields are the default credentials. A well-formed Basic header below
            // overwrites both of them.
            var clientId = form["client_id"].ToString();
            var clientSecret = form["client_secret"].ToString();
            // HTTP Basic is the alternative carrier (RFC 6749 §2.3.1).
            var basic = http.Request.Headers.Authorization.FirstOrDefault();
            // The header is matched case-insensitively and the 6-character "Basic " prefix is cut
            // off before Base64 decoding. The decoded text is split at its first colon, and each
            // side is percent-unescaped afterwards, so an id or secret containing a colon can be
            // sent as %3A. The override applies only when the colon sits after at least one
            // character: "id:secret" replaces both values, while ":secret" or a string without a
            // colon leaves the form values in place.
            if (basic is not null && basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var decoded = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(basic[6..].Trim()));
                    var idx = decoded.IndexOf(':');
                    if (idx > 0)
                    {
                        clientId = Uri.UnescapeDataString(decoded[..idx]);
                        clientSecret = Uri.UnescapeDataString(decoded[(idx + 1)..]);
                    }
                }
                catch (FormatException)
                {
                    // Only Base64 errors are caught here. They answer 401 invalid_client instead
                    // of letting the exception escape.
                    return OAuthError("invalid_client", "Malformed Basic header.", 401);
                }
            }

            // The shared authenticator checks the key secret against the
            // caller's address.
            var authenticated = await protoAuth.AuthenticateApiKeyAsync(
                clientSecret, http.Connection.RemoteIpAddress, ct);
            // All conditions must hold: the secret authenticates from this remote address, the
            // resulting principal is an API key, and client_id parses as a GUID equal to that
            // key's Id. A valid secret paired with another key's id, or a non-GUID id, takes the
            // same branch. The reply is one generic 401 that does not say which part failed.
            if (!authenticated.Succeeded || authenticated.Principal is not { Type: PrincipalType.ApiKey } key
                || !Guid.TryParse(clientId, out var claimedId) || claimedId != key.Id)
            {
                return OAuthError("invalid_client", "Client authentication failed.", 401);
            }
            // A key that authenticates but has no scope entry is refused with unauthorized_client
            // before any scope is checked, so a plain key cannot obtain a v1 token.
            if (scopes.Get(key.Id) is null)
            {
                return OAuthError("unauthorized_client",
                    "This key has no API v1 scopes. Create an integration key in the admin area.");
            }

            // RFC 6749 §3.3: the requested scope must be a subset of the
            // grant. An omitted scope means "everything the key holds".
            var requested = form["scope"].ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // ScopesOf gives the key's full scope set. Each requested name is tested against it
            // with ApiScopes.Grants, and a single miss rejects the whole request instead of
            // trimming it. A blank or absent scope field splits into an empty array, which passes
            // this check untouched.
            var all = scopes.ScopesOf(key.Id);
            if (requested.Any(r => !ApiScopes.Grants(all, r)))
            {
                return OAuthError("invalid_scope", "A requested scope is not granted to this key.");
            }

            // Tokens never outlive their key.
            var keys = await store.ListAppPasswordsAsync(key.Id, ct);
            // Only the key's app-password entries that carry an expiry count, and the latest of
            // them becomes the cap: entries expiring in 10 and 30 days give 30 days. When no entry
            // expires, or the list is empty, DefaultIfEmpty yields MaxValue.
            var remaining = keys.Select(p => p.ExpiresAtUtc).Where(x => x.HasValue)
                .Select(x => x!.Value).DefaultIfEmpty(DateTimeOffset.MaxValue).Max();

            // A MaxValue cap is turned into null, so no expiry limit is passed. The requested list
            // goes in as parsed, possibly empty, and the service returns the token, its expiry and
            // the scopes it actually granted.
            var (token, expiresAt, granted) = await scopes.IssueAccessTokenAsync(
                key.Id,
                requested,
                remaining == DateTimeOffset.MaxValue ? null : remaining,
                ct);
            // expires_in is measured from now, truncated to whole seconds, and never below 1: an
            // expiry 90.7 s away reports 90, and one already reached reports 1. scope echoes the
            // granted list joined by single spaces.
            return Results.Json(new
            {
                access_token = token,
                token_type = "Bearer",
                expires_in = Math.Max(1, (int)(expiresAt - DateTimeOffset.UtcNow).TotalSeconds),
                scope = string.Join(' ', granted)
            });
        }).DisableAntiforgery();
    }

    // ---- /api/v1/calendar ----------------------------------------------

    private static CalendarMailContext Ctx(HttpContext http, string? lang, string? tz)
        => new(BaseUrl(http), Lang(http, lang), string.IsNullOrWhiteSpace(tz) ? "Europe/Berlin" : tz.Trim());

    /// <summary>
    /// Maps a calendar save outcome to HTTP. A success answers 201 when created is set and 200
    /// otherwise. Failures map "NOT_FOUND" to 404 and "FORBIDDEN" to 403; every other code,
    /// including a null one, becomes 400, with INVALID_REQUEST standing in for a null code. For
    /// example, Error "FORBIDDEN" with no message gives 403 "Forbidden.".
    /// </summary>
    private static IResult SaveResult(CalendarSaveResult r, bool created)
        => r.Ok
            ? PublicApiV1Auth.Ok(new
            {
                hrefName = r.HrefName,
                uid = r.Uid,
                etag = r.ETag,
                invitationsSent = r.InvitationsSent,
                cancellationsSent = r.CancellationsSent,
                teamsError = r.TeamsError
            }, created ? 201 : 200)
            : r.Error switch
            {
                "NOT_FOUND" => NotFound(r.Error, r.Message ?? "Not found."),
                "FORBIDDEN" => PublicApiV1Auth.Error(403, r.Error, r.Message ?? "Forbidden."),
                _ => BadRequest(r.Error ?? "INVALID_REQUEST", r.Message ?? "Invalid request.")
            };

    /// <summary>
    /// Normalizes an optional range to UTC and bounds it. A missing to means from plus defaultDays,
    /// a to at or before from collapses to one day, and anything longer than maxDays is cut. With
    /// 31 and 800: from T without to gives T+31 d, to T−2 h gives T+1 d, and to T+1000 d gives
    /// T+800 d. A missing from starts on the current date.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) Window(DateTimeOffset? from, DateTimeOffset? to, int defaultDays, int maxDays)
    {
        var start = (from ?? DateTimeOffset.UtcNow.Date).ToUniversalTime();
        var end = (to ?? start.AddDays(defaultDays)).ToUniversalTime();
        if (end <= start) end = start.AddDays(1);
        if (end - start > TimeSpan.FromDays(maxDays)) end = start.AddDays(maxDays);
        return (start, end);
    }

    /// <summary>
    /// Every handler authorizes first and returns the denial as is when caller is null. All routes
    /// here pass requireUser: true.
    /// </summary>
    private static void MapCalendar(RouteGroupBuilder v1)
    {
        // Lists the calendars visible to the bound actor. The whole list is built first and then
        // paged by the limit and cursor.
        v1.MapGet("/calendars", async Task<IResult>(int? limit, string? cursor, HttpContext http,
            CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var list = await calendar.ListForAsync(caller.Actor!, ct);
            return PublicApiV1Auth.Page(list, limit, cursor);
        });

        v1.MapGet("/calendar/events", async Task<IResult>(DateTimeOffset? from, DateTimeOffset? to,
            string? calendarId, bool? includeIcs, int? limit, string? cursor,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // Event listings default to 31 days from the start and cannot span more than 800 days,
            // whatever range is requested.
            var (start, end) = Window(from, to, 31, maxDays: 800);
            List<Dictionary<string, object?>> events;
            try
            {
                // calendarId is optional. The service throws UnauthorizedAccessException for a
                // calendar the actor may not read, which is caught right below.
                events = await calendar.ListAsync(caller.Actor!, start, end, ct, calendarId);
            }
            catch (UnauthorizedAccessException)
            {
                // Someone else's collection -- answer like an unknown one.
                return NotFound("CALENDAR_NOT_FOUND", "No such calendar or no access.");
            }
            // Only an explicit true keeps rawIcs; a null or false parameter strips it from every
            // event before paging.
            if (includeIcs != true)
            {
                // Skip the full iCalendar by default so a normal listing
                // stays small.
                foreach (var e in events) e.Remove("rawIcs");
            }
            return PublicApiV1Auth.Page(events, limit, cursor, 100, 500);
        });

        v1.MapGet("/calendar/events/{hrefName}", async Task<IResult>(string hrefName, string? calendarId,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // The item, its parsed iCalendar, the master component and the master's times must all
            // exist. A gap at any step leaves t null, and the request ends as EVENT_NOT_FOUND.
            var item = await calendar.GetItemAsync(caller.Actor!, hrefName, ct, calendarId);
            var cal = item is null ? null : CalendarObject.Parse(item.RawData);
            var master = cal?.Master;
            var t = item is not null && master is not null ? cal!.GetTimes(master) : null;
            if (t is not { } times) return NotFound("EVENT_NOT_FOUND", "No such event.");

            var mine = await calendar.MyAddressesAsync(caller.Actor!, ct);
            // The DTO describes the master occurrence itself. The occurrence is built from the
            // master's own start, end and all-day flag, and the actor's addresses are passed so
            // the service can relate attendees to the caller.
            var dto = calendar.ToDto(item, cal!, new EventOccurrence(times.Start, times.End, times.AllDay, null, master, false), mine);
            // When no calendarId was given, the reply names the actor's default calendar id
            // derived from the actor's principal id.
            dto["calendarId"] = calendarId ?? CalendarService.CalendarIdOf(caller.Actor!.Id, "default");
            // Each override becomes an exception entry with its RECURRENCE-ID converted to UTC
            // using the object's time zones, plus its own start and end. Overrides whose times
            // cannot be read turn into null and are filtered out, so the list may be shorter than
            // Overrides.
            dto["exceptions"] = cal!.Overrides.Select(o => cal.GetTimes(o) is { } ot
                    ? new
                    {
                        recurrenceId = ICalDateTime.FromProperty(o.Get("RECURRENCE-ID"))?.ToUtc(cal.Zones),
                        start = ot.Start,
                        end = ot.End
                    }
                    : null).Where(x => x is not null).ToList();
            // The raw iCalendar is always removed from this view; the /ics route below serves it
            // instead.
            dto.Remove("rawIcs");
            return PublicApiV1Auth.Ok(dto, 200);
        });

        // Raw iCalendar export of one object.
        v1.MapGet("/calendar/events/{hrefName}/ics", async Task<IResult>(string hrefName, string? calendarId,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var item = await calendar.GetItemAsync(caller.Actor!, hrefName, ct, calendarId);
            // The stored text is returned as UTF-8 bytes, with hrefName as the download file name.
            return item is null
                ? NotFound("EVENT_NOT_FOUND", "No such event.")
                : Results.File(System.Text.Encoding.UTF8.GetBytes(item.RawData),
                    "text/calendar; charset=utf-8", item.HrefName);
        });

        v1.MapPost("/calendar/events", async Task<IResult>(
            WebmailCalendarEventUpsertDto req, HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // The body's time zone must be a valid IANA name. The normalized zone from the out
            // parameter, not the raw input, is written into the request and the mail context.
            if (!PublicApiV1Auth.TryIanaZone(req.TimeZone, out var zone))
                return BadRequest("INVALID_TIME_ZONE", "timeZone must be an IANA name such as Europe/Berlin.");
            // Equal start and end pass this check; only an end strictly before the start is
            // rejected.
            if (req.EndUtc < req.StartUtc) return BadRequest("INVALID_TIME_RANGE", "endUtc must not be before startUtc.");
            // Any HrefName in the body is cleared before UpsertAsync, and a successful save always
            // answers 201 through SaveResult.
            var result = await calendar.UpsertAsync(caller.Actor!, req with { HrefName = null, TimeZone = zone! }, Ctx(http, req.Language, zone), ct);
            return SaveResult(result, created: true);
        });

        v1.MapPut("/calendar/events/{hrefName}", async Task<IResult>(
            string hrefName, WebmailCalendarEventUpsertDto req,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.write", requireUser: true, ct);
            if (caller is null) return deny!;
            if (!PublicApiV1Auth.TryIanaZone(req.TimeZone, out var zone))
                return BadRequest("INVALID_TIME_ZONE", "timeZone must be an IANA name such as Europe/Berlin.");
            // A PUT into a shared calendar item carries its calendarId on
            // the body.
            var existing = await calendar.GetItemAsync(caller.Actor!, hrefName, ct, req.CalendarId);
            if (existing is null) return NotFound("EVENT_NOT_FOUND", "No such event.");
            // The route's hrefName overrides whatever href the body carries, so the update always
            // targets the item just found.
            var result = await calendar.UpsertAsync(caller.Actor!, req with { HrefName = hrefName, TimeZone = zone! }, Ctx(http, req.Language, zone), ct);
            return SaveResult(result, created: false);
        });

        v1.MapDelete("/calendar/events/{hrefName}",
            async Task<IResult>(string hrefName, string? scope, DateTimeOffset? recurrenceId,
                bool? notify, string? calendarId, string? language,
                HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // Attendee notifications go out only for an explicit notify=true. With no tz argument,
            // Ctx falls back to Europe/Berlin. A false ok result, whatever the reason, is reported
            // as EVENT_NOT_FOUND.
            var (ok, sent) = await calendar.DeleteAsync(caller.Actor!, hrefName, scope, recurrenceId, notify == true, Ctx(http, language, null), ct, calendarId);
            return ok ? PublicApiV1Auth.Ok(new { deleted = true, cancellationsSent = sent })
                      : NotFound("EVENT_NOT_FOUND", "No such event.");
        });

        v1.MapPost("/calendar/events/{hrefName}/respond", async Task<IResult>(
            string hrefName, ApiV1RespondRequest req,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.write", requireUser: true, ct);
            if (caller is null) return deny!;
            if (!PublicApiV1Auth.TryIanaZone(req.TimeZone, out var zone))
                return BadRequest("INVALID_TIME_ZONE", "timeZone must be an IANA name.");
            // The reply's participation status, comment, optional recurrence id and send flag are
            // passed straight from the body; SaveResult maps the outcome the same way as an
            // update.
            var result = await calendar.RespondAsync(caller.Actor!, hrefName, req.PartStat, req.Comment, req.RecurrenceId, req.SendReply, Ctx(http, req.Language, zone), ct);
            return SaveResult(result, created: false);
        });

        v1.MapPost("/calendar/events/{hrefName}/invite-link", async Task<IResult>(
            string hrefName, bool? reset,
            HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // A link is regenerated only for an explicit reset=true. The base URL comes from the
            // current request's scheme and host.
            var u = await calendar.GetInviteLinkAsync(caller.Actor!, hrefName, reset == true, BaseUrl(http), ct);
            return u is null
                ? NotFound("EVENT_NOT_FOUND", "No such event.")
                : PublicApiV1Auth.Ok(new { url = u });
        });

        v1.MapPost("/calendar/freebusy", async Task<IResult>(
            ApiV1FreeBusyRequest req, HttpContext http, CalendarService calendar, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "calendar.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // A null or empty emails list is rejected before any lookup. Both bounds are converted
            // to UTC but otherwise passed as given.
            if (req.Emails is not { Count: > 0 })
                return BadRequest("MISSING_EMAILS", "emails must name at least one address.");
            var result = await calendar.FreeBusyAsync(caller.Actor!, req.Emails,
                req.StartUtc.ToUniversalTime(), req.EndUtc.ToUniversalTime(), ct);
            return PublicApiV1Auth.Ok(result);
        });
    }

    // ---- /api/v1/rooms ---------------------------------------------------

    private static void MapRooms(RouteGroupBuilder v1)
    {
        // Listing and address lookup only.
        v1.MapGet("/rooms", async Task<IResult>(
            DateTimeOffset? startUtc, DateTimeOffset? endUtc, string? category, int? limit, string? cursor,
            HttpContext http, IMailStore store, RoomService rooms, DirectoryService directory, CancellationToken ct) =>
        {
            // requireUser: false admits integration keys, so caller.Actor may be null from here
            // on.
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "rooms.read", requireUser: false, ct);
            if (caller is null) return deny!;
            var viewer = caller.Actor; // null for an integration key.

            // Visibility gate: a tenant key sees every resource (API scope
            // is the permission), an actor sees what the directory lets it see.
            var directoryRooms = await rooms.ListAsync(caller.TenantId, ct);
            // access stays null for an integration key, and every later visibility and canBook
            // check keys off that null.
            var access = viewer is null ? null : await directory.EvaluateResourcesAsync(viewer, directoryRooms, ct);

            var result = new List<object>();
            foreach (var r in directoryRooms)
            {
                // Inactive and soft-deleted resources are dropped before settings, visibility or
                // the category filter are looked at.
                if (!r.IsActive || r.DeletedAtUtc is not null) continue;
                var s = rooms.Get(r.Id);
                // Only actor callers are filtered by the directory evaluation; an integration key
                // skips this line.
                if (access is not null && !access[r.Id].CanSee) continue;
                // The category filter ignores case and surrounding blanks, and is skipped when
                // blank.
                if (!string.IsNullOrWhiteSpace(category)
                    && !s.Category.Equals(category.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                // Free/busy is read from the resource's own calendar.
                bool? free = null;
                // Free/busy is computed only when both bounds are given and end is after start.
                // Otherwise free stays null, so startUtc alone yields null.
                if (startUtc is { } from && endUtc is { } to && to > from)
                {
                    free = await RoomEndpoints.IsFreeAsync(store, r, from.ToUniversalTime(), to.ToUniversalTime(), ct);
                }
                result.Add(new
                {
                    id = r.Id,
                    address = r.Name,
                    displayName = r.DisplayName,
                    category = s.Category,
                    identifier = s.Identifier,
                    capacity = s.Capacity,
                    building = s.Building,
                    floor = s.Floor,
                    equipment = s.Equipment,
                    description = s.Description,
                    autoAccept = s.AutoAccept,
                    allowConflicts = s.AllowConflicts,
                    maxDurationMinutes = s.MaxDurationMinutes,
                    bookingWindowDays = s.BookingWindowDays,
                    allowedBookers = s.AllowedBookers,
                    // Only meaningful for an actor; null for an integration key.
                    canBook = access is null ? null : (bool?)access[r.Id].CanBook,
                    free
                });
            }
            // Room objects are built for every visible resource before paging, so filters apply to
            // the full list, not one page.
            return PublicApiV1Auth.Page(result, limit, cursor);
        });

        v1.MapGet("/rooms/{email}/availability",
            async Task<IResult>(string email, DateTimeOffset? from, DateTimeOffset? to,
            HttpContext http, IMailStore store, CalendarService calendar, DirectoryService directory, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "rooms.read", requireUser: false, ct);
            if (caller is null) return deny!;
            // The address is trimmed and lowercased before lookup. A principal that is not a
            // resource, or belongs to another tenant, answers the same 404 as an unknown address.
            var room = await store.GetPrincipalByAddressAsync(email.Trim().ToLowerInvariant(), ct);
            if (room is null || !RoomService.IsResource(room) || room.TenantId != caller.TenantId)
            {
                return NotFound("ROOM_NOT_FOUND", "No such room or resource.");
            }
            // Invisible resources answer like unknown ones.
            var viewer = caller.Actor;
            if (viewer is not null)
            {
                var access = await directory.EvaluateResourceAsync(viewer, room, ct);
                // The room is hidden only when the evaluation exists, is not a legacy result, and
                // denies visibility. A null or legacy evaluation leaves the room visible.
                if (access is not (null or { IsLegacy: true }) && !access.CanSee)
                {
                    return NotFound("ROOM_NOT_FOUND", "No such room or resource.");
                }
            }
            // Availability defaults to 7 days and is capped at 42.
            var (start, end) = Window(from, to, 7, maxDays: 42);
            // An integration key queries free/busy as itself, since there is no actor.
            var result = await calendar.FreeBusyAsync(caller.Actor ?? caller.Key, [room.Name],
                start, end, ct);
            return PublicApiV1Auth.Ok(result);
        });
    }

    // ---- /api/v1/booking -------------------------------------------------

    private static object EventTypeJson(BookingEventType t, BookingProfile p, string baseUrl) => new
    {
        id = t.Id,
        slug = t.Slug,
        title = t.Title,
        description = t.Description,
        durationMinutes = t.DurationMinutes,
        locationKind = t.LocationKind,
        locationValue = t.LocationValue,
        bufferBeforeMinutes = t.BufferBeforeMinutes,
        bufferAfterMinutes = t.BufferAfterMinutes,
        minNoticeMinutes = t.MinNoticeMinutes,
        horizonDays = t.HorizonDays,
        slotIntervalMinutes = t.SlotIntervalMinutes,
        maxPerDay = t.MaxPerDay,
        reminderMinutes = t.ReminderMinutes,
        questions = t.Questions,
        enabled = t.Enabled,
        hidden = t.Hidden,
        showOnDomainPage = t.ShowOnDomainPage,
        team = t.Team is null ? null : new { mode = t.Team.Mode, members = t.Team.Members },
        url = BookingService.BookingPageUrl(baseUrl, p, t)
    };

    private static void MapBooking(RouteGroupBuilder v1)
    {
        v1.MapGet("/booking/profile", async Task<IResult>(HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // A caller without a stored profile still gets a full answer built from
            // ProfileOrDraft.
            var p = booking.GetProfile(caller.Actor!.Id) ?? booking.ProfileOrDraft(caller.Actor);
            return PublicApiV1Auth.Ok(new
            {
                configured = booking.GetProfile(caller.Actor.Id) is not null,
                p.Slug,
                p.Enabled,
                p.DisplayName,
                p.Welcome,
                p.TimeZone,
                p.Language,
                weekly = p.Weekly,
                overrides = p.Overrides,
                holidayRegion = p.HolidayRegion,
                showOnDomainPage = p.ShowOnDomainPage,
                url = BaseUrl(http) + "/book/" + p.Slug,
                eventTypes = p.EventTypes.Select(t => EventTypeJson(t, p, BaseUrl(http))).ToList()
            });
        });

        v1.MapGet("/booking/event-types", async Task<IResult>(int? limit, string? cursor,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // ProfileOrDraft never makes this list fail: a caller without a stored profile gets
            // the draft's event types.
            var p = booking.ProfileOrDraft(caller.Actor!);
            var list = p.EventTypes.Select(t => EventTypeJson(t, p, BaseUrl(http))).ToList();
            return PublicApiV1Auth.Page(list, limit, cursor);
        });

        v1.MapPost("/booking/event-types", async Task<IResult>(
            BookingEventTypeDto req, HttpContext http, BookingService booking, DirectoryService directory, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // C# evaluates arguments left to right, so the awaited TeamVisibleAsync check finishes
            // before SaveEventTypeAsync starts. A null id means create.
            var (created, error, message) = await booking.SaveEventTypeAsync(
                caller.Actor!, null, req, Lang(http, null), ct,
                await BookingEndpoints.TeamVisibleAsync(caller.Actor!, req, directory, ct));
            if (created is null) return BadRequest(error ?? "INVALID_REQUEST", message ?? "Invalid event type.");
            // The profile is read again after the save, so the returned booking URL reflects the
            // stored state.
            return PublicApiV1Auth.Ok(EventTypeJson(created, booking.ProfileOrDraft(caller.Actor!), BaseUrl(http)), 201);
        });

        v1.MapPut("/booking/event-types/{id}", async Task<IResult>(
            string id, BookingEventTypeDto req,
            HttpContext http, BookingService booking, DirectoryService directory, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.write", requireUser: true, ct);
            if (caller is null) return deny!;
            var (updated, error, message) = await booking.SaveEventTypeAsync(
                caller.Actor!, id, req, Lang(http, null), ct,
                await BookingEndpoints.TeamVisibleAsync(caller.Actor!, req, directory, ct));
            if (updated is null)
            {
                // Only the service's NOT_FOUND code turns into 404 with the route-specific
                // EVENT_TYPE_NOT_FOUND. Every other failure is 400.
                return error == "NOT_FOUND"
                    ? NotFound("EVENT_TYPE_NOT_FOUND", message ?? "No such event type.")
                    : BadRequest(error ?? "INVALID_REQUEST", message ?? "Invalid event type.");
            }
            return PublicApiV1Auth.Ok(EventTypeJson(updated, booking.ProfileOrDraft(caller.Actor!), BaseUrl(http)));
        });

        v1.MapDelete("/booking/event-types/{id}", async Task<IResult>(
            string id, HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // A false result from the service, whether the type is unknown or not deletable, is
            // reported as 404.
            return await booking.DeleteEventTypeAsync(caller.Actor!, id, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : NotFound("EVENT_TYPE_NOT_FOUND", "No such event type.");
        });

        v1.MapGet("/booking/event-types/{id}/slots", async Task<IResult>(
            string id, DateTimeOffset? from, DateTimeOffset? to, string? staff,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var p = booking.GetProfile(caller.Actor!.Id);
            // The route segment matches either the event type's id or its slug. Unlike the listing
            // routes, a stored profile is required here, so a draft alone gives 404.
            var t = p?.EventTypes.FirstOrDefault(x => x.Id == id || x.Slug == id);
            if (p is null || t is null) return NotFound("EVENT_TYPE_NOT_FOUND", "No such event type.");
            // ResolveTypeAsync runs with the public slugs, so a profile or type that exists but
            // cannot be booked answers 409 rather than 404.
            var ctx = await booking.ResolveTypeAsync(p.Slug, t.Slug, ct);
            if (ctx is null) return PublicApiV1Auth.Error(409, "BOOKING_UNAVAILABLE",
                "The booking page or event type is switched off, or booking pages are disabled by policy.");
            // The window starts now by default, not at the start of the day, runs 14 days, and is
            // capped at 42.
            var (start, end) = Window(from ?? DateTimeOffset.UtcNow, to, 14, maxDays: 42);
            // A blank staff value becomes null. The trailing nulls leave the other availability
            // filters unset.
            var slots = await booking.AvailabilityAsync(ctx, start, end, string.IsNullOrWhiteSpace(staff) ? null : staff.Trim(), null, null, null, ct: ct);
            // Each slot's end is its start plus the type's duration, so a 30-minute type with a
            // slot at 09:00 reports 09:30. Staff logins are lowercased principal names.
            return PublicApiV1Auth.Ok(new
            {
                eventTypeId = t.Id,
                durationMinutes = t.DurationMinutes,
                from = start,
                to = end,
                timeZone = p.TimeZone,
                bookingPage = BookingService.BookingPageUrl(BaseUrl(http), p, t),
                slots = slots.Select(kv => new
                {
                    start = kv.Key,
                    end = kv.Key.AddMinutes(t.DurationMinutes),
                    // Who performs the slot.
                    staff = kv.Value.Select(s => new
                    {
                        key = s.Key,
                        name = s.Name,
                        login = s.Principal.Name.ToLowerInvariant()
                    })
                })
            });
        });

        // Booking journal, optionally filtered by status and time, oldest first.
        v1.MapGet("/booking/bookings", async Task<IResult>(
            string? status, DateTimeOffset? from, DateTimeOffset? to, int? limit, string? cursor,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.read", requireUser: true, ct);
            if (caller is null) return deny!;
            // The time filters keep overlapping bookings: a 10:00–11:00 booking survives
            // from=10:30, because its end is not before from. Ties on start are broken by ordinal
            // id, so pages stay stable between requests.
            var all = booking.BookingsFor(caller.Actor!.Id)
                .Where(b => string.IsNullOrWhiteSpace(status) || b.Status.Equals(status.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(b => from is null || b.EndUtc >= from)
                .Where(b => to is null || b.StartUtc <= to)
                .OrderBy(b => b.StartUtc).ThenBy(b => b.Id, StringComparer.Ordinal)
                .Select(WebhookEventSource.BookingData)
                .ToList();
            return PublicApiV1Auth.Page(all, limit, cursor);
        });

        v1.MapGet("/booking/bookings/{id}", async Task<IResult>(string id,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var b = booking.GetBooking(id);
            // A booking the actor may not manage is answered exactly like a missing one.
            return b is null || !booking.CanManage(caller.Actor!, b)
                ? NotFound("BOOKING_NOT_FOUND", "No such booking.")
                : PublicApiV1Auth.Ok(WebhookEventSource.BookingData(b));
        });

        v1.MapPost("/booking/bookings/{id}/cancel", async Task<IResult>(
            string id, ApiV1CancelBookingRequest? req,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "booking.write", requireUser: true, ct);
            if (caller is null) return deny!;
            var b = booking.GetBooking(id);
            if (b is null || !booking.CanManage(caller.Actor!, b))
            {
                return NotFound("BOOKING_NOT_FOUND", "No such booking.");
            }
            // The cancellation is recorded as coming from the host. The reason and language are
            // optional, and a missing body makes both null.
            var r = await booking.CancelAsync(b, "host", req?.Reason, Lang(http, req?.Language), ct);
            // Failure status: an already cancelled booking gives 409, otherwise the service's own
            // status is used when it is at least 400, and anything lower becomes 400. For example,
            // Error "CANCELLED" gives 409, and status 200 with another error gives 400.
            return r.Ok
                ? PublicApiV1Auth.Ok(WebhookEventSource.BookingData(r.Booking!))
                : PublicApiV1Auth.Error(
                    r.Error == "CANCELLED" ? 409 : r.Status >= 400 ? r.Status : 400,
                    r.Error ?? "INVALID_REQUEST", r.Message ?? "Cancel failed.");
        });
    }

    // ---- /api/v1/contacts ----------------------------------------------

    private static object ContactJson(DavResourceItem i, string baseUrl)
    {
        // Field values come from the parsed vCard, but displayName prefers the stored Summary when
        // it is not blank. photoUrl is set only when photo bytes exist, with the href
        // percent-escaped in the path.
        var c = VCardContact.Parse(i.RawData);
        return new
        {
            hrefName = i.HrefName,
            uid = i.Uid,
            etag = i.ETag,
            displayName = string.IsNullOrWhiteSpace(i.Summary) ? c.DisplayName : i.Summary,
            prefix = c.Prefix,
            givenName = c.GivenName,
            middleName = c.MiddleName,
            familyName = c.FamilyName,
            suffix = c.Suffix,
            nickname = c.Nickname,
            organization = c.Organization,
            department = c.Department,
            title = c.Title,
            emails = c.Emails,
            phones = c.Phones,
            addresses = c.Addresses,
            urls = c.Urls,
            birthday = c.Birthday,
            anniversary = c.Anniversary,
            categories = c.Categories,
            note = c.Note,
            photoUrl = c.Photo is { Length: > 0 }
                ? baseUrl + "/api/v1/contacts/" + Uri.EscapeDataString(i.HrefName) + "/photo"
                : null,
            updatedAtUtc = i.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Creates the default DAV collections first, so the later lookup of the "default" address book
    /// normally succeeds. Callers still handle a null result as ADDRESSBOOK_NOT_FOUND.
    /// </summary>
    private static async Task<DavCollection?> AddressBookAsync(IMailStore store, Principal user, CancellationToken ct)
    {
        await store.EnsureDefaultDavCollectionsAsync(user.Id, ct);
        return await store.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.AddressBook, "default", ct);
    }

    /// <summary>POST/PUT shared: build canonical vCard, validate, store, announce.</summary>
    private static async Task<IResult> SaveContactAsync(Principal user, WebmailContactUpsertDto req,
        string? existingHref, HttpContext http, IMailStore store, IMailEventBus bus, CancellationToken ct)
    {
        // Shared by create (existingHref null) and update. Flow: resolve the book, find or guard
        // the item, build the vCard, validate it, write it under If-Match, then publish a change
        // event.
        var book = await AddressBookAsync(store, user, ct);
        if (book is null) return NotFound("ADDRESSBOOK_NOT_FOUND", "Address book missing.");

        DavResourceItem? existing = null;
        if (existingHref is not null)
        {
            // The route href is percent-decoded before lookup, and a soft-deleted item is treated
            // like a missing one.
            existing = await store.GetDavItemByHrefAsync(book.Id, Uri.UnescapeDataString(existingHref), ct);
            if (existing is null || existing.DeletedAtUtc is not null)
                return NotFound("CONTACT_NOT_FOUND", "No such contact.");
        }
        else if (!string.IsNullOrWhiteSpace(req.Uid))
        {
            // On create, a supplied uid is compared trimmed and case-insensitively against every
            // live contact. A match answers 409 so duplicates cannot be created through POST.
            var items = await store.ListDavItemsAsync(book.Id, includeDeleted: false, ct);
            if (items.Any(i => i.Uid.Equals(req.Uid.Trim(), StringComparison.OrdinalIgnoreCase)))
                return PublicApiV1Auth.Error(409, "CONTACT_EXISTS", "A contact with this uid exists; use PUT.");
        }

        // uid precedence: existing uid, then the trimmed uid from the body, then a new version-7
        // GUID in 32-digit N format.
        var uid = existing?.Uid ?? (string.IsNullOrWhiteSpace(req.Uid) ? Guid.CreateVersion7().ToString("N") : req.Uid.Trim());
        // A new href is built from the uid by keeping ASCII letters, digits, '-' and '_' and
        // replacing every other character with '-', then appending .vcf. For example, uid "a b@c"
        // gives "a-b-c.vcf". An existing contact keeps its href.
        var hrefName = existing?.HrefName ?? new string(uid.Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '-').ToArray()) + ".vcf";
        // Updates start from the stored vCard, so ApplyContactUpsert works on the existing contact
        // and not on an empty one.
        var c = existing is null ? new VCardContact() : VCardContact.Parse(existing.RawData);
        c.Uid = uid;
        // The canonical vCard mapping is shared with CardDAV.
        if (CalDavAndCardDavEndpoints.ApplyContactUpsert(c, req) is { } fault)
            return BadRequest(fault.code, fault.message);
        // Checked after the upsert is applied, so a name can come from fullName or be built from
        // givenName/familyName.
        if (string.IsNullOrWhiteSpace(c.DisplayName)) return BadRequest("MISSING_NAME", "A name is required (fullName or givenName/familyName).");

        // A blank If-Match is passed as null, so the write proceeds without an ETag precondition.
        var ifMatch = http.Request.Headers.IfMatch.FirstOrDefault();
        // SecondaryText joins the first email, organization and first phone with " · ", skipping
        // empty parts. An email x, no organization and phone y give "x · y".
        var (succeeded, stored) = await store.PutDavItemAsync(new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(),
            CollectionId = book.Id,
            PrincipalId = user.Id,
            HrefName = hrefName,
            Uid = uid,
            ETag = "\"pending\"",
            ContentType = "text/vcard; charset=utf-8",
            RawData = c.ToVCard(existing?.RawData, "-//Evribex//CardDAV Groupware 1.3//DE"),
            Summary = c.DisplayName,
            SecondaryText = string.Join(" · ", new[] { c.Emails.FirstOrDefault()?.Value, c.Organization, c.Phones.FirstOrDefault()?.Value }
                .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!))
        }, string.IsNullOrWhiteSpace(ifMatch) ? null : ifMatch, false, ct);
        // A failed write or a missing stored item means the If-Match precondition failed, answered
        // as 412.
        if (!succeeded || stored is null) return PublicApiV1Auth.Error(412, "ETAG_MISMATCH", "The contact was changed in the meantime (If-Match).");

        // The change event is published only after a successful write, never for a rejected or
        // failed one.
        bus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.AddressBook, "default"));
        return PublicApiV1Auth.Ok(ContactJson(stored, BaseUrl(http)), existing is null ? 201 : 200);
    }

    private static void MapContacts(RouteGroupBuilder v1)
    {
        v1.MapGet("/contacts", async Task<IResult>(string? q, int? limit, string? cursor,
            HttpContext http, IMailStore store, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var book = await AddressBookAsync(store, caller.Actor!, ct);
            if (book is null) return NotFound("ADDRESSBOOK_NOT_FOUND", "Address book missing.");

            // Only the requested page is parsed into contact objects.
            var text = (q ?? "").Trim();
            // The filter matches the query in Summary or SecondaryText ignoring case by current
            // culture, and in the raw vCard text ignoring case ordinally. A blank query keeps
            // everything.
            var items = await store.ListDavItemsAsync(book.Id, false, ct);
            var sorted = items
                .Where(i => text.Length == 0 || i.Summary.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                            || i.SecondaryText.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                            || i.RawData.Contains(text, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.Summary, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.HrefName, StringComparer.Ordinal)
                .ToList();
            // The cursor is decoded to a plain offset into this sorted list, which is why the
            // order has a tie-breaker on href.
            var offset = PublicApiV1Auth.DecodeCursor(cursor);
            // The page size defaults to 50 and is clamped to 1..200, so limit 500 gives 200 and
            // limit 0 gives 1.
            var size = Math.Clamp(limit ?? 50, 1, 200);
            var page = sorted.Skip(offset).Take(size).Select(i => (object)ContactJson(i, BaseUrl(http))).ToList();
            // PageSlice gets the offset, size and full match count, since only the current slice
            // was turned into objects.
            return PublicApiV1Auth.PageSlice(page, offset, size, sorted.Count);
        });

        v1.MapGet("/contacts/{hrefName}", async Task<IResult>(string hrefName,
            HttpContext http, IMailStore store, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var book = await AddressBookAsync(store, caller.Actor!, ct);
            // A missing address book and a missing or soft-deleted item all lead to the same
            // CONTACT_NOT_FOUND.
            var item = book is null ? null : await store.GetDavItemByHrefAsync(book.Id, Uri.UnescapeDataString(hrefName), ct);
            if (item is null || item.DeletedAtUtc is not null) return NotFound("CONTACT_NOT_FOUND", "No such contact.");
            // The ETag header lets the client send it back as If-Match on a later PUT or DELETE.
            http.Response.Headers.ETag = item.ETag;
            return PublicApiV1Auth.Ok(ContactJson(item, BaseUrl(http)));
        });

        v1.MapGet("/contacts/{hrefName}/photo", async Task<IResult>(string hrefName,
            HttpContext http, IMailStore store, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.read", requireUser: true, ct);
            if (caller is null) return deny!;
            var book = await AddressBookAsync(store, caller.Actor!, ct);
            var item = book is null ? null : await store.GetDavItemByHrefAsync(book.Id, Uri.UnescapeDataString(hrefName), ct);
            // The photo exists only when a live item's vCard has photo bytes. Its MIME type comes
            // from the vCard.
            var c = item is null || item.DeletedAtUtc is not null ? null : VCardContact.Parse(item.RawData);
            var photo = c?.Photo;
            return photo is { Length: > 0 }
                ? UntrustedFileResults.InlineImage(photo, c!.PhotoMimeType)
                : NotFound("PHOTO_NOT_FOUND", "The contact has no photo.");
        });

        v1.MapPost("/contacts", async Task<IResult>(WebmailContactUpsertDto req,
            HttpContext http, IMailStore store, IMailEventBus bus, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // Any href in the body is cleared and no existing href is passed, so SaveContactAsync
            // always takes the create path.
            return await SaveContactAsync(caller.Actor!, req with { HrefName = null }, null, http, store, bus, ct);
        });

        v1.MapPut("/contacts/{hrefName}", async Task<IResult>(string hrefName, WebmailContactUpsertDto req,
            HttpContext http, IMailStore store, IMailEventBus bus, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.write", requireUser: true, ct);
            if (caller is null) return deny!;
            // The route href selects the existing contact; SaveContactAsync answers 404 if it is
            // gone.
            return await SaveContactAsync(caller.Actor!, req, hrefName, http, store, bus, ct);
        });

        v1.MapDelete("/contacts/{hrefName}", async Task<IResult>(string hrefName,
            HttpContext http, IMailStore store, IMailEventBus bus, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "contacts.write", requireUser: true, ct);
            if (caller is null) return deny!;
            var book = await AddressBookAsync(store, caller.Actor!, ct);
            // The If-Match header is passed to the store. A false result for any reason answers
            // 404, and only a real deletion publishes the change event.
            var deleted = book is not null && await store.DeleteDavItemAsync(book.Id, Uri.UnescapeDataString(hrefName), http.Request.Headers.IfMatch.FirstOrDefault(), ct);
            if (deleted) bus.Publish(new GroupwareChangedEvent(caller.Actor!.Id, DavCollectionKind.AddressBook, "default"));
            return deleted ? PublicApiV1Auth.Ok(new { deleted = true }) : NotFound("CONTACT_NOT_FOUND", "No such contact.");
        });
    }

    // ---- /api/v1/directory + /api/v1/sharing ---------------------------

    private static void MapDirectoryAndSharing(RouteGroupBuilder v1)
    {
        v1.MapGet("/directory", async Task<IResult>(string? q, string? type, int? limit, string? cursor,
            HttpContext http, DirectoryService directory, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "directory.read", requireUser: false, ct);
            if (caller is null) return deny!;
            // An integration key searches as itself (its tenant directory).
            var viewer = caller.Actor ?? caller.Key;
            // type accepts a comma-separated list; blank means all types.
            var types = string.IsNullOrWhiteSpace(type) ? null : type.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The search is capped at 500 entries before paging, so a cursor cannot reach past
            // them.
            var entries = await directory.SearchAsync(viewer, q, limit: 500, types: types, ct);
            return PublicApiV1Auth.Page(entries.Select(e => new
            {
                principalId = e.PrincipalId,
                email = e.Email,
                name = e.Name,
                type = e.Type,
                department = e.Department,
                phone = e.Phone,
                title = e.Title,
                organization = e.Organization
            }).ToList(), limit, cursor);
        });

        v1.MapGet("/sharing/grants", async Task<IResult>(string? kind, int? limit, string? cursor,
            HttpContext http, IMailStore store, SharingService sharing, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "sharing.manage", requireUser: true, ct);
            if (caller is null) return deny!;
            ShareResourceKind? resourceKind = null;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                // A kind that does not parse is rejected with 400 instead of silently listing
                // every kind.
                resourceKind = SharingEndpoints.ParseKind(kind);
                if (resourceKind is null)
                    return BadRequest("INVALID_KIND", "kind must be mailbox, calendar or addressbook.");
            }
            var views = new List<object>();
            // Grant views are built one by one, each awaiting its own store lookup, and then paged
            // together.
            foreach (var g in sharing.ListGrantsByOwner(caller.Actor!.Id, resourceKind))
                views.Add(await SharingEndpoints.GrantViewAsync(g, store, ct));
            return PublicApiV1Auth.Page(views, limit, cursor);
        });

        v1.MapPut("/sharing/grants", async Task<IResult>(ShareGrantUpsertDto req,
            HttpContext http, IMailStore store, SharingService sharing, CancellationToken ct) =>
        {
            // Grants only the caller's own resources: the upsert runs with the actor as owner and
            // isAdminPath false.
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "sharing.manage", requireUser: true, ct);
            if (caller is null) return deny!;
            // Always the caller's own resources: any client-supplied owner
            // is dropped, so a key cannot grant on someone else's behalf.
            return await SharingEndpoints.UpsertAsync(req with { OwnerId = null }, caller.Actor!.Id,
                caller.Actor!, store, sharing, isAdminPath: false, ct);
        });

        v1.MapDelete("/sharing/grants/{grantId:guid}",
            async Task<IResult>(Guid grantId, HttpContext http, SharingService sharing, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "sharing.manage", requireUser: true, ct);
            if (caller is null) return deny!;
            var existing = sharing.GetGrant(grantId);
            // A grant owned by someone else is answered like a missing one, so grant ids cannot be
            // probed across owners.
            if (existing is null || existing.OwnerPrincipalId != caller.Actor!.Id)
            {
                return NotFound("GRANT_NOT_FOUND", "No such grant.");
            }
            await sharing.RemoveGrantAsync(grantId, caller.Actor!, ct);
            return PublicApiV1Auth.Ok(new { deleted = true });
        });

        v1.MapGet("/sharing/shared-with-me", async Task<IResult>(string? kind,
            HttpContext http, SharingService sharing, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "sharing.manage", requireUser: true, ct);
            if (caller is null) return deny!;
            // A given kind narrows the list to that one kind, and a kind that does not parse
            // leaves kinds null. No kind means all three resource kinds.
            ShareResourceKind[]? kinds;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                var one = SharingEndpoints.ParseKind(kind);
                kinds = one is null ? null : [one.Value];
            }
            else
            {
                kinds = [ShareResourceKind.Mailbox, ShareResourceKind.Calendar, ShareResourceKind.AddressBook];
            }
            if (kinds is null) return BadRequest("INVALID_KIND", "kind must be mailbox, calendar or addressbook.");

            var all = new List<object>();
            foreach (var k in kinds)
            {
                // Results are collected per kind in the order mailbox, calendar, address book when
                // no kind is given.
                var resources = await sharing.ListSharedWithAsync(caller.Actor!, k, ct);
                foreach (var r in resources)
                {
                    all.Add(new
                    {
                        ownerId = r.OwnerPrincipalId,
                        ownerAddress = r.OwnerAddress,
                        ownerDisplayName = r.OwnerDisplayName,
                        kind = SharingEndpoints.KindName(r.Kind),
                        resourceId = r.ResourceId,
                        // Canonical permission names via the evaluator.
                        permissions = SharePermissionEvaluator.ToNames(r.Permissions)
                    });
                }
            }
            // Returned whole through Ok, without the cursor paging used by the other lists.
            return PublicApiV1Auth.Ok(all);
        });
    }

    // ---- /api/v1/webhooks ----------------------------------------------

    private static object WebhookJson(WebhookSubscription s) => new
    {
        id = s.Id,
        url = s.Url,
        events = s.Events,
        description = s.Description,
        enabled = s.Enabled,
        principalId = s.PrincipalId,
        batchSeconds = s.BatchSeconds,
        createdAtUtc = s.CreatedAtUtc,
        updatedAtUtc = s.UpdatedAtUtc
    };

    private static object DeliveryJson(WebhookDelivery d) => new
    {
        id = d.Id,
        webhookId = d.WebhookId,
        eventId = d.EventId,
        eventType = d.EventType,
        status = d.Status,
        attempts = d.Attempts,
        httpStatus = d.HttpStatus,
        error = d.Error,
        durationMs = d.DurationMs,
        createdAtUtc = d.CreatedAtUtc,
        lastAttemptAtUtc = d.LastAttemptAtUtc,
        nextAttemptAtUtc = d.NextAttemptAtUtc
    };

    /// <summary>
    /// Returns the subscription only if it belongs to the caller's tenant and the caller either is
    /// a tenant integration or owns it through its actor. An integration key sees every
    /// subscription of its tenant; a user-bound key sees only its actor's.
    /// </summary>
    private static WebhookSubscription? Visible(ApiV1Caller c, WebhookService webhooks, Guid id)
    {
        var s = webhooks.Get(id);
        return s is not null && s.TenantId == c.TenantId
               && (c.IsTenantIntegration || s.PrincipalId == c.Actor?.Id)
            ? s
            : null;
    }

    private static void MapWebhooks(RouteGroupBuilder v1)
    {
        v1.MapGet("/webhooks", async Task<IResult>(HttpContext http, WebhookService webhooks, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "webhooks.manage", requireUser: false, ct);
            if (caller is null) return deny!;
            // Applies the same visibility rule as Visible, inline over the tenant's subscriptions.
            return PublicApiV1Auth.Ok(webhooks.ForTenant(caller.TenantId)
                .Where(s => caller.IsTenantIntegration || s.PrincipalId == caller.Actor?.Id)
                .Select(WebhookJson)
                .ToList());
        });

        v1.MapPost("/webhooks", async Task<IResult>(ApiV1WebhookCreateRequest req,
            HttpContext http, WebhookService webhooks, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "webhooks.manage", requireUser: false, ct);
            if (caller is null) return deny!;
            // The secret leaves the server exactly once -- in this response.
            // Needs an actor or an integration key.
            if (!caller.IsTenantIntegration && caller.Actor is null)
            {
                // Reached only for a key that is neither a tenant integration nor bound to an
                // actor.
                return PublicApiV1Auth.Error(403, "KEY_NOT_BOUND",
                    "Webhooks need an integration key.");
            }
            // Every event type a key subscribes to must be readable by that
            // key, or the payloads would reveal data the key may not request.
            var events = req.Events ?? [];
            // Each event's required read scopes are gathered, de-duplicated and checked against
            // the caller's scopes. For events needing calendar.read and booking.read on a key
            // holding only calendar.read, missing is [booking.read] and is returned under
            // requiredScopes.
            var missing = events.SelectMany(WebhookService.ScopesForEvent)
                .Distinct()
                .Where(s => !ApiScopes.Grants(caller.Scopes, s))
                .ToList();
            if (missing.Count > 0)
            {
                return PublicApiV1Auth.Error(403, "INSUFFICIENT_SCOPE",
                    "The key needs the read scopes of the subscribed events.",
                    new Dictionary<string, object?> { ["requiredScopes"] = missing });
            }
            // For an integration key the subscription takes the bound actor's id if there is one,
            // otherwise none. For any other key it is the actor's id, which the check above leaves
            // non-null. createdBy records the key id in 32-digit N form.
            var (created, secret, error) = await webhooks.CreateAsync(
                caller.TenantId,
                caller.IsTenantIntegration ? caller.Actor?.Id : caller.Actor!.Id,
                req.Url,
                events,
                req.Description,
                keyId: caller.Key.Id,
                createdBy: $"apikey:{caller.Key.Id:N}",
                ct: ct,
                // An integration key gets the delivery events of the mail sent with it.
                deliveryKeyId: caller.IsTenantIntegration ? caller.Key.Id : null,
                batchSecondsRequested: req.BatchSeconds);
            if (created is null) return BadRequest("INVALID_WEBHOOK", error ?? "Invalid webhook.");
            // ToDict round-trips the view through JSON into a dictionary, so the secret and
            // signature hint can be added here alone. WebhookJson has no secret field, so list
            // views never include it.
            var view = ToDict(WebhookJson(created));
            view["secret"] = secret;
            // A receiver recomputes HMAC-SHA256 with the secret over the X-Evribex-Timestamp
            // value, a dot and the raw body, then compares the hex digest. Example: timestamp T
            // and body B are signed as the string "T.B".
            view["signatureHeader"] = "X-Evribex-Signature: v1=hex(HMAC-SHA256(secret, X-Evribex-Timestamp + \".\" + body))";
            return PublicApiV1Auth.Ok(view, 201);
        });

        v1.MapDelete("/webhooks/{id:guid}", async Task<IResult>(Guid id,
            HttpContext http, WebhookService webhooks, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "webhooks.manage", requireUser: false, ct);
            if (caller is null) return deny!;
            // Deletion runs only after Visible confirms the caller may see the subscription;
            // otherwise the answer is WEBHOOK_NOT_FOUND.
            if (Visible(caller, webhooks, id) is null) return NotFound("WEBHOOK_NOT_FOUND", "No such webhook.");
            await webhooks.DeleteAsync(id, ct);
            return PublicApiV1Auth.Ok(new { deleted = true });
        });

        v1.MapGet("/webhooks/{id:guid}/deliveries", async Task<IResult>(Guid id, int? limit, string? cursor,
            HttpContext http, WebhookService webhooks, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "webhooks.manage", requireUser: false, ct);
            if (caller is null) return deny!;
            if (Visible(caller, webhooks, id) is null) return NotFound("WEBHOOK_NOT_FOUND", "No such webhook.");
            // The delivery log is listed only for a visible subscription and paged after mapping.
            return PublicApiV1Auth.Page(webhooks.Deliveries(id).Select(DeliveryJson).ToList(), limit, cursor);
        });

        v1.MapPost("/webhooks/{id:guid}/test", async Task<IResult>(Guid id, HttpContext http, WebhookService webhooks, CancellationToken ct) =>
        {
            var (caller, deny) = await PublicApiV1Auth.AuthorizeAsync(http, "webhooks.manage", requireUser: false, ct);
            if (caller is null) return deny!;
            var sub = Visible(caller, webhooks, id);
            // A subscription outside the caller's view answers like a missing one. For a visible
            // one, the test event gets the id "evt_" plus the first 24 of 32 hex digits of a new
            // version-7 GUID, and lists the subscription's principal as its only recipient when it
            // has one.
            if (sub is null) return NotFound("WEBHOOK_NOT_FOUND", "No such webhook.");
            // Sent to this subscription only.
            var ev = new WebhookEvent("evt_" + Guid.CreateVersion7().ToString("N")[..24],
                "webhook.test", DateTimeOffset.UtcNow, sub.TenantId, sub.PrincipalId.HasValue
                    ? [sub.PrincipalId.Value] : [], new { message = "Test event from evribex", webhookId = sub.Id });
            // onlyWebhook restricts fan-out to this subscription, so a test never reaches other
            // webhooks subscribed to webhook.test.
            await webhooks.PublishAsync(ev, ct, onlyWebhook: sub.Id);
            // 202 reports that the event was queued. The reply carries the event id so the client
            // can find the matching delivery.
            return PublicApiV1Auth.Ok(new { queued = true, eventId = ev.Id }, 202);
        });
    }
}
