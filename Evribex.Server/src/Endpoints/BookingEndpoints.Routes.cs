/*
 * Serves booking in three route groups: signed-in users manage their own booking page, admins
 * manage booking policy overrides within their tenant, and anonymous guests view pages, fetch free
 * slots and book, reschedule or cancel. Handlers authenticate first and then hand storage,
 * validation and scheduling to BookingService and its Settings, so this class mostly shapes JSON
 * and builds HTML. Every public HTML page goes through Layout and then Html, which adds a content
 * security policy header. When Layout is given page data, it embeds that data as a JSON island and
 * loads the page script that reads it. Lang picks the UI language, and LangQuery carries it from
 * page to page in links.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Localization;
using Evribex.Protocols.Booking;

namespace Evribex.Server.Endpoints;

/// <summary>Public booking: webmail self-service (<c>/api/mail/booking</c>),
/// admin settings (<c>/api/admin/booking</c>) and the public pages
/// <c>/book/{slug}</c> with their JSON API (<c>/api/public/booking</c>).
/// HTML is rendered server-side.</summary>
public static class BookingEndpoints
{
    /// <summary>
    /// Appended by Layout only when page data is present. The query suffix is part of the URL, so
    /// changing it makes browsers fetch the script again instead of using a cached copy.
    /// </summary>
    private const string PageScript = "/shared/booking-page.js?v=3";

    /// <summary>
    /// script-src has no 'unsafe-inline', so inline script is not run. That is why Layout passes
    /// page data in a non-executing application/json script element and loads behaviour from files.
    /// style-src allows inline styles, which the style block and style attributes in Layout and the
    /// page builders need. frame-ancestors 'none' stops the pages from being framed.
    /// </summary>
    public const string PublicPageCsp = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'";

    /// <summary>
    /// Registers the webmail, admin and public routes. ASP.NET Core route precedence, not the order
    /// of these calls, decides between overlapping public patterns.
    /// </summary>
    public static void MapBookingEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app);
        MapAdmin(app);
        MapPublic(app);
    }

    // ---- webmail self-service -------------------------------------------

    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        // The group adds no authorization of its own. Each handler below resolves the principal
        // itself and returns 401 when none is found, so a new handler must do the same.
        var group = app.MapGroup("/api/mail/booking");

        // Returns a single payload for the settings screen: effective policy, the saved profile or
        // a draft, event types with team member names, and upcoming bookings. The base URL is
        // resolved per request so the public links match the configured host.
        group.MapGet("", async (string? lang, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                return p is null ? Results.Unauthorized()
                                 : Results.Ok(await OverviewAsync(p, booking, store, await BaseUrlAsync(http, ct), ct));
            });

        // The language comes from the query first, then the body's Language, then Accept-Language.
        // A null saved profile means SaveProfileAsync rejected the input, and its error code and
        // message go back as a 400.
        group.MapPut("/profile", async (BookingProfileDto req, string? lang, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (me is null) return Results.Unauthorized();
                // Passing the caller as the first argument means SaveProfileAsync decides
                // ownership, so the body never names whose profile it changes.
                var (saved, error, message) = await booking.SaveProfileAsync(me, req, Lang(http, lang ?? req.Language), ct);
                return saved is null
                    ? Results.BadRequest(new { error, message })
                    : Results.Ok(new { saved = true, profile = ProfileJson(saved) });
            });

        // Passing a null id asks SaveEventTypeAsync to create a type. The set of visible
        // colleagues is built only when the body asks for a team mode; otherwise null is passed.
        group.MapPost("/event-types", async (BookingEventTypeDto req, string? lang, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, DirectoryService directory, CancellationToken ct) =>
            {
                var (me, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (me is null) return Results.Unauthorized();
                var (type, error, message) = await booking.SaveEventTypeAsync(me, null, req, Lang(http, lang),
                    ct, await TeamVisibleAsync(me, req, directory, ct));
                return type is null
                    ? Results.BadRequest(new { error, message })
                    : Results.Ok(new { saved = true, id = type.Id, slug = type.Slug });
            });

        // Works like create but with an id. Only the NOT_FOUND error code becomes a 404; every
        // other rejection becomes a 400 carrying the service's code and message.
        group.MapPut("/event-types/{id}", async (string id, BookingEventTypeDto req, string? lang, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, DirectoryService directory, CancellationToken ct) =>
            {
                var (me, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (me is null) return Results.Unauthorized();
                var (type, error, message) = await booking.SaveEventTypeAsync(me, id, req, Lang(http, lang),
                    ct, await TeamVisibleAsync(me, req, directory, ct));
                return type is null
                    ? (error == "NOT_FOUND" ? Results.NotFound(new { error, message }) : Results.BadRequest(new { error, message }))
                    : Results.Ok(new { saved = true, id = type.Id, slug = type.Slug });
            });

        // DeleteEventTypeAsync receives the caller and only returns true or false, so any false
        // result, whatever the cause, becomes a bare 404.
        group.MapDelete("/event-types/{id}", async (string id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (me, grant) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (me is null) return Results.Unauthorized();
                var removed = await booking.DeleteEventTypeAsync(me, id, ct);
                return removed ? Results.Ok(new { removed = true }) : Results.NotFound();
            });

        // Only past=true selects the past list; a missing or false value gives upcoming bookings.
        group.MapGet("/bookings", async (bool? past, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                return p is null ? Results.Unauthorized() : Results.Ok(new { bookings = BookingList(p, booking, past == true) });
            });

        // The same 404 is returned whether the booking does not exist or the caller may not manage
        // it, so the response never shows that someone else's booking id exists. The cancel is
        // recorded with the role "host".
        group.MapPost("/bookings/{id}/cancel", async (string id, BookingCancelDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();
                var b = booking.GetBooking(id);
                if (b is null || !booking.CanManage(p, b)) return Results.NotFound();
                // req may be null when the body is empty, so reason and language are read with
                // null-conditionals and the language then falls back to Accept-Language.
                var result = await booking.CancelAsync(b, "host", req?.Reason, Lang(http, req?.Language), ct);
                return result.Ok ? Results.Ok(new { cancelled = true })
                                 : Results.BadRequest(new { error = result.Error, message = result.Message });
            });

        group.MapGet("/colleagues", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, DirectoryService directory, CancellationToken ct) =>
            {
                var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (user is null) return Results.Unauthorized();
                // Only colleagues in the same tenant directory can be chosen.
                var tenant = (await directory.ListAsync(user, ct)).Select(e => e.PrincipalId).ToHashSet();
                // The tenant id set limits ColleaguesAsync to principals in the caller's directory
                // listing.
                var names = await booking.ColleaguesAsync(user, tenant, ct);
                return Results.Ok(new { colleagues = names });
            });

        // The slug is normalized first, so the answer is about the form that would actually be
        // stored and the client gets that form back. Validity and availability are reported
        // separately: a free but malformed slug yields available=true and valid=false. A slug
        // already held by the caller counts as available, so re-saving one's own slug is not
        // flagged.
        group.MapGet("/slug-available", async (string slug, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
            {
                var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (me is null) return Results.Unauthorized();
                var clean = BookingService.NormalizeSlug(slug);
                var holder = booking.FindBySlug(clean);
                return Results.Ok(new { slug = clean, valid = BookingService.IsValidSlug(clean),
                    available = holder is null || holder.PrincipalId == me.Id });
            });
    }

    /// <summary>
    /// A blank TeamMode or "none" returns null, meaning the event type has no team. Any other mode
    /// returns the principal ids from the caller's directory listing, which SaveEventTypeAsync
    /// receives as the set of members it may accept.
    /// </summary>
    internal static async Task<IReadOnlySet<Guid>?> TeamVisibleAsync(Principal user, BookingEventTypeDto req,
        Services.DirectoryService directory, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.TeamMode) || req.TeamMode == "none") return null;
        return (await directory.ListAsync(user, ct)).Select(e => e.PrincipalId).ToHashSet();
    }

    private static async Task<object> OverviewAsync(Principal user, BookingService booking, IMailStore store, string baseUrl, CancellationToken ct)
    {
        var pol = booking.Settings.EffectiveFor(user.Name);
        var saved = booking.GetProfile(user.Id);
        // saved stays null for users who have never saved, and hasProfile reports that. profile is
        // either the saved profile or a draft from ProfileOrDraft, so the rest of the method
        // always has event types and a slug to work with.
        var profile = saved ?? booking.ProfileOrDraft(user);
        var domain = user.Name.Contains('@') ? user.Name[(user.Name.LastIndexOf('@') + 1)..].ToLowerInvariant() : string.Empty;
        var domainPol = booking.Settings.EffectiveForDomain(domain);
        var names = new Dictionary<Guid, (string Name, string Email)>();
        // Collects distinct team member ids across all event types, so each principal is looked up
        // once. The caller is reused without a store lookup. Ids the store cannot resolve stay out
        // of names and later render with empty name and email.
        foreach (var member in profile.EventTypes.SelectMany(t => t.Team?.Members ?? new List<Guid>()).Distinct())
        {
            var p = member == user.Id ? user : await store.GetPrincipalByIdAsync(member, ct);
            // The display name falls back to the login name, and the login name also serves as the
            // email.
            if (p is not null) names[member] = (p.DisplayName.Length > 0 ? p.DisplayName : p.Name, p.Name);
        }
        return new
        {
            policy = new
            {
                enabled = pol.Enabled, locationKinds = pol.LocationKinds,
                maxEventTypes = pol.MaxEventTypes, privacyUrl = PublicBaseUrlGuard.SafeHttpUrl(pol.PrivacyUrl),
                allowDomainPages = pol.AllowDomainPages && domainPol.AllowDomainPages,
                allowTeamEvents = pol.AllowTeamEvents, brandingText = pol.BrandingText,
                defaultTimeZone = pol.DefaultTimeZone
            },
            features = new { teamsAvailable = booking.TeamsAvailable, teamsConnected = booking.TeamsConnected(user.Id) },
            me = new { id = user.Id, email = user.Name, displayName = user.DisplayName },
            hasProfile = saved is not null,
            profile = ProfileJson(profile),
            publicUrl = baseUrl + "/book/" + profile.Slug,
            domainUrl = pol.AllowDomainPages && domainPol.AllowDomainPages && domain.Length > 0 ? baseUrl + "/book/d/" + domain : null,
            eventTypes = profile.EventTypes.Select(t => new
            {
                t.Id, t.Slug, t.Title, t.Description, t.LocationKind, t.LocationValue,
                t.DurationMinutes, t.BufferBeforeMinutes, t.BufferAfterMinutes,
                MinimumNoticeMinutes = t.MinNoticeMinutes, t.HorizonDays, t.Questions, t.Enabled, t.Hidden, t.ShowOnDomainPage,
                team = t.Team is null ? null : new
                {
                    t.Team.Mode,
                    names = t.Team.Members.Distinct().Select(m => new
                    {
                        id = m, name = names.TryGetValue(m, out var n) ? n.Name : string.Empty, email = names.TryGetValue(m, out var q) ? q.Email : string.Empty
                    })
                }
            }),
            bookings = BookingList(user, booking, past: false)
        };
    }

    /// <summary>
    /// Used by both the overview and the profile save response, so the client receives the same
    /// profile shape from both.
    /// </summary>
    private static object ProfileJson(BookingProfile p) => new
    {
        slug = p.Slug, enabled = p.Enabled, displayName = p.DisplayName, welcome = p.Welcome,
        timeZone = p.TimeZone, language = p.Language, weekly = p.Weekly, overrides = p.Overrides,
        holidayRegion = p.HolidayRegion, showOnDomainPage = p.ShowOnDomainPage, acceptTeamBookings = p.AcceptTeamBookings
    };

    /// <summary>
    /// Filters the bookings BookingsFor returns. Past means the booking ended before now or is not
    /// confirmed, so a cancelled booking lands there whatever its date. Upcoming means it ends no
    /// earlier than two hours ago and is either confirmed or was cancelled within the last seven
    /// days. The lists overlap. A confirmed booking that ended an hour ago is in both, and so is a
    /// booking for next week that was cancelled three days ago.
    /// </summary>
    private static List<object> BookingList(Principal user, BookingService booking, bool past)
    {
        var now = DateTimeOffset.UtcNow;
        var selected = booking.BookingsFor(user.Id).Where(b => past
                ? b.EndUtc < now || !b.IsConfirmed
                : b.EndUtc >= now.AddHours(-2) && (b.IsConfirmed || b.CancelledAtUtc > now.AddDays(-7)));
        // Upcoming: the soonest 500. Past: the most recent 200 (so the list shows
        // what just happened rather than everything since launch, and stays cheap
        // for a busy account).
        selected = past ? selected.OrderByDescending(b => b.StartUtc).Take(200) : selected.OrderBy(b => b.StartUtc).Take(500);
        // Each booking is cast to object so anonymous rows fit a List<object>. isHost tells
        // bookings the caller hosts apart from others in the list, and team is true whenever the
        // booking carries member ids. The join URL passes through SafeHttpUrl before it is sent.
        return selected.Select(b => (object)new
        {
            id = b.Id, title = b.EventTitle, startUtc = b.StartUtc, endUtc = b.EndUtc,
            status = b.Status, guest = b.GuestName, guestEmail = b.GuestEmail, guestPhone = b.GuestPhone, guestTimeZone = b.GuestTimeZone, notes = b.Notes,
            answers = b.Answers, location = b.Location, locationKind = b.LocationKind,
            joinUrl = PublicBaseUrlGuard.SafeHttpUrl(b.JoinUrl),

            hostName = b.HostName, hostEmail = b.HostEmail, isHost = b.HostId == user.Id,
            team = b.MemberIds.Count > 0, createdAtUtc = b.CreatedAtUtc, cancelledBy = b.CancelledBy, cancelReason = b.CancelReason,
            rescheduleCount = b.RescheduleCount
        }).ToList();
    }

    // ---- admin ----------------------------------------------------------

    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        // Every admin handler calls RequireAdminAsync with a minimum role. That call returns
        // either the admin principal or a ready denial result, and the handler returns the denial
        // unchanged.
        var group = app.MapGroup("/api/admin/booking");

        // Domain and account overrides are filtered through InTenantAsync, which does one store
        // lookup per entry. The response also carries the full location kind and holiday region
        // lists so the form can offer them.
        group.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            var cfg = booking.Settings.Current;
            // Admins only ever load and list strings their own jurisdiction may
            // set: the single-domain admin's form is built from this payload, so
            // foreign overrides never show and survive a save untouched.
            var domains = new Dictionary<string, BookingPolicyOverride>();
            foreach (var (key, over) in cfg.Domains)
                if (await InTenantAsync(admin, "domain", key, store, ct)) domains[key] = over;
            var accounts = new Dictionary<string, BookingPolicyOverride>();
            foreach (var (key, over) in cfg.Accounts)
                if (await InTenantAsync(admin, "account", key, store, ct)) accounts[key] = over;
            return Results.Ok(new { global = cfg.Global, domains, accounts,
                global_admin = admin.Role == AdminRole.ServerAdmin, locationKinds = BookingPolicy.AllLocationKinds,
                holidayRegions = BookingHolidays.Regions });
        });

        // Only a server admin may change the global policy. An empty default time zone is
        // accepted; a non-empty one must pass CleanZone or the request gets a 400 before anything
        // is stored.
        group.MapPut("/settings/global", async (BookingPolicy req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            if (req.DefaultTimeZone.Length > 0 && BookingSettingsService.CleanZone(req.DefaultTimeZone) is null)
                return Results.BadRequest(new { error = "INVALID_TIMEZONE", message = "Unknown time zone." });
            await booking.Settings.UpdateGlobalAsync(req, ct);
            // The response echoes Current.Global read after the update, so the client sees the
            // policy as stored.
            return Results.Ok(new { saved = true, global = booking.Settings.Current.Global });
        });

        // Checks run in this order: scope (400), the key must resolve to a domain or mailbox (400
        // UNKNOWN_KEY), tenant membership (403), time zone (400), then the save. Overrides may
        // leave the time zone null, hence the null-conditional; null or empty skips the zone
        // check.
        group.MapPut("/settings/{scope}/{key}", async (string scope, string key, BookingPolicyOverride req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            var sc = scope.ToLowerInvariant();
            var k = Uri.UnescapeDataString(key).Trim().ToLowerInvariant();
            if (sc is not ("domain" or "account"))
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be domain or account." });
            if (sc == "domain"
                    ? await store.GetDomainByNameAsync(k, ct) is null
                    : await store.GetPrincipalByAddressAsync(k, ct) is null)
                return Results.BadRequest(new { error = "UNKNOWN_KEY", message = (sc == "domain" ? "Domain " : "Mailbox ") + k + " not found." });
            if (!await InTenantAsync(admin, sc, k, store, ct))
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: 403);
            if (req.DefaultTimeZone?.Length > 0 && BookingSettingsService.CleanZone(req.DefaultTimeZone) is null)
                return Results.BadRequest(new { error = "INVALID_TIMEZONE", message = "Unknown time zone." });
            await booking.Settings.SetOverrideAsync(sc, k, req, ct);
            return Results.Ok(new { saved = true });
        });

        // Passing a null override to SetOverrideAsync removes the entry. There is no existence
        // check here. A key that no longer resolves fails InTenantAsync for tenant admins (403),
        // while a server admin can still remove it.
        group.MapDelete("/settings/{scope}/{key}", async (string scope, string key, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            var sc = scope.ToLowerInvariant();
            var k = Uri.UnescapeDataString(key).Trim().ToLowerInvariant();
            if (sc is not ("domain" or "account"))
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be domain or account." });
            if (!await InTenantAsync(admin, sc, k, store, ct))
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: 403);
            await booking.Settings.SetOverrideAsync(sc, k, null, ct);
            return Results.Ok(new { removed = true });
        });

        // Any scope other than "domain" is treated as an account. The key arrives in the query
        // string and is only trimmed and lowercased. The result is the merged policy for that
        // domain or mailbox, not the raw override.
        group.MapGet("/effective", async (string scope, string key, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            var k = (key ?? string.Empty).Trim().ToLowerInvariant();
            var sc = scope == "domain" ? "domain" : "account";
            if (!await InTenantAsync(admin, sc, k, store, ct))
                return Results.Json(new { error = "FORBIDDEN", message = "Outside your tenant." }, statusCode: 403);
            return Results.Ok(sc == "domain" ? booking.Settings.EffectiveForDomain(k) : booking.Settings.EffectiveFor(k));
        });

        // Lists every booking profile in ordinal slug order, with one principal lookup per
        // profile. Profiles whose principal no longer exists are skipped. Tenant admins see only
        // their own tenant's people. The booking counts scan AllBookings once per profile, so cost
        // grows with profiles times bookings.
        group.MapGet("/pages", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (admin is null || denied is not null) return denied!;
            var now = DateTimeOffset.UtcNow;
            var bookings = booking.AllBookings;
            var pages = new List<object>();
            var pagesBase = await BaseUrlAsync(http, ct);
            foreach (var p in booking.AllProfiles.OrderBy(p => p.Slug, StringComparer.Ordinal))
            {
                var person = await store.GetPrincipalByIdAsync(p.PrincipalId, ct);
                if (person is null) continue;
                if (admin.Role != AdminRole.ServerAdmin && person.TenantId != admin.TenantId) continue;
                pages.Add(new
                {
                    email = person.Name, displayName = p.DisplayName, slug = p.Slug, enabled = p.Enabled,
                    allowed = booking.Settings.EffectiveFor(person.Name).Enabled,
                    eventTypes = p.EventTypes.Count, teamTypes = p.EventTypes.Count(t => t.Team is not null),
                    upcoming = bookings.Count(b => b.OwnerId == p.PrincipalId && b.IsConfirmed && b.StartUtc > now),
                    total = bookings.Count(b => b.OwnerId == p.PrincipalId), url = pagesBase + "/book/" + p.Slug
                });
            }
            return Results.Ok(new { pages });
        });
    }

    /// <summary>A single-domain admin may override a domain or mailbox only inside
    /// their own domain; a PostmasterRoot anywhere. Address-string checks alone
    /// would let them rewrite another domain's public booking page.</summary>
    private static async Task<bool> InTenantAsync(Principal admin, string scope, string key, IMailStore store, CancellationToken ct)
    {
        // A server admin passes for any scope and key without a store lookup.
        if (admin.Role == AdminRole.ServerAdmin) return true;
        // A domain key must resolve to a domain in the admin's tenant. An unknown name returns
        // false, so a tenant admin cannot act on names that do not exist.
        if (scope == "domain")
        {
            var d = await store.GetDomainByNameAsync(key, ct);
            return d is not null && d.TenantId == admin.TenantId;
        }
        // Any scope other than "domain" is checked as a mailbox address, with the same rule that
        // an unresolved address fails.
        var p = await store.GetPrincipalByAddressAsync(key, ct);
        return p is not null && p.TenantId == admin.TenantId;
    }

    // ---- public pages ---------------------------------------------------

    private static void MapPublic(IEndpointRouteBuilder app)
    {
        // The literal "d" segment gives this route precedence over /book/{slug}/{type}. A 404 page
        // comes back when the domain is unknown or inactive, or when its policy disables booking
        // or domain pages. That 404 page is rendered with the domain policy, so its branding still
        // applies.
        app.MapGet("/book/d/{domain}", async (string domain, string? lang, HttpContext http, IMailStore store, BookingService booking, CancellationToken ct) =>
        {
            var ui = Lang(http, lang);
            var d = domain.Trim().ToLowerInvariant();
            var pol = booking.Settings.EffectiveForDomain(d);
            var md = await store.GetDomainByNameAsync(d, ct);
            if (md is null || !md.IsActive || !pol.Enabled || !pol.AllowDomainPages) return NotFoundPage(ui, pol);
            var people = new List<(Principal P, BookingProfile B)>();
            // Scans every enabled profile that opted into the domain page. A profile is kept only
            // if its principal exists, passes BookingService.IsPerson, belongs to this domain, and
            // has booking enabled by its own account policy.
            foreach (var p in booking.AllProfiles.Where(i => i.Enabled && i.ShowOnDomainPage))
            {
                var pr = await store.GetPrincipalByIdAsync(p.PrincipalId, ct);
                if (pr is null || !BookingService.IsPerson(pr) || pr.DomainId != md.Id) continue;
                if (!booking.Settings.EffectiveFor(pr.Name).Enabled) continue;
                people.Add((pr, p));
            }
            return Html(DomainPage(ui, d, pol, people));
        });

        // The token alone grants access. The language comes from the query, then the booking's
        // stored language, then Accept-Language. An unknown token gets the 404 page under the
        // global policy because there is no host to take a policy from.
        app.MapGet("/book/manage/{token}", async (string token, string? lang, HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var b = await booking.ReadManageTokenAsync(token, ct);
            var ui = Lang(http, lang ?? b?.Language);
            if (b is null) return NotFoundPage(ui, booking.Settings.Current.Global);
            // The context may be null. ManagePage then offers no reschedule and falls back to a
            // 60-day horizon.
            var ctx = await booking.ContextForBookingAsync(b, ct);
            var pol = booking.Settings.EffectiveFor(b.HostEmail);
            return Html(ManagePage(ui, b, ctx, pol, token));
        });

        // Guest's own booking as a calendar file an Outlook/Apple calendar accepts
        // into their calendar.
        app.MapGet("/book/manage/{token}/event.ics", async (string token, BookingService booking, IMailStore store, CancellationToken ct) =>
        {
            // Only confirmed bookings export. The event is read back from the host's "default"
            // calendar by UID. A missing calendar, a missing resource or a parsed object without a
            // master component all end in 404.
            var b = await booking.ReadManageTokenAsync(token, ct);
            if (b is null || !b.IsConfirmed) return Results.NotFound();
            var host = await store.GetDavCollectionBySlugAsync(b.HostId, DavCollectionKind.Calendar, "default", ct);
            var resource = host is null ? null : await Evribex.Protocols.Calendar.CalendarStore.FindByUidAsync(store, host.Id, b.Uid, ct);
            var summary = resource is null ? null : Evribex.Protocols.Calendar.CalendarObject.Parse(resource.RawData);
            if (summary?.Master is null) return Results.NotFound();
            // BuildRequest's second argument is the PRODID text. Only the exact line
            // "METHOD:REQUEST" with CRLF is rewritten to PUBLISH, so the file imports as a plain
            // event instead of an invitation expecting a reply.
            var ics = Evribex.Protocols.Calendar.ITipMessages.BuildRequest(summary, "-//garnonia GmbH//evribex Calendar 1.3//DE")
                     .Replace("METHOD:REQUEST\r\n", "METHOD:PUBLISH\r\n", StringComparison.Ordinal);
            // The bytes are UTF-8 without a BOM, and the download is named termin.ics.
            return Results.File(Encoding.UTF8.GetBytes(ics), "text/calendar; charset=utf-8", "termin.ics");
        });

        app.MapGet("/book/{slug}", async (string slug, string? lang, HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var ui = Lang(http, lang);
            // ResolveProfileAsync returns the owner, the profile and the policy together, or null;
            // every null case renders the same 404 page.
            var resolved = await booking.ResolveProfileAsync(slug, ct);
            if (resolved is null) return NotFoundPage(ui, booking.Settings.Current.Global);
            var (owner, profile, pol) = resolved.Value;
            var baseUrl = await BaseUrlAsync(http, ct);
            return Html(ProfilePage(ui, owner, profile, pol, baseUrl));
        });

        app.MapGet("/book/{slug}/{type}", async (string slug, string type, string? lang, HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var ui = Lang(http, lang);
            var ctx = await booking.ResolveTypeAsync(slug, type, ct);
            // A type with no staff also gets the 404 page, because TypePage reads ctx.Staff[0] for
            // the event time zone.
            if (ctx is null || ctx.Staff.Count == 0) return NotFoundPage(ui, booking.Settings.Current.Global);
            // A fresh form token is fetched for each render and goes to the page script in the
            // data island. It is presumably checked by BookAsync.
            var formToken = await booking.FormTokenAsync(ct);
            return Html(TypePage(ui, ctx, formToken, booking));
        });

        // ---- public JSON API (no X-Token)

        var api = app.MapGroup("/api/public/booking");

        // The rate limit is 120 requests per 5 minutes per IP under the "slots:" key, which this
        // route shares with the manage-slots route. The optional staff value is trimmed, and blank
        // means any staff member.
        api.MapGet("/{slug}/{type}/slots", async (string slug, string type, DateTimeOffset? from, DateTimeOffset? to,
            string? staff, HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            // Throttle guests per IP (120 requests per 5 minutes).
            if (!booking.RateOk("slots:" + ClientIp(http), 120, TimeSpan.FromMinutes(5)))
                return Results.Json(new { error = "RATE_LIMIT" }, statusCode: 429);
            var ctx = await booking.ResolveTypeAsync(slug, type, ct);
            if (ctx is null) return Results.NotFound();
            // Window clamps the requested range before any availability is computed.
            var (f, t) = Window(from, to);
            var slots = await booking.AvailabilityAsync(ctx, f, t,
                string.IsNullOrWhiteSpace(staff) ? null : staff.Trim(), onlyHost: null, ignoreUid: null, ignoreBookingId: null, ct: ct);
            return Results.Ok(SlotsJson(slots, ctx, f, t));
        });

        // This route has no rate check of its own; BookAsync receives the client IP and the base
        // URL and returns the HTTP status to use on failure. Antiforgery is turned off because the
        // page script posts JSON without an antiforgery token.
        api.MapPost("/{slug}/{type}/book", async (string slug, string type, BookingRequestDto req,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            var result = await booking.BookAsync(slug, type, req, ClientIp(http), await BaseUrlAsync(http, ct), ct);
            return result.Ok
                ? Results.Ok(BookingJson(result.Booking!, result.ManageUrl!))
                : Results.Json(new { error = result.Error, message = result.Message }, statusCode: result.Status);
        }).DisableAntiforgery();

        // Only confirmed bookings get slots. The 404 covers a booking whose context cannot be
        // rebuilt and a null answer from RescheduleSlotsAsync.
        api.MapGet("/manage/{token}/slots", async (string token, DateTimeOffset? from, DateTimeOffset? to,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            if (!booking.RateOk("slots:" + ClientIp(http), 120, TimeSpan.FromMinutes(5)))
                return Results.Json(new { error = "RATE_LIMIT" }, statusCode: 429);
            var b = await booking.ReadManageTokenAsync(token, ct);
            if (b is null || !b.IsConfirmed) return Results.NotFound();
            var ctx = await booking.ContextForBookingAsync(b, ct);
            var (f, t) = Window(from, to);
            var slots = await booking.RescheduleSlotsAsync(b, f, t, ct);
            return ctx is null || slots is null ? Results.NotFound() : Results.Ok(SlotsJson(slots, ctx, f, t));
        });

        // Reschedule and cancel share the "manage:" bucket of 20 requests per hour per IP. Unlike
        // the slots route, unconfirmed bookings are passed on, and RescheduleAsync's result
        // decides the status.
        api.MapPost("/manage/{token}/reschedule", async (string token, BookingRescheduleDto req,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            if (!booking.RateOk("manage:" + ClientIp(http), 20, TimeSpan.FromHours(1)))
                return Results.Json(new { error = "RATE_LIMIT", message = "Too many requests." }, statusCode: 429);
            var b = await booking.ReadManageTokenAsync(token, ct);
            if (b is null) return Results.NotFound();
            var result = await booking.RescheduleAsync(b, req.StartUtc, req.TimeZone,
                Lang(http, req.Language ?? b.Language), ct);
            return result.Ok
                ? Results.Ok(BookingJson(result.Booking!, result.ManageUrl!))
                : Results.Json(new { error = result.Error, message = result.Message }, statusCode: result.Status);
        }).DisableAntiforgery();

        // The body may be empty, so req is read with null-conditionals. The cancel is recorded
        // with the role "guest".
        api.MapPost("/manage/{token}/cancel", async (string token, BookingCancelDto req,
            HttpContext http, BookingService booking, CancellationToken ct) =>
        {
            if (!booking.RateOk("manage:" + ClientIp(http), 20, TimeSpan.FromHours(1)))
                return Results.Json(new { error = "RATE_LIMIT", message = "Too many requests." }, statusCode: 429);
            var b = await booking.ReadManageTokenAsync(token, ct);
            if (b is null) return Results.NotFound();
            var result = await booking.CancelAsync(b, "guest", req?.Reason, Lang(http, req?.Language ?? b.Language), ct);
            return result.Ok ? Results.Ok(new { cancelled = true })
                             : Results.Json(new { error = result.Error, message = result.Message }, statusCode: result.Status);
        }).DisableAntiforgery();
    }

    /// <summary>
    /// Without from, the window starts now; without to, it runs 31 days. An end at or before the
    /// start becomes start plus 1 day, and longer spans are cut to 42 days. With from = F: to = F −
    /// 1h gives F + 1 day, and to = F + 60 days gives F + 42 days.
    /// </summary>
    private static (DateTimeOffset From, DateTimeOffset To) Window(DateTimeOffset? from, DateTimeOffset? to)
    {
        var f = (from ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var t = (to ?? f.AddDays(31)).ToUniversalTime();
        if (t <= f) t = f.AddDays(1);
        if (t - f > TimeSpan.FromDays(42)) t = f.AddDays(42);
        return (f, t);
    }

    /// <summary>
    /// Only the slot start times go out, as ISO strings. The staff lists attached to each slot stay
    /// on the server. The clamped window is echoed back so the client knows which range it
    /// received.
    /// </summary>
    private static object SlotsJson(SortedDictionary<DateTimeOffset, List<BookingStaff>> slots, BookingTypeContext ctx, DateTimeOffset from, DateTimeOffset to) => new
    {
        from, to, durationMinutes = ctx.Type.DurationMinutes, horizonDays = ctx.Type.HorizonDays,
        slots = slots.Keys.Select(Iso).ToList()
    };

    /// <summary>
    /// icsUrl is manageUrl plus "/event.ics", which matches the calendar export route when
    /// manageUrl has the /book/manage/{token} form.
    /// </summary>
    private static object BookingJson(BookingRecord b, string manageUrl) => new
    {
        id = b.Id, title = b.EventTitle, startUtc = Iso(b.StartUtc), endUtc = Iso(b.EndUtc),
        hostName = b.HostName, location = BookingService.GuestLocation(b), locationKind = b.LocationKind,
        joinUrl = PublicBaseUrlGuard.SafeHttpUrl(b.JoinUrl),
        guestEmail = b.GuestEmail, manageUrl, icsUrl = manageUrl + "/event.ics"
    };

    /// <summary>
    /// Produces UTC time to the second with a Z suffix, using invariant culture so the digits and
    /// separators never depend on the server culture. Fractional seconds are dropped.
    /// </summary>
    private static string Iso(DateTimeOffset d) => d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The public base URL as resolved by <see cref="PublicBaseUrlGuard"/>.</summary>
    private static Task<string> BaseUrlAsync(HttpContext http, CancellationToken ct)
        => PublicBaseUrlGuard.ResolveAsync(http, http.RequestServices.GetService(typeof(IMailStore)) as IMailStore, ct);

    /// <summary>
    /// Without a remote address, every such client shares the single "unknown" rate-limit bucket.
    /// </summary>
    private static string ClientIp(HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>Language for a page: the requested language beats the browser's
    /// Accept-Language; German is the fallback.</summary>
    private static string Lang(HttpContext http, string? requested)
        => Server.Localization.UiLanguages.Normalize(requested)
           ?? Server.Localization.UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage.ToString())
           ?? "de";

    /// <summary>Path-and-query suffix carrying the chosen language between pages;
    /// default German stays without a query string.</summary>
    private static string LangQuery(string lang) => lang == "de" ? string.Empty : "?lang=" + lang;

    /// <summary>
    /// Every HTML page goes through here, so each one gets the content security policy header.
    /// NotFoundPage passes 404; all other pages use 200.
    /// </summary>
    private static IResult Html(string html, int status = 200) => new CspHtmlResult(Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, status));

    /// <summary>
    /// The page title and text come from I18n and are HTML-encoded, like any text placed in markup.
    /// </summary>
    private static IResult NotFoundPage(string lang, BookingPolicy pol) => Html(Layout(lang, I18n.T(lang, "server.booking.notFound"), pol,
        $"<div class=\"card\"><h1>{E(I18n.T(lang, "server.booking.pageNotFound"))}</h1><p>{E(I18n.T(lang, "server.booking.thisBookingPageDoesNotExist"))}</p></div>"), 404);
    /// <summary>
    /// A null value becomes an empty string. WebUtility.HtmlEncode also encodes quotes, so E works
    /// for attribute values as well as text.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
    /// <summary>Inline symbol from the shared icon sheet.</summary>
    private static string Icon(string id) => "<svg class=\"ico\" aria-hidden=\"true\"><use href=\"/shared/icons.svg#" + id + "\"></use></svg>";
    /// <summary>
    /// Unknown kinds fall back to the map pin, matching the in-person fallback in LocationLabel.
    /// </summary>
    private static string LocationIcon(string kind) => kind switch { "phone" => "call", "teams" => "video", "link" => "link", _ => "map-pin" };
    /// <summary>
    /// For phone, a stored number means the guest calls it; no number means the host calls the
    /// guest. The default case shows the stored location text, or a generic in-person label when
    /// there is none.
    /// </summary>
    public static string LocationLabel(BookingEventType t, string lang) => t.LocationKind switch
    {
        "phone" => t.LocationValue.Length > 0 ? I18n.T(lang, "server.booking.phoneYouCall") : I18n.T(lang, "server.booking.phoneWeCallYou"),
        "teams" => I18n.T(lang, "server.booking.microsoftTeamsMeeting"),
        "link" => I18n.T(lang, "server.booking.onlineMeetingLinkAfterBooking"),
        _ => t.LocationValue.Length > 0 ? t.LocationValue : I18n.T(lang, "server.booking.inPerson")
    };
    /// <summary>
    /// Whole hours from 60 minutes up are shown as hours: 120 gives n = 2 hours, while 90 and 30
    /// stay in minutes. Zero also stays in minutes because of the m &gt;= 60 test.
    /// </summary>
    private static string Minutes(int m, string lang) => m % 60 == 0 && m >= 60
        ? I18n.T(lang, "server.booking.hours", new { n = m / 60 })
        : I18n.T(lang, "server.booking.minutes", new { n = m });

    /// <summary>
    /// Builds the whole document around a body the caller supplies. The body is appended unchanged,
    /// so every caller must encode user text with E. When data is given, it is serialized into the
    /// bkData element ahead of the deferred scripts. Deferred scripts run in document order after
    /// parsing, so i18n.js runs before the page script.
    /// </summary>
    private static string Layout(string lang, string title, BookingPolicy pol, string body, object? data = null)
    {
        var sb = new StringBuilder();
        // lang comes from Lang, so it is always a normalized language code. The rtl direction is
        // added for right-to-left languages.
        sb.Append($"<!doctype html><html lang=\"{lang}\" data-i18n-lang=\"{lang}\"{(Localization.UiLanguages.Get(lang).RightToLeft ? " dir=\"rtl\"" : "")}><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // Public booking pages must not appear in search results.
        sb.Append($"<meta name=\"robots\" content=\"noindex,nofollow\"><title>{E(title)} · evribex</title><script src=\"/shared/public-theme.js?v=3\"></script>");
        // Light-first color tokens, dark variant by preference or theme attribute.
        sb.Append("""
            <style>
            :root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--no:#B91C1C;--no-soft:#FDECEC;--nx-logo:#2563B0;color-scheme:light}
            @media (prefers-color-scheme:dark){:root:not([data-theme="light"]){--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#7FB2F0;--blue-soft:#1B2738;--no:#F87171;--no-soft:#3A1717;--nx-logo:#7FB2F0;--on-blue:#0B1220;color-scheme:dark}}
            :root[data-theme="dark"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--blue:#7FB2F0;--blue-soft:#1B2738;--no:#F87171;--no-soft:#3A1717;--nx-logo:#7FB2F0;--on-blue:#0B1220;color-scheme:dark}
            *{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 "Segoe UI",system-ui,-apple-system,Helvetica,Arial,sans-serif}
            main{max-width:980px;margin:0 auto;padding:20px 16px 48px}a{color:var(--blue)}
            .top{display:flex;align-items:center;justify-content:space-between;gap:12px;margin-bottom:16px;flex-wrap:wrap}.logo{color:var(--text);display:block}
            .brand{font-size:20px;font-weight:700;letter-spacing:.01em}.langs{display:flex;flex-wrap:wrap;gap:4px 8px;justify-content:flex-end;max-width:640px}.langs a{font-size:12px;color:var(--muted);text-decoration:none}.langs a.on{color:var(--blue);font-weight:700}
            .card{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:20px}
            .grid{display:grid;grid-template-columns:minmax(0,320px) minmax(0,1fr);gap:16px;align-items:start}@media (max-width:760px){.grid{grid-template-columns:1fr}}
            .info{border-left:4px solid var(--blue)}h1{font-size:21px;margin:4px 0 10px}h2{font-size:16px;margin:0 0 10px}.host{color:var(--muted);font-weight:600}
            .facts{list-style:none;padding:0;margin:0 0 10px}.facts li{display:flex;gap:8px;align-items:center;color:var(--muted);margin:4px 0}
            .desc{white-space:pre-wrap;margin-top:10px}.ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;flex-shrink:0;stroke:currentColor;fill:none}
            .list{display:grid;gap:10px}.item{display:block;text-decoration:none;color:inherit;border:1px solid var(--line);border-radius:10px;padding:14px 16px;background:var(--card)}
            .item:hover{border-color:var(--blue)}.item b{display:block;font-size:16px;color:var(--text)}.item span{color:var(--muted);font-size:13px}
            .muted{color:var(--muted)}.note{padding:10px 12px;border-radius:8px;background:var(--blue-soft);margin:0 0 12px}.err{background:var(--no-soft);color:var(--no)}
            .foot{text-align:center;color:var(--muted);font-size:12px;margin-top:24px}
            .cal-head{display:flex;align-items:center;justify-content:space-between;margin-bottom:8px}.cal-head b{font-size:15px}
            .nav{border:1px solid var(--line);background:var(--card);color:var(--text);border-radius:8px;width:34px;height:34px;cursor:pointer;font:inherit}.nav:disabled{opacity:.35;cursor:default}
            .days{display:grid;grid-template-columns:repeat(7,1fr);gap:4px;text-align:center}.days .wd{font-size:11px;color:var(--muted);text-transform:uppercase;padding:4px 0}
            .day{border:0;border-radius:50%;aspect-ratio:1;max-width:44px;width:100%;margin:0 auto;font:inherit;background:transparent;color:var(--muted);cursor:default}
            .day.av{background:var(--blue-soft);color:var(--blue);font-weight:700;cursor:pointer}.day.sel{background:var(--blue);color:var(--on-blue)}.day.today{outline:1px solid var(--line)}
            .picker{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,220px);gap:16px}@media (max-width:620px){.picker{grid-template-columns:1fr}}
            .times{display:grid;gap:6px;max-height:380px;overflow-y:auto;padding-right:2px}.time{border:1px solid var(--blue);color:var(--blue);background:transparent;border-radius:8px;padding:9px 10px;font:inherit;font-weight:600;cursor:pointer}
            .time:hover,.time.sel{background:var(--blue);color:var(--on-blue)}label{display:block;margin-top:10px;font-size:13px;color:var(--muted)}
            input,textarea,select{width:100%;padding:9px 10px;border:1px solid var(--line);border-radius:8px;background:var(--card);color:var(--text);font:inherit;margin-top:4px}
            .chk{display:flex;gap:8px;align-items:flex-start;color:var(--text)}.chk input{width:auto;margin-top:3px}
            .btns{display:flex;flex-wrap:wrap;gap:8px;margin-top:14px}.btn{border:0;border-radius:8px;padding:10px 16px;font:inherit;font-weight:600;color:var(--on-blue);background:var(--blue);cursor:pointer;text-decoration:none;display:inline-flex;align-items:center;gap:6px}
            .btn.sec{background:transparent;color:var(--blue);border:1px solid var(--line)}.btn.no{background:var(--no)}.btn:disabled{opacity:.6;cursor:default}
            .hp{position:absolute;left:-9999px;width:1px;height:1px;overflow:hidden}.tz{margin-top:12px}.tz select{margin-top:2px}
            </style></head><body><main>
            """);

        // User-selectable UI language.
        var langs = "<span class=\"langs\">" + string.Concat(Server.Localization.UiLanguages.All.Select(l =>
            $"<a href=\"?lang={l.Code}\" lang=\"{l.Code}\" title=\"{E(l.NativeName)}\" class=\"{(l.Code == lang ? "on" : "")}\">{l.Code.ToUpperInvariant()}</a>")) + "</span>";

        // White-label branding text replaces the logo when configured.
        var hero = pol.BrandingText.Length > 0
            ? "<div class=\"brand\">" + E(pol.BrandingText) + "</div>"
            : "<svg class=\"logo\" viewBox=\"0 0 450 142.9\" width=\"150\" height=\"48\" role=\"img\" aria-label=\"evribex\">" +
              "<use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>";
        // The header row holds either the configured branding text or the wordmark, next to the
        // language links.
        sb.Append($"<div class=\"top\">{hero}{langs}</div>");
        sb.Append(body);
        sb.Append("<p class=\"foot\">");
        // Privacy link only when the deployment configures one.
        var privacy = PublicBaseUrlGuard.SafeHttpUrl(pol.PrivacyUrl);
        if (privacy is not null)
            sb.Append($"<a href=\"{E(privacy)}\" rel=\"noopener\" target=\"_blank\">{E(I18n.T(lang, "server.booking.privacy"))}</a> · ");
        sb.Append("evribex · Sovereign Mail &amp; Groupware Server</p></main>");

        if (data is not null)
        {
            // JsonSerializerOptions.Web uses the default encoder, which escapes characters such as
            // < and >. Text like "</script>" inside a title therefore cannot end the JSON element
            // early.
            sb.Append("<script type=\"application/json\" id=\"bkData\">").Append(JsonSerializer.Serialize(data, JsonSerializerOptions.Web)).Append("</script>");
            sb.Append("<script src=\"/shared/i18n.js?v=14\" defer></script>");
            sb.Append("<script src=\"" + PageScript + "\" defer></script>");
        }
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Collective team types get an extra "several hosts" fact; round-robin and non-team types do
    /// not.
    /// </summary>
    private static string TypeFacts(BookingEventType t, string lang) =>
        $"<ul class=\"facts\"><li>{Icon("clock")}{E(Minutes(t.DurationMinutes, lang))}</li><li>{Icon(LocationIcon(t.LocationKind))}{E(LocationLabel(t, lang))}</li>" +
        (t.Team is { Mode: "collective" } ? "<li>" + Icon("users") + E(I18n.T(lang, "server.booking.withSeveralHosts")) + "</li>" : string.Empty) + "</ul>";

    /// <summary>A person's page: one card per event type their policy still
    /// allows (hence the policy parameter).</summary>
    private static string ProfilePage(string lang, Principal owner, BookingProfile p, BookingPolicy pol, string baseUrl)
    {
        // The profile's display name wins over the account's display name.
        var host = p.DisplayName.Length > 0 ? p.DisplayName : owner.DisplayName;
        var sb = new StringBuilder();
        sb.Append($"<div class=\"card info\"><div class=\"host\">{E(I18n.T(lang, "server.booking.bookAMeeting"))}</div><h1>{E(host)}</h1>");
        if (p.Welcome.Length > 0) sb.Append($"<div class=\"desc\">{E(p.Welcome)}</div>");
        sb.Append($"</div><div class=\"list\" style=\"margin-top:16px\">");
        // Types whose location kind the policy no longer allows disappear from the page without
        // being deleted, so allowing the kind again makes them reappear.
        var visible = p.EventTypes.Where(t => t.Enabled && !t.Hidden && pol.LocationKinds.Contains(t.LocationKind)).ToList();
        if (visible.Count == 0) sb.Append($"<div class=\"card muted\">{E(I18n.T(lang, "server.booking.noMeetingsCanBeBookedAt"))}</div>");
        foreach (var t in visible)
        {
            // Each link carries the current language, and the slugs are encoded because they go
            // into an href.
            sb.Append($"<a class=\"item\" href=\"/book/{E(p.Slug)}/{E(t.Slug)}{LangQuery(lang)}\"><b>{E(t.Title)}</b>" +
                      $"<span>{Icon("clock")} {E(Minutes(t.DurationMinutes, lang))} · {Icon(LocationIcon(t.LocationKind))} {E(LocationLabel(t, lang))}</span>");
            // Descriptions longer than 220 characters are cut to 220 and followed by "...".
            if (t.Description.Length > 0) sb.Append($"<div class=\"muted\" style=\"margin-top:6px;font-size:14px\">{E(t.Description.Length > 220 ? t.Description[..220] + "..." : t.Description)}</div>");
            sb.Append("</a>");
        }
        sb.Append("</div>");
        return Layout(lang, host, pol, sb.ToString());
    }

    /// <summary>A domain page: the event types shown on the domain page, then
    /// the staff with a page of their own.</summary>
    private static string DomainPage(string lang, string domain, BookingPolicy pol, List<(Principal P, BookingProfile B)> people)
    {
        var sb = new StringBuilder();
        // Branding text, when set, replaces the domain name as both heading and page title.
        var domainTitle = pol.BrandingText.Length > 0 ? pol.BrandingText : domain;
        sb.Append($"<div class=\"card info\"><div class=\"host\">{E(I18n.T(lang, "server.booking.bookAnAppointment"))}</div><h1>{E(domainTitle)}</h1>");
        sb.Append($"<p class=\"muted\" style=\"margin:0\">{E(I18n.T(lang, "server.booking.chooseAServiceOrAPerson"))}</p></div>");

        // Flattens the event types of all listed people, keeping those that are enabled, not
        // hidden, marked for the domain page and allowed by the domain policy's location kinds.
        var types = people.SelectMany(x => x.B.EventTypes.Where(t => t.Enabled && !t.Hidden && t.ShowOnDomainPage && pol.LocationKinds.Contains(t.LocationKind))
                                          .Select(t => (x.P, x.B, T: t))).ToList();
        sb.Append($"<h2 style=\"margin:22px 0 10px\">{E(I18n.T(lang, "server.booking.services"))}</h2><div class=\"list\">");
        if (types.Count == 0) sb.Append($"<div class=\"card muted\">{E(I18n.T(lang, "server.booking.noAppointmentsCanBeBookedAt"))}</div>");
        // Titles are sorted with the current culture, ignoring case, so the order follows the
        // culture of the request thread.
        foreach (var (p, b, t) in types.OrderBy(s => s.T.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            // A single-host type shows its owner's name. Collective teams show a team label, and
            // other team modes show the next-available label.
            var staff = t.Team is null ? (b.DisplayName.Length > 0 ? b.DisplayName : p.DisplayName)
                : t.Team.Mode == "collective" ? I18n.T(lang, "server.booking.teamMeeting") : I18n.T(lang, "server.booking.nextAvailableStaffOrAPerson");
            sb.Append($"<a class=\"item\" href=\"/book/{E(b.Slug)}/{E(t.Slug)}{LangQuery(lang)}\"><b>{E(t.Title)}</b><span>{Icon("clock")} {E(Minutes(t.DurationMinutes, lang))} · {Icon(LocationIcon(t.LocationKind))} {E(LocationLabel(t, lang))} · {Icon("user")} {E(staff)}</span></a>");
        }
        sb.Append("</div>");

        // The staff count applies the same filters as the services list except the domain-page
        // flag, so it counts every visible type on that person's own page.
        if (people.Count > 0)
        {
            sb.Append($"<h2 style=\"margin:22px 0 10px\">{E(I18n.T(lang, "server.booking.staff"))}</h2><div class=\"list\">");
            foreach (var (p, b) in people.OrderBy(x => x.B.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                var count = b.EventTypes.Count(t => t.Enabled && !t.Hidden && pol.LocationKinds.Contains(t.LocationKind));
                sb.Append($"<a class=\"item\" href=\"/book/{E(b.Slug)}{LangQuery(lang)}\"><b>{Icon("user")} {E(b.DisplayName.Length > 0 ? b.DisplayName : p.DisplayName)}</b><span>{E(I18n.T(lang, "server.booking.eventTypeCount", new { n = count }))}</span></a>");
            }
            sb.Append("</div>");
        }
        return Layout(lang, domainTitle, pol, sb.ToString());
    }

    /// <summary>
    /// Renders the static details and leaves the picker to the page script in #bkApp. A team type
    /// shows all staff names joined by commas as its host line. The staff chooser is sent only for
    /// non-collective types with more than one staff member. The event time zone is taken from the
    /// first staff entry, which the route guarantees exists.
    /// </summary>
    private static string TypePage(string lang, BookingTypeContext ctx, string formToken, BookingService booking)
    {
        var type = ctx.Type;
        var host = ctx.Profile.DisplayName.Length > 0 ? ctx.Profile.DisplayName : ctx.Owner.DisplayName;
        var collective = booking.IsCollective(type);
        var hostName = type.Team is null ? host : string.Join(", ", ctx.Staff.Select(s => s.Name));
        var sb = new StringBuilder();
        sb.Append("<div class=\"grid\"><section class=\"card info\">");
        sb.Append($"<div class=\"host\">{E(hostName)}</div><h1>{E(type.Title)}</h1>{TypeFacts(type, lang)}");
        if (type.Description.Length > 0) sb.Append($"<div class=\"desc\">{E(type.Description)}</div>");
        sb.Append($"<p style=\"margin-top:14px\"><a href=\"/book/{E(ctx.Profile.Slug)}{LangQuery(lang)}\">{E(I18n.T(lang, "server.booking.allEventTypes"))}</a></p>");
        sb.Append("</section><section class=\"card\" id=\"bkApp\" aria-live=\"polite\">");
        sb.Append($"<noscript>{E(I18n.T(lang, "server.booking.pleaseEnableJavascriptToPickA"))}</noscript></section></div>");

        // slotsUrl and bookUrl point at the public API for the same profile and type slugs, so the
        // script fetches and posts against the page it was served from.
        var data = new
        {
            mode = "book", lang, title = type.Title, host = hostName, duration = type.DurationMinutes, horizon = type.HorizonDays,
            locationKind = type.LocationKind, locationLabel = LocationLabel(type, lang),
            phonePending = type.LocationKind == "phone" && type.LocationValue.Length == 0,
            questions = type.Questions.Select(q => new { q.Id, q.Label, q.Required, q.Multiline }),
            privacyUrl = PublicBaseUrlGuard.SafeHttpUrl(ctx.Policy.PrivacyUrl),
            staff = (!collective && ctx.Staff.Count > 1) ? ctx.Staff.Select(s => new { key = s.Key, name = s.Name }) : null,
            eventTimeZone = ctx.Staff[0].TimeZoneId, formToken,
            slotsUrl = $"/api/public/booking/{ctx.Profile.Slug}/{type.Slug}/slots",
            bookUrl = $"/api/public/booking/{ctx.Profile.Slug}/{type.Slug}/book"
        };
        return Layout(lang, type.Title, ctx.Policy, sb.ToString(), data);
    }

    /// <summary>A guest's own booking with its status, join link and the
    /// endpoints to reschedule or cancel it.</summary>
    private static string ManagePage(string lang, BookingRecord b, BookingTypeContext? ctx, BookingPolicy pol, string token)
    {
        // Shows the booking's status, time, location and guest details, and leaves reschedule and
        // cancel actions to the page script.
        var sb = new StringBuilder();
        sb.Append("<div class=\"grid\"><section class=\"card info\">");
        sb.Append($"<div class=\"host\">{E(b.HostName)}</div><h1>{E(b.EventTitle)}</h1>");
        // The time text is formatted on the server in the guest's time zone. The data-start and
        // data-end attributes carry the UTC times so the script can redisplay them.
        sb.Append($"<ul class=\"facts\"><li>{Icon("calendar")}<span id=\"bkWhen\" data-start=\"{Iso(b.StartUtc)}\" data-end=\"{Iso(b.EndUtc)}\">{E(Services.CalendarInvitationMailer.FormatWhen(b.StartUtc, b.EndUtc, false, new Services.CalendarMailContext("", lang, b.GuestTimeZone)))}</span></li>");
        // The duration is the span between start and end, truncated to whole minutes.
        sb.Append($"<li>{Icon("clock")}{E(Minutes((int)(b.EndUtc - b.StartUtc).TotalMinutes, lang))}</li>");
        // The with expression gives GuestLocation a copy set to the page language and leaves the
        // booking itself unchanged.
        var location = BookingService.GuestLocation(b with { Language = lang });
        if (location.Length > 0) sb.Append($"<li>{Icon(LocationIcon(b.LocationKind))}{E(location)}</li>");
        sb.Append($"<li>{Icon("user")}{E(b.GuestName)} &lt;{E(b.GuestEmail)}&gt;</li></ul>");
        // The join button appears only for confirmed bookings and only when the join URL passes
        // SafeHttpUrl.
        if (b.IsConfirmed)
        {
            var join = PublicBaseUrlGuard.SafeHttpUrl(b.JoinUrl);
            if (join is not null)
                sb.Append($"<div class=\"btns\"><a class=\"btn\" href=\"{E(join)}\" rel=\"noopener\" target=\"_blank\">{Icon("external")}{E(b.LocationKind == "teams" ? I18n.T(lang, "server.booking.joinTeamsMeeting") : I18n.T(lang, "server.booking.openMeeting"))}</a></div>");
        }
        sb.Append("</section><section class=\"card\" id=\"bkApp\" aria-live=\"polite\"></section></div>");

        // canCancel needs a confirmed booking that has not started yet, and canReschedule also
        // needs a rebuilt context. These flags only shape the page; the reschedule and cancel
        // endpoints make their own decisions. Without a context, the horizon defaults to 60 days
        // and bookingPageUrl is null.
        var data = new
        {
            mode = "manage", lang, title = b.EventTitle, host = b.HostName, status = b.Status, cancelledBy = b.CancelledBy,
            startUtc = Iso(b.StartUtc), endUtc = Iso(b.EndUtc),
            duration = (int)(b.EndUtc - b.StartUtc).TotalMinutes, horizon = ctx?.Type.HorizonDays ?? 60,
            canCancel = b.IsConfirmed && b.StartUtc > DateTimeOffset.UtcNow,
            canReschedule = b.IsConfirmed && b.StartUtc > DateTimeOffset.UtcNow && ctx is not null,
            eventTimeZone = b.GuestTimeZone,
            icsUrl = "/book/manage/" + token + "/event.ics",
            bookingPageUrl = ctx is null ? null : "/book/" + ctx.Profile.Slug + "/" + ctx.Type.Slug,
            slotsUrl = "/api/public/booking/manage/" + token + "/slots",
            rescheduleUrl = "/api/public/booking/manage/" + token + "/reschedule",
            cancelUrl = "/api/public/booking/manage/" + token + "/cancel"
        };
        return Layout(lang, b.EventTitle, pol, sb.ToString(), data);
    }

    /// <summary>Adds the strict content security policy to a server-rendered page.</summary>
    private sealed class CspHtmlResult : IResult
    {
        /// <summary>
        /// Html creates this wrapper; the wrapped result writes the actual content.
        /// </summary>
        private readonly IResult inner;

        public CspHtmlResult(IResult inner) => this.inner = inner;

        public Task ExecuteAsync(HttpContext httpContext)
        {
            // The header is set before the inner result runs, because headers can no longer change
            // once the body starts writing.
            httpContext.Response.Headers.ContentSecurityPolicy = PublicPageCsp;
            return inner.ExecuteAsync(httpContext);
        }
    }
}
