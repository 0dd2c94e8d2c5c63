using Evribex.Server.Localization;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The supported-language surface: the catalogue itself, the stored default language and the
/// language the browser asks for, so the shell can decide which UI language to present.
/// </summary>
public static class I18nEndpoints
{
    public static void MapI18nEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/i18n/config", (HttpContext http, UserLanguageService languages) =>
        {
            // Shared caches may reuse this response for up to 300 seconds, five minutes.
            http.Response.Headers.CacheControl = "public, max-age=300";
            // negotiated follows each request's Accept-Language header; direction is sent as "rtl"
            // or "ltr" from RightToLeft.
            return Results.Ok(new
            {
                defaultLanguage = languages.DefaultLanguage,
                negotiated = UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage),
                languages = UiLanguages.All.Select(l => new
                {
                    code = l.Code,
                    nativeName = l.NativeName,
                    culture = l.Culture,
                    direction = l.RightToLeft ? "rtl" : "ltr",
                }),
            });
        });
    }
}
