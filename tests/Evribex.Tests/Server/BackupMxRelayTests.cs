using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The server with loopback backup-MX targets allowed, trusting (SSL_CERT_FILE) only a CA of its
/// own that signs the certificate of the primary on this machine.
/// </summary>
public sealed class BackupMxServerFixture : CliServerFixture
{
    /// <summary>
    /// Set by StartServerAsync; the test hands it to the sink so it presents this certificate.
    /// </summary>
    internal X509Certificate2 PrimaryCertificate { get; private set; } = null!;

    protected override Task<CliServer> StartServerAsync()
    {
        using var caKey = ECDsa.Create();
        var caRequest = new CertificateRequest("CN=Backup MX test CA", caKey, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA that may sign others, with a path length of 0, so it can
        // sign only end-entity certificates.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // Valid from one day back to one day ahead, so clock skew does not break the test.
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The key is not disposed here because the leaf needs it through CopyWithPrivateKey.
        var key = ECDsa.Create();
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The leaf has the CA's validity window and a random 8-byte serial number.
        using var leaf = request.Create(ca, ca.NotBefore, ca.NotAfter, RandomNumberGenerator.GetBytes(8));
        PrimaryCertificate = leaf.CopyWithPrivateKey(key);
        var caFile = Path.GetTempFileName();
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        // SSL_CERT_FILE points at the CA's PEM file, and the command-line switch allows backup-MX
        // targets on loopback.
        return CliServer.StartAsync(null, new Dictionary<string, string> { ["SSL_CERT_FILE"] = caFile },
            "--BackupMx:AllowLoopbackTargetsForTesting=true");
    }
}

/// <summary>
/// Mail for a domain this server protects as backup MX, taken in on the MX port and handed on to
/// the primary (a TLS sink on this machine).
/// </summary>
public sealed class BackupMxRelayTests : IClassFixture<BackupMxServerFixture>
{
    private readonly BackupMxServerFixture _server;
    private readonly MailJobTests _mail;
    private readonly WebJobTests _web;

    public BackupMxRelayTests(BackupMxServerFixture server)
    {
        _server = server;
        // The helpers from the mail and web tests share this fixture's server.
        _mail = new MailJobTests(server);
        _web = new WebJobTests(server);
    }

    [Fact]
    public async Task BackupMx_RelaysWithTopmostReceivedAndArcSeal_AndRefusesMoreThanMaxReceivedHops()
    {
        using var primary = new MailJobTests.TestMx(_server.PrimaryCertificate);
        using var dns = new Security.LocalDnsServer();
        // The tenant's mail domain with a DKIM key seals what the backup MX hands on.
        var tenantId = (await _web.AdminAsync(HttpMethod.Get, "/api/admin/tenants")).EnumerateArray().First().GetProperty("id").GetString();
        var local = await _web.AdminAsync(HttpMethod.Post, "/api/admin/domains", new { tenantId, name = "arc.test", postmasterAddress = "postmaster@arc.test" });
        // Rotating the key gives the tenant's domain a DKIM key, which the server uses to seal
        // relayed mail.
        await _web.AdminAsync(HttpMethod.Post, $"/api/admin/domains/{local.GetProperty("id").GetString()}/rotate-dkim", new { });
        // The target is the sink's loopback port, and allowCustomTargetHost = true lets the domain
        // use that explicit host.
        var domain = await _web.AdminAsync(HttpMethod.Post, "/api/admin/backup-mx/domains",
            new { domainName = "bmx.test", targetHost = "127.0.0.1", targetPort = primary.Port, allowCustomTargetHost = true });
        var path = "/api/admin/backup-mx/domains/" + domain.GetProperty("domainId").GetString();
        // Publishes the verification TXT the API returned; once the server uses this DNS,
        // verify-dns must report success.
        dns.AddTxt("bmx.test", domain.GetProperty("verificationTxt").GetString()!);
        await _web.AdminAsync(HttpMethod.Post, "/admin/network/dns-servers", new { dnsServers = new[] { dns.EndPoint.ToString() } });
        Assert.True((await _web.AdminAsync(HttpMethod.Post, path + "/verify-dns")).GetProperty("success").GetBoolean());
        await _web.AdminAsync(HttpMethod.Post, path + "/recipients", new { address = "bob@bmx.test" });

        await _mail.SendToMxAsync("bob@bmx.test", "Relayed");
        // Waits up to 60 seconds for the sink to receive the relayed message.
        var (_, recipients, data) = await primary.Received.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(new[] { "bob@bmx.test" }, recipients);
        Assert.StartsWith("ARC-Seal: i=1;", data);
        // Skips the ARC header block, then checks that the first Received header is the server's
        // own and names the HELO domain sender.example at 127.0.0.1.
        Assert.Matches(@"^Received: from sender\.example \(\[127\.0\.0\.1\]\) by \S+ \(evribex ESMTP\)", data[data.IndexOf("\r\nReceived:")..].TrimStart());

        // More than MaxReceivedHops (20) Received headers: a loop, refused for good.
        var looping = new MimeMessage { Subject = "Looping", Body = new TextPart("plain") { Text = "Round and round." } };
        // 21 Received headers, one more than the limit of 20.
        for (var i = 0; i < 21; i++) looping.Headers.Add(HeaderId.Received, $"from hop{i}.example by hop{i + 1}.example; Sun, 13 Dec 2026 19:00:00 +0000");
        looping.From.Add(MailboxAddress.Parse("carol@sender.example"));
        looping.To.Add(MailboxAddress.Parse("bob@bmx.test"));
        using var smtp = new SmtpClient { LocalDomain = "sender.example" };
        // Connects to the MX port that the Port helper reads from the server, using plain SMTP
        // with no TLS.
        await smtp.ConnectAsync("127.0.0.1", _mail.Port(@"MX:(\d+)"), SecureSocketOptions.None);
        // Refusing it with 554 is permanent, so the sender does not try again.
        var refused = await Assert.ThrowsAsync<SmtpCommandException>(() => smtp.SendAsync(looping));
        Assert.Equal(554, (int)refused.StatusCode);
        Assert.Contains("hops", refused.Message);
    }
}
