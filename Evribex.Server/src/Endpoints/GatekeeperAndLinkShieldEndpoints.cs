/*
 * Serves two HTTP endpoints: one checks a signed mutation token against the caller's request and,
 * for modes that need it, a current TOTP code; the other judges a link taken from a message and
 * reports phishing, geo-IP and optional outside-provider verdicts. The link endpoint accepts only
 * links whose signature matches SignLinkShieldUrl. RewriteLinksForShieldAsync produces those
 * signed links by rewriting the hrefs of sanitized message HTML, so both depend on the same
 * keyring values. Denials and successes are written to the security audit log. The two HttpClient
 * fields are shared by every link-shield request.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Security.Forensics;
using Evribex.Security.Security;
using Evribex.Security.Spam;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Security.Auth;
using Evribex.Security.Security.TrafficImmune;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Body of the verify request. MutationKind is compared only when it is given. TargetId is compared
/// whenever the token names a target, so leaving it out then fails.
/// </summary>
public sealed class GatekeeperVerifyRequestDto
{
    public string? MutationKind { get; set; }
    public string? TargetId { get; set; }
    public string? TotpCode { get; set; }
}

/// <summary>
/// Static holder for the endpoint mapping, plus the signer and rewriter that produce the links the
/// analyze endpoint accepts.
/// </summary>
public static class GatekeeperAndLinkShieldEndpoints
{
    /// <summary>
    /// Created once and reused by every analyze request. A provider call running past 15 seconds is
    /// cancelled and, like any other failure there, leaves that provider's status null.
    /// </summary>
    private static readonly HttpClient LinkShieldVtClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Separate client for the Safe Browsing lookup, with the same 15-second limit.
    /// </summary>
    private static readonly HttpClient LinkShieldGsbClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Registers both routes on the given route builder.
    /// </summary>
    public static void MapGatekeeperAndLinkShieldEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The token binds from the query string and the DTO from the body. Checks run in the order
        // token, verification, mutation kind, target id, TOTP, and the first failure answers 400
        // or 403.
        endpoints.MapPost("/api/gatekeeper/verify", async Task<IResult> (string token, GatekeeperVerifyRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ActiveSpamDefenseRuntimeService activeDefense, ServerSecretKeyring keyring, SecurityAuditLogService audit, UserLanguageService languages, CancellationToken ct) =>
        {
            var lang = ResolveUiLang(http, languages);
            var tok = (token ?? string.Empty).Trim();
            if (tok.Length == 0)
                return TypedResults.BadRequest(new { error = "Token required." });
            // claims is null when the token fails verification against the keyring. failReason
            // then carries the reason, and the reply falls back to invalid_token when it is null.
            var claims = SystemGatekeeper.TryVerifyMutationToken(keyring, tok, out var failReason);
            if (claims is null)
            {
                // The denial reply adds this request's active-defense classification: threat kind,
                // rung and the safe-mode recommendation.
                var m = activeDefense.Classifier.Classify(http);
                audit.Record("anonymous", "Gatekeeper.VerifyDenied", "gatekeeper", http.Connection.RemoteIpAddress?.ToString(), failReason ?? "bad");
                return TypedResults.Json(new { allow = false, kind = failReason ?? "invalid_token", reason = failReason, activeDefense = new { m.ThreatKind, m.Rung, m.AdaptiveAutoSafeModeRecommended } }, statusCode: StatusCodes.Status403Forbidden);
            }
            var kind = req?.MutationKind?.Trim();
            // A blank or missing MutationKind skips this check. Otherwise it must equal the
            // token's type ignoring case, so "Delete" matches "delete".
            if (!string.IsNullOrWhiteSpace(kind) && !string.Equals(kind, claims.MutationType, StringComparison.OrdinalIgnoreCase))
                return TypedResults.Json(new { allow = false, kind = "mutation_type_mismatch", expected = claims.MutationType ?? "" }, statusCode: StatusCodes.Status403Forbidden);
            var tid = req?.TargetId?.Trim() ?? "";
            var expTid = claims.TargetId?.Trim() ?? "";
            // Enforced only when the token names a target. The request's trimmed TargetId must
            // then match exactly and case-sensitively, and an omitted one counts as "" and fails.
            if (expTid.Length != 0 && !string.Equals(expTid, tid, StringComparison.Ordinal))
                return TypedResults.Json(new { allow = false, kind = "target_id_mismatch" }, statusCode: StatusCodes.Status403Forbidden);
            // Only a current TOTP code of the token's user unlocks a mode that needs it.
            var unlocked = false;
            // If the user id does not parse as a Guid or no principal is found, no code is checked
            // and unlocked stays false, so a mode needing TOTP is denied below.
            if (SystemGatekeeper.NeedsTotpUnlock(claims.Mode) && Guid.TryParse(claims.UserId, out var userId)
                && await store.GetPrincipalByIdAsync(userId, ct) is { } user)
                unlocked = (await auth.VerifyTotpOnceAsync(user, req?.TotpCode ?? string.Empty, ct)).IsValid;
            if (SystemGatekeeper.NeedsTotpUnlock(claims.Mode) && !unlocked)
            {
                return TypedResults.Json(new { allow = false, kind = "totp_required", mode = NxchSecurityModes.Normalize(claims.Mode) }, statusCode: StatusCodes.Status403Forbidden);
            }
            // Success is audited under the token's user, with the token's target id, or
            // "gatekeeper" when it has none, as the subject.
            audit.Record(claims.UserId, "Gatekeeper.VerifyOk", claims.TargetId ?? "gatekeeper", http.Connection.RemoteIpAddress?.ToString(), NxchSecurityModes.Normalize(claims.Mode));
            // The reply echoes values from the verified token, including its instance id and
            // bypass token.
            return TypedResults.Ok(new
            {
                allow = true,
                userId = claims.UserId,
                mode = NxchSecurityModes.Normalize(claims.Mode),
                serverInstanceId = claims.ServerInstanceId,
                bcpBypassToken = claims.BcpBypassToken
            });
        });

        // Target of the links written by RewriteLinksForShieldAsync: u is the link, m the message
        // id and sig the signature.
        endpoints.MapGet("/api/link-shield/analyze", async Task<IResult> (string u, Guid m, string sig, HttpContext http, SecurityAuditLogService audit, WebAuthnAndStepUpService auth, ServerSecretKeyring keyring, SpamGeoIpDatabase geoIp, IOptions<AntiSpamAndAvOptions> spamOpts, UserLanguageService languages, CancellationToken ct) =>
        {
            _ = languages;
            var url = (u ?? string.Empty).Trim();
            if (url.Length == 0)
                return TypedResults.BadRequest(new { error = "Link URL (u) required." });
            var sec = spamOpts.Value;
            var expectedShort = SignLinkShieldUrl(keyring, url, m);
            // The supplied signature is trimmed and lowercased, so upper-case hex is accepted. The
            // length check short-circuits before the fixed-time byte comparison.
            var supplied = (sig ?? string.Empty).Trim().ToLowerInvariant();
            if (supplied.Length != expectedShort.Length || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(supplied), Encoding.UTF8.GetBytes(expectedShort)))
            {
                audit.Record("anonymous", "LinkShield.SigFail", "link-shield", http.Connection.RemoteIpAddress?.ToString(), url);
                return TypedResults.Json(new { safe = false, reason = "Invalid or expired analysis signature." }, statusCode: StatusCodes.Status403Forbidden);
            }
            var phish = GenericPhishingDetectionModule.TryAnalyzeHttpUrl(url);
            SpamGeoIpAnalysisResult? ipGeo = null;
            if (System.Net.IPEndPoint.TryParse(url.AsSpan(), out var hostIp))
                ipGeo = geoIp.TryAnalyze(hostIp.Address);
            string? gsb = null, vt = null;
            // The outside services are asked only at the addresses the settings give.
            if (sec.ConsiderLinkShieldProviders && !string.IsNullOrWhiteSpace(sec.VirusTotalApiKey) && !string.IsNullOrWhiteSpace(sec.VirusTotalUrlReportEndpoint))
            {
                // Turns the link into unpadded base64url (+ to -, / to _, trailing = removed),
                // which is appended as the last path segment of the report endpoint.
                var enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                try
                {
                    using var vreq = new HttpRequestMessage(HttpMethod.Get, sec.VirusTotalUrlReportEndpoint.Trim().TrimEnd('/') + "/" + Uri.EscapeDataString(enc));
                    vreq.Headers.TryAddWithoutValidation("x-apikey", sec.VirusTotalApiKey.Trim());
                    using var vres = await LinkShieldVtClient.SendAsync(vreq, ct);
                    if (vres.IsSuccessStatusCode)
                    {
                        var body = await vres.Content.ReadAsStringAsync(ct);
                        using var doc = System.Text.Json.JsonDocument.Parse(body);
                        // Reads data.attributes.last_analysis_stats.malicious. A missing property
                        // or a parse error throws and is swallowed below, leaving vt null.
                        var maliciousScore = doc.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("last_analysis_stats").GetProperty("malicious").GetInt32();
                        // Below 5 is Safe, above 20 is Malicious, and anything else is Suspicious.
                        // For example, 3 gives Safe, 5 and 20 give Suspicious, and 21 gives
                        // Malicious.
                        vt = maliciousScore < 5 ? "Safe" : (maliciousScore > 20 ? "Malicious" : "Suspicious");
                    }
                }
                catch { }
            }
            if (sec.ConsiderLinkShieldProviders && !string.IsNullOrWhiteSpace(sec.GoogleSafeBrowsingApiKey) && !string.IsNullOrWhiteSpace(sec.GoogleSafeBrowsingEndpoint))
            {
                try
                {
                    var gsbReq = new
                    {
                        client = new { clientId = "evribex-server", clientVersion = "3.1" },
                        threatInfo = new
                        {
                            threatTypes = new[] { "MALWARE", "SOCIAL_ENGINEERING", "UNWANTED_SOFTWARE", "POTENTIALLY_HARMFUL_APPLICATION" },
                            platformTypes = new[] { "ANY_PLATFORM" },
                            threatEntryTypes = new[] { "URL" },
                            threatEntries = new[] { new { url = url } }
                        }
                    };
                    using var gsbCont = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(gsbReq), Encoding.UTF8, "application/json");
                    // The API key travels escaped in the query string; the request body lists the
                    // link under the four threat types above.
                    using var gsbRes = await LinkShieldGsbClient.PostAsync(sec.GoogleSafeBrowsingEndpoint.Trim() + "?key=" + Uri.EscapeDataString(sec.GoogleSafeBrowsingApiKey.Trim()), gsbCont, ct);
                    if (gsbRes.IsSuccessStatusCode)
                    {
                        var body = await gsbRes.Content.ReadAsStringAsync(ct);
                        using var doc = System.Text.Json.JsonDocument.Parse(body);
                        // A non-empty matches array means at least one listed threat type hit. A
                        // success reply without matches counts as Safe, and a non-success status
                        // leaves gsb null.
                        gsb = doc.RootElement.TryGetProperty("matches", out var mt) && mt.GetArrayLength() > 0 ? "Malicious" : "Safe";
                    }
                }
                catch { }
            }
            ActiveSpamDefenseMatrixResult? matrix = null;
            string? ipTier = null;
            // Same parse as above. For an address link, a matrix is built from the keyring's
            // resident id for that address and its masked log label, and the access tier is set.
            if (System.Net.IPEndPoint.TryParse(url.AsSpan(), out var ipObj))
            {
                var resId = keyring.ComputeLinkShieldResidentIdUnsaltedUtf8(ipObj.Address.ToString());
                var masked = KeyringCredentialMaskHelper.BuildSanitizedResidentIdLogLabelForIpv4Address(ipObj.Address.ToString(), keyring, true, null);
                matrix = new ActiveSpamDefenseMatrixResult { EffectiveResidentId = resId, MaskedResidentId = masked };
                ipTier = TrafficImmuneAccessTier.L5_TitaniumDdosCongestion;
            }

            // All gathered verdicts, including nulls for skipped steps, go to the heuristics call
            // before the reply.
            await auth.LinkShieldHeuristicsAsync(url, matrix, phish, ipGeo, vt, gsb, ipTier, ct);
            // safe is decided by the phishing risk alone, being below High. The provider statuses
            // are only reported alongside it.
            return TypedResults.Ok(new
            {
                safe = phish.Risk < NexSocPhishingRiskLevel.High,
                phishing = phish,
                ipGeo,
                virusTotalStatus = vt,
                safeBrowsingStatus = gsb,
                matrix
            });
        });
    }

    /// <summary>
    /// The link signer: the signature (32 hex digits) that lets GET /api/link-shield/analyze judge
    /// <paramref name="url"/> found in message <paramref name="messageId"/>. It is the SHA-256 of the
    /// keyring's gatekeeper signing key, instance id and bypass token with the link and message id.
    /// </summary>
    public static string SignLinkShieldUrl(ServerSecretKeyring keyring, string url, Guid messageId)
    {
        // Field order and the '|' separators are part of the signed input. Changing any part, or
        // any of these keyring values, invalidates every link already rewritten.
        var sb = new StringBuilder();
        sb.Append(keyring.GatekeeperSigningKeyUtf8);
        sb.Append('|');
        sb.Append(keyring.ServerInstanceId);
        sb.Append('|');
        sb.Append(keyring.BcpBypassTokenHex);
        sb.Append("|linkshield|");
        sb.Append(url);
        sb.Append('|');
        // messageId is appended in the default Guid format, with hyphens.
        sb.Append(messageId);
        var key = Encoding.UTF8.GetBytes(sb.ToString());
        var expectedHex = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
        // SHA-256 gives 64 hex digits, so only the first 32 (128 bits) are kept.
        return expectedHex.Length <= 32 ? expectedHex : expectedHex[..32];
    }

    /// <summary>
    /// Points each http(s) link of the sanitized <paramref name="safeHtml"/> at GET
    /// /api/link-shield/analyze, signed by <see cref="SignLinkShieldUrl"/> for message
    /// <paramref name="messageId"/>; other hrefs stay as they are.
    /// </summary>
    public static Task<string> RewriteLinksForShieldAsync(string safeHtml, Guid messageId, ServerSecretKeyring keyring, CancellationToken ct)
    {
        // Cancellation is checked once before the rewrite. The replacement runs synchronously, and
        // its result comes back as a completed task.
        ct.ThrowIfCancellationRequested();
        var html = LinkHrefRegex.Replace(safeHtml, m =>
        {
            // Exactly one of the three groups matched: a double-quoted, single-quoted or unquoted
            // value.
            var raw = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            // Entities are decoded first, so &amp; becomes &. The signature covers this decoded
            // URL, the same string the analyze endpoint gets as u after query decoding.
            var url = System.Net.WebUtility.HtmlDecode(raw).Trim();
            // Relative links, mailto:, javascript: and other schemes are returned unchanged, with
            // their original quoting.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return m.Value;
            var shield = $"/api/link-shield/analyze?u={Uri.EscapeDataString(url)}&m={messageId}&sig={SignLinkShieldUrl(keyring, url, messageId)}";
            return "href=\"" + System.Net.WebUtility.HtmlEncode(shield) + "\"";
        });
        return Task.FromResult(html);
    }

    /// <summary>
    /// The lookbehind keeps attributes such as data-href from matching. The 500 ms timeout makes
    /// Replace throw RegexMatchTimeoutException on input that would run too long.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LinkHrefRegex = new(
        @"(?<![\w-])href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(500));

    /// <summary>
    /// The X-UI-Language header wins when UiLanguages.Normalize accepts it. A missing header, or a
    /// value it maps to null, falls back to the service default.
    /// </summary>
    private static string ResolveUiLang(HttpContext http, UserLanguageService svc)
    {
        if (http.Request.Headers.TryGetValue("X-UI-Language", out var h) &&
            UiLanguages.Normalize(h.ToString()) is { } hc)
            return hc;
        return svc.DefaultLanguage;
    }
}
