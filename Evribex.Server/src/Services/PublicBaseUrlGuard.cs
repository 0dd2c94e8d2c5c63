using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

/// <summary>
/// Resolve the public front-end base URL used to build the WebDAV
/// address, MCP endpoint and help-page URl, then do a real "does this
/// server actually own that host" check.
///
/// <para>
/// Why the check matters: the front-end runs same-origin with this very
/// API, so when someone logs in on <c>https://evil.example/login</c> the
/// request host is <c>evil.example</c>. If we blindly reflect it, the
/// proposed permanent mailbox address and the URLs in tool answers end up
/// steering people to a host we don't even serve — a phishing/DNS-hijack
/// vector. So the request host is only trusted when it is a loopback or a
/// host the server genuinely owns (the server's own name, or a domain it
/// hosts). Otherwise we ignore it and fall back to the server's canonical
/// HTTPS hostname.
/// </para>
/// </summary>
public static class PublicBaseUrlGuard
{
    /// <summary>
    /// The configured URL wins outright when the deployment configured a public
    /// front-end URL (reverse-proxied / split deploys, where the SPA is
    /// served from a different host than the API) — an operator-chosen
    /// canonical URL must not be second-guessed by the ownership check.
    /// Otherwise: if the request host is one this server owns, that host
    /// is combined with the request scheme ('https' when the request is
    /// HTTPS or a proxy forwarded it as HTTPS); if it isn't, the server's
    /// canonical hostname over HTTPS; and when no hostname is configured
    /// either, a loopback-only placeholder that still acts as a scheme marker.
    /// </summary>
    public static async Task<string> ResolveAsync(HttpContext http, IMailStore store, CancellationToken ct)
    {
        // The configured override must still be a plain http(s) origin: an
        // arbitrary configured value would become the very injection
        // vector the ownership rule exists to prevent.
        var svc = http.RequestServices;
        // Any configured value that is not an absolute http(s) URL is ignored rather than
        // rejected, and resolution carries on as if none were set.
        var configured = svc.GetService<IConfiguration>()?["Booking:PublicBaseUrl"];
        if (!string.IsNullOrWhiteSpace(configured)
            && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var confUri)
            && IsHttp(confUri))
        {
            return confUri.GetLeftPart(UriPartial.Authority);
        }

        // The resolved server hostname, else the configured Smtp:ServerHostName.
        var resolver = svc.GetService<ServerNetworkDiagnosticsService>();
        // Both names are trimmed, lose a trailing dot and are lowercased, so "Mail.Example.org."
        // and "mail.example.org" compare equal below.
        var serverHost = (resolver?.CurrentServerHostName
            ?? svc.GetService<IConfiguration>()?["Smtp:ServerHostName"]
            ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();

        var host = (http.Request.Host.Host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        // Only a forwarded value of exactly "https", in any case, upgrades the scheme; otherwise
        // the request's own scheme stands.
        var scheme = http.Request.IsHttps
                     || string.Equals((string?)http.Request.Headers["X-Forwarded-Proto"], "https", StringComparison.OrdinalIgnoreCase)
            ? "https" : http.Request.Scheme;

        // The echoed value is the raw request host, so its port and original casing are kept.
        if (host.Length > 0 && await IsOwnHostAsync(host, serverHost, store, ct).ConfigureAwait(false))
            return $"{scheme}://{http.Request.Host}";

        // Fall back to the server's own hostname over HTTPS, or the
        // scheme-only loopback marker when no hostname is configured at all.
        if (serverHost.Length > 0 && !IsLoopbackName(serverHost))
            return "https://" + serverHost;

        return scheme + "://localhost";
    }

    /// <summary>True when <paramref name="host"/> names this server. Loopback is
    /// always owned; a bare IP is owned only when it is a loopback address;
    /// otherwise the host must be the server's own hostname (or a subdomain of it),
    /// or an active hosted domain must be the name or one of its parent names.</summary>
    public static async Task<bool> IsOwnHostAsync(string host, string serverHost, IMailStore store, CancellationToken ct)
    {
        if (IsLoopbackName(host)) return true;

        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            // A non-loopback IP literal is never owned, because hosted domains are looked up by
            // name only.
            return System.Net.IPAddress.IsLoopback(ip);
        }

        if (serverHost.Length > 0 && (host == serverHost || host.EndsWith("." + serverHost, StringComparison.Ordinal)))
            return true;

        // The host is a real domain name (not a bare IP and not literally the server's
        // own hostname). It is only trusted when one of OUR active hosted domains is
        // the name or a parent of it.
        var candidate = host;
        // There are at most four lookups, each dropping the leftmost label. "a.eu.example.org"
        // tries itself, then "eu.example.org", then "example.org", and stops at "org" because it
        // has no dot.
        for (var i = 0; i < 4 && candidate.Contains('.'); i++)
        {
            var md = await store.GetDomainByNameAsync(candidate, ct).ConfigureAwait(false);
            // An inactive hosted domain does not count, and the search moves on to the parent
            // name.
            if (md is { IsActive: true })
                return true;
            candidate = candidate[(candidate.IndexOf('.') + 1)..];
        }
        return false;
    }

    /// <summary>
    /// Matching is ordinal, so callers must pass a trimmed, lowercased host, as ResolveAsync does.
    /// </summary>
    private static bool IsLoopbackName(string host)
        => host is "localhost" or "127.0.0.1" or "::1" or "[::1]" || host.EndsWith(".localhost", StringComparison.Ordinal);

    private static bool IsHttp(Uri u) => u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Shared gate for an outbound http(s) base URL: the string must be an
    /// ABSOLUTE http(s) URL. Accepts only an absolute http(s) input,
    /// normalised to its AbsoluteUri; everything else yields null.
    /// </summary>
    public static string? SafeHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !IsHttp(uri)) return null;
        return uri.AbsoluteUri;
    }
}
