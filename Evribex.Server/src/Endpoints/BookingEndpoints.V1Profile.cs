/*
 * Registers two booking-profile routes. The GET resolves the caller's mail store and reports
 * whether a profile exists. The POST saves a profile only after the unlock-token check returns no
 * error result, and passes the optional lang query value through to the save.
 */
using Evribex.Core.Abstractions;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static class BookingEndpoints
{
    public static IEndpointRouteBuilder MapBookingEndpoints(this IEndpointRouteBuilder app)
    {
        /*** GET /v1/me/profile ***/
        app.MapGet("/v1/me/profile", async (HttpContext http,
            MailStoreResolver resolver,
            WebAuthnAndStepUpService auth,
            BookingService bookings,
            CancellationToken ct) =>
        {
            // Only the store from the resolver's tuple is used. A null store ends the request with
            // 401 before any profile lookup.
            var (store, _) = await resolver.TryGetStoreAsync(http, ct);
            if (store is null) return Results.Unauthorized();
            var dto = await bookings.GetProfileAsync(http, store, true, ct);
            // A missing profile still answers 200 with exists set to false, so clients must test
            // the flag rather than the status code.
            return dto is null ? Results.Ok(new { exists = false }) : Results.Ok(new { exists = true, profile = dto });
        });

        app.MapPost("/v1/bookings/profiles", async (BookingProfileDto req, string? lang,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            BookingService booking,
            CancellationToken ct) =>
        {
            var err = await Evribex.Security.Auth.BootstrapToken.RequireUnlockTokenAsync(http, null!, auth, ct);
            if (err is not null) return err;
            return Results.Ok(await booking.SaveProfileAsync(http, store, req, ct, lang));
        });

        return app;
    }
}
