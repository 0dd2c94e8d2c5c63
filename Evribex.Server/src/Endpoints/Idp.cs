/*
 * Maps the SCIM 2.0 routes plus two OIDC sign-in routes: one tells the login page which single
 * sign-on options to show, and one exchanges an ID token for a session cookie. The exchange picks
 * its path from the token header's alg. HS-family tokens are checked locally against a shared HMAC
 * secret from configuration and resolved by email. Any other alg is tried against each enabled
 * OIDC identity source whose authority plausibly matches the token's iss claim. Either path must
 * end with an active, undeleted principal before a session is issued, and the private helpers read
 * JWT segments without verifying them, only to steer which validation runs.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

/// <summary>SCIM 2.0 provider + OIDC/SSO authentication endpoints.</summary>
public static class ScimAndOidcEndpoints
{
    public static void MapScimAndOidcEndpoints(this IEndpointRouteBuilder app)
    {
        ScimEndpoints.MapScimV2Endpoints(app);

        app.MapGet("/api/auth/oidc/config", (IConfiguration cfg, IdentitySourceService identity) =>
        {
            var enabled = bool.TryParse(cfg["Oidc:Enabled"], out var e) && e;
            // Only enabled sources of kind "oidc" with ShowOnLoginPage set are listed, and their
            // order decides the default provider name and authorizeUrl.
            var sources = identity.ListSources().Where(s => s.Enabled && s.Kind == "oidc" && s.Oidc is { ShowOnLoginPage: true }).ToList();
            return Results.Ok(new
            {
                enabled = enabled || sources.Count > 0,
                providerName = cfg["Oidc:ProviderName"] ?? sources.FirstOrDefault()?.Name ?? "Enterprise SSO",
                issuer = cfg["Oidc:Issuer"] ?? string.Empty,
                clientId = cfg["Oidc:ClientId"] ?? string.Empty,
                authorizeUrl = cfg["Oidc:AuthorizeUrl"] ?? (sources.Count > 0 ? $"/api/auth/sso/{sources[0].Id:D}/start" : string.Empty),
                sources = sources.Select(s => new { id = s.Id, name = s.Name, provider = s.Oidc.Provider, startUrl = $"/api/auth/sso/{s.Id:D}/start" }),
            });
        });

        // Exchanges an externally issued ID token for an internal session.
        app.MapPost("/api/auth/oidc/token-exchange", async (OidcTokeralleVelDto req, HttpContext http, IConfiguration cfg, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            // A compact JWT has exactly three dot-separated segments, so anything else is rejected
            // before any decoding.
            if (string.IsNullOrWhiteSpace(req.IdTokenJwt) || req.IdTokenJwt.Split('.').Length != 3)
            {
                return Results.BadRequest(new { error = "INVALID_TOKEN" });
            }

            // The header is read unverified; an unparsable header gives an empty alg, which does
            // not start with "HS" and so goes to the tenant path.
            var alg = HeaderAlg(req.IdTokenJwt);
            Evribex.Core.Domain.Principal? user = null;
            if (alg.StartsWith("HS", StringComparison.OrdinalIgnoreCase))
            {
                // Development/global provider path remains HMAC-only and requires the global OIDC switch.
                var enabled = bool.TryParse(cfg["Oidc:Enabled"], out var g) && g;
                var hmacSecret = cfg["Oidc:Hs256SharedSecret"];
                if (!enabled || string.IsNullOrWhiteSpace(hmacSecret))
                {
                    return Results.BadRequest(new { error = "OIDC_NOT_CONFIGURED" });
                }
                // Only HS256 is accepted here, so an HS384 or HS512 token gets 401 instead of
                // being tried against tenant sources.
                if (!string.Equals(alg, "HS256", StringComparison.Ordinal)
                    || !TryValidateHs256IdToken(req.IdTokenJwt, hmacSecret, cfg["Oidc:Issuer"], cfg["Oidc:ClientId"], out var email) || string.IsNullOrWhiteSpace(email))
                {
                    return Results.Unauthorized();
                }
                user = await store.GetPrincipalByAddressAsync(email, ct);
            }
            else
            {
                // Tenant IdP path: try the configured OIDC connectors and let them validate the token.
                var identity = http.RequestServices.GetRequiredService<IdentitySourceService>();
                var oidc = http.RequestServices.GetRequiredService<OidcSignInService>();
                // The unverified iss only filters which sources to try; the actual checking is
                // done by ValidateIdTokenAsync.
                var iss = PayloadString(req.IdTokenJwt, "iss");
                foreach (var source in identity.ListSources().Where(s => s.Enabled && s.Kind == "oidc" && s.Oidc != null))
                {
                    if (iss is null || !IssuerMayMatch(source.Oidc!, iss)) continue;
                    OidcValidation validated;
                    try { validated = await oidc.ValidateIdTokenAsync(source, req.IdTokenJwt, null, ct); }
                    catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException) { continue; }
                    if (!validated.Succeeded || validated.Identity is null) continue;
                    (user, _) = await oidc.ResolvePrincipalAsync(source, validated.Identity, ct, interactive: true);
                    // The first source that validates the token ends the loop even if
                    // ResolvePrincipalAsync yields no user, in which case the next line returns
                    // 401 without trying later sources.
                    break;
                }
                if (user is null) return Results.Unauthorized();
            }
            if (user is null || !user.IsActive || user.DeletedAtUtc != null)
            {
                return Results.Unauthorized();
            }

            // Sessions from this route are always marked persistent and not MFA-verified.
            var sid = auth.IssueSession(user, mfaVerified: false, staySignedIn: true);
            HttpAuthHelper.SetSessionCookie(http, sid, null);
            return Results.Ok(new { sid, user = new { id = user.Id, name = user.Name, displayName = user.DisplayName, role = user.Role.ToString() } });
        });
    }

    private static string HeaderAlg(string jwt)
    {
        try
        {
            // Decodes the first segment; any decode or parse error, or a missing alg, yields an
            // empty string.
            var h = JsonNode.Parse(WebAuthnAndStepUpService.Base64UrlDecode(jwt.Split('.')[0])) as JsonObject;
            return h?["alg"]?.GetValue<string>() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static string? PayloadString(string jwt, string claim)
    {
        // Returns null when the claim is missing, not a string, or the payload segment cannot be
        // decoded or parsed.
        try { return (JsonNode.Parse(WebAuthnAndStepUpService.Base64UrlDecode(jwt.Split('.')[1])) as JsonObject)?[claim] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
        catch { return null; }
    }

    /// <summary>Issuer match for configured tenant IdPs; multi-tenant authorities and same-host issuers are accepted.</summary>
    private static bool IssuerMayMatch(OidcSourceSettings o, string iss)
    {
        var configured = o.Authority.Trim().TrimEnd('/');
        var tokenIssuer = iss.TrimEnd('/');
        if (string.Equals(configured, tokenIssuer, StringComparison.OrdinalIgnoreCase)) return true;
        // An authority containing "/common" or "/organizations" accepts any issuer; otherwise
        // equal hosts suffice, whatever the issuer's path.
        return configured.Contains("/common", StringComparison.OrdinalIgnoreCase)
               || configured.Contains("/organizations", StringComparison.OrdinalIgnoreCase)
               || (Uri.TryCreate(configured, UriKind.Absolute, out var c) && Uri.TryCreate(tokenIssuer, UriKind.Absolute, out var t) && c.Host == t.Host);
    }

    private static bool TryValidateHs256IdToken(string jwt, string secret, string? expectedIss, string? expectedAud, out string? email)
    {
        email = null;
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        // The signing input is the header and payload exactly as sent, not re-encoded.
        var signed = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var expectedSig = System.Security.Cryptography.HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret), signed);
        byte[] actualSig;
        try { actualSig = WebAuthnAndStepUpService.Base64UrlDecode(parts[2]); }
        catch { return false; }
        // FixedTimeEquals also returns false when the two lengths differ.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedSig, actualSig)) return false;
        JsonObject? o;
        try { o = JsonNode.Parse(WebAuthnAndStepUpService.Base64UrlDecode(parts[1])) as JsonObject; }
        catch { return false; }
        if (o is null) return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // exp is checked only when present, in whole Unix seconds against the current UTC time.
        if (o["exp"]?.GetValue<long>() is { } exp && exp < now) return false;
        // Issuer and audience are enforced only when configured, and aud must then be a single
        // string equal to the expected value.
        if (!string.IsNullOrWhiteSpace(expectedIss) && o["iss"]?.GetValue<string>() != expectedIss) return false;
        if (!string.IsNullOrWhiteSpace(expectedAud) && o["aud"]?.GetValue<string>() != expectedAud) return false;
        // The email is trimmed and lowercased, and this normalized value is the one looked up by
        // GetPrincipalByAddressAsync.
        email = o["email"]?.GetValue<string>()?.Trim().ToLowerInvariant();
        return !string.IsNullOrWhiteSpace(email);
    }
}

/// <summary>ID token from the IdP, exchanged for a session cookie.</summary>
public sealed record OidcTokeralleVelDto(string IdTokenJwt);
