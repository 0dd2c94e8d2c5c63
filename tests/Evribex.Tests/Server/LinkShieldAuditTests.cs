using Evribex.Server.Endpoints;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Options;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The outcome of a link-shield analysis goes to the security audit log through WebAuthnAndStepUpService.LinkShieldHeuristicsAsync.</summary>
public sealed class LinkShieldAuditTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public LinkShieldAuditTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task Analyze_SignedLink_IsRecordedWithItsVerdict()
    {
        var keyring = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = _server.DataDirectory }));
        const string url = "http://paypal-login.xyz/verify";
        var message = Guid.NewGuid();
        using var http = new HttpClient();

        using var answer = await http.GetAsync($"{_server.BaseUrl}/api/link-shield/analyze?u={Uri.EscapeDataString(url)}&m={message}&sig={GatekeeperAndLinkShieldEndpoints.SignLinkShieldUrl(keyring, url, message)}");
        answer.EnsureSuccessStatusCode();
        var audit = await File.ReadAllLinesAsync(Path.Combine(_server.DataDirectory, "logs", "security-audit.jsonl"));
        Assert.Contains(audit, l => l.Contains("\"LinkShield.Analyzed\"") && l.Contains(url + " risk=High"));
    }
}
