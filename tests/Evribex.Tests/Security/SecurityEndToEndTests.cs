/*
 * Runs the security services end to end against a local DNS server: DKIM signing and verification,
 * SPF/DMARC rejection, spam traps, null-sender checks, greylisting with scoring, and SERVFAIL
 * handling. xUnit creates a new SecurityEndToEndTests instance for each test, so each test gets a
 * fresh LocalDnsServer with empty zones. The constructor points the process-wide SharedDnsLookup
 * setting at that server, and Dispose resets it before stopping the server. Because that setting
 * is shared by the whole process, the SharedDns collection keeps these tests from running in
 * parallel. Each test publishes only the records it needs, then builds its own SecurityHost and
 * inspects or signs a MimeKit message.
 */
using System.Net;
using System.Text;
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Security.Spam;
using Xunit;

namespace Evribex.Tests.Security;

/// <summary>Tests that point the program's DNS setting at a local DNS server run one at a time.</summary>
[CollectionDefinition("SharedDns", DisableParallelization = true)]
public sealed class SharedDnsCollection
{
}

[Collection("SharedDns")]
public sealed class SecurityEndToEndTests : IDisposable
{
    private readonly LocalDnsServer _dns = new();

    public SecurityEndToEndTests()
    {
        SharedDnsLookup.Configure([_dns.EndPoint]);
    }

    public void Dispose()
    {
        SharedDnsLookup.Configure(null);
        _dns.Dispose();
    }

    /// <summary>
    /// The Message-ID takes its domain from the part of the From address after '@', so it matches
    /// the sender's domain.
    /// </summary>
    private static byte[] Message(string from, string to, string subject, string body)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Date = DateTimeOffset.UtcNow;
        message.MessageId = Guid.NewGuid().ToString("N") + "@" + from[(from.IndexOf('@') + 1)..];
        message.Body = new TextPart("plain") { Text = body };
        using var ms = new MemoryStream();
        message.WriteTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public async Task Outbound_mail_is_dkim_signed_with_both_keys_and_verifies_against_the_published_records()
    {
        using var host = new SecurityHost();
        var signer = host.Get<DkimSignerService>();
        var verifier = host.Get<SpfDkimDmarcArcService>();

        // The domain starts with no keys, so modified must come back true; the published TXT
        // records are what the verifier later fetches by selector.
        var domain = DkimSignerService.EnsureDualDkimKeys(
            new MailDomain { TenantId = Guid.NewGuid(), Name = "evribex-dkim.example" }, out var modified, "dual");
        Assert.True(modified);
        DkimSignerService.TryBuildDualDnsTxtRecords(domain, out var rsaName, out var rsaValue, out var edName, out var edValue);
        _dns.AddTxt(rsaName!, rsaValue!);
        _dns.AddTxt(edName!, edValue!);

        var raw = Message("alice@evribex-dkim.example", "bob@remote.example", "Quarterly report", "Hello Bob,\r\nthe figures are attached.\r\n");
        var signed = signer.SignIfConfigured(raw, domain);

        var message = MimeMessage.Load(new MemoryStream(signed));
        var signatures = message.Headers.Where(h => h.Id == HeaderId.DkimSignature).Select(h => h.Value).ToList();
        Assert.Equal(2, signatures.Count);
        Assert.Contains(signatures, s => s.Contains("a=rsa-sha256") && s.Contains("s=" + domain.DkimRsaSelector));
        Assert.Contains(signatures, s => s.Contains("a=ed25519-sha256") && s.Contains("s=" + domain.DkimEd25519Selector));

        var (result, signingDomain) = await verifier.VerifyDkimAsync(message, "evribex-dkim.example");
        Assert.Equal("pass", result);
        Assert.Equal("evribex-dkim.example", signingDomain);

        // Signing the signed message again adds no second pair of signatures.
        Assert.Equal(signed, signer.SignIfConfigured(signed, domain));

        // A body changed in transit no longer matches either signature.
        var tampered = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(signed).Replace("figures", "FIGURES"));
        // "figures" appears only in the body, not in any signed header, so this change breaks the
        // body hash of both the RSA and the Ed25519 signature.
        var (tamperedResult, _) = await verifier.VerifyDkimAsync(MimeMessage.Load(new MemoryStream(tampered)), "evribex-dkim.example");
        Assert.Equal("fail", tamperedResult);
    }

    [Fact]
    public async Task Inbound_mail_failing_spf_and_dmarc_reject_is_refused_with_authentication_results()
    {
        using var host = new SecurityHost(new Dictionary<string, string?>
        {
            ["AntiSpam:EnableEmailAuthChecks"] = "true",
            ["AntiSpam:ActiveDefense:Global:DeliverToSpamInsteadOfReject"] = "false"
        });
        _dns.AddTxt("bank-sender.example", "v=spf1 ip4:192.0.2.0/24 -all");
        _dns.AddTxt("_dmarc.bank-sender.example", "v=DMARC1; p=reject; rua=mailto:dmarc@bank-sender.example");
        var raw = Message("service@bank-sender.example", "carol@local.example", "Your account", "Please confirm your details.");
        var inspector = host.Get<IInboundMailInspector>();

        var result = await inspector.InspectAsync(new InboundInspectionContext(
            IPAddress.Parse("198.51.100.7"), "mx.forger.example", "service@bank-sender.example", ["carol@local.example"],
            false, "mx.local.example", MimeMessage.Load(new MemoryStream(raw)), raw));

        Assert.Equal(InboundDisposition.Reject, result.Disposition);
        Assert.Equal(550, result.SmtpStatusCode);
        Assert.Equal("5.7.1", result.SmtpEnhancedCode);
        Assert.Contains("spf=fail", result.AuthenticationResultsHeaderValue);
        Assert.Contains("dmarc=fail", result.AuthenticationResultsHeaderValue);
        // The Authentication-Results value must begin with the receiving host name taken from the
        // context, followed by a semicolon.
        Assert.StartsWith("mx.local.example;", result.AuthenticationResultsHeaderValue);
    }

    [Fact]
    public async Task Mail_to_a_spam_trap_in_reject_mode_is_refused_as_unknown_user_and_marks_the_source()
    {
        using var host = new SecurityHost(new Dictionary<string, string?>
        {
            ["AntiSpam:SpamTraps:Enabled"] = "true",
            ["AntiSpam:SpamTraps:Action"] = "reject",
            ["AntiSpam:SpamTraps:Addresses:0"] = "Trap@Local.Example"
        });
        var inspector = host.Get<CompositeInboundMailInspector>();
        var raw = Message("offers@bulk.example", "trap@local.example", "Cheap offers", "Buy now.");
        var context = new InboundInspectionContext(
            IPAddress.Parse("203.0.113.9"), "bulk.example", "offers@bulk.example", ["<trap@local.example>"],
            false, "mx.local.example", MimeMessage.Load(new MemoryStream(raw)), raw);

        var breakdown = await inspector.AnalyzeDetailedAsync(context, dryRun: false);

        // The delivery pipeline refuses on InboundDisposition.Reject.
        Assert.Equal(InboundDisposition.Reject, breakdown.Result.Disposition);
        Assert.Equal(550, breakdown.Result.SmtpStatusCode);
        Assert.Equal("5.1.1", breakdown.Result.SmtpEnhancedCode);
        Assert.Contains(breakdown.Hits, h => h.RuleId == "SPAMTRAP_HIT");
        var traps = host.Get<Evribex.Security.Spam.SpamTrapService>();
        // One hit has been recorded against this IP and sender, by the single AnalyzeDetailedAsync
        // call with dryRun false.
        Assert.Equal(1, traps.GetReputation(IPAddress.Parse("203.0.113.9"), "offers@bulk.example").IpHits);
    }

    [Fact]
    public async Task Null_sender_notice_is_system_mail_only_when_its_helo_name_resolves_to_the_sending_address()
    {
        using var host = new SecurityHost();
        _dns.AddA("relay.example", IPAddress.Parse("192.0.2.10"));
        _dns.AddA("mx.relay.example", IPAddress.Parse("198.51.100.20"));
        var inspector = host.Get<CompositeInboundMailInspector>();
        var raw = Message("postmaster@relay.example", "erin@local.example", "Delivery report", "Your message could not be delivered.");
        // The envelope sender is left empty and the HELO name is fixed, so only the connecting IP
        // differs between the two calls.
        async Task<List<string>> RulesFrom(string ip) => (await inspector.AnalyzeDetailedAsync(new InboundInspectionContext(
            IPAddress.Parse(ip), "mx.relay.example", "", ["erin@local.example"], false, "mx.local.example",
            MimeMessage.Load(new MemoryStream(raw)), raw), dryRun: false)).Hits.Select(h => h.RuleId).ToList();

        Assert.Contains("NULL_SENDER_AUTO_NOTIFICATION", await RulesFrom("198.51.100.20"));
        // The same HELO name from an address it does not resolve to is a fake bounce.
        Assert.Contains("FAKE_BOUNCE_NULL_SENDER", await RulesFrom("203.0.113.50"));
    }

    [Fact]
    public async Task First_contact_is_greylisted_and_a_retry_after_the_delay_is_scored_with_phishing_mail_filed_as_junk()
    {
        using var host = new SecurityHost(new Dictionary<string, string?>
        {
            ["AntiSpam:EnableGreylisting"] = "true",
            ["AntiSpam:GreylistRetryDelaySeconds"] = "1",
            ["AntiSpam:TagSubjectOnJunk"] = "true"
        });
        _dns.AddA("paypal-support.example", IPAddress.Parse("203.0.113.5"));
        var inspector = host.Get<IInboundMailInspector>();

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("PayPal Service", "service@paypal-support.example"));
        message.To.Add(MailboxAddress.Parse("dave@local.example"));
        message.Subject = "Your account has been limited";
        message.Body = new TextPart("html")
        {
            Text = "<html><body><p>Dear customer, verify your account within 24 hours.</p>" +
                   "<p><a href=\"https://bit.ly/3xYzAbC\">https://www.paypal.com/signin</a></p></body></html>"
        };
        using var ms = new MemoryStream();
        message.WriteTo(ms);
        var raw = ms.ToArray();
        // Each call parses a new MimeMessage from the same bytes, so changes made during one
        // inspection do not carry over to the next.
        InboundInspectionContext Context() => new(
            IPAddress.Parse("203.0.113.5"), "paypal-support.example", "service@paypal-support.example", ["dave@local.example"],
            false, "mx.local.example", MimeMessage.Load(new MemoryStream(raw)), raw);

        var first = await inspector.InspectAsync(Context());
        // The delivery pipeline answers InboundDisposition.Defer with a temporary failure.
        Assert.Equal(InboundDisposition.Defer, first.Disposition);
        Assert.Equal(451, first.SmtpStatusCode);

        // 1.2 seconds is just past the configured 1-second retry delay, so the same triplet is now
        // allowed through to scoring.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        var retryContext = Context();
        var retry = await inspector.InspectAsync(retryContext);

        // The message is accepted with 250 but quarantined. The display name, the urgent wording,
        // and an anchor whose visible URL differs from its href are what it is scored on.
        Assert.Equal(InboundDisposition.Quarantine, retry.Disposition);
        Assert.True(retry.SpamScore >= 5.0, $"score {retry.SpamScore}");
        Assert.Equal(250, retry.SmtpStatusCode);
        Assert.Contains(retry.PrependHeaders!, h => h.Name == "X-Spam-Flag" && h.Value == "YES");
        Assert.Contains(retry.PrependHeaders!, h => h.Name == "X-Spam-Rules" && h.Value.Contains("BRAND_IMPERSONATION"));
        // The subject tag is applied to the message object held by the context, so the test reads
        // it from retryContext rather than from the raw bytes.
        Assert.StartsWith("[SPAM] ", retryContext.Message.Subject);
    }

    [Fact]
    public async Task Sender_domain_whose_dns_answers_servfail_is_not_rejected_by_the_reachability_check()
    {
        _dns.AddServFail("servfail-sender.example");
        var message = MimeMessage.Load(new MemoryStream(
            Message("bob@servfail-sender.example", "alice@evribex.example", "Hello", "Hello Alice.\r\n")));
        // The verifier is built directly, with default per-domain options for "evribex.example".
        // dryRun is true, and the only DNS answer for the sender domain is SERVFAIL, so a
        // temporary lookup failure must not turn into a rejection.
        var result = await new SenderReachabilityVerifier().VerifyAsync("bob@servfail-sender.example",
            "bob@servfail-sender.example", message, new ActiveSpamDefenseOptions().Resolve("evribex.example"), dryRun: true);
        Assert.False(result.Reject, result.RejectReason);
    }
}
