using System.Net;
using System.Text.Json;
using Evribex.Server.Endpoints;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Options;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>GET /api/link-shield/analyze judges a link signed by the server's link signer (the verdict goes to the
/// security audit log through WebAuthnAndStepUpService.LinkShieldHeuristicsAsync) and refuses an unsigned one.</summary>
public sealed class LinkShieldTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public LinkShieldTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task Analyze_SignedLink_IsJudged_AndRecordedWithItsVerdict()
    {
        // The server's own keyring, read from its data folder, signs the link as the server does.
        var keyring = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = _server.DataDirectory }));
        const string url = "http://paypal-login.xyz/verify";
        var message = Guid.NewGuid();
        using var http = new HttpClient();

        using var answer = await http.GetAsync(Url(url, message, GatekeeperAndLinkShieldEndpoints.SignLinkShieldUrl(keyring, url, message)));
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var verdict = JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        Assert.False(verdict.GetProperty("safe").GetBoolean());
        Assert.Equal("High", verdict.GetProperty("phishing").GetProperty("risk").GetString());
        var audit = await File.ReadAllLinesAsync(Path.Combine(_server.DataDirectory, "logs", "security-audit.jsonl"));
        Assert.Contains(audit, l => l.Contains("\"LinkShield.Analyzed\"") && l.Contains(url + " risk=High"));
    }

    [Fact]
    public async Task Analyze_UnsignedOrOtherMessage_IsRefused()
    {
        var keyring = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = _server.DataDirectory }));
        const string url = "https://www.example.org/account";
        using var http = new HttpClient();

        using var unsigned = await http.GetAsync(Url(url, Guid.NewGuid(), "00000000000000000000000000000000"));
        Assert.Equal(HttpStatusCode.Forbidden, unsigned.StatusCode);
        using var otherMessage = await http.GetAsync(Url(url, Guid.NewGuid(), GatekeeperAndLinkShieldEndpoints.SignLinkShieldUrl(keyring, url, Guid.NewGuid())));
        Assert.Equal(HttpStatusCode.Forbidden, otherMessage.StatusCode);
    }

    private string Url(string link, Guid message, string sig) =>
        $"{_server.BaseUrl}/api/link-shield/analyze?u={Uri.EscapeDataString(link)}&m={message}&sig={sig}";
}
