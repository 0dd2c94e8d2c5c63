/*
 * Checks a received message's SPF, DKIM, DMARC and ARC results, formats them as an
 * Authentication-Results value, and seals outgoing forwarded messages with an ARC set.
 * EvaluateAllAsync runs the checks in a fixed order. SPF uses the envelope sender or HELO domain,
 * then DKIM runs over the message signatures. DMARC then combines both results with the From
 * domain's policy, and ARC is checked only when an ARC-Authentication-Results header exists. All
 * DNS traffic goes through the injected IDnsAuthResolver; MimeKit's verifiers reach it through the
 * nested adapter. One linked cancellation budget covers every stage, and when it runs out, the
 * stages already finished are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;
using Evribex.Core.Domain;
using Evribex.Core.Diagnostics;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Evaluates RFC 7208 SPF, RFC 6376 DKIM, RFC 7489 DMARC and RFC 8617 ARC for received messages,
/// and adds ARC sets to messages that are forwarded.
/// </summary>
public sealed class SpfDkimDmarcArcService
{
    /// <summary>
    /// Per-message cap on DKIM-Signature headers cryptographically verified, RFC 6376 §6.1.1: a
    /// message may carry any number of signatures; verifying every one is unbounded-CPU fanout, so
    /// only the first N are verified and the rest are ignored. A single valid aligned signature
    /// still yields pass; an attacker can no longer force N RSA verifies per message.
    /// </summary>
    public const int MaxDkimSignaturesVerified = 5;

    /// <summary>
    /// Single DNS source for every lookup in this class, including MimeKit DKIM and ARC key lookups
    /// made through ResolverBackedMimeKitDnsResolver.
    /// </summary>
    private IDnsAuthResolver _resolver;
    private readonly IExceptionRecorder _exceptions;

    public SpfDkimDmarcArcService(IDnsAuthResolver dnsResolver, IExceptionRecorder? exceptionRecorder = null)
    {
        _resolver = dnsResolver;
        // A null recorder is replaced by NullExceptionRecorder.Instance, so later Record calls
        // never need a null check.
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    /// <summary>Wall-clock limit applied to the whole authentication evaluation.</summary>
    public TimeSpan EvaluationBudget { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Evaluates SPF for the client IP against the domain of the envelope sender or HELO host.
    /// </summary>
    public async Task<string> EvaluateSpfAsync(IPAddress clientIp, string envelopeFromOrHeloDomain, CancellationToken ct = default)
    {
        var domain = ExtractDomainOrSelf(envelopeFromOrHeloDomain);
        if (string.IsNullOrWhiteSpace(domain)) return "none";

        var normalizedIp = clientIp.IsIPv4MappedToIPv6 ? clientIp.MapToIPv4() : clientIp;
        // Holds the domains on the current include/redirect path, compared case-insensitively; it
        // is shared by reference with every nested call.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One counter object is passed into every recursive call, so includes, redirects and MX
        // hosts all draw from the same limit of 10.
        var lookups = new LookupCounter();
        return await EvaluateSpfDomainAsync(normalizedIp, domain, visited, lookups, ct).ConfigureAwait(false);
    }

    /// <summary>Mutable DNS lookup tally shared across a nested SPF evaluation (RFC 7208 §4.6.4).</summary>
    private sealed class LookupCounter { public int Count; }

    /// <summary>
    /// Recursive worker for one domain's SPF record. It returns the qualifier result of the first
    /// matching mechanism, otherwise the redirect target's result, otherwise neutral.
    /// </summary>
    private async Task<string> EvaluateSpfDomainAsync(IPAddress clientIp, string domain, HashSet<string> visited, LookupCounter lookups, CancellationToken ct)
    {
        // Seeing a domain again on the current path means an include or redirect loop, so the
        // result is permerror.
        if (!visited.Add(domain)) return "permerror";

        // The record must start with the exact "v=spf1" token, followed by nothing or by
        // whitespace; the length of 6 is the length of that token.
        var records = (await _resolver.QueryTxtAsync(domain, ct).ConfigureAwait(false))
            .Where(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase) && (t.Length == 6 || char.IsWhiteSpace(t[6]))) // exact SPF version token, not "v=spf10"
            .ToArray();

        if (records.Length == 0) return "none";
        // Publishing more than one SPF record makes the domain's policy ambiguous, so the result
        // is permerror.
        if (records.Length > 1) return "permerror";

        // Drops the six-character version token and splits the remaining terms on single spaces,
        // dropping empty entries.
        var mechanisms = records[0].Substring(6).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? redirectTarget = null;

        foreach (var mech in mechanisms)
        {
            // The redirect is only remembered here and is applied after the loop; if several
            // redirect= terms appear, the last one wins.
            if (mech.StartsWith("redirect=", StringComparison.OrdinalIgnoreCase))
            {
                redirectTarget = mech.Substring(9).Trim();
                continue;
            }
            // The explanation modifier has no effect on the result, so it is skipped without
            // costing a lookup.
            if (mech.StartsWith("exp=", StringComparison.OrdinalIgnoreCase)) continue;

            char qualifier = '+';
            var currentMech = mech;
            // A leading qualifier character is removed; terms without one default to '+', so a
            // match means pass.
            if (currentMech[0] is '+' or '-' or '?' or '~')
            {
                qualifier = currentMech[0];
                currentMech = currentMech.Substring(1);
            }

            var resultIfMatched = qualifier switch
            {
                '+' => "pass",
                '-' => "fail",
                '~' => "softfail",
                '?' => "neutral",
                _ => "neutral"
            };

            // "all" always ends evaluation. Any redirect= in the same record is never applied,
            // because the return happens before the loop finishes.
            if (currentMech.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                return resultIfMatched;
            }
            if (currentMech.StartsWith("ip4:", StringComparison.OrdinalIgnoreCase) || currentMech.StartsWith("ip6:", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the four-character "ip4:" or "ip6:" prefix. These terms need no DNS query,
                // so they never count toward the lookup limit.
                var cidrOrIp = currentMech.Substring(4);
                if (MatchesIpOrCidr(clientIp, cidrOrIp))
                {
                    return resultIfMatched;
                }
            }
            else
            {
                // Every term that is neither all nor ip4/ip6 spends a lookup here, including terms
                // such as ptr or exists, which no branch below handles. Those unhandled terms
                // never match.
                if (++lookups.Count > 10) return "permerror"; // RFC 7208 §4.6.4: ≤10 DNS-querying mechanisms/modifiers per evaluation

                if (currentMech.StartsWith("include:", StringComparison.OrdinalIgnoreCase))
                {
                    var includeDomain = currentMech.Substring(8).Trim();
                    var nestedResult = await EvaluateSpfDomainAsync(clientIp, includeDomain, visited, lookups, ct).ConfigureAwait(false);
                    // Removing the domain after it returns means only a true cycle fails. The same
                    // domain may still be included twice in sibling positions.
                    visited.Remove(includeDomain); // only the current include/redirect path counts as a loop
                    if (nestedResult == "permerror") return "permerror";
                    if (nestedResult == "temperror") return "temperror";
                    // Only a nested pass counts as a match, and it is mapped through this term's
                    // qualifier, so "-include:x" gives fail when x passes. A nested fail,
                    // softfail, neutral or none just moves on to the next term.
                    if (nestedResult == "pass")
                    {
                        return resultIfMatched; // maps to pass, fail, softfail, or neutral
                    }
                }
                else if (currentMech.Equals("a", StringComparison.OrdinalIgnoreCase) || currentMech.StartsWith("a:", StringComparison.OrdinalIgnoreCase))
                {
                    // "a" checks the current domain and "a:host" checks host; the text "a:" with
                    // nothing after it also falls back to the current domain.
                    var aTarget = currentMech.Length > 2 ? currentMech.Substring(2) : domain;
                    var ips = await _resolver.QueryHostAddressesAsync(aTarget, ct).ConfigureAwait(false);
                    if (ips.Any(a => NormalizeIp(a).Equals(clientIp)))
                    {
                        return resultIfMatched;
                    }
                }
                else if (currentMech.Equals("mx", StringComparison.OrdinalIgnoreCase) || currentMech.StartsWith("mx:", StringComparison.OrdinalIgnoreCase))
                {
                    // Same target rule as the a mechanism: "mx" uses the current domain and
                    // "mx:host" uses host.
                    var mxTarget = currentMech.Length > 3 ? currentMech.Substring(3) : domain;
                    var mxHosts = await _resolver.QueryMxHostsAsync(mxTarget, ct).ConfigureAwait(false);
                    foreach (var host in mxHosts)
                    {
                        // Every exchange host adds to the count, so an "mx" term that returns
                        // three hosts uses 4 of the 10 lookups.
                        if (++lookups.Count > 10) return "permerror"; // each MX exchange hostname is its own DNS lookup, shared budget with include/a
                        var ips = await _resolver.QueryHostAddressesAsync(host, ct).ConfigureAwait(false);
                        if (ips.Any(a => NormalizeIp(a).Equals(clientIp)))
                        {
                            return resultIfMatched;
                        }
                    }
                }
            }
        }

        // Apply redirect modifier if no mechanism matched.
        if (!string.IsNullOrEmpty(redirectTarget))
        {
            // The redirect spends one lookup before it recurses; the target domain's result is
            // returned as it is.
            if (++lookups.Count > 10) return "permerror";
            var redirectResult = await EvaluateSpfDomainAsync(clientIp, redirectTarget, visited, lookups, ct).ConfigureAwait(false);
            visited.Remove(redirectTarget);
            return redirectResult;
        }

        return "neutral"; // RFC 7208 §4.7: falling through all mechanisms with no terminating match is "neutral", never "softfail"
    }

    /// <summary>
    /// Verifies the message's DKIM signatures, preferring a valid signature aligned with the header.from domain.
    /// </summary>
    public async Task<(string Result, string? Domain)> VerifyDkimAsync(MimeMessage message, string? headerFromDomain, CancellationToken ct = default)
    {
        // Cap the number of signatures we cryptographically verify (see MaxDkimSignaturesVerified):
        // of those we do verify, only MimeKit-valid+aligned signatures count toward pass.
        var dkimHeaders = message.Headers
            .Where(h => h.Id == HeaderId.DkimSignature)
            .Take(MaxDkimSignaturesVerified)
            .ToArray();
        // No DKIM-Signature header (or none within the first MaxDkimSignaturesVerified) gives
        // none, not fail.
        if (dkimHeaders.Length == 0) return ("none", null);

        // A fresh adapter and verifier are made on each call, so no verifier state is carried
        // between messages.
        var dnsResolver = new ResolverBackedMimeKitDnsResolver(_resolver);
        var verifier = new DkimVerifier(dnsResolver);
        verifier.Disable(DkimSignatureAlgorithm.RsaSha1);

        string? anyValidDomain = null;
        bool sawInvalid = false;
        foreach (var hdr in dkimHeaders)
        {
            ct.ThrowIfCancellationRequested();

            // RFC 8301: rsa-sha1 signatures are not accepted; they count as failed signatures.
            if (hdr.Value.Contains("rsa-sha1", StringComparison.OrdinalIgnoreCase))
            {
                // This is a plain substring test, so any signature whose header value contains
                // "rsa-sha1" anywhere is counted as invalid without being verified.
                sawInvalid = true;
                continue;
            }

            try
            {
                var valid = await verifier.VerifyAsync(message, hdr, ct).ConfigureAwait(false);
                if (valid)
                {
                    var candidateDomain = ExtractTagValue(hdr.Value, "d");
                    // Only the first valid signature's d= domain is kept, as the fallback result
                    // if no later signature aligns.
                    anyValidDomain ??= candidateDomain;

                    // The first valid signature whose d= domain relaxed-aligns with the From
                    // domain ends the loop with pass. Without a From domain, this branch never
                    // runs.
                    if (headerFromDomain != null && candidateDomain != null && IsRelaxedAligned(candidateDomain, headerFromDomain))
                    {
                        return ("pass", candidateDomain);
                    }
                }
                else
                {
                    sawInvalid = true;
                }
            }
            catch (Exception ex)
            {
                // If the caller's token caused the exception, cancellation propagates; any other
                // failure is recorded and counts as an invalid signature.
                ct.ThrowIfCancellationRequested();
                _exceptions.Record(ex, "EmailAuth", "VerifyDkim");
                sawInvalid = true;
            }
        }

        ct.ThrowIfCancellationRequested();
        if (anyValidDomain != null)
        {
            // The fallback domain comes from the first valid signature, so DMARC can still judge
            // alignment on its own terms.
            return ("pass", anyValidDomain); // cryptographically valid, just not aligned with header.from
        }
        // fail only when some signature was checked and rejected; otherwise none.
        return sawInvalid ? ("fail", null) : ("none", null);
    }

    /// <summary>
    /// Evaluates RFC 7489 DMARC for the header.from domain from its published DNS record.
    /// </summary>
    public async Task<(string Result, string Policy)> EvaluateDmarcAsync(string? headerFromDomain, string spfResult, string? spfDomain, string dkimResult, string? dkimDomain, CancellationToken ct = default)
    {
        // A missing From domain means no DMARC record can be looked up, so both result and policy
        // are none.
        if (string.IsNullOrWhiteSpace(headerFromDomain)) return ("none", "none");
        var normalizedDomain = headerFromDomain.Trim().ToLowerInvariant();

        // Only the first TXT string starting with "v=DMARC1" is used; any other records are
        // ignored.
        var records = (await _resolver.QueryTxtAsync("_dmarc." + normalizedDomain, ct).ConfigureAwait(false))
            .FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));

        // RFC 7489 §6.6.3: no _dmarc record on the exact header.from domain — fall back to the Organizational
        // Domain (via the public-suffix list). Only have to check when the input wasn't already the
        // organizational domain (that would just re-look-up the same record).
        var foundViaOrgDomain = false;
        if (records == null)
        {
            // For example, mail.example.co.uk with no record falls back to _dmarc.example.co.uk;
            // the fallback is skipped when the organizational domain equals the input.
            var orgDomain = GetOrganizationalDomain(normalizedDomain);
            if (!orgDomain.Equals(normalizedDomain, StringComparison.OrdinalIgnoreCase))
            {
                records = (await _resolver.QueryTxtAsync("_dmarc." + orgDomain, ct).ConfigureAwait(false))
                    .FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));
                // This flag chooses the subdomain policy tag below, and is set only when the
                // fallback query actually found a record.
                foundViaOrgDomain = records != null;
            }
        }

        if (records == null) return ("none", "none");

        var rawPolicy = !foundViaOrgDomain
            ? ExtractTagValue(records, "p")
            : (ExtractTagValue(records, "sp") ?? ExtractTagValue(records, "p")); // RFC 7489 §6.6.3(d): subdomains fall back to the org domain's policy only when sp is absent
        // A record with no usable p tag is treated as policy none.
        rawPolicy ??= "none";
        var policy = rawPolicy.ToLowerInvariant();
        if (policy != "none" && policy != "quarantine" && policy != "reject")
        {
            policy = "none"; // RFC 7489 §6.3: unrecognized policy tag value is treated as p=none
        }
        // Only the value "s" selects strict alignment; a missing tag or any other value means
        // relaxed.
        var aspf = string.Equals(ExtractTagValue(records, "aspf"), "s", StringComparison.OrdinalIgnoreCase) ? "s" : "r";
        var adkim = string.Equals(ExtractTagValue(records, "adkim"), "s", StringComparison.OrdinalIgnoreCase) ? "s" : "r";

        // Alignment: relaxed -> Organizational Domain (public-suffix aware, RFC 7489 §3.1.1); strict -> exact match.
        var spfAligned = spfResult == "pass" && !string.IsNullOrEmpty(spfDomain) && (aspf == "s" ? spfDomain.Equals(normalizedDomain, StringComparison.OrdinalIgnoreCase) : IsRelaxedAligned(spfDomain, normalizedDomain));
        var dkimAligned = dkimResult == "pass" && !string.IsNullOrEmpty(dkimDomain) && (adkim == "s" ? dkimDomain.Equals(normalizedDomain, StringComparison.OrdinalIgnoreCase) : IsRelaxedAligned(dkimDomain, normalizedDomain));

        // One aligned pass from either SPF or DKIM is enough for a DMARC pass; the policy is
        // returned unchanged, whatever the result.
        return ((spfAligned || dkimAligned) ? "pass" : "fail", policy);
    }

    /// <summary>
    /// Unified comprehensive evaluation combining all four standards.
    /// </summary>
    public async Task<EmailAuthSummary> EvaluateAllAsync(
        IPAddress remoteIp,
        string heloHost,
        string? envelopeFrom,
        string authServId,
        MimeMessage message,
        CancellationToken ct = default)
    {
        // An empty or null reverse-path ("<>") falls back to the HELO host as the SPF identity.
        var spfDomainInput = string.IsNullOrWhiteSpace(envelopeFrom) || envelopeFrom == "<>" ? heloHost : envelopeFrom;
        var spfDomain = ExtractDomainOrSelf(spfDomainInput);
        // Only the first From mailbox is used; a message without one leaves fromDomain null, and
        // later stages treat that as none.
        var fromDomain = message.From.Mailboxes.FirstOrDefault()?.Domain?.ToLowerInvariant();

        // Accumulate the final verdict results in local variables so EvaluationBudget can cancel mid-run while the partial verdict so far is still returned (degraded, not lost) rather than an exception escaping EvaluateAll to the caller.
        string spf = "temperror";
        // Stages that never finish before the budget fires keep temperror; ARC starts as none
        // because it only runs when ARC headers exist.
        string dkim = "temperror";
        string dmarc = "temperror";
        string dmarcPolicy = "none";
        string arc = "none";
        string? dkimDomain = null;

        using var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(ct); // SPF (incl. include/redirect/MX lookups), DKIM and DMARC DNS queries are bounded together by one shared EvaluationBudget: if it's exhausted, the partial verdict reached so far is returned (degraded, not fail-open-to-pass).
        // The linked source fires on the caller's cancellation or when EvaluationBudget has
        // passed, whichever comes first.
        budgetCts.CancelAfter(EvaluationBudget);
        var budgetToken = budgetCts.Token;
        try
        {
            // Stage A: SPF
            var resolvedSpf = AuthenticationResultsReader.IsDnsName(spfDomain)
                ? await EvaluateSpfAsync(remoteIp, spfDomain, budgetToken).ConfigureAwait(false)
                : "none";
            // The budget is checked before the result is stored, so an SPF result that finishes
            // after expiry is dropped and spf stays temperror.
            budgetToken.ThrowIfCancellationRequested(); // enforce budget across the whole SPF+DKIM+DMARC evaluation, not just one await
            spf = resolvedSpf;

            // Stage B: DKIM
            (dkim, dkimDomain) = await VerifyDkimAsync(message, fromDomain, budgetToken).ConfigureAwait(false);

            // Stage C: DMARC. A missing header.from domain yields "none"/"none" rather than an exception.
            var dmarcVerdict = await EvaluateDmarcAsync(fromDomain, spf, spfDomain, dkim, dkimDomain, budgetToken).ConfigureAwait(false);
            // Same store-after-check order as SPF: a DMARC verdict that finishes after the budget
            // fires is not recorded.
            budgetToken.ThrowIfCancellationRequested();
            (dmarc, dmarcPolicy) = dmarcVerdict;

            // Stage D: ARC
            if (message.Headers.Any(h => h.Id == HeaderId.ArcAuthenticationResults))
            {
                string arcVerdict;
                try
                {
                    var arcVerifier = new ArcVerifier(new ResolverBackedMimeKitDnsResolver(_resolver));
                    var arcResult = await arcVerifier.VerifyAsync(message, budgetToken).ConfigureAwait(false);
                    // Only the overall chain validation result matters; any value other than Pass
                    // is reported as fail.
                    arcVerdict = arcResult.Chain == ArcSignatureValidationResult.Pass ? "pass" : "fail";
                }
                catch (Exception ex)
                {
                    // A budget or caller cancellation inside ARC verification goes to the outer
                    // handler, not to a fail verdict.
                    budgetToken.ThrowIfCancellationRequested();
                    _exceptions.Record(ex, "EmailAuth", "VerifyArc");
                    arcVerdict = "fail";
                }
                budgetToken.ThrowIfCancellationRequested();
                arc = arcVerdict;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal EvaluationBudget fired (ct itself was not cancelled): report the partial verdict computed so far as degraded — never fail-open to pass.
            _exceptions.Record(new TimeoutException(
                $"E-mail authentication checks exceeded {EvaluationBudget.TotalSeconds:F0} s and were cut short."),
                "EmailAuth", "EvaluationBudget");
        }

        // Reached both after full completion and after budget expiry, so the header always
        // reflects whatever results were stored.
        var authResults = FormatAuthenticationResults(authServId, spf, spfDomain, dkim, dkimDomain, dmarc, fromDomain, arc);

        return new EmailAuthSummary(spf, dkim, dkimDomain, dmarc, dmarcPolicy, arc, authResults, spfDomain, fromDomain);
    }

    /// <summary>
    /// Builds a value such as "mx.example.org; spf=pass smtp.mailfrom=example.com; dkim=none;
    /// dmarc=fail header.from=example.com; arc=none"; header.d appears only when a DKIM domain is
    /// known.
    /// </summary>
    public static string FormatAuthenticationResults(string authServId, string spf, string spfDomain, string dkim, string? dkimDomain, string dmarc, string? fromDomain, string arc)
    {
        // Every embedded value is sanitized against header injection: domains and the server id go through
        // SanitizeDomainToken, and result tokens are echoed only when they look like DNS names, otherwise
        // they are replaced with "permerror".
        static string R(string v) => AuthenticationResultsReader.IsDnsName(v) ? v.ToLowerInvariant() : "permerror";
        var safeAuthServId = AuthenticationResultsReader.SanitizeDomainToken(authServId);
        var dkimDomainPart = dkimDomain != null ? " header.d=" + AuthenticationResultsReader.SanitizeDomainToken(dkimDomain) : string.Empty;
        // A missing From domain is written as "unknown" instead of an empty header.from value.
        var fromDomainPart = string.IsNullOrWhiteSpace(fromDomain) ? "unknown" : AuthenticationResultsReader.SanitizeDomainToken(fromDomain);
        return $"{safeAuthServId}; spf={R(spf)} smtp.mailfrom={AuthenticationResultsReader.SanitizeDomainToken(spfDomain)}; dkim={R(dkim)}{dkimDomainPart}; dmarc={R(dmarc)} header.from={fromDomainPart}; arc={R(arc)}";
    }

    /// <summary>
    /// Adds an RFC 8617 ARC set, signed with the forwarding domain's DKIM key, to a raw message.
    /// </summary>
    public byte[] SealArcChain(byte[] rawEmlBytes, MailDomain forwarderDomain, string authResultsValue)
    {
        if (string.IsNullOrWhiteSpace(forwarderDomain.DkimPrivateKeyPem))
        {
            // Without a private key, the original bytes are returned unchanged and no ARC headers
            // are added.
            return rawEmlBytes; // Cannot secure the chain without keys; the message flows forward normally
        }

        // Read-only stream over the caller's buffer; the input array is only read here.
        using var inStream = new MemoryStream(rawEmlBytes, false);
        var message = MimeMessage.Load(inStream);

        var privateKey = DkimSignerService.ParsePrivateKey(forwarderDomain.DkimPrivateKeyPem);
        // The algorithm follows the key type: Ed25519 keys sign with ed25519-sha256 and every
        // other key with rsa-sha256.
        var algorithm = privateKey is Ed25519PrivateKeyParameters ? DkimSignatureAlgorithm.Ed25519Sha256 : DkimSignatureAlgorithm.RsaSha256;
        // A missing selector defaults to "s1", which must match the DNS record that publishes this
        // domain's key.
        var selector = string.IsNullOrWhiteSpace(forwarderDomain.DkimSelector) ? "s1" : forwarderDomain.DkimSelector;

        // The signer is given the caller's Authentication-Results value, and it becomes the
        // ARC-Authentication-Results content.
        var customSigner = new CustomArcSigner(privateKey, forwarderDomain.Name, selector, algorithm, authResultsValue);
        customSigner.HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed;
        customSigner.BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed;

        // Preparing before signing makes the signature cover the 7-bit form that is written out,
        // not the form that was loaded.
        message.Prepare(EncodingConstraint.SevenBit);

        var signedHeaders = new List<HeaderId>
        {
            HeaderId.From,
            HeaderId.To,
            HeaderId.Subject,
            HeaderId.Date,
            HeaderId.MessageId,
            HeaderId.MimeVersion,
            HeaderId.ContentType
        };

        // Adds the ARC set covering the listed headers under relaxed/relaxed canonicalization.
        customSigner.Sign(message, signedHeaders);

        // Initial capacity is the input size plus room for the added ARC headers.
        using var outStream = new MemoryStream(rawEmlBytes.Length + 1024);
        // CRLF line endings are forced on output.
        message.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, outStream);
        return outStream.ToArray();
    }

    // --- Explicit CIDR network intersection handler ---
    private static bool MatchesIpOrCidr(IPAddress ip, string cidrOrIp)
    {
        // The family check stops an ip4 network from matching an IPv6 client, and the other way
        // round.
        if (IPNetwork.TryParse(cidrOrIp, out var network))
        {
            return network.BaseAddress.AddressFamily == ip.AddressFamily && network.Contains(ip);
        }
        if (IPAddress.TryParse(cidrOrIp, out var exactIp))
        {
            // A bare address must equal the client exactly after IPv4-mapped normalization; text
            // that parses as neither network nor address never matches.
            return NormalizeIp(exactIp).Equals(ip);
        }
        return false;
    }

    private static IPAddress NormalizeIp(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    private static string ExtractDomainOrSelf(string emailOrHost)
    {
        var trimmed = emailOrHost.Trim(new[] { '<', '>', ' ' }).ToLowerInvariant();
        var atIdx = trimmed.LastIndexOf('@');
        if (atIdx < 0) return trimmed;
        return trimmed[(atIdx + 1)..];
    }

    /// <summary>
    /// RFC 7489 §3.1.1 relaxed alignment, public-suffix aware: true iff both names share the same Organizational Domain
    /// (registrable domain per PublicSuffixList). A domain that is itself a public suffix (e.g. "co.uk") never
    /// relaxed-aligns to anything else; an identical string always aligns.
    /// </summary>
    public static bool IsRelaxedAligned(string candidateDomain, string fromDomain)
    {
        if (string.IsNullOrWhiteSpace(candidateDomain) || string.IsNullOrWhiteSpace(fromDomain)) return false;
        var candidate = candidateDomain.Trim().TrimEnd('.');
        var from = fromDomain.Trim().TrimEnd('.');
        // A trailing dot and letter case are ignored, so "Example.com." and "example.com" align
        // without a suffix lookup.
        if (candidate.Equals(from, StringComparison.OrdinalIgnoreCase)) return true;

        var psl = PublicSuffixList.Default;
        // A name that is itself a public suffix aligns only with an identical string, which the
        // check above already handled.
        if (psl.IsPublicSuffix(candidate) || psl.IsPublicSuffix(from)) return false;

        var candidateOrg = psl.GetOrganizationalDomain(candidate);
        var fromOrg = psl.GetOrganizationalDomain(from);
        // An empty organizational domain never aligns. Otherwise, for example, mail.example.com
        // and news.example.com both reduce to example.com and align.
        return candidateOrg.Length > 0 && candidateOrg.Equals(fromOrg, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetOrganizationalDomain(string domain) => PublicSuffixList.Default.GetOrganizationalDomain(domain);

    /// <summary>
    /// Parses "k=v; k=v" tag lists, as in DKIM-Signature and DMARC records. The first matching tag
    /// wins, names compare case-insensitively and values are trimmed; a missing tag gives null.
    /// </summary>
    private static string? ExtractTagValue(string tagList, string tagName)
    {
        var tags = tagList.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var t in tags)
        {
            // Splitting into at most two parts keeps any '=' inside the value, as in base64 data.
            var parts = t.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Equals(tagName, StringComparison.OrdinalIgnoreCase))
            {
                return parts[1];
            }
        }
        return null;
    }

    // --- Inner classes writing ARC cryptographic blocks directly ---
    private sealed class CustomArcSigner : ArcSigner
    {
        private string _authRes;

        public CustomArcSigner(AsymmetricKeyParameter key, string domain, string selector, DkimSignatureAlgorithm algorithm, string authRes)
            : base(key, domain, selector, algorithm)
        {
            _authRes = authRes;
        }

        protected override AuthenticationResults GenerateArcAuthenticationResults(FormatOptions options, MimeMessage message, CancellationToken cancellationToken)
        {
            // If the supplied text cannot be parsed, an empty result set for the signer's own
            // domain is sealed instead.
            if (!AuthenticationResults.TryParse(System.Text.Encoding.UTF8.GetBytes(_authRes), out var results))
            {
                return new AuthenticationResults(Domain);
            }
            return results;
        }

        protected override Task<AuthenticationResults> GenerateArcAuthenticationResultsAsync(FormatOptions options, MimeMessage message, CancellationToken cancellationToken)
        {
            // The async path reuses the synchronous parse, which does no I/O.
            return Task.FromResult(GenerateArcAuthenticationResults(options, message, cancellationToken));
        }
    }

    /// <summary>
    /// Lets MimeKit's DKIM and ARC verifiers send their key lookups through the same
    /// IDnsAuthResolver that SPF and DMARC use.
    /// </summary>
    private sealed class ResolverBackedMimeKitDnsResolver : IDnsResolver
    {
        private IDnsAuthResolver _resolver;

        public ResolverBackedMimeKitDnsResolver(IDnsAuthResolver resolver)
        {
            _resolver = resolver;
        }

        public DnsTxtResponse QueryTxt(string domain, CancellationToken cancellationToken = default)
        {
            // The synchronous interface member blocks on the async query.
            return QueryTxtAsync(domain, cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<DnsTxtResponse> QueryTxtAsync(string domain, CancellationToken cancellationToken = default)
        {
            var records = await _resolver.QueryTxtAsync(domain, cancellationToken).ConfigureAwait(false);
            // An empty TXT answer is reported to MimeKit as NameError, so a missing key record is
            // treated as a nonexistent name.
            return records.Count == 0
                ? new DnsTxtResponse(DnsQueryStatus.NameError) // no TXT data: reported as a name that was not found
                : new DnsTxtResponse(records);
        }
    }
}
