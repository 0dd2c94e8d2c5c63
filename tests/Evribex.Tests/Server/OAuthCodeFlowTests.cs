/*
 * Drives the running server's OAuth provider end to end over HTTP. An admin client turns OAuth on
 * and registers a client. A second client, with no automatic redirects and no cookie store, plays
 * the browser. Each answer (a consent form field, a redirect Location, a JSON property) is pulled
 * out to feed the next request. The three tests share one server through the class fixture, so
 * each registers its own client id. The first goes through authorize, consent, token and userinfo
 * and then signs in to IMAP with the token; the second checks a silent authorize without a
 * session; the third points an OIDC identity source back at the same server.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MailKit.Net.Imap;
using MailKit.Security;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// OAuth sign-in of a mailbox user on the running program: the authorization-code flow with PKCE
/// (consent page, code, token, userinfo), then IMAP AUTHENTICATE XOAUTH2 with the access token.
/// </summary>
public sealed class OAuthCodeFlowTests : IClassFixture<CliServerFixture>
{
    /// <summary>
    /// Registered as the allowed redirect URI; the tests only read it back from Location headers
    /// and never send a request to it.
    /// </summary>
    private const string Redirect = "http://127.0.0.1:9/cb";
    private readonly CliServerFixture _server;

    public OAuthCodeFlowTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task AuthorizationCodeWithPkce_GivesCodeTokenAndUserinfo_AndTheTokenSignsInToImap()
    {
        // The returned admin client has OAuth enabled with this server's base URL as issuer; it is
        // disposed at the end of the test.
        using var admin = await AdminWithOAuthAsync();
        // A public (confidential = false), untrusted client limited to the authorization_code
        // grant; the authorize step below answers it with a consent page that the test has to
        // submit.
        using (var app = await admin.PostAsJsonAsync("/api/admin/modern-auth/oauth/clients", new
        {
            clientId = "test-app", name = "Test app", redirectUris = new[] { Redirect },
            grantTypes = new[] { "authorization_code" }, trusted = false, confidential = false,
        }))
            Assert.True(app.IsSuccessStatusCode, await app.Content.ReadAsStringAsync());
        var user = "alice@" + CliServerFixture.Domain;
        const string password = "Alice-OAuth-Passw0rd-1";
        // RunCliAsync yields the exit code first and the third element serves as the failure
        // message; exit code 0 means the account now exists with this password.
        var (created, _, err) = await _server.RunCliAsync("create", "Account", "email=" + user, "password=" + password);
        Assert.True(created == 0, err);

        // Redirects are not followed, so 302 answers and their Location can be inspected. With no
        // cookie container, the only cookie sent is the session header added by hand.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(_server.BaseUrl) };
        using (var login = await browser.PostAsJsonAsync("/api/auth/login", new { email = user, password }))
        {
            // The login JSON carries the session token, which this client then sends as the
            // evribex_session cookie on every later request.
            var session = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString();
            browser.DefaultRequestHeaders.Add("Cookie", "evribex_session=" + session);
        }
        // Base64url without padding: 32 random bytes give 44 Base64 characters ending in one '=',
        // so the verifier is 43 characters drawn from letters, digits, '-' and '_'.
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The S256 challenge is the SHA-256 of the verifier's ASCII bytes, encoded the same way
        // (again 43 characters); the token step must send the verifier that hashes to it.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var consent = await browser.GetStringAsync("/oauth/authorize?response_type=code&client_id=test-app&redirect_uri=" +
            Uri.EscapeDataString(Redirect) + "&scope=openid%20mail&state=s1&code_challenge=" + challenge + "&code_challenge_method=S256");
        // The consent page carries the pending request in a hidden form field whose value is
        // HTML-encoded, so it is decoded before being posted back; an empty match means no consent
        // form was shown.
        var request = WebUtility.HtmlDecode(Regex.Match(consent, "name=\"request\" value=\"([^\"]+)\"").Groups[1].Value);
        Assert.NotEmpty(request);

        using var decision = await browser.PostAsync("/oauth/authorize/decision",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["request"] = request, ["decision"] = "allow" }));
        Assert.Equal(HttpStatusCode.Redirect, decision.StatusCode);
        // Takes the code parameter from the redirect's query; it is still percent-encoded here and
        // is unescaped when sent to the token endpoint.
        var code = Regex.Match(decision.Headers.Location!.ToString(), "[?&]code=([^&]+)").Groups[1].Value;
        // Redeems the code as a public client with no secret; redirect_uri must equal the one used
        // at authorize, and code_verifier must hash to the earlier challenge.
        using var token = await browser.PostAsync("/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["client_id"] = "test-app", ["code"] = Uri.UnescapeDataString(code),
            ["redirect_uri"] = Redirect, ["code_verifier"] = verifier,
        }));
        Assert.True(token.IsSuccessStatusCode, await token.Content.ReadAsStringAsync());
        var accessToken = (await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;

        using var userinfo = new HttpRequestMessage(HttpMethod.Get, "/oauth/userinfo");
        userinfo.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var info = await browser.SendAsync(userinfo);
        Assert.Equal(user, (await info.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("preferred_username").GetString());

        using var imap = new ImapClient { ServerCertificateValidationCallback = (_, _, _, _) => true, CheckCertificateRevocation = false };
        // The IMAP listener's port is read from the server log, where it appears as 'IMAP:'
        // followed by digits.
        await imap.ConnectAsync("127.0.0.1", int.Parse(Regex.Match(_server.ServerLog, @"IMAP:(\d+)").Groups[1].Value), SecureSocketOptions.StartTls);
        // XOAUTH2 sends the mailbox address together with the bearer token, so the same access
        // token signs in outside HTTP.
        await imap.AuthenticateAsync(new SaslMechanismOAuth2(user, accessToken));
        Assert.True(imap.IsAuthenticated);
    }

    /// <summary>A silent authorize (prompt=none) without a session answers the client with login_required.</summary>
    [Fact]
    public async Task Authorize_PromptNone_WithoutASession_RedirectsLoginRequired()
    {
        using var admin = await AdminWithOAuthAsync();
        using (var app = await admin.PostAsJsonAsync("/api/admin/modern-auth/oauth/clients", new
        {
            clientId = "silent-app", name = "Silent app", redirectUris = new[] { Redirect },
            grantTypes = new[] { "authorization_code" }, trusted = false, confidential = false,
        }))
            Assert.True(app.IsSuccessStatusCode, await app.Content.ReadAsStringAsync());
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(_server.BaseUrl) };
        // Only a challenge is needed because no code is ever redeemed, so random bytes are hashed
        // directly and no verifier is kept.
        var challenge = Convert.ToBase64String(SHA256.HashData(RandomNumberGenerator.GetBytes(32))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Even with prompt=none and no session cookie, the authorize page loads with a success
        // status; it holds a url= target that the test follows by hand.
        var reload = await browser.GetStringAsync("/oauth/authorize?response_type=code&client_id=silent-app&redirect_uri=" +
            Uri.EscapeDataString(Redirect) + "&scope=mail&state=s2&prompt=none&code_challenge=" + challenge + "&code_challenge_method=S256");
        // Captures the url= value up to the closing quote, HTML-decodes entities in its query,
        // then requests it without following the redirect.
        using var answer = await browser.GetAsync(WebUtility.HtmlDecode(Regex.Match(reload, "url=([^\"]+)\"").Groups[1].Value));
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        // The error reaches the client's redirect URI as the first query parameter.
        Assert.StartsWith(Redirect + "?error=login_required", answer.Headers.Location?.ToString());
    }

    /// <summary>An OIDC identity source saved without allowedTenantIds (the program itself as the provider) signs a user in.</summary>
    [Fact]
    public async Task OidcSource_WithoutAllowedTenantIds_IsSaved_AndSignsInThroughTheProvider()
    {
        using var admin = await AdminWithOAuthAsync();
        var callback = _server.BaseUrl + "/api/auth/sso/callback";
        // A trusted client whose only redirect URI is this server's own SSO callback, so the
        // program acts as both relying party and provider.
        using (var app = await admin.PostAsJsonAsync("/api/admin/modern-auth/oauth/clients", new
        {
            clientId = "sso-app", name = "SSO", redirectUris = new[] { callback }, grantTypes = new[] { "authorization_code" }, trusted = true, confidential = false,
        }))
            Assert.True(app.IsSuccessStatusCode, await app.Content.ReadAsStringAsync());
        using var saved = await admin.PostAsJsonAsync("/api/admin/identity/sources", new
        {
            name = "Own provider", kind = "oidc", enabled = true,
            oidc = new { provider = "generic", authority = _server.BaseUrl, clientId = "sso-app", allowInsecureMetadata = true, redirectBaseUrl = _server.BaseUrl },
        });
        Assert.True(saved.StatusCode == HttpStatusCode.OK, await saved.Content.ReadAsStringAsync());
        // The saved source's id names it in the start URL below.
        var sourceId = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        var user = "sso@" + CliServerFixture.Domain;
        const string password = "Sso-User-Passw0rd-1";
        var (created, _, err) = await _server.RunCliAsync("create", "Account", "email=" + user, "password=" + password);
        Assert.True(created == 0, err);

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(_server.BaseUrl) };
        using var login = await browser.PostAsJsonAsync("/api/auth/login", new { email = user, password });
        var session = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString();
        // The start answer redirects to the provider's authorize URL and sets the
        // evribex_sso_state cookie read later.
        using var start = await browser.GetAsync($"/api/auth/sso/{sourceId}/start");
        using var authorize = new HttpRequestMessage(HttpMethod.Get, start.Headers.Location);
        authorize.Headers.Add("Cookie", "evribex_session=" + session);
        // The request carries the provider-side session, and the assertion expects an immediate
        // redirect to the callback with a code, with no consent page in between.
        using var code = await browser.SendAsync(authorize);
        Assert.StartsWith(callback + "?code=", code.Headers.Location?.ToString());
        using var back = new HttpRequestMessage(HttpMethod.Get, code.Headers.Location);
        // The callback gets only the state cookie from the start answer and no session, so any
        // sign-in must come from the code exchange.
        back.Headers.Add("Cookie", Cookie(start, "evribex_sso_state"));
        using var signedIn = await browser.SendAsync(back);
        Assert.DoesNotContain("sso_error", await signedIn.Content.ReadAsStringAsync());
        using var me = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        // Uses the session cookie set by the callback, showing that the SSO sign-in itself opened
        // a session for the same user.
        me.Headers.Add("Cookie", Cookie(signedIn, "evribex_session"));
        using var who = await browser.SendAsync(me);
        Assert.Contains(user, await who.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the 'name=value' part of the first matching Set-Cookie; for 'evribex_session=abc;
    /// Path=/; HttpOnly' that is 'evribex_session=abc'. Throws if the response has no Set-Cookie
    /// header, or none that starts with name=.
    /// </summary>
    private static string Cookie(HttpResponseMessage response, string name) =>
        response.Headers.GetValues("Set-Cookie").First(c => c.StartsWith(name + "=")).Split(';')[0];

    /// <summary>
    /// Builds a Basic-auth admin client and switches OAuth on with this server as issuer, with the
    /// device flow and built-in clients off. It asserts success and hands the client to the caller,
    /// who owns and disposes it. Every test calls it again.
    /// </summary>
    private async Task<HttpClient> AdminWithOAuthAsync()
    {
        var admin = new HttpClient { BaseAddress = new Uri(_server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        using var on = await admin.PutAsJsonAsync("/api/admin/modern-auth/oauth", new
        {
            enabled = true, issuer = _server.BaseUrl, accessTokenMinutes = 60, refreshTokenDays = 30, grantMaxDays = 90,
            allowDeviceFlow = false, builtInClients = false,
        });
        Assert.True(on.IsSuccessStatusCode, await on.Content.ReadAsStringAsync());
        return admin;
    }
}
