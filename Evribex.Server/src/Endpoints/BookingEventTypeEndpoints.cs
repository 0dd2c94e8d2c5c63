/*
 * Maps create, update and delete routes for booking event types. Each handler first runs the
 * unlock-token check and returns its result unchanged when it is not null. It then calls the
 * matching BookingService method with the injected mail store. Create and update results pass
 * through TypedErrorLocalizer with the optional lang query value before being wrapped in 200 OK.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static class BookingEventTypeEndpoints
{
    public static IEndpointRouteBuilder MapBookingEventTypeEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/v1/bookings/event-types", async (Evribex.Server.Services.BookingEventTypeDto req, string? lang, HttpContext http, Evribex.Core.Abstractions.IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, DirectoryService directory, CancellationToken ct) =>
        {
            var err = await Evribex.Security.Auth.BootstrapToken.RequireUnlockTokenAsync(http, null!, auth, ct);
            if (err is not null) return err;

            var res = await booking.CreateEventTypeAsync(http, store, req);
            // Once the unlock check passes, the response is 200 whatever the service returned. The
            // localizer is given the directory, store and lang to build its output.
            return Results.Ok(await Evribex.Core.Abstractions.TypedErrorLocalizer.LocalizeResultAsync(res, directory, store, lang, ct));
        });

        app.MapPut("/v1/bookings/event-types/{id}", async (string id, Evribex.Server.Services.BookingEventTypeDto req, string? lang, HttpContext http, Evribex.Core.Abstractions.IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, DirectoryService directory, CancellationToken ct) =>
        {
            var err = await Evribex.Security.Auth.BootstrapToken.RequireUnlockTokenAsync(http, null!, auth, ct);
            if (err is not null) return err;

            // The id passed to the update comes from the route segment, separately from the
            // request body.
            var res = await booking.UpdateEventTypeAsync(http, store, id, req);
            return Results.Ok(await Evribex.Core.Abstractions.TypedErrorLocalizer.LocalizeResultAsync(res, directory, store, lang, ct));
        });

        app.MapDelete("/v1/bookings/event-types/{id}", async (string id, HttpContext http, Evribex.Core.Abstractions.IMailStore store, WebAuthnAndStepUpService auth, BookingService booking, CancellationToken ct) =>
        {
            var err = await Evribex.Security.Auth.BootstrapToken.RequireUnlockTokenAsync(http, null!, auth, ct);
            if (err is not null) return err;

            // Delete takes no lang parameter and returns the service result without localization.
            var res = await booking.DeleteEventTypeAsync(http, store, id);
            return Results.Ok(res);
        });

        return app;
    }
}
