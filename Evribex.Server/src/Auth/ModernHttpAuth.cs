using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Evribex.Protocols.Auth;
using Evribex.Server.Services.Identity;
using Evribex.Security.Auth;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Auth;

public static class ModernHttpAuth
{
    const string InvalidTokenItem = "evribex.auth.bearer-invalid";

    public static bool IsJwtBearer(string? authorization)
        => authorization is not null
           && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
           && authorization.AsSpan(7).Trim().Count('.') == 2
           && !authorization.Contains(":sm_live_", StringComparison.Ordinal);

    public static bool IsOAuthBearer(HttpContext http, string? authorization)
    {
        if (!IsJwtBearer(authorization)) return false;
        // A JWT that validates as one of this server's own session tokens is not treated as an OAuth bearer.
        var sessions = http.RequestServices.GetService<WebAuthnAndStepUpService>();
        // With no session service registered, every JWT-shaped bearer goes to OAuth validation.
        return sessions is null
            || !sessions.TryValidateSession(authorization![7..].Trim(), out _);
    }

    /// <summary>
    /// Authenticate a request that carries an HTTP Authorization header via the registered ProtocolAuthenticator
    /// (§8.19, §8.17). Handles Kerberos Negotiate (spnego-kerberos5) and OAuth2 Bearer (JWT). Returns null if the
    /// request has no recognised scheme — the caller should then try cookie auth or issue a challenge.
    /// </summary>
    public static async Task<Principal?> TryAuthenticateAsync(
        HttpContext http, string scope, CancellationToken ct)
    {
        // Only the first Authorization value is examined.
        var header = http.Request.Headers.Authorization.FirstOrDefault();
        if (header is null) return null;
        var svcs = http.RequestServices;
        var auth = svcs.GetService<ProtocolAuthenticator>();
        if (auth is null) return null;

        if (header.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
        {
            // The error is dropped; a failed Negotiate returns null so the caller can try cookies
            // or challenge.
            var (principal, _) = await AcceptNegotiateAsync(http, header, scope, ct).ConfigureAwait(false);
            return principal;
        }
        if (IsOAuthBearer(http, header) && auth.Bearer is not null)
        {
            var result = await auth.AuthenticateBearerAsync(header[7..].Trim(), null,
                scope, http.Connection.RemoteIpAddress,
                http.Request.Headers.UserAgent.ToString(), ct).ConfigureAwait(false);
            // Remembered for this request so AppendChallenges adds error="invalid_token" to the
            // Bearer challenge.
            if (!result.Succeeded) http.Items[InvalidTokenItem] = true;
            return result.Succeeded ? result.Principal : null;
        }
        return null;
    }

    /// <summary>
    /// Decode and verify a Kerberos AP-REQ from a "Negotiate " Authorization header. The AP-REP token, when
    /// present, is put in a "WWW-Authenticate" response header. Returns the principal or an error reason.
    /// The caller must ensure http.Response.Headers are set before the final response body is written.
    /// </summary>
    public static async Task<(Principal? Principal, string? Error)> AcceptNegotiateAsync(
        HttpContext http, string header, string scope, CancellationToken ct)
    {
        var svcs = http.RequestServices;
        var auth = svcs.GetService<ProtocolAuthenticator>();
        var acceptor = auth?.Kerberos;
        if (auth is null || acceptor is null || !acceptor.IsEnabledFor("HTTP"))
            return (null, "Kerberos is not enabled.");

        byte[] apReq;
        // Malformed base64 throws FormatException, which becomes an error result instead of an
        // exception.
        try { apReq = Convert.FromBase64String(header["Negotiate ".Length..].Trim()); }
        catch (FormatException) { return (null, "Invalid Negotiate header."); }

        using var ctx = acceptor.CreateContext("HTTP");
        if (ctx is null)
            return (null, "Kerberos is not enabled.");

        var accept = ctx.Accept(apReq);
        if (!accept.Succeeded || accept.ClientPrincipal is null)
            return (null, accept.Error ?? "Kerberos ticket rejected.");

        var result = await auth.AuthenticateKerberosAsync(
            accept.ClientPrincipal, null, scope,
            http.Connection.RemoteIpAddress,
            http.Request.Headers.UserAgent.ToString(), ct).ConfigureAwait(false);
        if (!result.Succeeded || result.Principal is null)
            return (null, result.FailureReason);

        // Put the AP-REP output token in the response header so the client can verify (spnego-kerberos5, RFC 4121).
        var outToken = accept.OutputToken;
        // Assignment replaces any existing WWW-Authenticate value. The header is set only when the
        // acceptor produced a non-empty token.
        if (outToken is { Length: > 0 })
            http.Response.Headers.WWWAuthenticate = "Negotiate " + Convert.ToBase64String(outToken);

        return (result.Principal, null);
    }

    /// <summary>
    /// Append WWW-Authenticate challenges to the response for the schemes ZeroTrust exposes (§8.17, §8.19).
    /// Called before returning 401/403 on a path where no Principal could be resolved.
    /// </summary>
    public static void AppendChallenges(HttpContext http)
    {
        var svcs = http.RequestServices;
        var auth = svcs.GetService<ProtocolAuthenticator>();
        if (auth is null) return;

        // Produce the Kerberos challenge only when an acceptor exists and is enabled for HTTP (§8.19).
        var kerberosEnabled = auth.Kerberos?.IsEnabledFor("HTTP") ?? false;
        if (kerberosEnabled)
            http.Response.Headers.Append("WWW-Authenticate", "Negotiate");
        if (auth.Bearer is not null)
        {
            // Without an enabled authorization server, the challenge carries no authorization_uri.
            var issuer = svcs.GetService<OAuthAuthorizationServer>() is { Enabled: true } server ? server.Settings.Issuer : null;
            http.Response.Headers.Append("WWW-Authenticate", BearerChallenge(issuer, http.Items.ContainsKey(InvalidTokenItem)));
        }
    }

    public static string BearerChallenge(string? issuer, bool invalidToken)
    {
        var challenge = new StringBuilder("Bearer realm=\"evribex\"");
        // The issuer is used only if it is an absolute https address, or http on loopback, with no
        // query and no quote or backslash that would break the quoted value. Only its scheme, host
        // and port are kept, so an issuer path is dropped before "/oauth/authorize" is added.
        if (!string.IsNullOrWhiteSpace(issuer) && Uri.TryCreate(issuer.Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            && string.IsNullOrEmpty(uri.Query) && !issuer.Contains('"') && !issuer.Contains('\\'))
            challenge.Append(", authorization_uri=\"").Append(uri.GetLeftPart(UriPartial.Authority).TrimEnd('/')).Append("/oauth/authorize\"");
        if (invalidToken) challenge.Append(", error=\"invalid_token\"");
        return challenge.ToString();
    }
}
