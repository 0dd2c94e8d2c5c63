/*
 * Registers the CalDAV and CardDAV routes: the two well-known discovery URLs redirect to /dav/,
 * and both /dav and every path beneath it go to one shared DAV request handler along with the
 * store, blob store, event bus and auth services. The webmail groupware JSON endpoints are mapped
 * in the same call.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

/// <summary>
/// CalDAV (RFC 4791) and CardDAV (RFC 6352) endpoints.
///
/// URL shape:
///   /.well-known/caldav | /.well-known/carddav   → 301 → /dav/
///   /dav | /dav/{**davPath}                       → DAV request handler
/// </summary>
public static partial class CalDavAndCardDavEndpoints
{
    public const int MaxMultigetHrefs = 1000;
    /// <summary>
    /// The L suffix keeps the product in long arithmetic: 64 × 1024 × 1024 = 67,108,864.
    /// </summary>
    public const long MaxMultigetResponseChars = 64L * 1024 * 1024;

    internal const string GalSlug = "gal";

    // DAV class capabilities advertised on DAV responses.
    private const string DavCapabilitiesHeader = "1, 2, 3, access-control, calendar-access, addressbook, extended-mkcol, sync-collection";
    private const string AllowHeader = "OPTIONS, GET, HEAD, PUT, DELETE, PROPFIND, PROPPATCH, REPORT, MKCALENDAR, MKCOL";

    public static void MapCalDavAndCardDavEndpoints(this IEndpointRouteBuilder app)
    {
        // Well-known redirects (RFC 6764). 301 → service root.
        app.MapMethods("/.well-known/caldav", DavVerbs, (HttpContext http) =>
        {
            ApplyDavHeaders(http);
            // OPTIONS gets 200 with the DAV headers instead of a redirect, so clients can probe
            // capabilities at the well-known URL.
            if (HttpMethods.IsOptions(http.Request.Method)) return Results.Ok();
            // Results.StatusCode carries no Location, so the header is set on the response
            // directly.
            http.Response.Headers.Location = "/dav/";
            return Results.StatusCode(StatusCodes.Status301MovedPermanently);
        });
        app.MapMethods("/.well-known/carddav", DavVerbs, (HttpContext http) =>
        {
            ApplyDavHeaders(http);
            if (HttpMethods.IsOptions(http.Request.Method)) return Results.Ok();
            http.Response.Headers.Location = "/dav/";
            return Results.StatusCode(StatusCodes.Status301MovedPermanently);
        });

        // Service root and everything beneath it.
        app.MapMethods("/dav", DavVerbs,
            async (HttpContext http, IMailStore store, IBlobStore blobStore, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
                await HandleDavRequestAsync(http, string.Empty, store, blobStore, eventBus, auth, ct));
        // The catch-all keeps slashes in davPath, and the ?? turns an empty capture into an empty
        // string.
        app.MapMethods("/dav/{**davPath}", DavVerbs,
            async (string davPath, HttpContext http, IMailStore store, IBlobStore blobStore, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct) =>
                await HandleDavRequestAsync(http, davPath ?? string.Empty, store, blobStore, eventBus, auth, ct));

        MapWebmailGroupwareJsonEndpoints(app);
    }
}
