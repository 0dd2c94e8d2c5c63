/*
 * Tests the outbound DLP scanner on whole MIME messages and on drafts. A card-number rule must
 * block, and the finding must be masked. IBAN and German tax ID detectors must be decided by their
 * checksums, not by the shape of the text alone. External-only rules must be skipped for internal
 * mail, and the custom-regex check must reject broken or blank patterns.
 */
using Evribex.Security.Outbound;
using MimeKit;
using Xunit;

namespace Evribex.Tests.Security;

public class OutboundDlpScannerTests
{
    /// <summary>
    /// Every rule built here is enabled, High severity, and fires on a single match; its Id is "r-"
    /// plus the detector name, which the later asserts compare against.
    /// </summary>
    private static DlpRule Rule(DlpDetectorType type, DlpAction action, bool externalOnly = true) => new()
    {
        Id = "r-" + type, Name = type.ToString(), Enabled = true, DetectorType = type, Action = action,
        Severity = DlpSeverity.High, ExternalOnly = externalOnly, MinMatchCount = 1
    };

    [Fact]
    public void Outbound_mail_with_a_valid_card_number_triggers_the_rule_with_a_masked_finding()
    {
        var mime = new MimeMessage();
        mime.From.Add(MailboxAddress.Parse("alice@example.org"));
        mime.To.Add(MailboxAddress.Parse("bob@partner.example"));
        mime.Subject = "Zahlung";
        // 4111 1111 1111 1111 passes the Luhn check, so the detector counts it as a card number.
        mime.Body = new TextPart("plain") { Text = "Karte: 4111 1111 1111 1111, Ablauf 12/29" };

        var scan = OutboundDlpScanner.ScanMimeMessage(mime, [Rule(DlpDetectorType.CreditCard, DlpAction.Block)],
            true, "alice@example.org", ["bob@partner.example"]);

        var finding = Assert.Single(scan.Findings);
        Assert.Equal(DlpAction.Block, scan.Action);
        Assert.Equal("Body", finding.Location);
        // The finding must not repeat the run of digits as written.
        Assert.DoesNotContain("1111 1111 1111", finding.MaskedMatch);
        Assert.True(scan.HasSensitiveBodyOrSubject);
    }

    [Fact]
    public void Checksums_decide_and_external_only_rules_skip_internal_drafts()
    {
        var rules = new[] { Rule(DlpDetectorType.Iban, DlpAction.Warn), Rule(DlpDetectorType.GermanTaxId, DlpAction.Warn, externalOnly: false) };
        // DE89 3704 0044 0532 0130 00 is a valid IBAN; the changed last digit breaks MOD-97.
        var draft = new DlpDraftInput("alice@example.org", ["carol@example.org"], "IBAN",
            "Konto DE89 3704 0044 0532 0130 01, Steuer-ID 86095742719", string.Empty);

        // The IBAN here fails MOD-97, so only the tax ID rule, which also applies to internal
        // mail, should fire.
        var brokenIban = OutboundDlpScanner.ScanDraft(draft, rules, true, ["bob@partner.example"]);
        Assert.Equal(new[] { "r-GermanTaxId" }, brokenIban.TriggeredRuleIds);

        // The with expression replaces only the body, which drops the tax ID and leaves just the
        // valid IBAN.
        var valid = draft with { TextBody = "Konto DE89 3704 0044 0532 0130 00" };
        Assert.Equal(new[] { "r-Iban" }, OutboundDlpScanner.ScanDraft(valid, rules, true, ["bob@partner.example"]).TriggeredRuleIds);
        // With the flag false and no external recipients, the external-only IBAN rule is skipped,
        // and no other rule matches this body.
        Assert.Empty(OutboundDlpScanner.ScanDraft(valid, rules, false, []).Findings);
    }

    [Fact]
    public void Custom_regex_validation_rejects_broken_patterns()
    {
        Assert.True(OutboundDlpScanner.ValidateCustomRegex(@"PRJ-\d{4}").Ok);
        Assert.False(OutboundDlpScanner.ValidateCustomRegex("([a-z").Ok);
        // A pattern of only whitespace counts as invalid, just like a pattern that does not parse.
        Assert.False(OutboundDlpScanner.ValidateCustomRegex("  ").Ok);
    }
}
