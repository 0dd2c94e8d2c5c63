using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.EmailAuth;
using Evribex.Security.Outbound;
using Evribex.Security.Spam;
using Evribex.Sieve;
using Evribex.Protocols.Smtp;

namespace Evribex.Protocols.Delivery;

public sealed partial class MailDeliveryPipeline
{
    // Stable key for one message as seen by Sieve: identity headers, size and the start of the body.
    private static string SieveMessageKey(MimeMessage mime, long sizeBytes, string body)
    {
        // Fields are joined with "\n"; a missing Message-ID, Date or Subject contributes an empty
        // string. Only the first 2048 body characters count, so edits further in do not change the
        // key.
        var material = string.Join("\n",
            mime.MessageId ?? string.Empty,
            mime.From.ToString(),
            mime.Headers[HeaderId.Date] ?? string.Empty,
            mime.Subject ?? string.Empty,
            sizeBytes.ToString(CultureInfo.InvariantCulture),
            body.Length > 2048 ? body.Substring(0, 2048) : body);
        // 32 hex characters are the first 16 bytes of the SHA-256 digest.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material))).Substring(0, 32);
    }

    // Publishes every AI test line of the Sieve execution trace as a server event.
    private void PublishAiTrace(Principal recipient, SieveEvaluationResult result, string scriptKind)
    {
        foreach (var line in result.ExecutionTrace)
        {
            // Ordinal, case-sensitive prefix match; other trace lines are not published.
            if (line.StartsWith("ai :", StringComparison.Ordinal))
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveAi",
                    $"{scriptKind} {recipient.Name}: {line}", recipient.TenantId));
        }
    }

    // Plain text of the message for Sieve body tests; HTML-only mail uses its visible text.
    // Capped at 256 KiB.
    private static string SieveBodyText(MimeMessage mime)
    {
        string text;
        try
        {
            var html = mime.HtmlBody;
            text = mime.TextBody ?? (html != null ? AiPromptGuard.VisibleTextFromHtml(html) : string.Empty);
        }
        catch (RegexMatchTimeoutException)
        {
            // A regex timeout while extracting text from HTML leaves body tests with an empty body
            // instead of failing the evaluation.
            text = string.Empty;
        }
        // The cap counts UTF-16 characters, not bytes.
        return text.Length <= 262144 ? text : text.Substring(0, 262144);
    }

    public async Task<string?> EvaluateSieveRejectReasonAsync(
        Principal recipient,
        string envelopeFrom,
        string envelopeTo,
        MimeMessage mime,
        long sizeBytes,
        CancellationToken ct = default)
    {
        // Both passes share this context; the system pass receives its system-script variant.
        var ctx = BuildSieveContext(envelopeFrom, envelopeTo, mime, sizeBytes, recipient);

        // Pass 1 — System-Sieve. Global filter from the transport rules provider, if present.
        var systemScript = _transportRules?.GetInboundSystemSieveScript();
        if (!string.IsNullOrWhiteSpace(systemScript))
        {
            var sysResult = await TryEvaluateSieveAsync(systemScript, AsSystemScript(ctx), recipient, "System-Sieve", ct).ConfigureAwait(false);
            // A failed system script returns null and falls through to the user pass.
            if (sysResult != null)
            {
                // A system discard accepts without a reject, and the user script is not run.
                if (sysResult.Discard) return null;
                if (sysResult.RejectReason != null) return sysResult.RejectReason;
                // A System-Sieve fileinto "Junk"/"Spam" is spam handling, not a rejection.
                if (sysResult.TargetFolders.Any(f => f.Equals("Junk", StringComparison.OrdinalIgnoreCase) ||
                                                      f.Equals("Spam", StringComparison.OrdinalIgnoreCase)))
                    return null;
            }
        }

        // Pass 2 — per-user Sieve.
        var active = await _mailStore.GetActiveSieveScriptAsync(recipient.Id, ct).ConfigureAwait(false);
        // No active user script means no reject.
        if (string.IsNullOrWhiteSpace(active?.SieveSource)) return null;
        var userResult = await TryEvaluateSieveAsync(active.SieveSource, ctx, recipient, "Sieve", ct).ConfigureAwait(false);
        // Discard takes precedence over a reject in the same result.
        return userResult == null || userResult.Discard ? null : userResult.RejectReason;
    }

    // Evaluates one sieve script with the shared AI resolver, returning null + an event if the
    // script is broken (RFC 5228 implicit keep). Never discard on a script failure —
    // fail open so an admin's syntax mistake cannot silently drop mail.
    private async Task<SieveEvaluationResult?> TryEvaluateSieveAsync(
        string source, SieveMessageContext ctx, Principal recipient, string label, CancellationToken ct)
    {
        // Only cancellation of ct propagates. An OperationCanceledException raised while ct is not
        // cancelled is handled like any other script failure.
        try
        {
            return await _sieveEngine.EvaluateAsync(source, ctx, _sieveAi, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveScriptFailed",
                $"{label} for {recipient.Name} failed ({ex.GetType().Name}: {ex.Message}); message delivered to the inbox (implicit keep)",
                recipient.TenantId));
            return null;
        }
    }

    /// <summary>Replays the message to every local and external address produced by a Sieve
    /// <c>redirect</c>, through the full delivery path. Local targets are delivered directly;
    /// external targets are SRS-rewritten and queued for relay.
    /// <paramref name="requireTls"/> is the inbound transaction's TLS status (RFC 8689). Returns
    /// whether the message was delivered locally or queued.</summary>
    private async Task<bool> ForwardSieveRedirectsAsync(
        Principal recipient,
        string envelopeFrom,
        IReadOnlyList<string> redirectAddresses,
        MimeMessage mime,
        byte[] rawBytes,
        BlobDescriptor blobDesc,
        DateTimeOffset? retainUntil,
        int redirectDepth,
        double spamScore,
        CancellationToken ct,
        ExtractedMailContent? preExtractedStage1 = null,
        bool requireTls = false)
    {
        bool deliveredLocally = false;
        var external = new List<string>();

        foreach (var fwdAddr in redirectAddresses)
        {
            if (fwdAddr.Equals(recipient.Name, StringComparison.OrdinalIgnoreCase)) continue; // no self-redirect loop
            // The increased depth is passed on, so nested redirects are counted.
            var fwdResolved = await ResolveRecipientAddressAsync(fwdAddr, envelopeFrom, redirectDepth + 1, ct)
                .ConfigureAwait(false);
            foreach (var local in fwdResolved.LocalUsers)
            {
                // Compared by Id as well as by name (above), because an alias or list can resolve
                // back to the redirecting recipient under another address.
                if (local.Id == recipient.Id) continue;
                await DeliverToLocalPrincipalAsync(local, envelopeFrom, fwdAddr, mime, rawBytes, blobDesc,
                        retainUntil, forceJunkFolder: false, redirectDepth + 1, ct, sieveRejectMayBounce: true,
                        spamScore: spamScore, preExtractedStage1: preExtractedStage1, requireTls: requireTls)
                    .ConfigureAwait(false);
                deliveredLocally = true;
            }
            foreach (var e in fwdResolved.ExternalAddresses)
                if (!external.Contains(e, StringComparer.OrdinalIgnoreCase)) external.Add(e);
        }

        // Redirects that resolved only to local users never reach the forwarding limit.
        if (external.Count == 0) return deliveredLocally;

        // Redirects to external addresses count against the recipient's forwarding limit.
        var ghoOut = await _outboundGuard.EvaluateAndRecordForwardAsync(recipient, external.Count,
            cancellationToken: ct).ConfigureAwait(false);
        if (!ghoOut.Allowed)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SieveRedirectBlocked",
                $"Redirect of {recipient.Name} to {external.Count} external address(es) blocked by the forwarding limit: {ghoOut.Message}",
                recipient.TenantId));
            // The forwarding limit blocks all external targets together, never a subset.
            return false;
        }

        // SRS-rewrite the envelope sender for forwarding; sign ARC when the recipient's domain has keys.
        var senderDomain = GetDomainPart(recipient.Name);
        // A null sender ("<>") is never rewritten, so forwarded bounces keep an empty return path.
        // Without a recipient domain, no rewrite is possible either.
        var srsFrom = envelopeFrom == "<>" || string.IsNullOrEmpty(senderDomain)
            ? envelopeFrom
            : _srs.RewriteForward(envelopeFrom, senderDomain);

        var arcBytes = rawBytes;
        if (!string.IsNullOrEmpty(senderDomain))
        {
            // The existing Authentication-Results value goes into the ARC set. When it is absent,
            // a "<authserv-id>; none" value is used instead.
            var aar = mime.Headers["Authentication-Results"];
            arcBytes = await TrySealArcForForwardAsync(arcBytes, senderDomain, aar, ct).ConfigureAwait(false);
        }

        // RFC 8689: a message received with REQUIRETLS keeps that requirement on the relayed copy.
        if (requireTls) arcBytes = OutboundSmtpExtensions.PrependRequireTls(arcBytes);
        // Reference comparison: when neither ARC sealing nor REQUIRETLS produced a new array, the
        // existing blob is reused instead of storing a second copy.
        var outBlob = arcBytes == rawBytes
            ? blobDesc
            : await _blobStore.PutAsync(new MemoryStream(arcBytes, false), new() { LockMode = BlobLockMode.None }, ct)
                .ConfigureAwait(false);

        var newGid = await EnqueueExternalAsync(recipient.TenantId, srsFrom, external, outBlob, 0, ct)
            .ConfigureAwait(false);
        // Guid.Empty means nothing was queued.
        return newGid != Guid.Empty || deliveredLocally;
    }

    /// <summary>Adds an ARC set to a forwarded message, signed with the DKIM key of the forwarding
    /// domain (or its primary domain). Returns the message unchanged when no usable key exists
    /// or sealing fails.</summary>
    public async Task<byte[]> TrySealArcForForwardAsync(byte[] rawBytes, string forwardingDomainName, string? authResultsValue, CancellationToken ct = default)
    {
        if (rawBytes == null || rawBytes.Length == 0 || string.IsNullOrWhiteSpace(forwardingDomainName))
            return rawBytes ?? Array.Empty<byte>();
        // For example, " Example.COM. " becomes "example.com".
        var domainName = forwardingDomainName.Trim().TrimEnd('.').ToLowerInvariant();
        if (domainName.Length == 0) return rawBytes;

        var domain = _hotPathCache?.GetDomain(domainName);
        if (domain == null || !HasUsableArcKey(domain))
            domain = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false) ?? domain;
        if (domain == null || !domain.IsActive) return rawBytes;

        // A domain without its own key signs with its primary domain. If the primary is missing or
        // inactive, the original domain is kept and ResolveArcSigningDomain then finds no key.
        if (domain.PrimaryDomainId.HasValue && !HasUsableArcKey(domain))
        {
            var primary = await _mailStore.GetDomainByIdAsync(domain.PrimaryDomainId.Value, ct).ConfigureAwait(false);
            if (primary != null && primary.IsActive) domain = primary;
        }

        var signingDomain = ResolveArcSigningDomain(domain);
        if (signingDomain == null) return rawBytes;

        // The authserv-id is the configured server host name, or the signing domain when none is
        // set.
        var authServId = !string.IsNullOrWhiteSpace(_smtpOpts.ServerHostName) ? _smtpOpts.ServerHostName.Trim() : signingDomain.Name;
        var authResults = !string.IsNullOrWhiteSpace(authResultsValue) ? authResultsValue.Trim() : authServId + "; none";
        try
        {
            // A resolver-backed service is built when none was supplied.
            var authService = _emailAuth ?? new SpfDkimDmarcArcService(new LiveDnsAuthResolver(null), null);
            return authService.SealArcChain(rawBytes, signingDomain, authResults);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "ArcSealFailed",
                $"ARC sealing for forwarded mail on {signingDomain.Name} failed ({ex.GetType().Name}: {ex.Message}); message forwarded unsealed.",
                signingDomain.TenantId));
            // A sealing failure forwards the message unsealed; cancellation still propagates.
            return rawBytes;
        }
    }

    private static bool HasUsableArcKey(MailDomain domain) =>
        !string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem)
        || !string.IsNullOrWhiteSpace(domain.DkimRsaPrivateKeyPem)
        || !string.IsNullOrWhiteSpace(domain.DkimEd25519PrivateKeyPem);

    // Picks the key and selector ARC signs with, following the domain's DKIM signing mode.
    private static MailDomain? ResolveArcSigningDomain(MailDomain domain)
    {
        // Order of precedence: mode "off" disables sealing; then a legacy key distinct from both
        // typed keys; then Ed25519 if the mode asks for it; then RSA; then the legacy key; then
        // Ed25519 whatever the mode. The with-expressions return copies, so the passed domain is
        // left unchanged.
        var mode = DkimSignerService.NormalizeSigningMode(domain.DkimSigningMode, domain.DkimAlgorithm);
        if (mode == "off") return null;

        // A separately configured legacy key takes precedence.
        if (!string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem)
            && !string.Equals(domain.DkimPrivateKeyPem, domain.DkimRsaPrivateKeyPem, StringComparison.Ordinal)
            && !string.Equals(domain.DkimPrivateKeyPem, domain.DkimEd25519PrivateKeyPem, StringComparison.Ordinal))
            return domain with { DkimSelector = string.IsNullOrWhiteSpace(domain.DkimSelector) ? "s1" : domain.DkimSelector.Trim() };

        if (mode == "ed25519-sha256" && !string.IsNullOrWhiteSpace(domain.DkimEd25519PrivateKeyPem))
            return domain with
            {
                DkimPrivateKeyPem = domain.DkimEd25519PrivateKeyPem,
                DkimSelector = string.IsNullOrWhiteSpace(domain.DkimEd25519Selector) ? "ed1" : domain.DkimEd25519Selector.Trim()
            };

        if (!string.IsNullOrWhiteSpace(domain.DkimRsaPrivateKeyPem))
            return domain with
            {
                DkimPrivateKeyPem = domain.DkimRsaPrivateKeyPem,
                DkimSelector = string.IsNullOrWhiteSpace(domain.DkimRsaSelector) ? "s1" : domain.DkimRsaSelector.Trim()
            };

        if (!string.IsNullOrWhiteSpace(domain.DkimPrivateKeyPem))
            return domain with { DkimSelector = string.IsNullOrWhiteSpace(domain.DkimSelector) ? "s1" : domain.DkimSelector.Trim() };

        if (!string.IsNullOrWhiteSpace(domain.DkimEd25519PrivateKeyPem))
            return domain with
            {
                DkimPrivateKeyPem = domain.DkimEd25519PrivateKeyPem,
                DkimSelector = string.IsNullOrWhiteSpace(domain.DkimEd25519Selector) ? "ed1" : domain.DkimEd25519Selector.Trim()
            };

        return null;
    }

    /// <summary>Sanitises a Sieve <c>reject</c> reason before it is interpolated into an SMTP reject
    /// line and an outbound DSN. The reason is raw script text — control characters such as a lone
    /// <c>\n</c> would split the SMTP reply, so it is flattened to one printable line of at most
    /// 200 characters.</summary>
    public static string SanitizeRejectReason(string? reason)
    {
        var sb = new StringBuilder();
        var trimmed = (reason ?? string.Empty).Trim();
        foreach (var ch in trimmed)
        {
            // The 200-character cap is applied before the final trim, so the result can be
            // shorter. For example, "  spam\r\nnow " becomes "spam  now".
            if (sb.Length >= 200) break;
            // Every control character, including CR, LF and TAB, becomes a space, which keeps the
            // reply on one line.
            sb.Append(char.IsControl(ch) ? ' ' : ch);
        }
        var clean = sb.ToString().Trim();
        // An empty or whitespace-only reason gets a fixed text so the SMTP line and DSN never end
        // with a bare colon.
        return clean.Length == 0 ? "Message rejected by recipient filter" : clean;
    }

    /// <summary>Whether the envelope sender of a message refused by a restricted distribution list
    /// is verified by an SPF or DKIM result aligned with its domain. Only such senders get a DSN;
    /// one to an unverified sender would be backscatter.</summary>
    public static bool IsRestrictedListSenderVerified(string? envelopeFrom,
        string? authenticationResults)
    {
        if (string.IsNullOrWhiteSpace(envelopeFrom) || envelopeFrom == "<>") return false;
        var bare = ExtractBareEmail(envelopeFrom);
        var at = bare.LastIndexOf('@');
        // Rejects addresses with no local part or no domain, such as "@example.org" and "user@".
        // The domain is taken after the last '@'.
        if (at <= 0 || at == bare.Length - 1) return false;
        var senderDomain = bare[(at + 1)..];
        var ar = AuthenticationResultsReader.Parse(authenticationResults);
        // Missing or unparsable Authentication-Results count as unverified.
        return ar is not null
            && (ar.SpfAlignedWith(senderDomain) || ar.DkimAlignedWith(senderDomain));
    }

    /// <summary>Whether a bounce may go to the sender: always for authenticated submission,
    /// otherwise only when SPF or DMARC passed.</summary>
    public static bool IsBounceSafeSender(bool isSubmission, string? authenticationResults)
    {
        if (isSubmission) return true;
        var ar = AuthenticationResultsReader.Parse(authenticationResults);
        // Unlike the restricted-list check, a plain SPF or DMARC pass is enough here; alignment
        // with the envelope domain is not checked.
        return ar is not null && (ar.SpfPass || ar.DmarcPass);
    }

    /// <summary>Handles a Sieve <c>reject</c> for a message whose DATA was already accepted: the
    /// refusal can no longer go back in the SMTP reply, so the sender is told by a DSN when
    /// <paramref name="mayBounce"/> allows it. Either way a message trace is published.</summary>
    private async Task HandleSieveRejectAfterAcceptanceAsync(
        Principal recipient,
        string envelopeFrom,
        string envelopeTo,
        MimeMessage mime,
        string reason,
        bool mayBounce,
        CancellationToken ct)
    {
        // The bounce and the trace both carry the sanitised reason.
        var clean = SanitizeRejectReason(reason);
        // A null or empty sender is never bounced. The trace records which case applied.
        var bounced = mayBounce && !string.IsNullOrWhiteSpace(envelopeFrom) && envelopeFrom != "<>";
        if (bounced)
            await SendSieveRejectBounceAsync(recipient, envelopeFrom,
                    string.IsNullOrWhiteSpace(envelopeTo) ? recipient.Name : envelopeTo, mime, clean, ct)
                .ConfigureAwait(false);

        _eventBus.Publish(new MessageTraceRecordedEvent(Guid.CreateVersion7(), DateTimeOffset.UtcNow, recipient.TenantId,
            "Inbound", "Rejected", envelopeFrom, recipient.Name,
            mime.Subject ?? string.Empty, $"<{mime.MessageId?.Trim('<', '>')}>", 0L, "Sieve", null, 550,
            bounced
                ? "550 5.7.1 Sieve reject, bounce sent: " + clean
                : "550 5.7.1 Sieve reject, no bounce (sender not verified): " + clean));
    }

    /// <summary>Handles restricted distribution lists the sender may not post to after DATA was
    /// accepted: when <paramref name="mayBounce"/> allows it, the sender gets a DSN per list
    /// (<see cref="SendSieveRejectBounceAsync"/>); one message trace is published per list.</summary>
    private async Task HandleRestrictedListDropAfterAcceptanceAsync(
        IReadOnlyCollection<string> listRcpts,
        string envelopeFrom,
        MimeMessage mime,
        bool mayBounce,
        CancellationToken ct)
    {
        // Strips the leading "550 5.7.1 " so the DSN does not repeat it; the DSN's Diagnostic-Code
        // adds that prefix itself. This relies on DistributionListNotAuthorizedLine starting with
        // exactly that 10-character prefix.
        var reason = DistributionListNotAuthorizedLine["550 5.7.1 ".Length..];
        var canBounce = mayBounce && !string.IsNullOrWhiteSpace(envelopeFrom) && envelopeFrom != "<>";
        foreach (var listRcpt in listRcpts)
        {
            // A list address that no longer resolves gets no DSN, but its trace is still published
            // with a null tenant.
            var list = await _mailStore.GetPrincipalByAddressAsync(listRcpt, ct).ConfigureAwait(false);
            var bounced = false;
            if (canBounce && list is not null)
            {
                await SendSieveRejectBounceAsync(list, envelopeFrom, listRcpt, mime, reason, ct,
                    "the distribution list").ConfigureAwait(false);
                bounced = true;
            }

            _eventBus.Publish(new MessageTraceRecordedEvent(Guid.CreateVersion7(), DateTimeOffset.UtcNow,
                list?.TenantId, "Inbound", "Rejected", envelopeFrom, listRcpt,
                mime.Subject ?? string.Empty, $"<{mime.MessageId?.Trim('<', '>')}>", 0L,
                "DistributionList", null, 550,
                bounced
                    ? "550 5.7.1 Not authorized to post to this distribution list, bounce sent"
                    : "550 5.7.1 Not authorized to post to this distribution list, no bounce (sender not verified)"));
        }
    }

    /// <summary>
    /// Builds a delivery-status notification (RFC 3464) telling <paramref name="originalSender"/> that
    /// the message was rejected, and delivers it locally or queues it for external delivery.
    /// </summary>
    public async Task SendSieveRejectBounceAsync(Principal rejectingRecipient, string originalSender, string finalRecipient, MimeMessage original, string reason, CancellationToken ct = default, string rejectedBy = "the recipient's mail filter")
    {
        var serverHost = string.IsNullOrWhiteSpace(_smtpOpts.ServerHostName) ? "localhost" : _smtpOpts.ServerHostName;
        // An unparsable sender gets no DSN and no trace from this method.
        if (!MailboxAddress.TryParse(ExtractBareEmail(originalSender), out var toAddr)) return;

        var dsn = new MimeMessage();
        dsn.MessageId = MimeUtils.GenerateMessageId(serverHost); // RFC 5322 msg-id syntax
        dsn.Date = OutboundMimeNormalizer.ResolveSenderDate(null, null); // RFC 5322 §3.6 — date validity
        dsn.From.Add(new MailboxAddress("Mail Delivery Subsystem", "MAILER-DAEMON@" + serverHost));
        dsn.To.Add(toAddr);
        dsn.Subject = "Message rejected: " + (original.Subject ?? string.Empty);
        // Marks the DSN as automatic so receiving systems do not auto-reply to it.
        dsn.Headers.Add("Auto-Submitted", "auto-replied");
        if (!string.IsNullOrWhiteSpace(original.MessageId)) dsn.InReplyTo = original.MessageId;

        var human = "This is the evribex mail system.\r\n\r\n" +
                    $"Your message to <{finalRecipient}> was rejected by {rejectedBy}:\r\n\r\n  {reason}\r\n";
        // Per-message fields, a blank line, then per-recipient fields, as the
        // message/delivery-status layout requires.
        var status = $"Reporting-MTA: dns; {serverHost}\r\nArrival-Date: {DateUtils.FormatDate(DateTimeOffset.UtcNow)}\r\n\r\n" +
                     $"Final-Recipient: rfc822; {finalRecipient}\r\nAction: failed\r\nStatus: 5.7.1\r\nDiagnostic-Code: smtp; 550 5.7.1 {reason}\r\n";
        using var headerMs = new MemoryStream();
        // Only the original headers are returned (text/rfc822-headers), never the body.
        await original.Headers.WriteToAsync(headerMs, ct).ConfigureAwait(false);
        dsn.Body = new MultipartReport("delivery-status")
        {
            new TextPart("plain") { Text = human },
            new MessageDeliveryStatus { Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(status)), ContentEncoding.Default) },
            new MimePart("text", "rfc822-headers") { Content = new MimeContent(new MemoryStream(headerMs.ToArray()), ContentEncoding.Default) }
        };

        OutboundMimeNormalizer.NormalizeComposedMessage(dsn);
        using var ms = new MemoryStream();
        await dsn.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        var raw = ms.ToArray();
        // Stored once; the same blob backs local delivery and external queueing.
        var blob = await _blobStore.PutAsync(new MemoryStream(raw), null, ct).ConfigureAwait(false);

        var resolved = await ResolveRecipientAddressAsync(toAddr.Address, "<>", 0, ct).ConfigureAwait(false);
        foreach (var local in resolved.LocalUsers)
            await DeliverToLocalPrincipalAsync(local, "<>", toAddr.Address, dsn, raw, blob,
                null, forceJunkFolder: false, MaxRuleLoops, ct, sieveRejectMayBounce: false).ConfigureAwait(false);
        if (resolved.ExternalAddresses.Count > 0)
            await EnqueueExternalAsync(rejectingRecipient.TenantId, "<>", resolved.ExternalAddresses, blob, 1, ct)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the failed recipients (address + reason) to <paramref name="originalSender"/> through
    /// <c>DeliverDsnNotificationAsync</c>; each status code is taken from the reason text, with
    /// 5.0.0 as the fallback, and only the original headers are returned.
    /// </summary>
    public Task DeliverDsnBounceAsync(string originalSender, IReadOnlyList<(string Email, string Reason)> failedRecipients, string serverHostName, CancellationToken ct = default)
    {
        var failed = failedRecipients
            .Select(f => new DsnRecipientStatus(f.Email, DsnAction.Failed,
                Status: ExtractEnhancedStatusCode(f.Reason, "5.0.0"),
                Diagnostic: f.Reason))
            .ToArray();
        return DeliverDsnNotificationAsync(action: DsnAction.Failed, originalSender: originalSender, recipients: failed, serverHostName: serverHostName, returnMode: DsnReturnMode.Hdrs, ct: ct);
    }
}
