/*
 * Runs phishing analysis on demand for one stored message that belongs to the signed-in user and
 * returns the result as JSON. The endpoint loads the raw message, reads this server's own Received
 * and Authentication-Results headers, and builds an inspection context for PhishingHeuristics. It
 * also runs the attachment/content engine and adds its own checks for SPF, DKIM, DMARC and
 * Reply-To. RuleTitle and RuleDetail turn rule ids and German reason texts into the requested UI
 * language. All findings are summed into a score and mapped to a verdict, which is only reported
 * and never applied to the message.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Security.Inbound;
using Evribex.Security.EmailAuth;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using MimeKit;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Evribex.Server.Endpoints;

public static partial class PhishingCheckEndpoints
{
    /// <summary>
    /// Severity is set by the endpoint to "high" or "medium". Points is the score contribution, and
    /// all findings' Points are summed into the overall score.
    /// </summary>
    public sealed record Finding(string Severity, string Title, string Detail, double Points);

    /// <summary>Rule ids -> stable i18n keys (translated per language).</summary>
    private static readonly Dictionary<string, string> RuleKeys = new(StringComparer.Ordinal)
    {
        ["BRAND_IMPERSONATION"] = "server.phishing.rule.brandImpersonation",
        ["BRAND_IN_SUBJECT_FOREIGN_SENDER"] = "server.phishing.rule.brandInSubjectForeignSender",
        ["REPLY_TO_DOMAIN_MISMATCH"] = "server.phishing.replyToOtherDomain",
        ["URL_SUSPICIOUS_HOST"] = "server.phishing.rule.urlSuspiciousHost",
        ["URL_BRAND_MISMATCH"] = "server.phishing.rule.urlBrandMismatch",
        ["URL_TEXT_MISMATCH"] = "server.phishing.rule.urlTextMismatch",
        ["URL_RECIPIENT_PARAM"] = "server.phishing.rule.urlRecipientParam",
        ["URL_IP_LITERAL"] = "server.phishing.rule.urlIpLiteral",
        ["HELO_FROM_MISMATCH"] = "server.phishing.rule.heloFromMismatch",
        ["PHISHING_LANGUAGE"] = "server.phishing.rule.phishingLanguage",
    };

    /// <summary>
    /// Ids listed in RuleKeys are translated through I18n. A fixed set of other ids gets a built-in
    /// German or English title. Any unknown id is returned as-is, so a new rule shows its raw id
    /// until a title is added.
    /// </summary>
    private static string RuleTitle(string lang, string ruleId)
    {
        if (RuleKeys.TryGetValue(ruleId, out var key))
        {
            return I18n.T(lang, key);
        }

        // Every language other than "de" gets the English text for these built-in titles.
        var de = lang == "de";
        return ruleId switch
        {
            "BRAND_IN_BODY_LURE" => de ? "Marken-Köder im Nachrichtentext" : "Brand lure in message body",
            "SENDER_SUSPICIOUS_TLD" => de ? "Hochrisiko-Absenderendung (TLD)" : "High-risk sender domain TLD",
            "SNOWSHOE_SUBDOMAIN_LOCALPART" => de ? "Wegwerf-Subdomain im Absender" : "Disposable snowshoe sender subdomain",
            "IMAGE_ONLY_CLICKTRAP" => de ? "Bild-Clicktrap mit externem Link" : "Image-only clicktrap with external link",
            "SCAM_LURE_LANGUAGE" => de ? "Typischer Gewinnspiel-/Scam-Köder" : "Typical giveaway or scam lure phrasing",
            "FORGED_CLOUD_HEADERS" => de ? "Gefälschte Cloud-Transport-Header" : "Forged cloud provider transport headers",
            "FORGED_STALE_EXCHANGE_ARRIVAL" => de ? "Veralteter Exchange-Ankunftszeitstempel" : "Stale copied Exchange arrival timestamp",
            "SIGNATURE_DOMAIN_IMPERSONATION" => de ? "Fremde Unternehmens-Signatur" : "Impersonated corporate signature domain",
            "ATTACHMENT_HTML_EXTERNAL_SCRIPT" => de ? "Externes Skript im HTML-Anhang" : "External script loader inside HTML attachment",
            "ATTACHMENT_HTML_ACTIVE_SCRIPT" => de ? "Aktives JavaScript im HTML-Anhang" : "Active JavaScript inside HTML attachment",
            "ATTACHMENT_HTML_PHISHING_LURE" => de ? "Getarnter HTML-Phishing-Anhang" : "Disguised HTML phishing attachment",
            _ => ruleId,
        };
    }

    /// <summary>
    /// Captures each single-quoted fragment in order, e.g. "Marke 'Acme' von 'foo.example'" gives
    /// Acme and foo.example.
    /// </summary>
    private static readonly Regex QuotedRegex = new(@"'([^']*)'", RegexOptions.Compiled);
    /// <summary>
    /// Captures the content of a parenthesised group only when it ends the text, e.g. "... (.xyz)"
    /// gives .xyz.
    /// </summary>
    private static readonly Regex TrailingParenRegex = new(@"\(([^)]*)\)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the last token after the German word "auf" at the end of the text, e.g. "... auf
    /// login.example" gives login.example.
    /// </summary>
    private static readonly Regex TrailingHostRegex = new(@"\bauf\s+(\S+)\s*$", RegexOptions.Compiled);

    /// <summary>Translates a German scoring reason to the UI language.</summary>
    internal static string RuleDetail(string lang, string ruleId, string german,
        string replyTo = "", string fromDomain = "")
    {
        // The heuristics write their reasons in German, so German needs no rewriting.
        if (lang == "de")
        {
            return german;
        }

        // Values are taken back out of the German reason text by position. If a reason has fewer
        // quoted parts than an arm needs, that arm's guard fails and the untranslated German text
        // is returned through the default arm.
        var q = QuotedRegex.Matches(german).Select(m => m.Groups[1].Value).ToArray();
        // Each rule id has at most one arm, so a failed when-guard always ends at the default arm
        // rather than at another translation.
        return ruleId switch
        {
            "BRAND_IMPERSONATION" when q.Length >= 2 =>
                I18n.T(lang, "server.phishing.detail.brandImpersonation", new { brand = q[0], domain = q[1] }),
            "BRAND_IN_SUBJECT_FOREIGN_SENDER" when q.Length >= 2 =>
                I18n.T(lang, "server.phishing.detail.brandInSubjectForeignSender", new { brand = q[0], domain = q[1] }),
            "BRAND_IN_BODY_LURE" when q.Length >= 1 =>
                $"Message promotes '{q[0]}', while neither sender nor links belong to that brand.",
            "REPLY_TO_DOMAIN_MISMATCH" when replyTo.Length > 0 && fromDomain.Length > 0 =>
                I18n.T(lang, "server.phishing.replyToOtherDomainDetail", new { replyTo, fromDomain }),
            "SENDER_SUSPICIOUS_TLD" when TrailingParenRegex.Match(german) is { Success: true } tld =>
                $"Sender uses high-risk domain ending ({tld.Groups[1].Value}).",
            "SNOWSHOE_SUBDOMAIN_LOCALPART" when TrailingParenRegex.Match(german) is { Success: true } sub =>
                $"Sender uses a disposable snowshoe subdomain ({sub.Groups[1].Value}).",
            "IMAGE_ONLY_CLICKTRAP" =>
                "HTML message consists mainly of remote images and external links with almost no real text.",
            "SCAM_LURE_LANGUAGE" when q.Length >= 1 =>
                $"Contains typical giveaway or scam lure phrasing ('{q[0]}').",
            "FORGED_CLOUD_HEADERS" =>
                "Message carries Microsoft 365 or Google transport headers without any matching provider hop or DKIM signature.",
            "FORGED_STALE_EXCHANGE_ARRIVAL" =>
                "X-MS-Exchange-CrossTenant-OriginalArrivalTime differs by weeks from the Date header (copied header template).",
            "SIGNATURE_DOMAIN_IMPERSONATION" =>
                $"Signature lists corporate email and website of another organization while sender domain is '{fromDomain}'.",
            "URL_SUSPICIOUS_HOST" when TrailingParenRegex.Match(german) is { Success: true } susp =>
                I18n.T(lang, "server.phishing.detail.urlSuspiciousHost", new { host = susp.Groups[1].Value }),
            "URL_BRAND_MISMATCH" when q.Length >= 1 && TrailingHostRegex.Match(german) is { Success: true } host =>
                I18n.T(lang, "server.phishing.detail.urlBrandMismatch", new { brand = q[0], host = host.Groups[1].Value }),
            "URL_RECIPIENT_PARAM" => I18n.T(lang, "server.phishing.detail.urlRecipientParam"),
            "URL_TEXT_MISMATCH" => I18n.T(lang, "server.phishing.detail.urlTextMismatch"),
            "URL_IP_LITERAL" => I18n.T(lang, "server.phishing.detail.urlIpLiteral"),
            "HELO_FROM_MISMATCH" when q.Length >= 1 =>
                I18n.T(lang, "server.phishing.detail.heloFromMismatch", new { helo = q[0] }),
            "PHISHING_LANGUAGE" when q.Length >= 1 =>
                I18n.T(lang, "server.phishing.detail.phishingLanguage", new { phrase = q[0] }),
            _ => german,
        };
    }

    /// <summary>
    /// Matches "from &lt;host&gt; ([&lt;ip&gt;])" with optional brackets. Group 1 is the host and
    /// group 2 is the address text, made of hex digits, colons and dots, so both IPv4 and IPv6
    /// match.
    /// </summary>
    [GeneratedRegex(@"from\s+(\S+)\s+\(\[?([0-9a-fA-F:.]+)\]?\)", RegexOptions.IgnoreCase)]
    private static partial Regex OwnReceivedRegex();

    /// <summary>
    /// Registers a POST route and binds the language from the query string, plus services from
    /// dependency injection.
    /// </summary>
    public static void MapPhishingCheckEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid route constraint sends non-GUID ids to no match instead of into this handler.
        app.MapPost("/api/mail/messages/{messageId:guid}/phishing-check",
            async (Guid messageId, string? lang, HttpContext http, IMailStore store,
                    IBlobStore blobStore, WebAuthnAndStepUpService auth,
                    Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions> spamOptions,
                    Microsoft.Extensions.Options.IOptions<SmtpOptions> smtpOpts,
                    CancellationToken ct) =>
            {
                // The second tuple value is not used, and any caller without a principal gets 401.
                var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (principal is null)
                {
                    return Results.Unauthorized();
                }

                // Prefer the UI language in use (I18n sends it in the call); fall back to header/default.
                var lng = UiLanguages.Normalize(lang) ?? UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage) ?? "de";

                // A message owned by another principal gets the same 404 as a message that does
                // not exist.
                var meta = await store.GetMessageByIdAsync(messageId, ct);
                if (meta is null || meta.PrincipalId != principal.Id)
                {
                    return Results.NotFound();
                }

                // The message body is read from blob storage using the SHA-256 hex stored in the
                // metadata. If no blob exists, the response is also 404.
                await using var blob = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
                if (blob is null)
                {
                    return Results.NotFound();
                }

                // The full message is buffered into a byte array because the inspection context
                // takes both the parsed MimeMessage and the raw bytes.
                using var buf = new MemoryStream();
                await blob.CopyToAsync(buf, ct);
                var raw = buf.ToArray();
                var mime = await MimeMessage.LoadAsync(new MemoryStream(raw), ct);

                // Client host and IP of our own first hop, as recorded in our Received header
                // ("... from <host> ([<ip>])").
                string receiveClass = string.Empty;
                // Stays IPAddress.None when no own Received header is found or its format does not
                // match.
                IPAddress transportIp = IPAddress.None;
                // Received headers are checked in header order. Only the first header that
                // mentions either server name is used, and the loop breaks even when the regex
                // fails, so older hops are never parsed.
                foreach (var h in mime.Headers.Where(h => h.Id == HeaderId.Received))
                {
                    if (!h.Value.Contains("Evribex", StringComparison.OrdinalIgnoreCase) && !h.Value.Contains("SharpMailserver", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var tm = OwnReceivedRegex().Match(h.Value);
                    if (tm.Success)
                    {
                        receiveClass = tm.Groups[1].Value;
                        // When parsing fails, TryParse sets transportIp to null. That null is
                        // turned back into IPAddress.None when the context is built.
                        IPAddress.TryParse(tm.Groups[2].Value, out transportIp);
                    }

                    break;
                }

                // Only the first From mailbox counts. It is lowercased so that later domain
                // comparisons do not depend on case.
                var fromAddr = mime.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? string.Empty;
                // The text after the last '@' is reduced with PhishingHeuristics.Registrable. If
                // the address has no '@', fromDomain stays empty and later turns off the Reply-To
                // check.
                var fromDomain = fromAddr.Contains('@')
                    ? PhishingHeuristics.Registrable(fromAddr[(fromAddr.LastIndexOf('@') + 1)..])
                    : string.Empty;
                // Unlike fromDomain, this keeps the full Reply-To address, which is shown in the
                // response and in detail texts.
                var replyTo = mime.ReplyTo.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? string.Empty;

                // Authentication-Results summary (for the display + score correction).
                var ownAuth = AuthenticationResultsReader.FindOwn(mime.Headers, smtpOpts.Value.ServerHostName);
                // Without an own Authentication-Results header, all three results become "none".
                // The SPF/DKIM chain below then adds the 1.5-point "sender not verified" finding.
                var spf = ownAuth?.Result("spf") ?? "none";
                var dkim = ownAuth?.Result("dkim") ?? "none";
                var dmarc = ownAuth?.Result("dmarc") ?? "none";
                // EmailAuth is null when the server left no Authentication-Results header of its
                // own.
                var emailAuth = ownAuth is null ? null : new EmailAuthSummary(spf, dkim,
                    ownAuth.DkimDomain, dmarc, "none", ownAuth.Result("arc"),
                    string.Empty, ownAuth.SpfDomain, mime.From.Mailboxes.FirstOrDefault()?.Domain?.ToLowerInvariant());

                // The recipient list holds only the current principal's name, and the Message-ID
                // is stripped of angle brackets and spaces.
                var ctx = new InboundInspectionContext(
                    transportIp ?? IPAddress.None,
                    receiveClass,
                    mime.Headers[HeaderId.MessageId]?.Trim('<', '>', ' ') ?? string.Empty,
                    [principal.Name],
                    false,
                    string.Empty,
                    mime,
                    raw)
                {
                    EmailAuth = emailAuth,
                };

                // The same phishing heuristics as the inbound flow (heuristics, URL rules,
                // content rules); the score is only reported here.
                var spamDefense = new ActiveSpamDefenseOptions();
                // The default spam defense policy is copied with cloud hash lookups for
                // attachments turned off. It is used only for the attachment inspection below.
                var policy = spamDefense.Resolve(null) with
                {
                    AttachmentCloudHashLookup = false,
                };
                var analysis = new PhishingHeuristics(spamOptions.Value).Analyze(ctx, true, true, false);

                // Heuristic hits with a delta of 2.5 or more count as high. For example, a 3.0 hit
                // is high here, but the same delta from the content engine below is medium.
                var findings = analysis.Hits.Select(h => new Finding(
                    h.ScoreDelta >= 2.5 ? "high" : "medium", RuleTitle(lng, h.RuleId), RuleDetail(lng, h.RuleId, h.Description, replyTo, fromDomain), h.ScoreDelta)).ToList();

                var (contentHits, attachmentReports) = await AttachmentSandboxAndCdrEngine.InspectMessageAsync(
                    mime, OnlineFtrlSpamClassifier.ExtractPlainText(mime), policy, false, ct);
                foreach (var hit in contentHits)
                {
                    // Content and attachment hits use a threshold of 3.5. Their descriptions are
                    // passed through without RuleDetail translation.
                    findings.Add(new Finding(hit.ScoreDelta >= 3.5 ? "high" : "medium",
                        RuleTitle(lng, hit.RuleId), hit.Description, hit.ScoreDelta));
                }

                // Domains linked from the body are combined with URLs found in attachments.
                // Absolute URLs with a named host are reduced to their registrable domain.
                // Unparsable URLs and IP-literal hosts become empty and are dropped, and the
                // result is deduplicated without regard to case.
                var links = analysis.LinkDomains
                    .Concat(attachmentReports.SelectMany(r => r.ExtractedUrls).Select(u =>
                        Uri.TryCreate(u, UriKind.Absolute, out var parsed) && !IPAddress.TryParse(parsed.Host, out _)
                            ? PhishingHeuristics.Registrable(parsed.Host)
                            : string.Empty)
                        .Where(d => d.Length > 0))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // At most one authentication finding is added. DMARC fail (4.0) wins over SPF fail
                // without a DKIM pass (3.0), which wins over SPF softfail or none without a DKIM
                // pass (1.5).
                if (dmarc == "fail")
                {
                    findings.Add(new Finding("high",
                        I18n.T(lng, "server.phishing.dmarcFailed"),
                        I18n.T(lng, "server.phishing.dmarcFailedDetail"), 4.0));
                }
                else if (spf == "fail" && dkim != "pass")
                {
                    findings.Add(new Finding("high",
                        I18n.T(lng, "server.phishing.spfFailed"),
                        I18n.T(lng, "server.phishing.spfFailedDetail"), 3.0));
                }
                else if (spf is "softfail" or "none" && dkim != "pass")
                {
                    findings.Add(new Finding("medium",
                        I18n.T(lng, "server.phishing.senderNotVerified"),
                        I18n.T(lng, "server.phishing.senderNotVerifiedDetail"), 1.5));
                }

                // Reply-To to another organization (only when the heuristics did not already report it).
                if (replyTo.Contains('@') && fromDomain.Length > 0
                    && analysis.Hits.All(h => h.RuleId != "REPLY_TO_DOMAIN_MISMATCH"))
                {
                    // Both sides are compared as registrable domains. A Reply-To on a different
                    // subdomain does not count as a mismatch as long as Registrable maps both to
                    // the same value.
                    var domain = PhishingHeuristics.Registrable(replyTo[(replyTo.LastIndexOf('@') + 1)..]);
                    if (!domain.Equals(fromDomain, StringComparison.OrdinalIgnoreCase))
                    {
                        findings.Add(new Finding("medium",
                            I18n.T(lng, "server.phishing.replyToOtherDomain"),
                            I18n.T(lng, "server.phishing.replyToOtherDomainDetail", new { replyTo, fromDomain }), 1.8));
                    }
                }

                // The score is rounded to one decimal before the thresholds apply. For example,
                // DMARC fail 4.0 plus Reply-To 1.8 gives 5.8, which is phishing. Unverified sender
                // 1.5 plus 1.8 gives 3.3, which is suspicious. A score of 2.4 is clean.
                var score = Math.Round(findings.Sum(f => f.Points), 1);
                var verdict = score >= 5.0 ? "phishing" : score >= 2.5 ? "suspicious" : "clean";
                // The detection result can be null, in which case service is null in the response.
                var rsp = SenderServiceDetector.Detect(mime);

                // The spam fields come from headers already stored in the message. spamScore falls
                // back to X-Spam-Status when no X-Spam-Score header exists.
                return Results.Ok(new
                {
                    verdict,
                    score,
                    findings,
                    sender = fromAddr,
                    senderDomain = fromDomain,
                    replyTo = replyTo.Length > 0 ? replyTo : null,
                    auth = new { spf, dkim, dmarc },
                    service = rsp?.Name,
                    links,
                    spamRules = mime.Headers["X-Spam-Rules"],
                    spamStatus = mime.Headers["X-Spam-Status"],
                    spamScore = mime.Headers["X-Spam-Score"] ?? mime.Headers["X-Spam-Status"],
                });
            });
    }
}
