using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Auth;

/// <summary>
/// The proxy-headers advisory — pure, for the same reason <see cref="HttpsRedirectPolicy"/> is: the
/// check must be testable without a host.
/// </summary>
public static class ForwardedHeaderAdvisory
{
    private static readonly string[] Headers =
        { "X-Forwarded-For", "X-Forwarded-Proto", "X-Forwarded-Host", "Forwarded" };

    /// <summary>The first proxy-forwarding header the request carries, or null when there is none.</summary>
    public static string FirstForwardedHeader(IHeaderDictionary headers)
    {
        // Order sets which header is reported when several are present; X-Forwarded-For comes
        // first.
        foreach (var header in Headers)
            if (headers.ContainsKey(header)) return header;
        // The declared return type is non-nullable, yet null is returned when no header matches.
        return null;
    }
}
