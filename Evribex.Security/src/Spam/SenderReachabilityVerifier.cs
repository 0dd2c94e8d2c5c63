/*
 * Decides whether a message's sender can really be reached and whether an empty reverse-path is
 * acceptable, producing spam rule hits and possibly a reject verdict. VerifyAsync first classifies
 * null-sender mail through the DSN-structure and auto-notification checks. When the policy enables
 * reachability checks, it validates the envelope (or header From) domain, resolves its MX or
 * A/AAAA hosts through the DNS client and may hold a short SMTP RCPT TO conversation with the
 * first usable MX. NXDOMAIN, Null MX, hosts without a public address and a 5xx RCPT reply reject,
 * while resolver errors and failed SMTP conversations accept. SMTP verdicts are cached per
 * instance, and at most four conversations run at once. Static helpers classify automated or
 * transactional mail and pull original Message-IDs out of bounces for correlation.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Security.EmailAuth;
using MimeKit;

namespace Evribex.Security.Spam;

/// <summary>
/// Reverse-Path-Reachability-Validierung (RFC 5321 Section 4.1.1.2):
///   1. Null-Sender-Mails (MAIL FROM <>) ohne DSN-Struktur = Bounce-Backscatter-Missbrauch.
///      Echte DSN/MDN (message/delivery-status, multipart/report) werden nicht anhand Body/Adressen
///      geblockt.
///   2. Absenderdomain muss eine oeffentlich aufloesbare Domain sein (vollstaendig qualifiziert, kein
///      IP-Literal/single-label).
///   3. Absenderdomain muss ueber DNS erreichbar sein: MX (mit A/AAAA-Fallback). Null-MX (RFC 7505)
///      und nicht existierende Domains werden abgelehnt.
///   4. Optional ein bounded SMTP-MAIL-FROM/RCPT-TO-Callout zum Ziel-MX.
/// </summary>
public sealed class SenderReachabilityVerifier
{
    // Score fuer leere Bounce-Absender, die als Systemmeldung erkannt werden
    public const double LowRiskNullSenderScore = 0.5;
    /// <summary>
    /// Resolver passed to the constructor; when null, every lookup goes through the shared fast
    /// lookup client instead.
    /// </summary>
    private readonly DnsClient.LookupClient? _dnsOverride;
    /// <summary>
    /// Read on each use, so a null override always falls back to the shared client and no resolver
    /// is stored twice.
    /// </summary>
    private DnsClient.LookupClient _dns => _dnsOverride ?? EmailAuth.SharedDnsLookup.Fast;

    private readonly ConcurrentDictionary<string, CachedCalloutVerdict> _calloutCache =
        new ConcurrentDictionary<string, CachedCalloutVerdict>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hard cap checked in Cache before each insert; reaching it first drops expired entries, then
    /// a fixed block of 2048 keys.
    /// </summary>
    private const int MaxCalloutCacheEntries = 8192;
    /// <summary>
    /// Allows four SMTP conversations at once. Callers try to enter without waiting, and a fifth
    /// concurrent probe gets a fail-open verdict instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _calloutConcurrency = new SemaphoreSlim(4, 4);

    /// <summary>
    /// Passing null keeps the shared DNS client, so the parameter only matters when a caller
    /// supplies its own resolver.
    /// </summary>
    public SenderReachabilityVerifier(DnsClient.LookupClient? dns = null) { _dnsOverride = dns; }

    /// <summary>
    /// Returns Reject false with the collected hits when mail passes, and Reject true with a reason
    /// as soon as one check fails. Later checks are skipped after a reject. The dryRun flag only
    /// suppresses the SMTP callout, and heloHost and remoteIp are only used for the null-sender
    /// classification.
    /// </summary>
    public async Task<SenderReachabilityResult> VerifyAsync(
        string? envelopeFrom, string? headerFrom, MimeMessage message,
        EffectiveActiveDefensePolicy policy, bool dryRun, CancellationToken ct = default, string? heloHost = null, IPAddress? remoteIp = null)
    {
        // Collects every rule hit in order, and each returned result carries this list, including
        // the low-risk 0.5 hit from the null-sender branch.
        var hits = new List<SpamRuleHit>();
        var envClean = (envelopeFrom ?? string.Empty).Trim('<', '>', ' ').ToLowerInvariant();
        // The header From gets the same normalisation. It serves as the fallback address when the
        // envelope has no '@', and its domain is checked on its own later.
        var hdrClean = (headerFrom ?? string.Empty).Trim('<', '>', ' ').ToLowerInvariant();

        // ---- 1. Null-Sender: nur echte DSN/MDN mit Struktur ist legitimer Bounce ----
        // Alles andere mit leerem Envelope-Sender = Backscatter-Missbrauch (Spoofing einer
        // fremden Bounce-/Adressliste). Blocken: nicht auf Bounces antworten.
        if (string.IsNullOrEmpty(envClean))
        {
            var looksLikeAutoNotification = !IsLegitimateAutoBounceOrDsn(message, hdrClean) &&
                                          await IsLowRiskNullSenderNotificationAsync(message, hdrClean, heloHost, remoteIp, ct).ConfigureAwait(false);

            // The three branches split null-sender mail into low-risk notifications, fake bounces
            // and genuine DSN/MDN, and each adds at most one hit.
            if (looksLikeAutoNotification)
            {
                // Adds only a small score, and with the callout disabled the message is accepted
                // right away with this hit attached.
                hits.Add(new SpamRuleHit("NULL_SENDER_AUTO_NOTIFICATION", LowRiskNullSenderScore,
                    "Leerer Bounce-Absender (MAIL FROM:<>) ohne DSN-Struktur, aber Systemmeldung des einliefernden Hosts oder Auto-Submitted: auto-generated"));
                // With the callout enabled the flow continues to domain checks. With an empty
                // envelope those checks use the header From address.
                if (!policy.SenderReachabilityCallout)
                {
                    // Early accept carrying the low-risk hit.
                    return new SenderReachabilityResult(false, null, hits);
                }
            }
            else if (!IsLegitimateAutoBounceOrDsn(message, hdrClean))
            {
                // A null sender with neither DSN structure, an auto-replied header nor the
                // low-risk markers gets a score of 5.2.
                hits.Add(new SpamRuleHit(
                    "FAKE_BOUNCE_NULL_SENDER",
                    5.2,
                    "Regulaere Inhalts-/Werbe-Mail missbraucht leeren Bounce-Absender (MAIL FROM:<>)"));

                if (policy.RejectFakeNullSender)
                {
                    // Reject ends processing here, so no DNS or SMTP checks run for fake bounces.
                    return new SenderReachabilityResult(
                        Reject: true,
                        RejectReason: "Null reverse-path <> is only permitted for genuine DSN/MDN bounce notifications; message rejected and deleted.",
                        Hits: hits);
                }
            }
            else if (!policy.SenderReachabilityCallout)
            {
                // Genuine DSN/MDN with the callout disabled is accepted with no hits.
                return new SenderReachabilityResult(false, null, hits);
            }
        }

        // Non-null senders reach this point too; with the callout policy off they are accepted
        // with whatever null-sender hits were added.
        if (!policy.SenderReachabilityCallout)
        {
            return new SenderReachabilityResult(false, null, hits);
        }

        // ---- 2+3. Absenderdomain + DNS-Erreichbarkeit ----
        var verifyAddr = envClean.Contains('@') ? envClean : hdrClean;
        // Reached when neither the envelope nor the header From contains '@', for example a null
        // sender whose From header is empty.
        if (!verifyAddr.Contains('@'))
        {
            // Score 6.0, and the message is rejected without any DNS lookup.
            hits.Add(new SpamRuleHit("SENDER_MISSING_DOMAIN", 6.0, "Absenderadresse enthaelt keine gueltige Domain"));
            return new SenderReachabilityResult(Reject: true, RejectReason: "Sender address is missing a valid routable domain; message rejected and deleted.", Hits: hits);
        }
        var senderDomain = verifyAddr[(verifyAddr.LastIndexOf('@') + 1)..].Trim().Trim('.');
        if (senderDomain.Length < 3 || !senderDomain.Contains('.') || IPAddress.TryParse(senderDomain, out _))
        {
            // The message names the domain so the hit explains which sender part failed.
            hits.Add(
                new SpamRuleHit("SENDER_UNROUTABLE_DOMAIN", 6.0, $"Absender-Domain '{senderDomain}' ist nicht im Internet aufloesbar"));
            // Rejects the same way as a missing domain, with the same 6.0 score.
            return new SenderReachabilityResult(
                Reject: true,
                RejectReason: $"Sender domain '{senderDomain}' is not a valid public domain; message rejected and deleted.",
                Hits: hits);
        }

        // A non-null fail reason only comes from NXDOMAIN, Null MX, or MX/A records with no public
        // address. Resolver errors come back as the domain itself with no reason, so they never
        // reject here.
        var (mxHosts, dnsFailReason) = await ResolveRoutableMailHostsAsync(senderDomain, ct).ConfigureAwait(false);
        // A set reason adds an 8.0 hit and stops before the header From and callout checks.
        if (dnsFailReason != null)
        {
            // The DNS failure text is stored unchanged as the hit detail.
            hits.Add(
                new SpamRuleHit("SENDER_MX_UNREACHABLE", 8.0, dnsFailReason));
            // The reject reason embeds the DNS failure text.
            return new SenderReachabilityResult(
                Reject: true,
                RejectReason: $"Sender domain '{senderDomain}' cannot receive mail ({dnsFailReason}); message rejected and deleted.",
                Hits: hits);
        }

        // Header-From-Domain muss (falls abweichend) ebenfalls erreichbar sein
        if (hdrClean.Contains('@'))
        {
            // Same last-'@' extraction as for the sender. This domain is checked only when it is
            // at least three characters long and differs from the envelope domain, and only its
            // fail reason is used.
            var hdrDomain = hdrClean[(hdrClean.LastIndexOf('@') + 1)..].Trim().Trim('.');
            if (hdrDomain.Length >= 3 && !string.Equals(hdrDomain, senderDomain, StringComparison.OrdinalIgnoreCase))
            {
                // Its host list is discarded because the SMTP callout only targets the envelope
                // domain's MX.
                var (_, hdrDomainFail) = await ResolveRoutableMailHostsAsync(hdrDomain, ct).ConfigureAwait(false);
                // A resolver error still yields no fail reason here, so only NXDOMAIN, Null MX or
                // no public host rejects.
                if (hdrDomainFail != null)
                {
                    // Uses the same 8.0 score as an unreachable envelope domain.
                    hits.Add(new SpamRuleHit("HEADER_FROM_MX_UNREACHABLE", 8.0, $"Header-From-Domain '{hdrDomain}': {hdrDomainFail}"));
                    // Rejects as soon as the header domain fails, before any callout.
                    return new SenderReachabilityResult(
                        Reject: true,
                        RejectReason: $"Header From domain '{hdrDomain}' is unresolvable or has Null-MX; message rejected and deleted.",
                        Hits: hits);
                }
            }
        }

        // ---- 4. Optionaler SMTP-Callout zum Ziel-MX (bounded) ----
        if (policy.SenderSmtpRcptProbe && !dryRun && mxHosts.Count > 0 && !ReportedSpamReputationService.IsPublicMailboxDomain(PhishingHeuristics.Registrable(senderDomain)))
        {
            // Runs only when the policy asks for it, outside dry runs, with at least one MX, and
            // when the registrable domain is not a public mailbox provider. Only the first host of
            // the preference-ordered list is probed, and the timeout covers the whole SMTP
            // conversation.
            var probe = await ProbeSenderMailboxCachedAsync(verifyAddr, senderDomain, mxHosts[0], policy.CalloutTimeoutMs, ct).ConfigureAwait(false);
            // Exists is false only after a 5xx reply to RCPT TO for the real address. Every other
            // outcome, including cached fail-open verdicts, counts as existing.
            if (!probe.Exists)
            {
                // Score 8.0, and the hit includes the server's reply clipped to 120 characters.
                hits.Add(new SpamRuleHit("SENDER_CALLOUT_REJECTED", 8.0,
                    $"Ziel-MX lehnt Absenderadresse '{verifyAddr}' ab ({probe.Error})"));
                // Rejects with the remote server's own refusal text in the reason.
                return new SenderReachabilityResult(
                    Reject: true,
                    RejectReason: $"Sender address '{verifyAddr}' was rejected by its own mail server ({probe.Error}); message rejected and deleted.",
                    Hits: hits);
            }
            // A catch-all MX accepted a random address, so a positive RCPT proves little; this
            // only adds a 1.4 score and never rejects.
            if (probe.IsCatchAll)
            {
                // The host named is the one that was probed.
                hits.Add(new SpamRuleHit("SENDER_MX_CATCHALL", 1.4,
                    $"Absender-MX ({mxHosts[0]}) akzeptiert beliebige Zufallsadressen (Catch-All)"));
            }
        }

        // Every path that did not reject ends here with the hits collected so far.
        return new SenderReachabilityResult(false, null, hits);
    }

    /// <summary>
    /// Echte DSN/MDN (multipart/report ODER message/delivery-status- bzw.
    /// message/disposition-notification-Teil in den BodyParts) oder Auto-Submitted: auto-replied.
    /// </summary>
    public static bool IsLegitimateAutoBounceOrDsn(MimeMessage msg, string headerFrom)
    {
        // DSN structure alone is enough, whatever the From header says. The headerFrom parameter
        // is not read in this method.
        if (HasDsnStructure(msg)) return true;
        // Missing header becomes empty; the value is trimmed and lowercased before the prefix
        // test.
        var autoSub = msg.Headers["Auto-Submitted"]?.Trim().ToLowerInvariant() ?? string.Empty;
        return autoSub.StartsWith("auto-replied", StringComparison.Ordinal);
    }

    public async Task<bool> IsLowRiskNullSenderNotificationAsync(MimeMessage msg, string headerFrom, string? heloHost, IPAddress? remoteIp, CancellationToken ct = default)
    {
        var autoSub = msg.Headers["Auto-Submitted"]?.Trim().ToLowerInvariant() ?? string.Empty;
        if (autoSub.StartsWith("auto-generated", StringComparison.Ordinal)) return true;

        // Same normalisation as in VerifyAsync, so both raw and already-cleaned addresses work.
        var from = (headerFrom ?? string.Empty).Trim('<', '>', ' ').ToLowerInvariant();
        // Only the two system mailbox names qualify; "bounce@" or "noreply@" return false.
        if (!from.StartsWith("mailer-daemon@", StringComparison.Ordinal) && !from.StartsWith("postmaster@", StringComparison.Ordinal)) return false;

        var fromDomain = from[(from.IndexOf('@') + 1)..].Trim('.');
        // Single-label or very short domains cannot be compared by registrable domain, so they
        // fail early.
        if (fromDomain.Length < 3 || !fromDomain.Contains('.')) return false;
        // The HELO host is chosen by the client, so a match with the From domain counts only when
        // that name resolves to the remote IP; the PTR lookup runs only if that fails.
        if (SameRegistrableDomain(fromDomain, heloHost) && remoteIp != null && await HostResolvesToAsync(heloHost!, remoteIp, ct).ConfigureAwait(false)) return true;
        // Without a remote IP neither HELO verification nor PTR lookup is possible.
        if (remoteIp == null) return false;

        // Reverse lookup of remoteIp. Any matching PTR name is enough, and errors fall to the
        // catch.
        try
        {
            // Queried through the shared or overridden client, like every other lookup in this
            // class.
            var ptr = await _dns.QueryReverseAsync(remoteIp, ct).ConfigureAwait(false);
            // SameRegistrableDomain rejects IP-looking or single-label PTR names, so only real
            // hostnames can match.
            return ptr.Answers.PtrRecords().Any(r => SameRegistrableDomain(fromDomain, r.PtrDomainName.Value));
        }
        catch
        {
            // DNS failures and cancellation mark the message as not low-risk.
            return false;
        }
    }

    /// <summary>
    /// Confirms that the client-chosen HELO name has an address record equal to the connecting IP.
    /// </summary>
    private async Task<bool> HostResolvesToAsync(string host, IPAddress ip, CancellationToken ct)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        try
        {
            // The record type follows the address family of the already normalised IP.
            var type = ip.AddressFamily == AddressFamily.InterNetworkV6 ? DnsClient.QueryType.AAAA : DnsClient.QueryType.A;
            // A trailing dot and surrounding spaces in the HELO name are removed before the query.
            var response = await _dns.QueryAsync(host.Trim().TrimEnd('.'), type, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // Exact address equality: one matching record among several is enough.
            return response.Answers.AddressRecords().Any(r => r.Address.Equals(ip));
        }
        catch
        {
            // Lookup errors count as no match.
            return false;
        }
    }

    /// <summary>
    /// Vergleicht zwei Hostnamen auf dieselbe registrierbare Domain.
    /// </summary>
    public static bool SameRegistrableDomain(string? domain, string? host)
    {
        // Lowercases the host, removes spaces, brackets and a trailing dot, so
        // "[Mail.Example.org.]" becomes "mail.example.org".
        var h = (host ?? string.Empty).Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        // Empty, single-label and IP-literal hosts never match, which keeps bracketed IP literals
        // from passing.
        if (h.Length < 3 || !h.Contains('.') || IPAddress.TryParse(h, out _)) return false;
        // The domain argument must not be null, because ToLowerInvariant is called on it directly.
        var a = PhishingHeuristics.Registrable(domain!.ToLowerInvariant());
        var b = PhishingHeuristics.Registrable(h);
        // An empty registrable result never counts as a match, even when both sides are empty.
        return a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>Struktureller DSN/MDN-Nachweis.</summary>
    public static bool HasDsnStructure(MimeMessage msg)
    {
        // A multipart/report top-level body is enough. A null body gives false here, and the
        // body-part scan runs next.
        if (msg.Body?.ContentType.IsMimeType("multipart", "report") ?? false) return true;
        // Otherwise a single delivery-status or disposition-notification part anywhere among the
        // body parts proves DSN/MDN structure.
        return msg.BodyParts.Any(p =>
            p.ContentType.IsMimeType("message", "delivery-status") ||
            p.ContentType.IsMimeType("message", "disposition-notification"));
    }

    /// <summary>
    /// Message-IDs aus dem strukturellen DSN-Anhang (message/rfc822 oder
    /// text/rfc822-headers) sowie aus In-Reply-To/References fuer die Bounce-Korrelation.
    /// </summary>
    public static IReadOnlyList<string> ExtractDsnOriginalMessageIds(MimeMessage msg)
    {
        // Ids from attached messages come first, then header-only attachments, then In-Reply-To,
        // then References, and this order decides which ten survive.
        var ids = new List<string>();
        // Scans leaf parts and message parts as BodyParts yields them.
        foreach (var part in msg.BodyParts)
        {
            // An attached full message contributes its own Message-ID and skips the header parsing
            // below.
            if (part is MessagePart rfc822 && !string.IsNullOrWhiteSpace(rfc822.Message?.MessageId))
            {
                // Angle brackets are stripped later by the shared normalisation.
                ids.Add(rfc822.Message!.MessageId!);
                continue;
            }
            // Header-only attachments are parsed as a header list because they have no full
            // message object.
            if (part is MimePart mp && mp.Content != null &&
                (mp.ContentType.IsMimeType("text", "rfc822-headers") ||
                 mp.ContentType.IsMimeType("message", "rfc822-headers")))
            {
                try
                {
                    // Decoding into memory removes any transfer encoding before HeaderList.Load
                    // parses the headers.
                    using var ms = new MemoryStream();
                    mp.Content.DecodeTo(ms);
                    // Rewinds the stream so parsing starts at the first decoded byte.
                    ms.Position = 0;
                    var headers = HeaderList.Load(ms);
                    var mid = headers[HeaderId.MessageId];
                    // Blank ids are skipped.
                    if (!string.IsNullOrWhiteSpace(mid)) ids.Add(mid.Trim().Trim('<', '>'));
                }
                catch (FormatException) { /* defektes DSN - andere Korrelationssignale greifen */ }
            }
        }
        // Reply headers add correlation ids even for messages without DSN parts.
        if (!string.IsNullOrWhiteSpace(msg.InReplyTo)) ids.Add(msg.InReplyTo!);
        ids.AddRange(msg.References);
        // Trims brackets, drops empties, de-duplicates case-sensitively and keeps the first ten.
        // For example "<a@x>", "a@x" and "<b@x>" become "a@x" and "b@x".
        return ids.Select(i => i.Trim().Trim('<', '>'))
                  .Where(i => i.Length > 0).Distinct(StringComparer.Ordinal).Take(10).ToList();
    }

    /// <summary>
    /// Returns true with a reason in three ordered cases: a verified sending platform,
    /// authenticated list or system headers, and an authenticated no-reply or VERP address. Sender
    /// domains on the listed TLDs are only let through by the first case, and only with direct
    /// platform evidence.
    /// </summary>
    public static bool IsAutomatedOrTransactionalMail(
        MimeMessage msg, string? envelopeFrom, string? headerFrom,
        SenderServiceMatch detectedService, bool emailAuthEvaluated,
        bool spfPassed, bool dkimPassed, bool dmarcPassed, out string reason,
        bool spfAligned = false, bool dkimAligned = false)
    {
        // The out parameter stays empty on every false return.
        reason = string.Empty;
        // Same normalisation as VerifyAsync, used for the TLD and address checks below.
        var envClean = (envelopeFrom ?? string.Empty).Trim('<', '>', ' ').ToLowerInvariant();
        var hdrClean = (headerFrom ?? string.Empty).Trim('<', '>', ' ').ToLowerInvariant();

        // 1. Authentifizierte Versandplattform/ESP.
        if (SenderServiceDetector.IsVerifiedAutomatedPlatform(detectedService, msg, envelopeFrom, emailAuthEvaluated, spfPassed, dkimPassed, dmarcPassed))
        {
            // Auf Bulk-TLDs nur mit direktem ESP-Nachweis (Return-Path/Unsubscribe oder DKIM)
            if (!IsHighAbuseBulkTld(ExtractTopLevelDomain(hdrClean.Length > 0 ? hdrClean : envClean)) ||
                IsDirectEspDomain(detectedService, msg, envelopeFrom))
            {
                // Only reached when the TLD is not listed, or when the service evidence shows
                // direct platform involvement.
                reason = $"Authentifizierte Versandplattform ({detectedService.Name})";
                return true;
            }
        }

        // From here on the message needs evaluated authentication, with DMARC pass or both SPF and
        // DKIM aligned. SPF or DKIM pass alone is not enough.
        if (!emailAuthEvaluated || !(dmarcPassed || (spfAligned && dkimAligned))) return false;

        // Either address on a listed TLD ends the check, even when it is fully authenticated.
        if (IsHighAbuseBulkTld(ExtractTopLevelDomain(hdrClean)) || IsHighAbuseBulkTld(ExtractTopLevelDomain(envClean)))
        {
            return false;
        }

        // 2. Authentifizierte Bulk/Listen-Mail
        if (HasAutomatedOrListHeaders(msg))
        {
            // Any list or feedback header, a bulk-like Precedence value, or an Auto-Submitted
            // value other than "no" qualifies.
            reason = "Authentifizierte Listen- oder System-Mail (RFC-Listen-/Feedback-Header)";
            return true;
        }

        // 3. Authentifizierter No-Reply / VERP-Envelope
        if (IsNoReplyOrVerpAddress(envClean) || IsNoReplyOrVerpAddress(hdrClean))
        {
            // Either the envelope or the header address may match.
            reason = "Authentifizierter No-Reply- oder VERP-Systemabsender";
            return true;
        }

        // Authenticated mail with no automated markers is treated as ordinary mail.
        return false;
    }

    private static string ExtractTopLevelDomain(string? address)
    {
        // Null, empty or whitespace input gives an empty string, which no listed TLD matches.
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;

        var dot = address.LastIndexOf('.');
        // No dot, or a trailing dot as in "user@example.", gives an empty result.
        if (dot < 0 || dot >= address.Length - 1) return string.Empty;
        return address[(dot + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Exact, case-sensitive match against a fixed list, so callers pass an already lowercased TLD.
    /// </summary>
    private static bool IsHighAbuseBulkTld(string tld)
    {
        return tld is "coupons" or "monster" or "okinawa" or "shop" or "buzz" or "rest" or "cyou" or "hair" or "diet" or "pics" or "xyz" or "top" or "icu" or "sbs" or "cfd" or "lol" or "mom" or "click" or "quest" or "boats" or "autos" or "beauty" or "makeup" or "christmas";
    }

    /// <summary>
    /// Looks only at the evidence strings of the match; the message and envelope arguments do not
    /// affect the result.
    /// </summary>
    private static bool IsDirectEspDomain(SenderServiceMatch match, MimeMessage msg, string? envelopeFrom)
    {
        return match.Evidence.Contains("return-path/unsubscribe") || match.Evidence.Contains("dkim");
    }

    /// <summary>
    /// Any single header from the list is enough for a true result.
    /// </summary>
    public static bool HasAutomatedOrListHeaders(MimeMessage msg)
    {
        if (msg.Headers.Contains("List-Unsubscribe") || msg.Headers.Contains("List-Unsubscribe-Post") ||
            msg.Headers.Contains("List-Id") || msg.Headers.Contains("Feedback-ID") ||
            msg.Headers.Contains("X-Feedback-ID") || msg.Headers.Contains("X-CSA-Complaints") ||
            msg.Headers.Contains("X-Auto-Response-Suppress"))
        {
            return true;
        }

        // A missing header gives null, which matches none of the listed values.
        var precedence = msg.Headers["Precedence"]?.Trim().ToLowerInvariant();
        if (precedence is "bulk" or "list" or "junk" or "auto_reply") return true;

        var autoSub = msg.Headers["Auto-Submitted"]?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(autoSub) && autoSub != "no") return true;

        return false;
    }

    /// <summary>
    /// Classifies an address by its local part and domain. No DNS or authentication is involved, so
    /// callers combine it with their own auth checks.
    /// </summary>
    public static bool IsNoReplyOrVerpAddress(string? address)
    {
        // Blank input never matches.
        if (string.IsNullOrWhiteSpace(address)) return false;
        var at = address.IndexOf('@');
        // Rejects addresses with no '@' and addresses with an empty local part such as
        // "@example.org".
        if (at <= 0) return false;

        // Splits at the first '@', so a later '@' stays in the domain part.
        var local = address[..at].ToLowerInvariant();
        var domain = address[(at + 1)..].ToLowerInvariant();

        // Substring matches such as "noreply" anywhere in the local part, plus exact names such as
        // "bounce" or "postmaster".
        var noReplyLocal = local.Contains("noreply", StringComparison.Ordinal) ||
                           local.Contains("no-reply", StringComparison.Ordinal) ||
                           local.Contains("no_reply", StringComparison.Ordinal) ||
                           local.Contains("donotreply", StringComparison.Ordinal) ||
                           local.Contains("do-not-reply", StringComparison.Ordinal) ||
                           local.Contains("mailer-daemon", StringComparison.Ordinal) ||
                           local is "postmaster" or "bounce" or "bounces" or "daemon" or "autotest";

        var strongVerpPrefix = local.StartsWith("bounce+", StringComparison.Ordinal) ||
                               local.StartsWith("bounce-", StringComparison.Ordinal) ||
                               local.StartsWith("bounce_", StringComparison.Ordinal) ||
                               local.StartsWith("bounces+", StringComparison.Ordinal) ||
                               local.StartsWith("bounces-", StringComparison.Ordinal) ||
                               local.StartsWith("bounces_", StringComparison.Ordinal) ||
                               local.StartsWith("bnc+", StringComparison.Ordinal) ||
                               local.StartsWith("bnc-", StringComparison.Ordinal) ||
                               local.StartsWith("pm_bounces", StringComparison.Ordinal) ||
                               local.StartsWith("prvs=", StringComparison.Ordinal) ||
                               local.StartsWith("srs0=", StringComparison.Ordinal) ||
                               local.StartsWith("srs1=", StringComparison.Ordinal) ||
                               local.StartsWith("btv1==", StringComparison.Ordinal) ||
                               local.StartsWith("msprvs1=", StringComparison.Ordinal) ||
                               local.Contains("+caf_=", StringComparison.Ordinal);

        // Either the name or the prefix tests alone classify the address.
        if (noReplyLocal || strongVerpPrefix)
        {
            return true;
        }

        // A domain ending with the listed suffix, or a local part of at least 24 characters
        // starting with one of the listed digit prefixes, also counts.
        if (domain.EndsWith("amazonses.com", StringComparison.Ordinal) ||
            (local.Length >= 24 && (local.StartsWith("010001", StringComparison.Ordinal) ||
                local.StartsWith("010101", StringComparison.Ordinal) ||
                local.StartsWith("010201", StringComparison.Ordinal))))
        {
            // These match even when the local part has no no-reply wording.
            return true;
        }

        if (domain.StartsWith("bounce.", StringComparison.Ordinal) ||
            domain.StartsWith("bounces.", StringComparison.Ordinal) ||
            domain.StartsWith("return.", StringComparison.Ordinal))
        {
            // The local part does not matter for this case.
            return true;
        }

        // Anything else is treated as a normal personal or role address.
        return false;
    }

    /// <summary>
    /// MX-Existenzpruefung: liefert die zustellbaren MX-Ziele (nach Preference) oder den
    /// Ablehnungsgrund. NXDOMAIN und Null-MX (RFC 7505) werden abgelehnt; Resolver-Fehler
    /// fuehren nicht zur Ablehnung.
    /// </summary>
    private async Task<(IReadOnlyList<string> MxHosts, string? FailReason)> ResolveRoutableMailHostsAsync(string domain, CancellationToken ct)
    {
        // Any thrown error, including cancellation, ends in the catch and accepts the domain as
        // its own host.
        try
        {
            // One MX query; its response code decides between NXDOMAIN rejection, error acceptance
            // and record evaluation.
            var mxResponse = await _dns.QueryAsync(domain, DnsClient.QueryType.MX, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // Only NXDOMAIN rejects; SERVFAIL or another resolver error accepts, as a thrown error
            // does below, and an empty answer goes on to the MX/A checks.
            if (mxResponse.Header.ResponseCode == DnsClient.DnsHeaderResponseCode.NotExistentDomain)
            {
                // The only case that rejects without looking at any records.
                return (Array.Empty<string>(), $"Domain '{domain}' existiert nicht (NXDOMAIN)");
            }
            if (mxResponse.HasError)
            {
                // The domain stands in as its own host so the callout still has a target.
                return (new[] { domain }, null);
            }

            // Lower preference values come first, so index 0 is the preferred exchanger and the
            // one probed by the callout.
            var mxRecords = mxResponse.Answers.MxRecords().OrderBy(m => m.Preference).ToList();
            if (mxRecords.Count > 0)
            {
                // A single MX with an empty or "." exchange is a Null MX, which means the domain
                // declares it receives no mail.
                if (mxRecords.Count == 1 && (string.IsNullOrWhiteSpace(mxRecords[0].Exchange.Value) || mxRecords[0].Exchange.Value == "."))
                {
                    return (Array.Empty<string>(), $"Domain '{domain}' publiziert Null-MX (RFC 7505 - kein E-Mail-Versand erlaubt)");
                }
                // Untaugliche MX-Ziele filtern: localhost/0.0.0.0/127.0.0.1 und Hosts ohne oeffentliche IP.
                var validHosts = new List<string>();
                // At most the three most preferred exchangers are checked, bounding DNS work at
                // two queries per host.
                foreach (var mx in mxRecords.Take(3))
                {
                    // Trims dots and lowercases, so "Mx1.Example.org." becomes "mx1.example.org".
                    var exch = (mx.Exchange.Value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
                    // Obvious local or placeholder names are skipped without a DNS query.
                    if (exch.Length == 0 || exch == "localhost" || exch == "0.0.0.0" || exch == "127.0.0.1") continue;
                    // ResolvesToPublicIpAsync accepts on resolver errors, so a host that cannot be
                    // looked up still counts as valid here.
                    if (await ResolvesToPublicIpAsync(exch, ct).ConfigureAwait(false)) validHosts.Add(exch);
                }
                // Rejects only when none of the checked exchangers has a public address.
                return validHosts.Count > 0
                    ? (validHosts, null)
                    : (Array.Empty<string>(), $"MX-Eintraege fuer '{domain}' zeigen auf keine erreichbare oeffentliche IP");
            }

            // Kein MX-Record: laut RFC darf A oder AAAA direkt anstelle MX verwendet werden
            if (await ResolvesToPublicIpAsync(domain, ct).ConfigureAwait(false))
            {
                // The domain itself becomes the only host, so the callout connects to its A/AAAA
                // address.
                return (new[] { domain }, null);
            }

            // Both the MX and the implicit A/AAAA route failed, so the domain is rejected.
            return (Array.Empty<string>(), $"Weder MX- noch oeffentliche A/AAAA-Eintraege fuer '{domain}' gefunden");
        }
        catch
        {
            // Im Zweifel lieber Mail akzeptieren als wegen Aufloesungsfehlern zu blocken
            return (new[] { domain }, null);
        }
    }

    /// <summary>
    /// Accepts a literal IP only when it is public; for names, a public A record wins and AAAA is
    /// queried only after no public A.
    /// </summary>
    private async Task<bool> ResolvesToPublicIpAsync(string host, CancellationToken ct)
    {
        // Literal addresses skip DNS and go through the same range test.
        if (IPAddress.TryParse(host, out var literalIp))
        {
            return IsPublicRoutableIp(literalIp);
        }

        try
        {
            // An A answer containing only private or loopback addresses does not count.
            var aResponse = await _dns.QueryAsync(host, DnsClient.QueryType.A, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // One public address among several is enough.
            if (aResponse.Answers.ARecords().Any(r => IsPublicRoutableIp(r.Address))) return true;

            // Queried only when no public IPv4 address was found.
            var aaaaResponse = await _dns.QueryAsync(host, DnsClient.QueryType.AAAA, DnsClient.QueryClass.IN, ct).ConfigureAwait(false);
            // IPv6 addresses go through the same public-range test as IPv4.
            if (aaaaResponse.Answers.AaaaRecords().Any(r => IsPublicRoutableIp(r.Address))) return true;
            // A resolver error other than NXDOMAIN (e.g. SERVFAIL) accepts, as a thrown error does.
            if (new[] { aResponse, aaaaResponse }.Any(r => r.HasError && r.Header.ResponseCode != DnsClient.DnsHeaderResponseCode.NotExistentDomain)) return true;
        }
        catch
        {
            // Resolver nicht erreichbar - im Zweifel akzeptieren, nicht blocken 
            return true;
        }

        // Reached when both queries answered cleanly, or with NXDOMAIN, and held no public
        // address.
        return false;
    }

    /// <summary>
    /// A byte-range test with no DNS involved. Families other than IPv4 and IPv6 always give false.
    /// </summary>
    private static bool IsPublicRoutableIp(IPAddress ip)
    {
        // Loopback and unspecified addresses of both families are excluded before the byte checks.
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6None))
        {
            return false;
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        // Reads raw bytes in network order; the length checks guard the indexing below.
        var bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork && bytes.Length == 4)
        {
            // 0.0.0.0/8, 10.0.0.0/8, 127.0.0.0/8
            if (bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127) return false;
            // 169.254.0.0/16 (link-local)
            if (bytes[0] == 169 && bytes[1] == 254) return false;
            // 172.16.0.0/12
            if (bytes[0] == 172 && bytes[1] is >= 16 and <= 31) return false;
            // 192.168.0.0/16
            if (bytes[0] == 192 && bytes[1] == 168) return false;
            // Multicast/reserved ab 224.0.0.0
            if (bytes[0] >= 224) return false;
            // Any IPv4 address outside the listed ranges counts as public.
            return true;
        }
        else if (ip.AddressFamily == AddressFamily.InterNetworkV6 && bytes.Length == 16)
        {
            // Link-local fe80::/10
            if (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80) return false;
            // Unique-local fc00::/7
            if ((bytes[0] & 0xfe) == 0xfc) return false;
            // Only link-local and unique-local are excluded for IPv6. For example fd00::1 gives
            // 0xfd & 0xfe = 0xfc and is rejected.
            return true;
        }

        // Mismatched byte lengths or other address families are not routable.
        return false;
    }

    /// <summary>
    /// One SMTP verdict with its own expiry. Lifetimes differ by outcome, from five minutes for a
    /// busy fail-open up to two hours for a clean answer.
    /// </summary>
    private sealed record CachedCalloutVerdict(
        bool Exists,
        bool IsCatchAll,
        string? Error,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Runs at most one SMTP conversation per call: greeting, EHLO, null MAIL FROM, RCPT TO for the
    /// sender and, after a 2xx, RCPT TO for a random address. Only a 5xx to the first RCPT gives
    /// Exists false; every other failure is fail-open. All network outcomes go through Cache except
    /// the semaphore-busy case.
    /// </summary>
    private async Task<CachedCalloutVerdict> ProbeSenderMailboxCachedAsync(
        string senderAddress,
        string senderDomain,
        string mxHost,
        int timeoutMs,
        CancellationToken ct)
    {
        // One timestamp taken at the start sets every expiry in this call, so the time spent in
        // the conversation does not lengthen the lifetime.
        var now = DateTimeOffset.UtcNow;
        // Returned without caching and with an expiry of now, so nothing about this address is
        // remembered.
        if (senderAddress.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            // Zeilenumbrueche wuerden in SMTP-Befehle einfliessen: keine Pruefung, fail-open
            return new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now);
        }

        // A valid entry answers without a connection; an expired entry is simply replaced later by
        // Cache.
        if (_calloutCache.TryGetValue(senderAddress, out var cached) && cached.ExpiresAtUtc > now)
        {
            // Cached verdicts are returned as stored.
            return cached;
        }

        // Opportunistic cleanup of expired entries once more than 4096 exist. Removing entries
        // while enumerating a ConcurrentDictionary is allowed.
        if (_calloutCache.Count > 4096)
        {
            // Only expired entries are removed here; the hard cap is enforced in Cache.
            foreach (var kvp in _calloutCache)
            {
                if (kvp.Value.ExpiresAtUtc <= now)
                {
                    _calloutCache.TryRemove(kvp.Key, out _);
                }
            }
        }

        // A zero timeout makes this a try-enter. Because this return sits before the try block,
        // the finally Release only runs after a slot was really taken.
        if (!await _calloutConcurrency.WaitAsync(0, ct).ConfigureAwait(false))
        {
            // Zu viele parallele SMTP-Callouts: fail-open mit kurzer Gueltigkeit statt blockierend
            return new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now.AddMinutes(5));
        }

        try
        {
            // Linking keeps the caller's cancellation and adds the timeout, so one token bounds
            // connect, every write and every read.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A timeout cancels the token, and the resulting exception lands in the catch as a
            // fail-open verdict cached for ten minutes.
            linkedCts.CancelAfter(timeoutMs);
            var token = linkedCts.Token;

            // Connects to port 25 of the MX host; disposal closes the socket whichever way the
            // method exits.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(mxHost, 25, token).ConfigureAwait(false);
            await using var stream = tcp.GetStream();
            // leaveOpen keeps the stream usable for writes after the reader is disposed. The
            // reader only decodes replies, and commands are written to the stream directly.
            using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

            // The greeting must be read before any command so replies stay paired with their
            // commands.
            var greeting = await ReadSmtpResponseAsync(reader, token).ConfigureAwait(false);
            // A missing or non-2xx greeting gives a fail-open verdict cached for fifteen minutes.
            if (greeting == null || !greeting.StartsWith('2'))
            {
                // No QUIT is sent here; disposing the client closes the connection.
                return Cache(senderAddress, new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now.AddMinutes(15)));
            }

            // Uses a fixed EHLO name, and replies are read line by line until the last line of the
            // multi-line answer.
            await SendCmdAsync(stream, "EHLO verify.local\r\n", token).ConfigureAwait(false);
            var ehlo = await ReadSmtpResponseAsync(reader, token).ConfigureAwait(false);
            // Refused EHLO is treated like a refused greeting.
            if (ehlo == null || !ehlo.StartsWith('2'))
            {
                return Cache(senderAddress, new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now.AddMinutes(15)));
            }

            // A null reverse-path, so the probe cannot bounce mail back to any sender.
            await SendCmdAsync(stream, "MAIL FROM:<>\r\n", token).ConfigureAwait(false);
            var mailResp = await ReadSmtpResponseAsync(reader, token).ConfigureAwait(false);
            // If the server refuses even the null sender, no mailbox verdict is possible; it is
            // cached as existing for thirty minutes.
            if (mailResp == null || !mailResp.StartsWith('2'))
            {
                await SendCmdAsync(stream, "QUIT\r\n", token).ConfigureAwait(false);
                return Cache(senderAddress, new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now.AddMinutes(30)));
            }

            // The address was checked for CR and LF earlier, so it cannot add a second command to
            // the line.
            await SendCmdAsync(stream, $"RCPT TO:<{senderAddress}>\r\n", token).ConfigureAwait(false);
            var rcptResp = await ReadSmtpResponseAsync(reader, token).ConfigureAwait(false);
            // Only a permanent 5xx reply proves the mailbox is refused. 4xx and missing replies
            // fall through and count as existing.
            if (rcptResp != null && rcptResp.StartsWith('5'))
            {
                await SendCmdAsync(stream, "QUIT\r\n", token).ConfigureAwait(false);
                // Clipping to 120 characters keeps long server text out of hit details and reject
                // reasons.
                var clippedError = rcptResp.Length > 120 ? rcptResp[..120] : rcptResp;
                // Negative verdicts are cached for one hour.
                return Cache(senderAddress, new CachedCalloutVerdict(Exists: false, IsCatchAll: false, Error: clippedError, ExpiresAtUtc: now.AddHours(1)));
            }

            // Sonde 2 nur bei 2xx-Antwort auf Sonde 1 ist aussagekraeftig.
            bool isCatchAll = false;
            // The random-address probe runs only after a 2xx for the real address, since otherwise
            // the comparison says nothing.
            if (rcptResp != null && rcptResp.StartsWith('2'))
            {
                // "nxvrfy-" (7 characters) plus the 32-hex-digit GUID is cut to 20 characters,
                // giving "nxvrfy-" and 13 hex digits at the sender domain.
                var probeBogus = $"nxvrfy-{Guid.NewGuid():N}"[..20] + $"@{senderDomain}";
                await SendCmdAsync(stream, $"RCPT TO:<{probeBogus}>\r\n", token).ConfigureAwait(false);
                var bogusResp = await ReadSmtpResponseAsync(reader, token).ConfigureAwait(false);
                // A 2xx for the random address marks the server as catch-all; any other reply
                // leaves it false.
                isCatchAll = bogusResp != null && bogusResp.StartsWith('2');
            }

            await SendCmdAsync(stream, "QUIT\r\n", token).ConfigureAwait(false);
            // Positive verdicts, with or without catch-all, are cached for two hours, the longest
            // lifetime used.
            return Cache(senderAddress, new CachedCalloutVerdict(Exists: true, IsCatchAll: isCatchAll, Error: null, ExpiresAtUtc: now.AddHours(2)));
        }
        catch
        {
            // Nicht erreichbar/Timeout => kurz cachen + fail-open
            return Cache(senderAddress, new CachedCalloutVerdict(Exists: true, IsCatchAll: false, Error: null, ExpiresAtUtc: now.AddMinutes(10)));
        }
        finally
        {
            // Runs on every exit from the try block, including exceptions, so each acquired slot
            // is returned exactly once.
            _calloutConcurrency.Release();
        }
    }

    /// <summary>
    /// Stores the verdict under the address and returns it, so callers can write the cache and
    /// return in one expression.
    /// </summary>
    private CachedCalloutVerdict Cache(string key, CachedCalloutVerdict verdict)
    {
        // Checked before each insert, so the count stays near the cap even under address rotation.
        if (_calloutCache.Count >= MaxCalloutCacheEntries)
        {
            // Zuerst abgelaufene Eintraege entfernen, danach harte Kappung durch
            // Entfernen eines festen Blocks, damit Adressrotation keinen
            // unbegrenzten Speicher belegt.
            var now = DateTimeOffset.UtcNow;
            // Uses a fresh timestamp for expiry, unlike the probe's start time.
            foreach (var kvp in _calloutCache)
            {
                if (kvp.Value.ExpiresAtUtc <= now) _calloutCache.TryRemove(kvp.Key, out _);
            }
            // If expiry pruning freed too little, the first 2048 keys the enumeration yields are
            // dropped, whether they are still valid or not.
            if (_calloutCache.Count >= MaxCalloutCacheEntries)
            {
                var overflow = 2048;
                foreach (var victim in _calloutCache.Keys.Take(overflow))
                {
                    _calloutCache.TryRemove(victim, out _);
                }
            }
        }
        // Overwrites any existing entry for the same address, including expired ones.
        _calloutCache[key] = verdict;
        return verdict;
    }

    /// <summary>
    /// Writes the command as ASCII and flushes, so the server sees it before the reply is awaited.
    /// Non-ASCII characters are written as '?'.
    /// </summary>
    private static async Task SendCmdAsync(NetworkStream s, string cmd, CancellationToken ct)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(cmd);
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one SMTP reply of up to 16 lines, each capped at 2048 characters. It returns the final
    /// line, or the last line read if the limit is hit, and null when the connection closes before
    /// any data.
    /// </summary>
    private static async Task<string?> ReadSmtpResponseAsync(StreamReader reader, CancellationToken ct)
    {
        // Keeps the previous line so an early end of stream still yields the last complete line.
        var last = (string?)null;
        var oneChar = new char[1];
        var sb = new StringBuilder(128);
        // The 16-line limit bounds how long a server can extend one reply.
        for (var i = 0; i < 16; i++)
        {
            sb.Clear();
            var gotAny = false;
            while (sb.Length < 2048)
            {
                // One character per read keeps the reader from consuming bytes of a later reply
                // before the next command is sent.
                var read = await reader.ReadAsync(oneChar.AsMemory(0, 1), ct).ConfigureAwait(false);
                // End of stream ends the current line, whatever it holds.
                if (read == 0) break;
                gotAny = true;
                var current = oneChar[0];
                // A line ends at LF, and CR is dropped, so both CRLF and bare LF endings work.
                if (current == '\n') break;
                if (current != '\r') sb.Append(current);
            }
            // Nothing read at all means the connection closed; the previous line, or null on the
            // first pass, is returned.
            if (!gotAny && sb.Length == 0) return last;
            var line = sb.ToString();
            // Tracked before the continuation check so the loop limit returns the most recent
            // line.
            last = line;
            // Mehrzeilige Antworten: "250-xyz" ... "250 xyz" (kein '-' im 4. Zeichen = Endzeile)
            if (line.Length < 4 || line[3] != '-') return line;
        }
        // Reached only after 16 continuation lines; the last one is returned even though it
        // carries a '-'.
        return last;
    }
}
