using System.Text;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Server.Auth;

namespace Evribex.Server.Mapi;

/// <summary>
/// Resolves MAPI/HTTP Basic, Negotiate and OAuth bearer credentials into a <see cref="Principal"/>.
/// </summary>
public sealed class MapiAuth
{
    public const string Realm = "evribex";

    private readonly ProtocolAuthenticator authenticator;
    private readonly IMailStore store;

    public MapiAuth(ProtocolAuthenticator authenticator, IMailStore store)
    {
        this.authenticator = authenticator;
        this.store = store;
    }

    public async Task<Principal?> AuthenticateAsync(HttpContext http, CancellationToken ct)
    {
        _ = store;
        var header = http.Request.Headers.Authorization.FirstOrDefault();
        if (header != null
            && (header.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase)
            || ModernHttpAuth.IsOAuthBearer(http, header)))
        {
            // Negotiate and bearer headers go to the modern handler first. Only other headers
            // reach the Basic parsing below.
            return await ModernHttpAuth.TryAuthenticateAsync(http, "mapi", ct).ConfigureAwait(false);
        }
        // The length cap is checked before any base64 decoding, so oversized headers are never
        // decoded.
        if (string.IsNullOrWhiteSpace(header) ||
            !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ||
            header.Length > 2048)
            return null;

        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(
                header["Basic ".Length..].Trim()));
        }
        catch (FormatException) { return null; }

        var colon = decoded.IndexOf(':');
        // A colon at index 0 means an empty user name, and no colon means there is no password
        // part. Both are rejected.
        if (colon <= 0) return null;
        var user = NormalizeUser(decoded[..colon]);
        // The password keeps any further colons and its surrounding spaces. Only the first colon
        // splits the pair.
        var password = decoded[(colon + 1)..];

        var result = await authenticator.AuthenticateCredentialsWithClientAsync(
            user,
            password,
            "MAPI",
            http.Connection.RemoteIpAddress,
            http.Request.Headers.UserAgent.ToString(),
            ct).ConfigureAwait(false);
        // API-key principals are refused even when their credentials check out, so they cannot log
        // in over this path.
        return result.Succeeded && result.Principal != null
            && result.Principal.Type != PrincipalType.ApiKey
            ? result.Principal
            : null;
    }

    /// <summary>
    /// MAPI/HTTP users commonly carry a machine-domain prefix in Basic auth —
    /// "domain\user@host" — where the actual account name is the UPN "user@host".
    ///
    /// Strip the "domain\" prefix only in the specific case where what follows
    /// carries an '@' (i.e. it&apos;s a UPN rather than a bare username). A plain
    /// "domain\username" with no '@' stays intact so the resolver can still match
    /// a real principal whose display name is literally that string.
    /// </summary>
    public static string NormalizeUser(string raw)
    {
        var s = raw.Trim();
        var slash = s.IndexOf('\\');
        if (slash >= 0)
        {
            var domain = s[..slash].Trim();
            var name = s[(slash + 1)..].Trim();
            // For "domain\" with nothing after it, the domain part is used as the user.
            if (name.Length == 0) return domain;
            // "domain\user@host" → "user@host" (real UPN, prefix redundant)
            // "domain\user"      → "domain\user"  (no UPN form, keep as-is)
            // "\user"            → "user"         (empty domain prefix)
            if (name.Contains('@') || domain.Length == 0) return name;
            return $"{domain}\\{name}";
        }
        return s;
    }

    public static void Challenge(HttpContext http)
    {
        http.Response.StatusCode = 401;
        // The charset parameter tells clients to encode Basic credentials as UTF-8, which matches
        // the decoding above.
        http.Response.Headers.WWWAuthenticate =
            $"Basic realm=\"{Realm}\", charset=\"UTF-8\"";
        ModernHttpAuth.AppendChallenges(http);
    }
}
