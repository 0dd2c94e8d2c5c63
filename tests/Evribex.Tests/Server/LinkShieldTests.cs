/*
 * Each test drives the running server from outside. Mailbox creation, login and session calls go
 * through the WebJobTests helpers on the same fixture. A message arrives over MX through
 * MailJobTests, and its links are read back from the message view's effective HTML. The server's
 * audit log file is read from the fixture's data directory. The signature tests build their own
 * ServerSecretKeyring on that data directory to sign links and gatekeeper tokens the way the
 * server does, then check that the server refuses the ones that do not match. The last test calls
 * the HTML sanitizer in-process.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json;
using Evribex.Server.Endpoints;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Options;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The message view points the links of a mail from an unknown sender at GET /api/link-shield/analyze, signed by
/// the server's link signer; the analysis judges such a link (the verdict goes to the security audit log through
/// WebAuthnAndStepUpService.LinkShieldHeuristicsAsync) and refuses an unsigned one.</summary>
public sealed class LinkShieldTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public LinkShieldTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task MessageView_FromAnUnknownSender_PointsItsLinksAtTheAnalysis_WhichJudgesThem_ATrustedSenderKeepsThem()
    {
        // WebJobTests is built on this fixture only to reuse its helpers; its own facts are not
        // run from here.
        var web = new WebJobTests(_server);
        const string password = "Shield-User-Passw0rd!9";
        var user = (await web.CreateMailboxesAsync("shield", ("erin", password)))[0];
        var session = await web.LoginAsync(user, password);
        // The first link's host is the one the analysis must rate as high risk. The second link
        // uses single quotes, so Links must accept both quote styles.
        await new MailJobTests(_server).SendToMxAsync(user, "Two links",
            "<p><a href=\"http://paypal-login.xyz/verify\">Pay</a> <a href='https://www.example.org/account'>Account</a></p>");
        var inbox = await web.FolderAsync(session, "Inbox");
        JsonElement list = default;
        // Delivery is asynchronous, so the listing is polled until exactly one message shows. The
        // lambda assigns list so that the last listing fetched stays available afterwards.
        await MailJobTests.WaitForAsync(async () =>
            (list = await web.SendAsync(HttpMethod.Get, $"/api/mail/folders/{inbox}/messages", session)).GetArrayLength() == 1);
        var path = $"/api/mail/messages/{list[0].GetProperty("id").GetString()}";

        var view = await web.SendAsync(HttpMethod.Get, path, session);
        Assert.True(view.GetProperty("linkShieldBouncerApplied").GetBoolean());
        var links = Links(view);
        Assert.Equal(2, links.Count);
        Assert.All(links, l => Assert.StartsWith("/api/link-shield/analyze?u=", l));
        using var http = new HttpClient();
        // A plain client with no session cookie: the signed link alone must be enough to get the
        // verdict.
        using var answer = await http.GetAsync(_server.BaseUrl + links[0]);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var verdict = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        Assert.False(verdict.GetProperty("safe").GetBoolean());
        Assert.Equal("High", verdict.GetProperty("phishing").GetProperty("risk").GetString());
        var audit = await File.ReadAllLinesAsync(Path.Combine(_server.DataDirectory, "logs", "security-audit.jsonl"));
        Assert.Contains(audit, l => l.Contains("\"LinkShield.Analyzed\"") && l.Contains("http://paypal-login.xyz/verify risk=High"));

        // Trusting the sender for images is also expected to switch the link bouncer off for that
        // sender, so the same view then shows the original targets in their original order.
        await web.SendAsync(HttpMethod.Post, "/api/mail/settings/trusted-image-senders", session, new { entry = "carol@sender.example" });
        var trusted = await web.SendAsync(HttpMethod.Get, path, session);
        Assert.False(trusted.GetProperty("linkShieldBouncerApplied").GetBoolean());
        Assert.Equal(new[] { "http://paypal-login.xyz/verify", "https://www.example.org/account" }, Links(trusted));
    }

    /// <summary>
    /// Captures each href value up to the next quote of either kind. It HTML-decodes the value
    /// because the rewritten query separators appear as "&amp;amp;" in the markup, for example
    /// "?u=x&amp;amp;m=y" becomes "?u=x&amp;m=y".
    /// </summary>
    private static List<string> Links(JsonElement view) =>
        Regex.Matches(view.GetProperty("effectiveBodyHtml").GetString()!, "href=[\"']([^\"']+)")
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

    [Fact]
    public async Task Analyze_UnsignedOrOtherMessage_IsRefused()
    {
        var keyring = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = _server.DataDirectory }));
        const string url = "https://www.example.org/account";
        using var http = new HttpClient();

        // Fresh message id with a signature that did not come from the keyring: it must be refused
        // with 403.
        using var unsigned = await http.GetAsync(Url(url, Guid.NewGuid(), "00000000000000000000000000000000"));
        Assert.Equal(HttpStatusCode.Forbidden, unsigned.StatusCode);
        // The signature is genuine but made for a different message id than the one sent, so it
        // proves the signature binds the message as well as the URL.
        using var otherMessage = await http.GetAsync(Url(url, Guid.NewGuid(), GatekeeperAndLinkShieldEndpoints.SignLinkShieldUrl(keyring, url, Guid.NewGuid())));
        Assert.Equal(HttpStatusCode.Forbidden, otherMessage.StatusCode);
    }

    // A gatekeeper token whose mode needs a TOTP unlock is not unlocked by the caller's own flag.
    [Fact]
    public async Task GatekeeperVerify_ElevatedToken_WithTheUnlockFlagButNoCode_IsRefused()
    {
        var keyring = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = _server.DataDirectory }));
        // Claims for an Elevated-mode delete of target "t1" that expire five minutes from now,
        // signed under the "gatekeeper-mutation" purpose like a server-issued token.
        var claims = new GatekeeperMutationClaims(Guid.NewGuid().ToString(), "delete", "t1", NxchSecurityModes.Elevated, null, null, DateTimeOffset.UtcNow.AddMinutes(5));
        var token = await keyring.SignAsync("gatekeeper-mutation", JsonSerializer.SerializeToUtf8Bytes(claims));
        using var http = new HttpClient();

        // The body matches the token's kind and target and sets totpUnlocked itself, but carries
        // no code; the server must still answer 403.
        using var answer = await http.PostAsync($"{_server.BaseUrl}/api/gatekeeper/verify?token={token}",
            new StringContent("{\"mutationKind\":\"delete\",\"targetId\":\"t1\",\"totpUnlocked\":true}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
    }

    // Link text on one domain and a target on another under the same two-part suffix (co.uk) is a deceptive link.
    [Fact]
    public void Sanitize_LinkTextAndTargetOnTwoDomainsUnderOneTwoPartSuffix_IsWarned()
    {
        var sanitized = Evribex.Security.Webmail.HtmlMailSanitizer.Sanitize(
            "<p>Please sign in at <a href=\"https://evil.co.uk/login\">www.mybank.co.uk</a></p>");
        Assert.Equal("https://evil.co.uk/login", Assert.Single(sanitized.PhishingWarnings).Href);
    }

    /// <summary>
    /// EscapeDataString keeps the link's own ':', '/', '?' and '&amp;' from splitting the outer
    /// query into extra parameters.
    /// </summary>
    private string Url(string link, Guid message, string sig) =>
        $"{_server.BaseUrl}/api/link-shield/analyze?u={Uri.EscapeDataString(link)}&m={message}&sig={sig}";
}
