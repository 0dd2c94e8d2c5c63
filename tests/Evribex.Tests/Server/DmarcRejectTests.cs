using System.Net;
using System.Net.Http;
using MailKit;
using MailKit.Net.Smtp;
using Evribex.Tests.Security;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// A spoofed mail from a domain publishing DMARC p=reject, on the MX port with the sender checks
/// on and a DNS server on this machine: delivered to Junk while DeliverToSpamInsteadOfReject is on
/// (its default), refused 550 5.7.1 with it off.
/// </summary>
public sealed class DmarcRejectTests : IClassFixture<CliServerFixture>
{
    private readonly MailJobTests _mail;
    private readonly WebJobTests _web;

    public DmarcRejectTests(CliServerFixture server)
    {
        _mail = new MailJobTests(server);
        _web = new WebJobTests(server);
    }

    [Fact]
    public async Task SpoofedMailFromRejectDomain_GoesToJunk_AndIsRefusedWithDeliverToSpamOff()
    {
        using var dns = new LocalDnsServer();
        dns.AddTxt("spoof.example", "v=spf1 -all");
        dns.AddTxt("_dmarc.spoof.example", "v=DMARC1; p=reject");
        dns.AddA("spoof.example", IPAddress.Parse("192.0.2.10"));
        var user = await _mail.CreateMailboxAsync("dmarc");
        await _web.AdminAsync(HttpMethod.Put, "/api/admin/spamguard/settings", new { enableEmailAuthChecks = true });

        await _mail.SendToMxAsync(user, "Spoofed", from: "ceo@spoof.example", dnsServer: dns.EndPoint.ToString());
        using var imap = await _mail.ConnectImapAsync(user);
        var junk = await imap.GetFolderAsync("Junk");
        await MailJobTests.WaitForAsync(async () => { await junk.StatusAsync(StatusItems.Count); return junk.Count == 1; });
        await imap.Inbox.StatusAsync(StatusItems.Count);
        Assert.Equal(0, imap.Inbox.Count);

        await _web.AdminAsync(HttpMethod.Put, "/api/admin/spamguard/settings",
            new { activeDefense = new { global = new { deliverToSpamInsteadOfReject = false } } });
        var refused = await Assert.ThrowsAsync<SmtpCommandException>(() =>
            _mail.SendToMxAsync(user, "Spoofed again", from: "ceo@spoof.example", dnsServer: dns.EndPoint.ToString()));
        Assert.Equal(550, (int)refused.StatusCode);
        Assert.Contains("DMARC", refused.Message);
    }

    [Fact]
    public async Task RaisingOnlyTheJunkThreshold_AboveReject_MovesRejectAboveIt()
    {
        var before = await _web.AdminAsync(HttpMethod.Get, "/api/admin/spamguard/settings");
        var junk = before.GetProperty("rejectScoreThreshold").GetDouble() + 5;
        try
        {
            var after = await _web.AdminAsync(HttpMethod.Put, "/api/admin/spamguard/settings", new { junkScoreThreshold = junk });
            Assert.Equal(junk, after.GetProperty("junkScoreThreshold").GetDouble());
            Assert.True(after.GetProperty("rejectScoreThreshold").GetDouble() > junk);
        }
        finally
        {
            await _web.AdminAsync(HttpMethod.Put, "/api/admin/spamguard/settings", new
            {
                junkScoreThreshold = before.GetProperty("junkScoreThreshold").GetDouble(),
                rejectScoreThreshold = before.GetProperty("rejectScoreThreshold").GetDouble(),
            });
        }
    }
}
