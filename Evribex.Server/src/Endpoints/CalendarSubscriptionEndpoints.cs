/*
 * Provides a per-user HTTP API for subscribing to external iCalendar feeds, grouped under one
 * route prefix. Every handler first resolves the caller and returns 401 when no principal is
 * found, so the subscription service is only called with an owner. The list route returns the
 * caller's subscriptions together with what a client needs to build its form: presets, allowed
 * refresh intervals, color keys and a subscription cap. Create, update, manual refresh and delete
 * are passed to CalendarSubscriptionService, and its null or false results become 400 or 404.
 * Message turns create error codes into readable text.
 */
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static so that the mapping method can be an extension method on IEndpointRouteBuilder.
/// </summary>
public static class CalendarSubscriptionEndpoints
{
    /// <summary>Externe iCal-Abos in der persönlichen Kalenderansicht.</summary>
    public static void MapCalendarSubscriptionEndpoints(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // All routes below share this prefix. The id routes add a guid constraint, so a segment
        // that is not a guid matches none of them.
        var group = app.MapGroup("/api/mail/calendar/subscriptions");

        group.MapGet("", async (HttpContext http, Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth, Evribex.Server.Services.CalendarSubscriptionService subs, CancellationToken ct) =>
        {
            // The injected store and auth service are used only for this lookup, and the second
            // element of the returned tuple is discarded.
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // maxSubscriptions is the literal 6 here, separate from any limit the service enforces
            // when it reports TOO_MANY_SUBSCRIPTIONS, so changing one does not change the other.
            // Only the color keys are sent, not the values they map to.
            return Results.Ok(new { subscriptions = subs.ListFor(principal.Id).Select(Evribex.Server.Services.CalendarSubscriptionService.ToDto),
                presets = Presets, refresh = Evribex.Server.Services.CalendarSubscriptionService.AllowedRefreshHours, maxSubscriptions = 6,
                colors = Evribex.Server.Services.CalendarSubscriptionService.Colors.Keys });
        });

        group.MapPost("", async (Evribex.Server.Services.CalendarSubscriptionCreateDto req, HttpContext http, Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth, Evribex.Server.Services.CalendarSubscriptionService subs, CancellationToken ct) =>
        {
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // On failure the service returns a null subscription plus an error code. The raw code
            // goes to clients that branch on it, and Message adds readable text.
            var (created, error) = await subs.AddAsync(principal, req, ct);
            return created is null
                ? Results.BadRequest(new { error, message = Message(error) })
                : Results.Ok(Evribex.Server.Services.CalendarSubscriptionService.ToDto(created));
        });

        group.MapPut("/{id:guid}", async (Guid id, Evribex.Server.Services.CalendarSubscriptionUpdateDto req, HttpContext http, Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth, Evribex.Server.Services.CalendarSubscriptionService subs, CancellationToken ct) =>
        {
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var updated = await subs.UpdateAsync(principal, id, req, ct);
            // Any null from UpdateAsync is reported as 404, whatever the reason inside the
            // service.
            return updated is null ? Results.NotFound() : Results.Ok(Evribex.Server.Services.CalendarSubscriptionService.ToDto(updated));
        });

        group.MapPost("/{id:guid}/refresh", async (Guid id, HttpContext http, Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth, Evribex.Server.Services.CalendarSubscriptionService subs, CancellationToken ct) =>
        {
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Passes force: true for this user-triggered refresh and uses the owner id, not the
            // full principal. A null result is reported as 404.
            var updated = await subs.SyncAsync(principal.Id, id, force: true, ct);
            return updated is null ? Results.NotFound() : Results.Ok(Evribex.Server.Services.CalendarSubscriptionService.ToDto(updated));
        });

        group.MapDelete("/{id:guid}", async (Guid id, HttpContext http, Evribex.Core.Abstractions.IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService auth, Evribex.Server.Services.CalendarSubscriptionService subs, CancellationToken ct) =>
        {
            var (principal, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // RemoveAsync reports success as a bool. False becomes 404, and success returns a
            // small ok object instead of an empty body.
            var removed = await subs.RemoveAsync(principal, id, ct);
            return removed ? Results.Ok(new { ok = true }) : Results.NotFound();
        });
    }

    /// <summary>Kuratierte Vorschläge, damit niemand die URL eines bekannten Kalenders suchen muss.</summary>
    public static readonly object[] Presets =
    [
        new { key = "de-holidays-thunderbird", name = "Feiertage Deutschland", nameEn = "Public holidays Germany", source = "Thunderbird", url = "https://www.thunderbird.net/media/caldata/autogen/GermanHolidays.ics", color = "rose" },
        new { key = "de-holidays-google", name = "Feiertage Deutschland (Google)", nameEn = "Public holidays Germany (Google)", source = "Google", url = "https://calendar.google.com/calendar/ical/de.german%23holiday%40group.v.calendar.google.com/public/basic.ics", color = "amber" }
    ];

    /// <summary>
    /// Maps the service's error codes to English text. Codes shaped HTTP_&lt;status&gt; carry the
    /// upstream status: "HTTP_503" gives error[5..] = "503" and the text "…answered with status
    /// 503." The null check comes before StartsWith, so a null code falls through to the generic
    /// message and does not throw.
    /// </summary>
    private static string Message(string error) => error switch
    {
        "INVALID_URL" => "Please enter an http, https or webcal address.",
        "BLOCKED_ADDRESS" => "This address points to an internal network and cannot be subscribed.",
        "BLOCKED_REDIRECT" => "The server redirected to an address that is not allowed.",
        "TOO_MANY_REDIRECTS" => "Too many redirects.",
        "DNS_FAILED" => "The server name could not be resolved.",
        "TIMEOUT" => "The calendar server did not answer in time.",
        "TOO_LARGE" => "The calendar is larger than 10 MB.",
        "NOT_ICALENDAR" => "The address does not return an iCalendar file.",
        "TOO_MANY_EVENTS" => "The calendar has too many events.",
        "NETWORK_ERROR" => "The calendar server could not be reached.",
        "ALREADY_SUBSCRIBED" => "This calendar is already subscribed.",
        "TOO_MANY_SUBSCRIPTIONS" => "The maximum number of subscribed calendars is reached.",
        _ when error is not null && error.StartsWith("HTTP_", StringComparison.Ordinal) => "The calendar server answered with status " + error[5..] + ".",
        _ => "The calendar could not be subscribed."
    };
}
