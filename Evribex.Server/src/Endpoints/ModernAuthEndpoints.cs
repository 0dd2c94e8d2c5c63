/*
 * Exposes the HTTP side of a built-in OAuth 2.0 / OpenID Connect authorization server, together
 * with self-service and admin APIs and a SPNEGO web sign-in. Browser steps (authorize, consent,
 * device verification) read the mail session cookie through CookieSessionAsync and render small
 * HTML pages through Page. Machine steps (token, revoke, device authorization) authenticate the
 * client from the form or a Basic header and answer JSON errors through TokenError. Each consent
 * page carries the original request in a keyring-protected blob valid for ten minutes; the
 * matching POST unprotects it and checks it against the signed-in principal before it issues a
 * code or records a device decision. Admin routes call AdminEndpoints.RequireAdminAsync first,
 * then change the settings held by IdentitySourceService, save them and, for several changes,
 * publish a MailServerEvent.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Modern mail authentication: OAuth 2.0 - OIDC authorization server, device flow, the
/// user's grant and password API and the administrative side (server settings, OAuth apps,
/// consent grants, Kerberos).
/// </summary>
public static class ModernAuthEndpoints
{
    /// <summary>
    /// Keyring purpose for both consent blobs, the authorization-code ConsentRequest and the
    /// DeviceConsent. Each decision handler unprotects with the same purpose the page used to
    /// protect.
    /// </summary>
    private const string ConsentPurpose = "oauth-consent";

    /// <summary>
    /// Extension entry point. It registers the discovery, authorize, token, device, user, admin and
    /// Kerberos routes on the given builder. The admin routes go under the /api/admin/modern-auth
    /// group, so their paths in MapAdmin are relative to that prefix.
    /// </summary>
    public static void MapModernAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // Each Map* helper adds its routes straight to the builder and returns nothing, so the
        // order of these calls only sets the order in which routes are registered.
        MapDiscovery(app);
        MapAuthorize(app);
        MapToken(app);
        MapDevice(app);
        MapUserApis(app);
        MapAdmin(app.MapGroup("/api/admin/modern-auth"));
        MapKerberosLogin(app);
    }

    /// <summary>
    /// The issuer the current request is reachable at.
    /// </summary>
    private static async Task<string> IssuerAsync(HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, CancellationToken ct) =>
        await oauth.EnsureIssuerAsync(
            await PublicBaseUrlGuard.ResolveAsync(http, store, ct), ct);

    // ------------------------------------------------------------------ discovery

    private static void MapDiscovery(IEndpointRouteBuilder app)
    {
        // Both discovery documents are built by Discovery. The flag passed here is the only
        // difference: the openid-configuration variant adds the subject type, signing algorithm
        // and claims keys.
        app.MapGet("/.well-known/oauth-authorization-server", (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, CancellationToken ct) =>
            Discovery(http, oauth, store, false, ct));
        app.MapGet("/.well-known/openid-configuration", (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, CancellationToken ct) =>
            Discovery(http, oauth, store, true, ct));

        // The signing keys are published only while the server is enabled. Otherwise the route
        // answers 404, the same as the discovery documents.
        app.MapGet("/oauth/jwks", async (OAuthAuthorizationServer oauth, CancellationToken ct) =>
            oauth.Enabled ? Results.Json(await oauth.GetJwksAsync(ct)) : Results.NotFound());

        // OIDC userinfo. The token is read only from the Authorization header, never from a form
        // or query parameter, and the principal is mapped to a fixed claim set.
        app.MapGet("/oauth/userinfo", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, CancellationToken ct) =>
        {
            // Only the first Authorization header value is looked at.
            var bearer = http.Request.Headers.Authorization.FirstOrDefault();
            OAuthAccessToken? token = null;
            // bearer[7..] skips the seven characters of "Bearer ", whose scheme is matched
            // case-insensitively. A header with another scheme, or a token that fails validation,
            // leaves token null and ends in the 401 branch.
            if (bearer is not null && bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = await oauth.ValidateAccessTokenAsync(bearer[7..].Trim(), ct);
            if (token is null)
            {
                // A missing or rejected token gets the RFC 6750 invalid_token challenge, which
                // tells the client that the token itself was refused.
                http.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                return Results.Unauthorized();
            }
            // A valid token is not enough: the principal it names must still exist, be active and
            // not be soft-deleted. Otherwise the answer is a bare 401 with no challenge header.
            var principal = await store.GetPrincipalByIdAsync(token.PrincipalId, ct);
            if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null)
                return Results.Unauthorized();
            // sub is the principal Guid in "D" format (hyphenated, 36 characters). name falls back
            // to the login name when DisplayName is blank, and email_verified is always sent as
            // true.
            return Results.Json(new
            {
                sub = principal.Id.ToString("D"),
                preferred_username = principal.Name,
                email_verified = true,
                name = string.IsNullOrWhiteSpace(principal.DisplayName) ? principal.Name : principal.DisplayName,
            });
        });
    }

    private static async Task<IResult> Discovery(HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, bool openId, CancellationToken ct)
    {
        // A disabled server hides both discovery documents behind a 404.
        if (!oauth.Enabled)
            return Results.NotFound();
        var issuer = await IssuerAsync(http, oauth, store, ct);
        var doc = new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = issuer + "/oauth/authorize",
            ["token_endpoint"] = issuer + "/oauth/token",
            ["revocation_endpoint"] = issuer + "/oauth/revoke",
            ["jwks_uri"] = issuer + "/oauth/jwks",
            ["userinfo_endpoint"] = issuer + "/oauth/userinfo",
            ["scopes_supported"] = OAuthAuthorizationServer.SupportedScopes,
            ["response_types_supported"] = new[] { "code" },
            ["response_modes_supported"] = new[] { "query" },
            ["grant_types_supported"] = oauth.Settings.AllowDeviceFlow
                ? new[] { "authorization_code", "refresh_token", OAuthAuthorizationServer.DeviceGrantType }
                : new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
            ["token_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_basic", "client_secret_post" },
            ["revocation_endpoint_auth_methods_supported"] = new[] { "none", "client_secret_basic", "client_secret_post" },
            ["authorization_response_iss_parameter_supported"] = true,
        };
        // The device flow is advertised in step with its setting in two places: the device grant
        // in grant_types_supported above, and the device authorization endpoint added here.
        if (oauth.Settings.AllowDeviceFlow)
            doc["device_authorization_endpoint"] = issuer + "/oauth/device_authorization";
        // openId is true only for /.well-known/openid-configuration. ES256 is the only ID token
        // algorithm that document advertises.
        if (openId)
        {
            doc["subject_types_supported"] = new[] { "public" };
            doc["id_token_signing_alg_values_supported"] = new[] { "ES256" };
            doc["claims_supported"] = new[] { "sub", "email", "email_verified", "name", "nonce", "auth_time" };
        }
        // Lets clients and proxies cache the document for 300 seconds, so a settings change such
        // as turning the device flow on or off can take up to five minutes to show.
        http.Response.Headers.CacheControl = "public, max-age=300";
        return Results.Json(doc);
    }

    // --------------------------------------------------------------- authorization

    private static IResult ErrorRedirect(string error, string description, ref AuthorizeState a) =>
        Results.Redirect(AppendQuery(a.redirectUri, ("error", error), ("error_description", description),
            ("state", a.state), ("iss", a.iss)));

    /// <summary>authorization-code authorize: never an access_token in a URL.</summary>
    private static void MapAuthorize(IEndpointRouteBuilder app)
    {
        // The order of checks matters here. Until the client and its redirect URI are verified,
        // errors are shown as local pages and never redirected, so a redirect URI the client has
        // not registered never receives a response.
        app.MapGet("/oauth/authorize", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, WebAuthnAndStepUpService auth, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var q = http.Request.Query;
            var lang = PageLanguage(http);
            // A disabled server gets a 404 page. No redirect is possible yet, because no client
            // has been looked up.
            if (!oauth.Enabled)
                return Page(lang, I18n.T(lang, "server.oauth.oauthDisabledTitle"), Para(I18n.T(lang, "server.oauth.oauthDisabledText")), 404);

            var client = oauth.FindClient(q["client_id"]);
            var redirectUri = (string?)q["redirect_uri"];
            if (client is null)
                return Page(lang, I18n.T(lang, "server.oauth.unknownApp"), Para(I18n.T(lang, "server.oauth.unknownAppText")), 400);
            // Only after IsRedirectAllowed accepts redirectUri for this client is it used as a
            // redirect target, which is why the following lines use it with the null-forgiving
            // operator.
            if (!OAuthAuthorizationServer.IsRedirectAllowed(client, redirectUri))
                return Page(lang, I18n.T(lang, "server.oauth.invalidRedirect"), Para(I18n.T(lang, "server.oauth.invalidRedirectText")), 400);

            // from here on, errors travel back to the client's redirect URI (RFC 6749 4.1.2.1)
            var a = new AuthorizeState(redirectUri!, (string?)q["state"], null!);
            // iss is filled in before any ErrorRedirect, so every error and success redirect
            // carries the issuer (RFC 9207). This matches
            // authorization_response_iss_parameter_supported in discovery.
            a.iss = await IssuerAsync(http, oauth, store, ct);
            // The client must list authorization_code among its grant types. A client limited to
            // the device flow is turned away here with unauthorized_client.
            if (!client.GrantTypes.Contains(OAuthAuthorizationServer.AuthorizationCodeGrantType))
                return ErrorRedirect("unauthorized_client", "The client may not use the authorization code flow.", ref a);
            // response_type must be exactly "code" (ordinal, case-sensitive). "token" or "code
            // id_token" get unsupported_response_type, so no token is ever placed in a URL by this
            // endpoint.
            if (!string.Equals((string?)q["response_type"], "code", StringComparison.Ordinal))
                return ErrorRedirect("unsupported_response_type", "Only response_type=code is supported.", ref a);
            // A missing code_challenge turns into an empty string, which fails the length check
            // below.
            var challenge = q["code_challenge"].ToString();
            // PKCE is required of every client. The challenge must be 43 to 128 characters long
            // and the method exactly S256. A request with method plain, or with a 42-character
            // challenge, gets invalid_request.
            if (challenge.Length is < 43 or > 128 || !string.Equals((string?)q["code_challenge_method"], "S256", StringComparison.Ordinal))
                return ErrorRedirect("invalid_request", "PKCE with code_challenge_method=S256 is required.", ref a);
            // NormalizeScope returns null for an unknown scope. From here on the normalized
            // string, not the raw parameter, goes into the code and the consent page.
            var scope = OAuthAuthorizationServer.NormalizeScope((string?)q["scope"]);
            if (scope is null)
                return ErrorRedirect("invalid_scope", "Unknown scope.", ref a);

            // Both the principal and its session grant are needed, because the grant supplies the
            // MfaVerified flag that goes into the code.
            var (principal, grant) = await CookieSessionAsync(http, auth, store, ct);
            if (principal is null || grant is null)
            {
                // On the first miss the answer is an HTML page that reloads this exact URL with
                // ss=1 added. Only a second miss, with ss=1 present, goes on to the prompt=none
                // check or the sign-in redirect, so the reload happens at most once per request.
                if (q["ss"] != "1")
                    return Navigate(lang, http.Request.Path + http.Request.QueryString.Add("ss", "1"));
                // prompt=none forbids showing the sign-in, so a session still missing after the
                // reload is answered with login_required.
                if (string.Equals((string?)q["prompt"], "none", StringComparison.Ordinal))
                    return ErrorRedirect("login_required", "The user is not signed in.", ref a);
                // ss is left out of the return URL, so after sign-in the authorize request starts
                // again as a first attempt. For example, /oauth/authorize?client_id=x&ss=1 becomes
                // /mail/?oauth_return=%2Foauth%2Fauthorize%3Fclient_id%3Dx.
                var returnUri = http.Request.Path + QueryWithout(http.Request.Query, "ss");
                return Results.Redirect("/mail/?oauth_return=" + Uri.EscapeDataString(returnUri));
            }

            // With a session present, prompt=none can only succeed for trusted clients. Any other
            // client would need the consent page, which prompt=none does not allow.
            if (string.Equals((string?)q["prompt"], "none", StringComparison.Ordinal) && !client.Trusted)
                return ErrorRedirect("consent_required", "User consent is required.", ref a);

            // Trusted clients skip consent: a code is issued at once and sent back with state and
            // iss.
            if (client.Trusted)
            {
                // The code is bound to the redirect URI, PKCE challenge, scope, nonce, principal
                // and MFA flag, and records the user agent and IP. RedeemCodeAsync later receives
                // the client's redirect_uri and code_verifier for this code.
                var code = await oauth.CreateCodeAsync(client, a.redirectUri, challenge, scope,
                    (string?)q["nonce"], principal, grant.MfaVerified,
                    http.Request.Headers.UserAgent.ToString(), http.Connection.RemoteIpAddress?.ToString(), ct);
                // AppendQuery skips null values, so a request without state gets a redirect
                // without a state parameter.
                return Results.Redirect(AppendQuery(a.redirectUri, ("code", code), ("state", a.state), ("iss", a.iss)));
            }

            // Consent screen. The original request travels in a protected blob so the
            // client cannot swap the redirect URI or scope on POST.
            var blob = await keyring.ProtectAsync(ConsentPurpose, JsonSerializer.Serialize(new ConsentRequest(client.ClientId,
                a.redirectUri, scope, a.state, challenge, (string?)q["nonce"], principal!.Id,
                DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds())), ct);
            var redirect = new Uri(a.redirectUri);
            // form-action allows this server plus the client's origin, because the decision POST
            // is answered with a redirect to that origin and form-action also covers that
            // redirect. frame-ancestors 'none', together with X-Frame-Options DENY, keeps the
            // consent page out of frames.
            http.Response.Headers.ContentSecurityPolicy =
                "object-src 'none'; base-uri 'self'; frame-ancestors 'none'; form-action 'self' " +
                redirect.GetLeftPart(UriPartial.Authority);
            http.Response.Headers.XFrameOptions = "DENY";
            // The form posts to the decision endpoint. A null userCode leaves the device-code line
            // off the page.
            return ConsentPage(lang, client, principal!, scope, "/oauth/authorize/decision", blob, null);
        });

        // Apart from decision, no form field is taken from the client. The client id, redirect
        // URI, scope, state, challenge and nonce all come from the unprotected blob, so they
        // cannot be changed between page and POST.
        app.MapPost("/oauth/authorize/decision", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store,
            WebAuthnAndStepUpService auth, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var lang = PageLanguage(http);
            var form = await http.Request.ReadFormAsync(ct);
            // A null result from UnprotectAsync leaves req null, which leads to the
            // request-expired page below.
            var blob = await keyring.UnprotectAsync(ConsentPurpose, form["request"], ct);
            ConsentRequest? req = null;
            // Malformed JSON inside a blob that unprotected correctly is caught and handled the
            // same way, with req left null.
            try { req = blob is null ? null : JsonSerializer.Deserialize<ConsentRequest>(blob); }
            catch (JsonException) { /* forged blob */ }

            var (principal, grant) = await CookieSessionAsync(http, auth, store, ct);
            // The blob is accepted only within its ten minutes and only from the principal it was
            // issued to. A form replayed after expiry, or by another signed-in user, gets the
            // restart page.
            if (req is null || req.ExpiresUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                principal is null || grant is null || principal.Id != req.PrincipalId)
                return Page(lang, I18n.T(lang, "server.oauth.requestExpired"), Para(I18n.T(lang, "server.oauth.restartSignIn")), 400);

            // The client and redirect URI are checked again when the decision is made, so a client
            // that was removed or changed after the page was shown is refused.
            var client = oauth.FindClient(req.ClientId);
            if (client is null || !OAuthAuthorizationServer.IsRedirectAllowed(client, req.RedirectUri))
                return Page(lang, I18n.T(lang, "server.oauth.unknownApp"), string.Empty, 400);

            // The issuer is resolved again for this request and added as iss to both the denial
            // and the success redirect.
            var issF = await IssuerAsync(http, oauth, store, ct);
            // Anything other than exactly "allow" counts as a denial, including a missing decision
            // field. The client receives access_denied together with its original state.
            if (!string.Equals((string?)form["decision"], "allow", StringComparison.Ordinal))
                return Results.Redirect(AppendQuery(req.RedirectUri,
                    ("error", "access_denied"), ("error_description", "The user denied the request."),
                    ("state", req.State), ("iss", issF)));

            // Same code issuance as the trusted path, but every request value comes from the blob
            // and only the MFA flag, user agent and IP come from the current request.
            var code = await oauth.CreateCodeAsync(client, req.RedirectUri, req.Challenge, req.Scope,
                req.Nonce, principal, grant.MfaVerified,
                http.Request.Headers.UserAgent.ToString(), http.Connection.RemoteIpAddress?.ToString(), ct);
            return Results.Redirect(AppendQuery(req.RedirectUri,
                ("code", code), ("state", req.State), ("iss", issF)));
        }).DisableAntiforgery();
    }

    // ------------------------------------------------------------------- token API

    private static (OAuthClient? client, IResult? error) AuthenticateClient(HttpContext http, IFormCollection form, OAuthAuthorizationServer oauth)
    {
        // Form credentials (client_secret_post, or no secret for public clients) are the default.
        // A well-formed Basic header below replaces both values.
        var clientId = (string?)form["client_id"];
        var clientSecret = (string?)form["client_secret"];
        // client_secret_basic (RFC 6749 2.3.1)
        var header = http.Request.Headers.Authorization.FirstOrDefault();
        if (header is not null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // header[6..] skips "Basic ". Invalid base64 throws a FormatException, which is
                // caught below, and the form values are then kept.
                var raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
                var colon = raw.IndexOf(':');
                // colon > 0 requires a non-empty client id. Each half is percent-decoded as RFC
                // 6749 2.3.1 requires; for example, "a%3Ab:s%20x" gives client id "a:b" and secret
                // "s x".
                if (colon > 0)
                {
                    clientId = Uri.UnescapeDataString(raw[..colon]);
                    clientSecret = Uri.UnescapeDataString(raw[(colon + 1)..]);
                }
            }
            catch (FormatException) { }
        }
        // An unknown client and a wrong secret get the same invalid_client 401, so the response
        // does not show which check failed.
        var client = oauth.FindClient(clientId);
        if (client is null || !OAuthAuthorizationServer.AuthenticateClient(client, clientSecret))
            return (null, TokenError(OAuthTokenResult.Fail("invalid_client", "Client authentication failed.", 401)));
        return (client, null);
    }

    /// <summary>
    /// Turns a failed result into an RFC 6749 5.2 JSON error. A result that still carries status
    /// 200 is sent as 400, so an error body never goes out with a success status;
    /// Fail("invalid_client", ..., 401) keeps its 401.
    /// </summary>
    private static IResult TokenError(OAuthTokenResult r) =>
        Results.Json(new { error = r.Error, error_description = r.ErrorDescription },
            statusCode: r.Status == StatusCodes.Status200OK ? 400 : r.Status);

    /// <summary>
    /// Token and revocation endpoints. Both require a form body and client authentication, and both
    /// are handled by the authorization server object.
    /// </summary>
    private static void MapToken(IEndpointRouteBuilder app)
    {
        app.MapPost("/oauth/token", async (HttpContext http, OAuthAuthorizationServer oauth, CancellationToken ct) =>
        {
            // Token responses must not be cached (RFC 6749 5.1). The headers are set first, so
            // they also apply to the 404 and error responses below.
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.Pragma = "no-cache";
            if (!oauth.Enabled)
                return Results.NotFound();
            // Only form-encoded bodies are accepted. A JSON body gets invalid_request before any
            // client lookup.
            if (!http.Request.HasFormContentType)
                return TokenError(OAuthTokenResult.Fail("invalid_request", "Use application/x-www-form-urlencoded."));
            var form = await http.Request.ReadFormAsync(ct);
            var (client, error) = AuthenticateClient(http, form, oauth);
            if (error is not null)
                return error;
            var grantType = form["grant_type"].ToString();
            // The grant type is checked against the client's allowed list before dispatch. An
            // empty or unknown grant_type that the client does not list therefore gets
            // unauthorized_client, not unsupported_grant_type.
            if (!client!.GrantTypes.Contains(grantType))
                return TokenError(OAuthTokenResult.Fail("unauthorized_client", $"The client may not use {grantType}."));

            // Dispatch by grant type. The device grant is honoured only while the device flow is
            // enabled; with it off, even a client allowed that grant falls through to
            // unsupported_grant_type.
            var result = grantType switch
            {
                OAuthAuthorizationServer.AuthorizationCodeGrantType =>
                    await oauth.RedeemCodeAsync(client, form["code"], form["redirect_uri"], form["code_verifier"], ct),
                OAuthAuthorizationServer.RefreshTokenGrantType =>
                    await oauth.RefreshAsync(client, form["refresh_token"], form["scope"], ct),
                OAuthAuthorizationServer.DeviceGrantType when oauth.Settings.AllowDeviceFlow =>
                    await oauth.PollDeviceAsync(client, form["device_code"], ct),
                _ => OAuthTokenResult.Fail("unsupported_grant_type", "Unsupported grant_type."),
            };
            if (!result.Succeeded)
                return TokenError(result);

            // scope is always present, as an empty string when the result has none. refresh_token
            // and id_token are added only when the result contains them.
            var body = new Dictionary<string, object?>
            {
                ["access_token"] = result.AccessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = result.ExpiresIn,
                ["scope"] = result.Scope ?? string.Empty,
            };
            if (result.RefreshToken is not null) body["refresh_token"] = result.RefreshToken;
            if (result.IdToken is not null) body["id_token"] = result.IdToken;
            return Results.Json(body);
        }).DisableAntiforgery();

        app.MapPost("/oauth/revoke", async (HttpContext http, OAuthAuthorizationServer oauth, CancellationToken ct) =>
        {
            if (!oauth.Enabled)
                return Results.NotFound();
            if (!http.Request.HasFormContentType)
                return TokenError(OAuthTokenResult.Fail("invalid_request", "Use application/x-www-form-urlencoded."));
            var form = await http.Request.ReadFormAsync(ct);
            var (client, error) = AuthenticateClient(http, form, oauth);
            if (error is not null)
                return error;
            // Whatever RevokeTokenAsync finds for the given token, the endpoint answers 200, as
            // RFC 7009 requires. Only a failed client authentication changes the response.
            await oauth.RevokeTokenAsync(client!, form["token"], ct);
            return Results.Ok();                             // RFC 7009: always 200
        }).DisableAntiforgery();
    }

    // -------------------------------------------------------------- device flow UI

    private static void MapDevice(IEndpointRouteBuilder app)
    {
        // RFC 8628 device authorization request. It returns a device code for polling and a user
        // code for the verification page.
        app.MapPost("/oauth/device_authorization", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store, CancellationToken ct) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            // Hidden with 404 unless both the server and the device flow are enabled.
            if (!oauth.Enabled || !oauth.Settings.AllowDeviceFlow)
                return Results.NotFound();
            if (!http.Request.HasFormContentType)
                return TokenError(OAuthTokenResult.Fail("invalid_request", "Use application/x-www-form-urlencoded."));
            var form = await http.Request.ReadFormAsync(ct);
            var (client, error) = AuthenticateClient(http, form, oauth);
            if (error is not null)
                return error;
            // The client must list the device grant. Passing client authentication alone is not
            // enough.
            if (!client!.GrantTypes.Contains(OAuthAuthorizationServer.DeviceGrantType))
                return TokenError(OAuthTokenResult.Fail("unauthorized_client", "The client may not use the device flow."));
            var scope = OAuthAuthorizationServer.NormalizeScope(form["scope"]);
            if (scope is null)
                return TokenError(OAuthTokenResult.Fail("invalid_scope", "Unknown scope."));
            var iss = await IssuerAsync(http, oauth, store, ct);
            var start = await oauth.StartDeviceAsync(client, scope,
                http.Request.Headers.UserAgent.ToString(), http.Connection.RemoteIpAddress?.ToString(), ct);
            // verification_uri_complete embeds the escaped user code, so following it pre-fills
            // the GET /oauth/device handler below.
            return Results.Json(new
            {
                device_code = start.DeviceCode,
                user_code = start.UserCode,
                verification_uri = iss + "/oauth/device",
                verification_uri_complete = iss + "/oauth/device?user_code=" + Uri.EscapeDataString(start.UserCode),
                expires_in = start.ExpiresIn,
                interval = start.Interval,
            });
        }).DisableAntiforgery();

        // Verification page. A signed-in user enters or confirms a user code and then sees the
        // consent page for the device's client and scope.
        app.MapGet("/oauth/device", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store,
            WebAuthnAndStepUpService auth, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var lang = PageLanguage(http);
            if (!oauth.Enabled || !oauth.Settings.AllowDeviceFlow)
                return Page(lang, I18n.T(lang, "server.oauth.deviceDisabled"), string.Empty, 404);

            // Uses the same two-step session check as authorize (one reload with ss=1, then the
            // sign-in redirect), but there is no prompt parameter to handle here.
            var (principal, grant) = await CookieSessionAsync(http, auth, store, ct);
            if (principal is null || grant is null)
            {
                if (http.Request.Query["ss"] != "1")
                    return Navigate(lang, http.Request.Path + http.Request.QueryString.Add("ss", "1"));
                return Results.Redirect("/mail/?oauth_return=" + Uri.EscapeDataString(http.Request.Path + QueryWithout(http.Request.Query, "ss")));
            }

            var userCode = (string?)http.Request.Query["user_code"];
            // A missing or unknown user_code shows the entry form. The error note is added only
            // when a code was actually submitted, so the first visit shows a plain form.
            var device = oauth.FindDevice(userCode);
            if (device is null)
            {
                // no code known yet: ask for it
                var note = string.IsNullOrWhiteSpace(userCode) ? string.Empty
                    : $"<p class=\"err\">{H(I18n.T(lang, "server.oauth.codeInvalid"))}</p>";
                // The form submits by GET to this same route with user_code, so sending it runs
                // this handler again.
                return Page(lang, I18n.T(lang, "server.oauth.signInDevice"),
                    $"{note}<p>{H(I18n.T(lang, "server.oauth.enterCode"))}</p>" +
                    $"<form method=\"get\" action=\"/oauth/device\"><input class=\"code\" name=\"user_code\" autocomplete=\"off\" autofocus placeholder=\"ABCD-EFGH\" maxlength=\"12\" />" +
                    $"<button class=\"primary\" type=\"submit\">{H(I18n.T(lang, "server.oauth.continue"))}</button></form>", 200);
            }
            var client = oauth.FindClient(device.ClientId);
            if (client is null)
                return Page(lang, I18n.T(lang, "server.oauth.unknownApp"), string.Empty, 400);

            // The DeviceConsent blob ties the user code to the signed-in principal for ten
            // minutes. The POST accepts it only from that principal.
            var blob = await keyring.ProtectAsync(ConsentPurpose, JsonSerializer.Serialize(new DeviceConsent(
                device.UserCode, principal!.Id,
                DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds())), ct);
            http.Response.Headers.XFrameOptions = "DENY";
            // Passing device makes the consent page show the phishing warning plus the requesting
            // IP and user agent, so the user can see which device will receive access.
            return ConsentPage(lang, client, principal, device.Scope, "/oauth/device", blob, device.UserCode, device);
        });

        app.MapPost("/oauth/device", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store,
            WebAuthnAndStepUpService auth, ServerSecretKeyring keyring, CancellationToken ct) =>
        {
            var lang = PageLanguage(http);
            var form = await http.Request.ReadFormAsync(ct);
            var blob = await keyring.UnprotectAsync(ConsentPurpose, form["request"], ct);
            DeviceConsent? req = null;
            try { req = blob is null ? null : JsonSerializer.Deserialize<DeviceConsent>(blob); }
            catch (JsonException) { }

            var (principal, grant) = await CookieSessionAsync(http, auth, store, ct);
            if (req is null || req.ExpiresUnix < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                principal is null || grant is null || principal.Id != req.PrincipalId)
                return Page(lang, I18n.T(lang, "server.oauth.requestExpired"), Para(I18n.T(lang, "server.oauth.requestNewCode")), 400);

            // Only exactly "allow" approves. Any other value, including a missing field, is passed
            // on as approve = false.
            var approve = string.Equals((string?)form["decision"], "allow", StringComparison.Ordinal);
            // A false result shows the code-expired page, which asks for a new code on the device.
            var ok = await oauth.DecideDeviceAsync(req.UserCode, principal, approve, grant.MfaVerified, ct);
            if (!ok)
                return Page(lang, I18n.T(lang, "server.oauth.codeExpired"), Para(I18n.T(lang, "server.oauth.requestNewCode")), 400);
            return Page(lang, approve ? I18n.T(lang, "server.oauth.deviceSignedIn") : I18n.T(lang, "server.oauth.signInDenied"),
                Para(approve ? I18n.T(lang, "server.oauth.returnToDevice") : I18n.T(lang, "server.oauth.deviceNoAccess")));
        }).DisableAntiforgery();
    }

    // ------------------------------------------------- user consent grants (my mail)

    private static void MapUserApis(IEndpointRouteBuilder app)
    {
        // Lists the caller's own grants. enabled is sent alongside the list, including when the
        // server is switched off.
        app.MapGet("/api/auth/oauth/grants", async (HttpContext http, OAuthAuthorizationServer oauth, IMailStore store,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();
            return Results.Ok(new { enabled = oauth.Enabled, items = oauth.GrantsOf(principal.Id).Select(GrantView) });
        });

        // The caller's principal id is passed along with the grant id. A false result becomes 404
        // and no event is published.
        app.MapDelete("/api/auth/oauth/grants/{id:guid}", async (Guid id, HttpContext http, OAuthAuthorizationServer oauth, IMailStore store,
            WebAuthnAndStepUpService auth, MailEventBus events, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();
            if (!await oauth.RevokeGrantAsync(id, principal.Id, ct))
                return Results.NotFound();
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OAuthGrantRevoked",
                $"{principal.Name} revoked an OAuth grant.", principal.TenantId));
            return Results.Ok(new { ok = true });
        });

        // Self-service password change. Missing passwords are passed on as empty strings.
        // DIRECTORY_UNAVAILABLE maps to 503 and every other failure code to 400.
        app.MapPost("/api/identity/password", async (DirectoryPasswordDto req, HttpContext http,
            DirectoryPasswordService directory, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (principal, session) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null || session is null)
                return Results.Unauthorized();
            var result = await directory.ChangeOwnAsync(principal, req.OldPassword ?? string.Empty,
                req.NewPassword ?? string.Empty, http.Connection.RemoteIpAddress, ct);
            return result.Succeeded
                ? Results.Ok(new { ok = true })
                : Results.Json(new { error = result.Code, message = result.Message },
                    statusCode: result.Code == "DIRECTORY_UNAVAILABLE" ? 503 : 400);
        });
    }

    /// <summary>
    /// One projection for both the user and the admin grant lists, so both UIs see the same field
    /// names.
    /// </summary>
    private static object GrantView(OAuthGrant g) => new
    {
        id = g.Id, principalId = g.PrincipalId, principal = g.PrincipalName, clientId = g.ClientId, client = g.ClientName,
        scope = g.Scope, flow = g.Flow, userAgent = g.UserAgent, remoteIp = g.RemoteIp,
        createdAt = g.CreatedAtUtc, lastUsedAt = g.LastUsedUtc, refreshExpiresAt = g.RefreshExpiresUtc,
    };

    // ------------------------------------------------------------ administration

    private static object SettingsView(HttpContext http, IdentitySourceService identity, OAuthAuthorizationServer oauth, string baseUrl,
        bool serverAdmin)
    {
        var o = identity.OAuth;
        var k = identity.Kerberos;
        var issuer = string.IsNullOrWhiteSpace(o.Issuer) ? baseUrl.TrimEnd('/') : o.Issuer.TrimEnd('/');
        var domain = string.Empty;
        // The machine's DNS domain is for display only. A NetworkInformationException leaves it
        // empty instead of failing the whole settings response.
        try { domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName; }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        return new
        {
            isServerAdmin = serverAdmin,
            supportedProtocols = AuthProtocols.All,
            oauth = new
            {
                enabled = o.Enabled,
                issuer,
                accessTokenMinutes = o.AccessTokenMinutes,
                refreshTokenDays = o.RefreshTokenDays,
                grantMaxDays = o.GrantMaxDays,
                allowDeviceFlow = o.AllowDeviceFlow,
                builtInClients = o.BuiltInClients,
                clients = oauth.Clients.Select(c => new
                {
                    clientId = c.ClientId, name = c.Name, enabled = c.Enabled, isPublic = c.IsPublic,
                    redirectUris = c.RedirectUris, grantTypes = c.GrantTypes, trusted = c.Trusted, builtIn = c.BuiltIn,
                }),
                endpoints = new
                {
                    discovery = issuer + "/.well-known/oauth-authorization-server",
                    authorize = issuer + "/oauth/authorize",
                    token = issuer + "/oauth/token",
                    device = issuer + "/oauth/device_authorization",
                    revoke = issuer + "/oauth/revoke",
                    jwks = issuer + "/oauth/jwks",
                },
            },
            kerberos = new
            {
                enabled = k.Enabled,
                mode = k.Mode,
                realm = k.Realm,
                additionalRealms = k.AdditionalRealms,
                netbiosAliases = k.NetbiosAliases,
                kdcs = k.Kdcs,
                servicePrincipals = k.ServicePrincipals,
                autoWebSignIn = k.AutoWebSignIn,
                hasKeytab = k.KeytabProtected is not null,
                keytabEntries = k.KeytabEntries,
                keytabUploadedUtc = k.KeytabUploadedUtc,
                runningAsWindowsService = OperatingSystem.IsWindows(),
                hostName = Environment.MachineName,
                domain,
                host = new Uri(baseUrl).Host,
            },
        };
    }

    /// <summary>
    /// Every admin route first calls RequireAdminAsync with ServerAdmin and, when that fails,
    /// returns its error result unchanged. Routes relative to the /api/admin/modern-auth group.
    /// </summary>
    private static void MapAdmin(RouteGroupBuilder g)
    {
        g.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IdentitySourceService identity, OAuthAuthorizationServer oauth, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            var baseUrl = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);
            // baseUrl is resolved per request and used as the issuer fallback and the Kerberos
            // host. isServerAdmin reports whether the caller's role is ServerAdmin.
            return Results.Ok(SettingsView(http, identity, oauth, baseUrl, admin.Role == AdminRole.ServerAdmin));
        });

        g.MapPut("/oauth", async (OAuthSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            var s = identity.OAuth;
            var issuer = string.IsNullOrWhiteSpace(req.Issuer) ? null : req.Issuer.Trim().TrimEnd('/');
            if (issuer is not null && (!Uri.TryCreate(issuer, UriKind.Absolute, out var issuerUri)
                || (issuerUri.Scheme != Uri.UriSchemeHttps && !issuerUri.IsLoopback)))
                return Results.BadRequest(new { error = "INVALID_ISSUER", message = "The issuer must be an https URL (e.g. https://mail.firma.de)." });
            s.Enabled = req.Enabled;
            // Keep the current issuer when the payload omits it; turning OAuth on without
            // one pins the confirmed base URL
            s.Issuer = issuer ?? (req.Enabled && string.IsNullOrWhiteSpace(s.Issuer)
                ? (await PublicBaseUrlGuard.ResolveAsync(http, store, ct)).TrimEnd('/')
                : s.Issuer);
            // Values are clamped, not rejected. Access tokens run from 5 minutes to 24 hours, so 0
            // becomes 5 and 2000 becomes 1440; refresh and grant lifetimes run from 1 to 3650
            // days.
            s.AccessTokenMinutes = Math.Clamp(req.AccessTokenMinutes, 5, 24 * 60);
            s.RefreshTokenDays = Math.Clamp(req.RefreshTokenDays, 1, 3650);
            s.GrantMaxDays = Math.Clamp(req.GrantMaxDays, 1, 3650);
            s.AllowDeviceFlow = req.AllowDeviceFlow;
            s.BuiltInClients = req.BuiltInClients;
            // The settings are saved before the event is published, so the event only follows a
            // completed save.
            await identity.SaveOAuthAsync(s, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OAuthSettings",
                $"OAuth authorization server {(s.Enabled ? "on" : "off")} ({admin.Name})."));
            return Results.Ok(new { ok = true });
        });

        // Creates or replaces a client by id, and a blank ClientId creates a new one. The response
        // returns a plaintext secret only when one was generated in this call.
        g.MapPost("/oauth/clients", async (OAuthClientDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            if (string.IsNullOrWhiteSpace(req.Name) || req.Name.Trim().Length > 80)
                return Results.BadRequest(new { error = "INVALID_CLIENT", message = "Name is required (max. 80 characters)." });

            // Grant types that are omitted default to authorization_code plus refresh_token, and
            // duplicates are removed first. An explicit empty list is rejected below.
            var grantTypes = (req.GrantTypes ?? ["authorization_code", "refresh_token"]).Distinct().ToList();
            string[] allowedGrants = [OAuthAuthorizationServer.AuthorizationCodeGrantType, OAuthAuthorizationServer.RefreshTokenGrantType,
                OAuthAuthorizationServer.DeviceGrantType];
            if (grantTypes.Count == 0 || grantTypes.Any(x => !allowedGrants.Contains(x)))
                return Results.BadRequest(new { error = "INVALID_CLIENT", message = "Unknown grant type." });
            // Redirect URIs are trimmed, blank ones dropped and duplicates removed (ordinal,
            // case-sensitive) before validation.
            var redirects = (req.RedirectUris ?? []).Select(r => r.Trim()).Where(r => r.Length > 0).Distinct().ToList();
            foreach (var redirect in redirects)
            {
                if (!Uri.TryCreate(redirect, UriKind.Absolute, out var uri) ||
                    uri.Fragment.Length > 0 ||
                    (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback))
                    return Results.BadRequest(new { error = "INVALID_REDIRECT", message = $"{redirect}: redirect URIs must be https, a loopback http URL or an app scheme without fragment." });
            }
            // Clients limited to the device flow may have no redirect URIs, but any client with
            // the authorization-code grant needs at least one.
            if (grantTypes.Contains(OAuthAuthorizationServer.AuthorizationCodeGrantType) && redirects.Count == 0)
                return Results.BadRequest(new { error = "INVALID_REDIRECT", message = "The authorization code flow needs at least one redirect URI." });

            var s = identity.OAuth;
            // A new id is "nx-" followed by the first 16 hex digits of a fresh Guid, 19 characters
            // in all. A supplied id is trimmed and used as it is.
            var id = string.IsNullOrWhiteSpace(req.ClientId) ? "nx-" + Guid.NewGuid().ToString("N")[..16] : req.ClientId.Trim();
            // Built-in client ids are reserved, so neither a supplied id nor an edit can overwrite
            // them.
            if (OAuthAuthorizationServer.BuiltInClients.Any(b => b.ClientId == id))
                return Results.BadRequest(new { error = "INVALID_CLIENT", message = "Built-in clients cannot be changed." });
            var existing = s.Clients.FirstOrDefault(c => c.ClientId == id);
            string? secret = null;
            // Secret handling: a public client drops any hash. A confidential client gets a new
            // secret when it has none yet or RotateSecret is set; otherwise it keeps the existing
            // hash and secret stays null.
            var hash = existing?.SecretSha256;
            if (!req.Confidential)
                hash = null;
            else if (hash is null || req.RotateSecret)
                (secret, hash) = OAuthAuthorizationServer.NewClientSecret();
            // CreatedAtUtc survives edits through the existing entry. Every other field comes from
            // this request.
            var client = new OAuthClient
            {
                ClientId = id, Name = req.Name.Trim(), Enabled = req.Enabled,
                RedirectUris = redirects, GrantTypes = grantTypes, Trusted = req.Trusted,
                SecretSha256 = hash, CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
            };
            // The old entry is removed and the new one added, so an edited client moves to the end
            // of the list.
            s.Clients.RemoveAll(c => c.ClientId == id);
            s.Clients.Add(client);
            await identity.SaveOAuthAsync(s, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OAuthClient",
                $"OAuth client '{client.Name}' ({id}) saved by {admin.Name}."));
            // clientSecret is non-null only when this call generated one. Only its hash is put
            // into the client record.
            return Results.Ok(new { clientId = id, clientSecret = secret });
        });

        g.MapDelete("/oauth/clients/{clientId}", async (string clientId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            var s = identity.OAuth;
            // Removes every entry with exactly this id (ordinal). If none is found the answer is
            // 404. No event is published for a deletion.
            if (s.Clients.RemoveAll(c => c.ClientId == clientId) == 0)
                return Results.NotFound();
            await identity.SaveOAuthAsync(s, ct);
            return Results.Ok(new { ok = true });
        });

        g.MapGet("/oauth/grants", async (Guid? principalId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OAuthAuthorizationServer oauth, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            // An explicit principalId lists that principal's grants. Otherwise all grants are
            // listed, or for a role other than ServerAdmin, those of the admin's tenant.
            var grants = principalId.HasValue
                ? oauth.GrantsOf(principalId.Value)
                : oauth.Grants(admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId);
            // The tenant filter is applied again afterwards, so it also covers the principalId
            // path for a role other than ServerAdmin.
            if (admin.Role != AdminRole.ServerAdmin)
                grants = [.. grants.Where(x => x.TenantId == admin.TenantId)];
            // At most 1000 grants are returned, in whatever order the source yields them.
            return Results.Ok(new { items = grants.Take(1000).Select(GrantView) });
        });

        g.MapDelete("/oauth/grants/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            OAuthAuthorizationServer oauth, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            // The grant is looked up among all grants. A grant from another tenant gets the same
            // 404 as a missing one, so its existence is not shown.
            var grant = oauth.Grants(null).FirstOrDefault(x => x.Id == id);
            if (grant is null || (admin.Role != AdminRole.ServerAdmin && grant.TenantId != admin.TenantId))
                return Results.NotFound();
            // A null owner id is passed here, whereas the self-service route passes the caller's
            // own id.
            await oauth.RevokeGrantAsync(id, null, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "OAuthGrantRevoked",
                $"{admin.Name} revoked the OAuth grant of {grant.PrincipalName} ({grant.ClientName}).",
                TenantId: grant.TenantId));
            return Results.Ok(new { ok = true });
        });

        g.MapPut("/kerberos", async (KerberosSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            // SPNs are trimmed, blanks dropped and duplicates removed ignoring case, so
            // HTTP/mail.example.org and http/MAIL.example.org count once.
            var spns = (req.ServicePrincipals ?? []).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var spn in spns)
            {
                var slash = spn.IndexOf('/');
                if (slash <= 0 || slash == spn.Length - 1 || spn.Contains('@') ||
                    spn.Count(ch => ch == '/') != 1)
                    return Results.BadRequest(new { error = "INVALID_SPN", message = $"{spn}: expected service/host, e.g. HTTP/mail.firma.de (without @REALM)." });
            }
            // Any mode other than exactly "machine" is stored as "keytab".
            var mode = req.Mode == "machine" ? "machine" : "keytab";
            // The settings are built from the request alone. Realms are uppercased, so corp.local
            // is stored as CORP.LOCAL, and KDC entries are trimmed with duplicates removed.
            var k = new KerberosSettings
            {
                Enabled = req.Enabled, Mode = mode,
                Realm = (req.Realm ?? string.Empty).Trim().ToUpperInvariant(),
                AdditionalRealms = (req.AdditionalRealms ?? []).Select(r => r.Trim().ToUpperInvariant()).Where(r => r.Length > 0).Distinct().ToList(),
                Kdcs = (req.Kdcs ?? []).Select(k => k.Trim()).Where(k => k.Length > 0).Distinct().ToList(),
                ServicePrincipals = spns,
                AutoWebSignIn = req.AutoWebSignIn,
            };
            // A realm is required only when Kerberos is enabled, so disabled settings may be saved
            // without one.
            if (k.Enabled && k.Realm.Length == 0)
                return Results.BadRequest(new { error = "INVALID_REALM", message = "A realm is required (e.g. FIRMA.LOCAL)." });
            // Aliases are uppercased and deduplicated before parsing. "CORP" binds to the primary
            // realm, while "corp.local=corp" gives realm CORP.LOCAL and NetBIOS name CORP.
            foreach (var raw in (req.NetbiosAliases ?? []).Select(a => a.Trim().ToUpperInvariant()).Where(a => a.Length > 0).Distinct())
            {
                var eq = raw.IndexOf('=');
                var realm = eq > 0 ? raw[..eq].Trim() : k.Realm;
                var netbios = (eq > 0 ? raw[(eq + 1)..] : raw).Trim();
                // eq == 0 rejects entries with a leading '=', such as "=CORP". The NetBIOS name
                // must be valid and its realm one that RealmAllowed accepts for these settings.
                if (eq == 0 || !KerberosService.IsValidNetbiosName(netbios) || !KerberosService.RealmAllowed(k, realm))
                    return Results.BadRequest(new { error = "INVALID_NETBIOS_ALIAS",
                        message = $"{raw}: expected NETBIOS (primary realm) or REALM=NETBIOS for a configured realm, NetBIOS name 1-15 characters without dots." });
                // Aliases are stored as REALM=NAME when a realm was given, otherwise as the bare
                // NetBIOS name.
                k.NetbiosAliases.Add(eq > 0 ? $"{realm}={netbios}" : netbios);
            }
            // the keytab is maintained by the upload endpoints; a settings PUT passes none
            await identity.SaveKerberosAsync(k, null, ct);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "KerberosSettings",
                $"Kerberos {(k.Enabled ? "on" : "off")} ({k.Mode}, {k.Realm}) by {admin.Name}."));
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/kerberos/keytab", async (KeytabUploadDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, MailEventBus events, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            byte[] bytes;
            IReadOnlyList<KeytabEntryInfo> entries;
            try
            {
                bytes = Convert.FromBase64String(req.KeytabBase64 ?? string.Empty);
                // Accepts from 1 byte to 1 MiB (1,048,576 bytes). Empty or oversized input is
                // turned into a FormatException, so it takes the same error path as bad base64.
                if (bytes.Length == 0 || bytes.Length > 1024 * 1024) throw new FormatException("size");
                entries = KerberosService.InspectKeytab(bytes);
                // A keytab that parses but holds no entries is also rejected.
                if (entries.Count == 0) throw new FormatException("empty");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return Results.BadRequest(new { error = "INVALID_KEYTAB",
                    message = "The file is not a valid keytab (MIT format, as written by ktpass, ktutil or kadmin)." });
            }
            var k = identity.Kerberos;
            // The parsed entries are recorded with the settings, so the admin view can list them
            // without reading the keytab again.
            k.KeytabEntries = [.. entries];
            k.KeytabUploadedUtc = DateTimeOffset.UtcNow;
            await identity.SaveKerberosAsync(k, bytes, ct);
            // Zeroes the keytab bytes in this array once they have been handed to
            // SaveKerberosAsync.
            Array.Clear(bytes);
            events.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "KerberosKeytab",
                $"Kerberos keytab with {entries.Count} key(s) uploaded by {admin.Name}."));
            // The parsed entries are returned, so the caller sees which keys were read.
            return Results.Ok(new { ok = true, entries });
        });

        g.MapDelete("/kerberos/keytab", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IdentitySourceService identity, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            // Passes an empty array here, unlike the null that the settings PUT passes.
            await identity.SaveKerberosAsync(identity.Kerberos, [], ct);
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/kerberos/check", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            KerberosService kerberos, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            // Runs the Kerberos checks and returns their results as they are, without changing any
            // settings.
            var items = await kerberos.CheckAsync(ct);
            return Results.Ok(new { results = items });
        });

        // admin password reset and the grants overview of one account
        g.MapPost("/principals/{id:guid}/directory-password", async (Guid id, DirectoryPasswordResetDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, DirectoryPasswordService directory, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            var target = await store.GetPrincipalByIdAsync(id, ct);
            // A principal outside the admin's reach gets the same 404 as a missing one.
            if (target is null || !AdminRoles.CanActOnTenant(admin, target.TenantId))
                return Results.NotFound();
            // Within reach but not manageable gives 403, so the UI can tell this case from a
            // missing account.
            if (!AdminRoles.CanManagePrincipal(admin, target))
                return Results.Json(new { error = "FORBIDDEN", message = "Only a server admin can reset this account." }, statusCode: 403);
            // MustChangeAtNextLogon and the new password go to the directory service, with a
            // missing password sent as an empty string.
            var result = await directory.AdminResetAsync(admin, target, req.NewPassword ?? string.Empty, req.MustChangeAtNextLogon, ct);
            return result.Succeeded
                ? Results.Ok(new { ok = true })
                : Results.Json(new { error = result.Code, message = result.Message },
                    statusCode: result.Code == "DIRECTORY_UNAVAILABLE" ? 503 : 400);
        });

        g.MapGet("/principals/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            DirectoryPasswordService directory, OAuthAuthorizationServer oauth, CancellationToken ct) =>
        {
            var (admin, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || admin is null)
                return err!;
            var target = await store.GetPrincipalByIdAsync(id, ct);
            // Admins whose role is not ServerAdmin see only principals of their own tenant. Others
            // get 404.
            if (target is null || (admin.Role != AdminRole.ServerAdmin && target.TenantId != admin.TenantId))
                return Results.NotFound();
            return Results.Ok(new
            {
                passwordResetAvailable = directory.CanAdminReset(target),
                grants = oauth.GrantsOf(target.Id).Select(GrantView),
            });
        });
    }

    // ---------------------------------------------- Kerberos/SPNEGO server login

    private static void MapKerberosLogin(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/auth/kerberos", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            Evribex.Protocols.Auth.ProtocolAuthenticator protoAuth, CancellationToken ct) =>
        {
            // SPNEGO sign-in: without a Negotiate header the client is challenged, a
            // valid ticket yields a session cookie.
            http.Response.Headers.CacheControl = "no-store";
            // Enabled only when a Kerberos component exists and reports HTTP as enabled. A null
            // component counts as disabled.
            if (protoAuth.Kerberos?.IsEnabledFor("HTTP") != true)
                return Results.Json(new { error = "KERBEROS_DISABLED" }, statusCode: 404);
            var header = http.Request.Headers.Authorization.FirstOrDefault();
            if (header is null || !header.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
            {
                // Without a Negotiate header the client gets a 401 with a bare Negotiate
                // challenge, which tells it to retry with a SPNEGO token.
                http.Response.Headers.WWWAuthenticate = "Negotiate";
                return Results.Json(new { error = "KERBEROS_REQUIRED" }, statusCode: 401);
            }
            // The whole header is handed over together with the "web" context. A null principal
            // comes back with a detail message that is shown to the caller in the 403.
            var (principal, detail) = await ModernHttpAuth.AcceptNegotiateAsync(
                http, header, "web", ct);
            if (principal is null)
                return Results.Json(new { error = "KERBEROS_FAILED", message = detail }, statusCode: 403);
            // A copy with the current logon time is made from the returned principal and stored.
            var updated = principal with { LastLogonAtUtc = DateTimeOffset.UtcNow };
            await store.UpsertPrincipalAsync(updated, ct);
            // Runs after the upsert and ensures the default mailboxes for this principal's id.
            await store.EnsureDefaultMailboxesAsync(updated.Id, ct);
            // The session token goes into the session cookie that CookieSessionAsync reads on the
            // OAuth pages.
            var token = auth.IssueSession(updated, false);
            HttpAuthHelper.SetSessionCookie(http, token);
            return Results.Ok(new { ok = true, user = updated.Name });
        });
    }

    // ------------------------------------------------------------ helpers

    private static async Task<(Principal? Principal, WebAuthnAndStepUpService.SessionGrant? Session)> CookieSessionAsync(
        HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct)
    {
        // Reads the evribex_session cookie. A missing, blank or rejected token gives (null, null).
        var token = http.Request.Cookies["evribex_session"];
        if (string.IsNullOrWhiteSpace(token) || !auth.TryValidateSession(token, out var grant) || grant is null)
            return (null, null);
        var principal = await store.GetPrincipalByIdAsync(grant.PrincipalId, ct);
        // Inactive, soft-deleted and shared-mailbox principals are treated as not signed in, so
        // they can neither authorize clients nor approve devices.
        if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null ||
            principal.Type == PrincipalType.SharedMailbox)
            return (null, null);
        // SessionActivityService is optional. When it is registered and Touch returns false, the
        // session counts as missing.
        var sessions = http.RequestServices.GetService<Evribex.Server.Services.SessionActivityService>();
        if (sessions is not null && !sessions.Touch(token, grant, http))
            return (null, null);
        return (principal, grant);
    }

    private static string AppendQuery(string uri, params (string Key, string? Value)[] values)
    {
        var sb = new System.Text.StringBuilder(uri);
        var sep = uri.Contains('?') ? '&' : '?';
        foreach (var (key, value) in values)
        {
            if (value is null) continue;
            sb.Append(sep).Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
            sep = '&';
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds the query without one key, re-escaping names and values, and returns an empty
    /// string when nothing remains. For example, ?client_id=a&amp;ss=1 without ss gives
    /// ?client_id=a, and ?ss=1 gives "".
    /// </summary>
    private static string QueryWithout(IQueryCollection q, string key) =>
        "?" + string.Join("&", q.Where(kv => kv.Key != key)
            .SelectMany(kv => kv.Value.Select(v => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(v ?? string.Empty)))) is var x && x.Length > 1
            ? x : string.Empty;

    /// <summary>
    /// Display order of known scopes on the consent page. Scopes not listed here sort after them.
    /// </summary>
    private static readonly string[] ScopeOrder = ["mail", "offline_access", "openid", "email", "profile"];

    /// <summary>
    /// The language comes from UserLanguageService when it is registered and returns a value.
    /// Otherwise the lang query parameter is resolved, falling back to Accept-Language.
    /// </summary>
    private static string PageLanguage(HttpContext http) =>
        http.RequestServices.GetService<Localization.UserLanguageService>()?.ForAnonymous(http) ??
        Localization.UiLanguages.Resolve((string?)http.Request.Query["lang"], Localization.UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage));

    /// <summary>
    /// Every value put into the HTML pages in this class goes through this encoder.
    /// </summary>
    private static string H(string? s) => System.Net.WebUtility.HtmlEncode(s);
    private static string Para(string text) => "<p>" + H(text) + "</p>";
    /// <summary>
    /// Meta-refresh page with an encoded link as fallback. It sends the browser to target without
    /// an HTTP redirect.
    /// </summary>
    private static IResult Navigate(string lang, string target)
    {
        var safe = H(target);
        return Results.Content($"<!doctype html><html {Localization.UiLanguages.HtmlAttributes(lang)}><head><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"light dark\"><meta http-equiv=\"refresh\" content=\"0;url={safe}\"><title>evribex</title></head><body><a href=\"{safe}\">{H(I18n.T(lang, "server.oauth.continue"))}</a></body></html>",
            "text/html; charset=utf-8");
    }

    /// <summary>
    /// Maps a scope to its consent line. openid, email and profile share one text; any other scope
    /// is shown in upper case.
    /// </summary>
    private static string ScopeText(string lang, string scope) => scope switch
    {
        "mail" => I18n.T(lang, "server.oauth.scopeMail"),
        "offline_access" => I18n.T(lang, "server.oauth.scopeOffline"),
        "openid" or "email" or "profile" => I18n.T(lang, "server.oauth.scopeProfile"),
        _ => I18n.T(lang, "server.oauth.scopeOther", new { scope = scope.ToUpperInvariant() }),
    };

    /// <summary>
    /// Renders the consent form used for both flows. userCode adds the device-code line, and device
    /// adds the phishing warning and requester details.
    /// </summary>
    private static IResult ConsentPage(string lang, OAuthClient client, Principal p, string scope, string action, string blob, string? userCode,
        OAuthDeviceAuthorization? device = null)
    {
        // Scopes are ordered by ScopeOrder, with unknown ones ranked 99, and then deduplicated by
        // text. "openid mail email" sorts to mail, openid, email and shows two lines: mail and
        // profile.
        var scopeLines = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).OrderBy(s => Array.IndexOf(ScopeOrder, s) is var i && i >= 0 ? i : 99)
            .Select(s => ScopeText(lang, s)).Distinct().ToList();
        var body = new System.Text.StringBuilder();
        body.Append("<p class=\"lead\"><strong>").Append(H(client.Name)).Append("</strong> ")
            .Append(H(I18n.T(lang, "server.oauth.wantsAccess"))).Append("</p>");
        if (userCode is not null)
            body.Append("<p class=\"muted\">").Append(H(I18n.T(lang, "server.oauth.deviceCode"))).Append(": <code>").Append(H(userCode)).Append("</code></p>");
        if (device is not null)
        {
            body.Append("<p class=\"err\">").Append(H(I18n.T(lang, "server.oauth.devicePhishingWarning"))).Append("</p>");
            body.Append("<p class=\"muted\">").Append(H(I18n.T(lang, "server.oauth.requestingDevice"))).Append(": <code>")
                .Append(H(string.IsNullOrWhiteSpace(device.RemoteIp) ? "-" : device.RemoteIp)).Append("</code>");
            if (!string.IsNullOrWhiteSpace(device.UserAgent))
                body.Append(" · ").Append(H(device.UserAgent));
            body.Append("</p>");
        }
        body.Append("<div class=\"account\"><svg class=\"ico\" aria-hidden=\"true\"><use href=\"/shared/icons.svg#user\"></use></svg><span>").Append(H(p.Name)).Append("</span></div>");
        body.Append("<ul class=\"scopes\">");
        foreach (var line in scopeLines)
            body.Append("<li><svg class=\"ico\" aria-hidden=\"true\"><use href=\"/shared/icons.svg#check\"></use></svg><span>").Append(H(line)).Append("</span></li>");
        body.Append("</ul>");
        // The client id is shown only for clients that are not built in.
        if (!client.BuiltIn)
            body.Append("<p class=\"muted\">").Append(H(I18n.T(lang, "server.oauth.clientId"))).Append(": <code>").Append(H(client.ClientId)).Append("</code></p>");
        body.Append("<p class=\"muted\">").Append(H(I18n.T(lang, "server.oauth.revokeHint"))).Append("</p>");
        // Both buttons submit the same hidden blob, and only the decision value differs. Both
        // values are HTML-encoded.
        body.Append("<form method=\"post\" action=\"").Append(H(action)).Append("\">")
            .Append("<input type=\"hidden\" name=\"request\" value=\"").Append(H(blob)).Append("\" />")
            .Append("<div class=\"actions\"><button class=\"secondary\" name=\"decision\" value=\"deny\" type=\"submit\">").Append(H(I18n.T(lang, "server.oauth.deny"))).Append("</button>")
            .Append("<button class=\"primary\" name=\"decision\" value=\"allow\" type=\"submit\">").Append(H(I18n.T(lang, "server.oauth.allow"))).Append("</button></div></form>");
        return Page(lang, I18n.T(lang, "server.oauth.allowAccessTitle"), body.ToString(), 200);
    }

    /// <summary>
    /// Wraps a title and a body that is already HTML in the shared page layout and sends it as
    /// UTF-8 HTML with the given status.
    /// </summary>
    private static IResult Page(string lang, string title, string body, int status = StatusCodes.Status200OK)
    {
        // Light palette by default; the dark palette applies when the system prefers dark and
        // data-theme is not "light", or when data-theme="dark" or html.dark is set.
        const string Css = """
            :root{--bg:#f1f5f9;--card:#fff;--text:#0f172a;--muted:#64748b;--border:#e2e8f0;--brand:#2563eb;--brand-text:#fff;--err:#e11d48;color-scheme:light}
            @media (prefers-color-scheme:dark){:root:not([data-theme="light"]){--bg:#181818;--card:#1f1f1f;--text:#e5e5e5;--muted:#9a9a9a;--border:#333;--brand:#3b82f6;--err:#fb7185;color-scheme:dark} } :root[data-theme="dark"],html.dark{--bg:#181818;--card:#1f1f1f;--text:#e5e5e5;--muted:#9a9a9a;--border:#333;--brand:#3b82f6;--err:#fb7185;color-scheme:dark}
            *{box-sizing:border-box}body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:var(--bg);color:var(--text);font:14px/1.5 system-ui,-apple-system,"Segoe UI",sans-serif;padding:16px}
            .card{width:100%;max-width:440px;background:var(--card);border:1px solid var(--border);border-radius:14px;padding:28px;box-shadow:0 10px 30px rgba(15,23,42,.08)}
            .brand{display:flex;align-items:center;gap:8px;font-weight:600;font-size:13px;color:var(--muted);margin-bottom:16px}.brand img{width:22px;height:22px}
            h1{font-size:18px;margin:0 0 12px}.lead{font-size:15px}.muted{color:var(--muted);font-size:12px}.err{color:var(--err)}
            .account{display:flex;align-items:center;gap:8px;border:1px solid var(--border);border-radius:10px;padding:8px 12px;margin:12px 0;font-weight:500}
            .scopes{list-style:none;padding:0;margin:12px 0}.scopes li{display:flex;gap:8px;align-items:flex-start;padding:6px 0}.scopes .ico{color:var(--brand);flex:none;margin-top:3px}
            .ico{width:16px;height:16px}code{font-family:ui-monospace,Consolas,monospace;font-size:12px}
            .actions{display:flex;gap:8px;justify-content:flex-end;margin-top:20px}
            button{font:inherit;font-weight:600;border-radius:8px;padding:9px 16px;cursor:pointer;border:1px solid var(--border)}
            .primary{background:var(--brand);color:var(--brand-text);border-color:var(--brand)}.secondary{background:transparent;color:var(--text)}
            input.code{width:100%;font:600 20px ui-monospace,Consolas,monospace;letter-spacing:.15em;text-transform:uppercase;text-align:center;padding:10px;border-radius:8px;border:1px solid var(--border);background:transparent;color:var(--text);margin:8px 0 12px}
            form .primary{width:100%}.actions .primary{width:auto}
            """;
        // The no-referrer meta tag keeps this page's URL, including the authorize query, out of
        // Referer headers on the stylesheet, script and image requests it makes.
        return Results.Content($"""
            <!doctype html>
            <html {Localization.UiLanguages.HtmlAttributes(lang)}><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="referrer" content="no-referrer"><title>{H(title)} · evribex</title>
            <link rel="stylesheet" href="/shared/icons.css"><script src="/shared/public-theme.js?v=3"></script>
            <style>
            {Css}
            </style></head>
            <body><main class="card"><div class="brand"><img src="/evribex-mark.svg" alt="">evribex</div><h1>{H(title)}</h1>{body}</main></body></html>
            """, "text/html; charset=utf-8", System.Text.Encoding.UTF8, status);
    }

    /// <summary>Where authorize errors are sent back to.</summary>
    private struct AuthorizeState(string redirectUri, string? state, string iss)
    {
        /// <summary>
        /// Redirect URI already checked by IsRedirectAllowed, which ErrorRedirect uses as the base
        /// for the error query.
        /// </summary>
        public string redirectUri = redirectUri;
        /// <summary>
        /// The client's state, sent back unchanged. When it is null, AppendQuery leaves it out.
        /// </summary>
        public string? state = state;
        /// <summary>
        /// Issuer added as iss to every redirect. It is set right after the struct is created,
        /// before any ErrorRedirect.
        /// </summary>
        public string iss = iss;
    }

    /// <summary>Decoded authorize request as it is forwarded to the consent page and its decision.</summary>
    private sealed record ConsentRequest(string ClientId, string RedirectUri, string Scope, string State, string Challenge, string? Nonce, Guid PrincipalId, long ExpiresUnix);
    /// <summary>
    /// Device consent blob. It ties one user code to the approving principal until ExpiresUnix
    /// (Unix seconds).
    /// </summary>
    private sealed record DeviceConsent(string UserCode, Guid PrincipalId, long ExpiresUnix);
}
