using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Auth;

/// <summary>
/// HTTPS-redirect policy: which requests a plain-HTTP listener sends to the HTTPS listener, and which
/// it must NOT.
///
/// Redirecting HTTP→HTTPS is only done for browser paths. A machine client (DAV, EWS, JMAP, MAPI,
/// ActiveSync, …) that is on plain HTTP keeps being served there.
///
/// Kept here — not inlined in Program.cs — so the decision is testable.
/// </summary>
public static class HttpsRedirectPolicy
{
    /// <summary>
    /// The browser-facing prefixes. Mail-client protocol trees (/DAV/, /EWS/, /jmap/, /mapi/,
    /// /Microsoft-Server-ActiveSync/, /.well-known/, …) are DELIBERATELY absent — they must stay
    /// reachable over plain HTTP.
    /// </summary>
    private static readonly string[] BrowserPrefixes =
    {
        "/mail", "/admin", "/api", "/oauth", "/hubs", "/shared", "/css", "/vendor", "/book", "/forms",
        "/gate", "/invite", "/secureshare", "/unblock", "/vote", "/onboarding"
    };

    /// <summary>
    /// Exact-match files at the site root; a prefix rule here would also catch unrelated names that
    /// start the same way.
    /// </summary>
    private static readonly string[] BrowserFiles = { "/themes.js", "/evribex-mark.svg" };

    public static bool IsBrowserPath(string path)
    {
        // An empty path and the site root both count as browser paths, so the landing page is
        // redirected.
        if (string.IsNullOrEmpty(path) || path == "/") return true;
        // The mail-client autoconfig document is fetched by clients over plain HTTP and must be
        // answered there, not redirected.
        if (path.Equals("/mail/config-v1.1.xml", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var file in BrowserFiles)
        {
            if (path.Equals(file, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var prefix in BrowserPrefixes)
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // A "/mail" prefix must not swallow a "/mailx" path — the boundary is the rest
            // of the segment.
            if (path.Length == prefix.Length || path[prefix.Length] == '/') return true;
        }
        return false;
    }

    /// <summary>
    /// The port of the first https:// address in the list: the explicit port if one is given,
    /// otherwise 443. Null when there is no https:// address.
    /// </summary>
    public static int? FindHttpsPort(IEnumerable<string>? addresses)
    {
        if (addresses is null) return null;
        foreach (var address in addresses)
        {
            if (!address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            var authority = address["https://".Length..];
            var slash = authority.IndexOf('/');
            if (slash >= 0) authority = authority[..slash];
            // IPv6 in brackets: the port, if any, follows the closing bracket.
            var colon = authority.LastIndexOf(':');
            // The colon must come after any closing bracket, so "[::1]" without a port is not read
            // as port 1. An unparsable or out-of-range port falls back to 443.
            if (colon >= 0 && colon > authority.LastIndexOf(']')
                && int.TryParse(authority[(colon + 1)..], out var port) && port is > 0 and <= 65535)
                return port;
            return 443;
        }
        return null;
    }

    /// <returns>The absolute https:// URL to send the browser to, or null to serve in place.</returns>
    public static string? GetRedirectTarget(HttpRequest request, bool enabled, int? httpsPort,
        Func<string, bool> hasCertificateForHost)
    {
        // No HTTPS listener found means there is nowhere to send the browser, so the request is
        // served in place.
        if (!enabled || request.IsHttps || httpsPort is null) return null;
        if (!IsBrowserPath(request.Path.Value)) return null;
        // A TLS-terminating proxy already gave this browser HTTPS; redirecting it again would not help.
        if (ClaimsForwardedHttps(request.Headers)) return null;
        // Only redirect to a host name that a certificate covers.
        var host = request.Host.Host;
        // The host check runs before the URL is built, so a Host header no certificate covers is
        // never echoed into a redirect.
        if (string.IsNullOrWhiteSpace(host) || !hasCertificateForHost(host)) return null;
        var target = httpsPort.Value == 443 ? new HostString(host) : new HostString(host, httpsPort.Value);
        return UriHelperBuild(target, request);
    }

    /// <summary>
    /// Does an X-Forwarded-Proto or Forwarded header state that the original connection was https?
    /// </summary>
    public static bool ClaimsForwardedHttps(IHeaderDictionary headers)
    {
        foreach (var value in headers["X-Forwarded-Proto"])
        {
            if (string.IsNullOrEmpty(value)) continue;
            // A proxy chain may list several values separated by commas; any one "https" is
            // enough.
            foreach (var item in value.Split(','))
            {
                if (item.Trim().Equals("https", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        foreach (var value in headers["Forwarded"])
        {
            if (string.IsNullOrEmpty(value)) continue;
            foreach (var element in value.Split(','))
            {
                // Each Forwarded element holds ';'-separated pairs such as proto=https, and the
                // value may be quoted.
                foreach (var parameter in element.Split(';'))
                {
                    // eq > 0 skips a parameter that starts with '=' and so has no name.
                    var eq = parameter.IndexOf('=');
                    if (eq > 0 && parameter[..eq].Trim().Equals("proto", StringComparison.OrdinalIgnoreCase)
                        && parameter[(eq + 1)..].Trim().Trim('"').Equals("https", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        return false;
    }

    private static string UriHelperBuild(HostString host, HttpRequest request) =>
        Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(
            "https", host, request.PathBase, request.Path, request.QueryString, default);
}
