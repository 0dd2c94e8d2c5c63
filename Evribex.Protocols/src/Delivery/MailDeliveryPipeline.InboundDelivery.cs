/*
 * Takes a message already received over SMTP and, in one pass, decides whether to reject, defer,
 * hold, discard or accept it, then stores it and fans it out. Each envelope recipient is first
 * resolved into local principals and external addresses, and the message is refused on a relay or
 * quota failure. Relay-capable senders then pass an outbound rate check and get their message
 * normalized and DLP-checked, and every message goes through the inbound inspector and several
 * recipient filters. What survives gets trace headers, is serialized once into a spool stream, and
 * is stored as a blob for local delivery, DSNs and queued forwarding. Later stages prune the
 * shared recipient lists in place, so the order of stages decides who finally receives the
 * message.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Security.EmailAuth;
using Evribex.Security.Inbound;
using Evribex.Security.Outbound;
using Evribex.Storage;
using MimeKit;
using MimeKit.Utils;
using System.IO;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Shared validation and delivery pipeline for inbound SMTP traffic.
/// </summary>
public sealed partial class MailDeliveryPipeline
{
    /// <summary>
    /// Validates a fully received SMTP message, delivers it to local mailboxes and queues
    /// remote recipients for forwarding.
    /// </summary>
    public async Task<InboundDeliveryOutcome> DeliverParsedInboundMessageAsync(
        IPAddress remoteIp,
        string heloHost,
        string serverHostName,
        string? envelopeFrom,
        IReadOnlyList<string> rawEnvelopeRecipients,
        MimeMessage mimeMessage,
        byte[] rawMessageBytes,
        DateTimeOffset? futureReleaseUtc,
        Principal? authenticatedSender,
        bool ipRelayGranted,
        bool senderTrustHeadersStripped = false,
        string? dkimPreverifiedAuthenticationResults = null,
        OutboundDsnPolicy? dsnPolicy = null,
        bool requireTls = false,
        CancellationToken ct = default,
        bool forceQuarantine = false)
    {
        // A missing, blank or literal "<>" reverse-path becomes "<>", and anything else is reduced
        // to a bare address. Later stages test for "<>" to skip sender-based rate keys, recipient
        // recording, Message-ID domains and success DSNs.
        var envFrom = string.IsNullOrWhiteSpace(envelopeFrom) || envelopeFrom == "<>" ? "<>" : MailDeliveryPipeline.ExtractBareEmail(envelopeFrom);

        // Relay rights come from either an authenticated principal or an IP-based grant. The same
        // flag gates relaying to non-local domains, the outbound normalization and DLP block, and
        // the submission flag sent to the inspector.
        var okForRelay = authenticatedSender is not null || ipRelayGranted;
        // Pairs each principal with the bare RCPT address that led to it. One RCPT can expand to
        // several principals and one principal can be reached twice, which is why later stages
        // deduplicate by User.Id.
        var resolvedLocal = new List<(Principal User, string RcptTo)>();
        var externalRecipients = new List<string>();
        var restrictedListTraversed = false;
        var restrictedListRcpts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Kept parallel to externalRecipients. It holds the forwarded address, the bare RCPT it
        // came from and an optional VERP grouping domain, so the restricted-list filter can
        // rebuild externalRecipients from the surviving entries.
        var externalTargets = new List<(string Original, string BareEmail, string? RemoteDomainForVerp)>();
        var reportOnlyBareRcpts = new List<string>();
        // Inbound Parse webhook matches are collected separately from normal routing, so a
        // recipient can both trigger a webhook and resolve to mailboxes.
        var inboundParseMatches = new List<(string Recipient, InboundParseResolution Resolution)>();

        // Each RCPT is resolved in envelope order. The first rejection, relay denial or quota
        // overflow returns immediately, so at this stage the message is taken for all recipients
        // or for none.
        foreach (var rcptRaw in rawEnvelopeRecipients)
        {
            var bare = MailDeliveryPipeline.ExtractBareEmail(rcptRaw);

            if (_inboundParse is not null)
            {
                // A probe whose Mode is NoMatch is dropped. Any other mode is kept with its
                // resolution for dispatch after the message has been serialized.
                var probe = _inboundParse.MatchRecipient(bare);
                if (probe.Mode != Evribex.Core.Abstractions.InboundParseMatchMode.NoMatch)
                    inboundParseMatches.Add((bare, probe));
            }

            // The resolution reports a possible SMTP rejection line, whether a restricted list was
            // crossed, whether the address is report-only, and the local principals and external
            // addresses it expands to.
            var resolution = await ResolveRecipientAddressAsync(rcptRaw, envFrom, 0, ct)
                .ConfigureAwait(false);

            // The rejection text is turned into an outcome by ParseSmtpRejection and ends the
            // whole transaction, even when earlier recipients had resolved successfully.
            if (resolution.RejectionSmtpLine is not null)
                return MailDeliveryPipeline.ParseSmtpRejection(resolution.RejectionSmtpLine);

            // The flag is ORed across all recipients, while the set records exactly which bare
            // RCPTs crossed a restricted list, so the later filter removes only those.
            restrictedListTraversed |= resolution.RestrictedListTraversed;
            if (resolution.RestrictedListTraversed)
                restrictedListRcpts.Add(MailDeliveryPipeline.ExtractBareEmail(rcptRaw));

            if (resolution.ReportOnly)
                reportOnlyBareRcpts.Add(MailDeliveryPipeline.ExtractBareEmail(rcptRaw));

            foreach (var u in resolution.LocalUsers)
            {
                // A quota of zero or less means no limit. Example: quota 1,000,000, used 990,000,
                // message 20,000 gives 1,010,000 > 1,000,000, so the whole message is refused with
                // 552 5.2.2. The check uses the received byte count, before any headers are added
                // below.
                if (u.QuotaBytes > 0 && u.UsedBytes + rawMessageBytes.Length > u.QuotaBytes)
                    return new InboundDeliveryOutcome(false, 552, "5.2.2",
                        $"Mailbox quota exceeded for <{MailDeliveryPipeline.ExtractBareEmail(rcptRaw)}>");
                // The bare RCPT is stored rather than the principal name, so Delivered-To, Sieve
                // and DSN handling see the address the sender actually used.
                resolvedLocal.Add((u, MailDeliveryPipeline.ExtractBareEmail(rcptRaw)));
            }

            foreach (var ext in resolution.ExternalAddresses)
            {
                var rcptBare = MailDeliveryPipeline.ExtractBareEmail(rcptRaw);
                // The domain is taken from the RCPT and not from the forwarded address. A local
                // alias that forwards off-site therefore counts as locally accepted and needs no
                // relay rights.
                var domain = MailDeliveryPipeline.GetDomainPart(rcptBare);
                var isLocalAccepted = await IsLocalDomainAsync(domain, ct).ConfigureAwait(false);

                // Relaying is denied only when the RCPT domain is not accepted locally and the
                // session has neither authentication nor an IP relay grant.
                if (!isLocalAccepted && !okForRelay)
                    return new InboundDeliveryOutcome(false, 550, "5.7.1", "Relay access denied");

                var remoteVerpDomain = !isLocalAccepted && !rcptBare.StartsWith("srs0=", StringComparison.OrdinalIgnoreCase)
                    ? domain
                    : null;
                externalRecipients.Add(ext);
                externalTargets.Add((ext, rcptBare, remoteVerpDomain));
            }
        }

        // Authenticated senders are rate-checked against the full envelope recipient count, local
        // recipients included. With a null reverse-path the principal name stands in as the sender
        // key.
        if (authenticatedSender is not null)
        {
            // The sender's domain row is loaded only when the principal has a DomainId. The tenant
            // is always loaded from the principal's TenantId.
            var senderPeekDomain = authenticatedSender.DomainId is { } senderPeekDomainId
                ? await _mailStore.GetDomainByIdAsync(senderPeekDomainId, ct).ConfigureAwait(false)
                : null;
            var peekTenant = await _mailStore.GetTenantByIdAsync(authenticatedSender.TenantId, ct).ConfigureAwait(false);
            var outboundDecision = await _outboundGuard.EvaluateAndRecordAsync(
                envFrom == "<>" ? authenticatedSender.Name : envFrom,
                rawEnvelopeRecipients.Count,
                authenticatedSender,
                senderPeekDomain,
                peekTenant,
                ct: ct).ConfigureAwait(false);
            if (!outboundDecision.Allowed)
            {
                // A temporary refusal maps to 451 4.7.1 and a permanent one to 550 5.7.1. Both
                // return before the body is parsed or changed.
                return outboundDecision.IsTemporary
                    ? new InboundDeliveryOutcome(false, 451, "4.7.1", outboundDecision.Message)
                    : new InboundDeliveryOutcome(false, 550, "5.7.1", outboundDecision.Message);
            }
        }
        else if (ipRelayGranted && externalRecipients.Count > 0 && envFrom != "<>")
        {
            // IP-relay senders without authentication are checked only when something leaves the
            // server and the reverse-path is not null. The count covers external recipients only,
            // and tenant and domain come from the envelope sender's domain, looked up in the
            // hot-path cache first and then the store.
            var envDomain = MailDeliveryPipeline.GetDomainPart(envFrom);
            var sentDomain = _hotPathCache?.GetDomain(envDomain)
                ?? await _mailStore.GetDomainByNameAsync(envDomain, ct).ConfigureAwait(false);

            // The tenant stays null when the envelope sender's domain is not known to the store.
            Tenant? sentTenant = null;
            if (sentDomain is not null)
                sentTenant = await _mailStore.GetTenantByIdAsync(sentDomain.TenantId, ct).ConfigureAwait(false);

            var outboundDecision = await _outboundGuard.EvaluateAndRecordAsync(
                envFrom,
                externalRecipients.Count,
                null,
                sentDomain,
                sentTenant,
                ct: ct).ConfigureAwait(false);
            if (!outboundDecision.Allowed)
            {
                return outboundDecision.IsTemporary
                    ? new InboundDeliveryOutcome(false, 451, "4.7.1", outboundDecision.Message)
                    : new InboundDeliveryOutcome(false, 550, "5.7.1", outboundDecision.Message);
            }
        }

        // A fresh MimeMessage is parsed from the raw bytes. Every header edit, signature,
        // disclaimer and the final serialization below act on this copy.
        MimeMessage mimeBodyForInspection;
        using (var mimeBodyInspectionStream = new MemoryStream(rawMessageBytes, writable: false))
        {
            mimeBodyForInspection = await MimeMessage.LoadAsync(mimeBodyInspectionStream, ct).ConfigureAwait(false);
        }

        // Split routing applies only to external addresses whose domain is accepted locally.
        // Addresses on remote domains are skipped inside the loop.
        if (_splitRouter is not null && externalRecipients.Count > 0)
        {
            Dictionary<string, string>? headerDictionaryForExpansion = null;
            foreach (var splitRcpt in externalRecipients.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var splitDomain = MailDeliveryPipeline.GetDomainPart(splitRcpt);
                if (string.IsNullOrEmpty(splitDomain) ||
                    !await IsLocalDomainAsync(splitDomain, ct).ConfigureAwait(false))
                    continue;

                // The header map is built lazily, at most once, and only when a split-domain
                // recipient is found.
                if (headerDictionaryForExpansion is null)
                {
                    headerDictionaryForExpansion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in mimeBodyForInspection.Headers)
                    {
                        // Header names compare case-insensitively, and repeated fields are joined
                        // with ", ". Example: "X-Loop: a" followed by "X-Loop: b" becomes the
                        // single value "a, b".
                        if (headerDictionaryForExpansion.TryGetValue(header.Field, out var existing))
                            headerDictionaryForExpansion[header.Field] = $"{existing}, {header.Value}";
                        else
                            headerDictionaryForExpansion[header.Field] = header.Value;
                    }
                }

                var splitDecision = _splitRouter.TryResolveSplitRoute(
                    splitRcpt,
                    headerDictionaryForExpansion);
                if (splitDecision.LoopDetected)
                {
                    // CR and LF are replaced with spaces so the reason cannot break the
                    // single-line SMTP reply. The trace records a 554 rejection before the whole
                    // message is refused with 5.4.6.
                    var loopReason = (splitDecision.Reason ?? "Mail loop detected").Replace('\r', ' ').Replace('\n', ' ').Trim();
                    _eventBus.Publish(new MessageTraceRecordedEvent(
                        Guid.CreateVersion7(),
                        DateTimeOffset.UtcNow,
                        authenticatedSender?.TenantId,
                        authenticatedSender is not null ? "Outbound" : "Inbound",
                        "Rejected",
                        envFrom,
                        splitRcpt,
                        mimeBodyForInspection.Subject ?? string.Empty,
                        mimeBodyForInspection.MessageId,
                        rawMessageBytes.Length,
                        remoteIp.ToString(),
                        TlsSummary: null,
                        SmtpStatusCode: 554,
                        SmtpResponse: $"554 5.4.6 {loopReason}"));
                    return new InboundDeliveryOutcome(false, 554, "5.4.6", loopReason);
                }

                // The loop header is replaced with the next-hop value only when the decision
                // relays remotely and both the header name and value are non-blank. A later
                // recipient's decision can overwrite an earlier one's value.
                if (splitDecision.ShouldRelayToRemote &&
                    !string.IsNullOrWhiteSpace(splitDecision.LoopHeaderName) &&
                    !string.IsNullOrWhiteSpace(splitDecision.NextHopValue))
                {
                    mimeBodyForInspection.Headers.Replace(splitDecision.LoopHeaderName!, splitDecision.NextHopValue!);
                }
            }
        }

        if (string.IsNullOrWhiteSpace(mimeBodyForInspection.MessageId))
        {
            // The sender's domain is used only for authenticated senders whose envelope address
            // contains '@'. All other messages take the server host name.
            var messageDomain = authenticatedSender is not null && envFrom.Contains('@')
                ? MailDeliveryPipeline.GetDomainPart(envFrom)
                : serverHostName;
            // A signed Message-ID is generated only for relay-capable sessions when the outbound
            // recorder is present. Otherwise MimeKit creates a plain one for the chosen domain.
            mimeBodyForInspection.MessageId = (okForRelay && _outboundRecorder is not null)
                ? _outboundRecorder.GenerateSignedMessageId(messageDomain)
                : MimeUtils.GenerateMessageId(messageDomain);
        }

        if (okForRelay)
        {
            // A Date header is added only when the message has none, so a sender-supplied date is
            // kept.
            if (!mimeBodyForInspection.Headers.Contains(HeaderId.Date))
            {
                mimeBodyForInspection.Date = OutboundMimeNormalizer.ResolveSenderDate(null, null);
            }

            // Strip blind copies before any signing.
            mimeBodyForInspection.Bcc.Clear();

            // Submission recipients are the external addresses plus, for an authenticated sender,
            // local RCPTs that are not the sender's own mailbox, deduplicated case-insensitively.
            // Example: alice sending to herself, bob@local and carol@remote gives ["carol@remote",
            // "bob@local"]. An empty array means self-delivery only.
            var outboundSubmissionRecipients = externalRecipients
                .Concat(authenticatedSender is null
                    ? Array.Empty<string>()
                    : resolvedLocal.Where(r => r.User.Id != authenticatedSender!.Id).Select(r => r.RcptTo))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Signature and disclaimer are applied before outbound DLP.
            if (_centralSignatures is not null && envFrom.Contains('@'))
            {
                // The signature is applied only when the envelope sender contains '@'. The boolean
                // passed is true when at least one submission recipient exists.
                await _centralSignatures.ApplyOutboundSignatureAsync(
                    mimeBodyForInspection,
                    envFrom,
                    outboundSubmissionRecipients.Length != 0,
                    ct).ConfigureAwait(false);
            }

            if (_transportRules is not null && envFrom.Contains('@'))
            {
                // The disclaimer is resolved by the sender's domain. The boolean passed here is
                // the inverse of the one given to signatures: true when there are no submission
                // recipients.
                var (shouldApplyDisclaimer, disclaimerHtml, disclaimerPlain) =
                    _transportRules.ResolveOutboundDisclaimer(
                        MailDeliveryPipeline.GetDomainPart(envFrom),
                        outboundSubmissionRecipients.Length == 0);
                if (shouldApplyDisclaimer)
                    OutboundMimeNormalizer.ApplyOutboundLegalFooterIfConfigured(
                        mimeBodyForInspection, disclaimerHtml, disclaimerPlain);
            }

            // Runs after the signature and disclaimer edits, so any parts they added also get
            // explicit transfer encodings.
            OutboundMimeNormalizer.EnsureExplicitTransferEncodingsBeforeSigning(mimeBodyForInspection);

            // Outbound DLP runs only when at least one recipient besides the sender exists, and it
            // sees the message after signature and disclaimer changes.
            if (_dlpEnforcer is not null && outboundSubmissionRecipients.Length > 0)
            {
                var outboundDlpOutcome = await _dlpEnforcer.EnforceOutboundAsync(
                    mimeBodyForInspection,
                    authenticatedSender,
                    outboundSubmissionRecipients,
                    OutboundDlpScanner.IsMessageProtected(mimeBodyForInspection),
                    authenticatedSender is not null ? "SMTP Submission" : "SMTP Relay",
                    ct).ConfigureAwait(false);
                if (!outboundDlpOutcome.Allowed)
                {
                    if (outboundDlpOutcome.Quarantined)
                    {
                        // On a DLP quarantine an authenticated sender keeps only deliveries to
                        // their own mailbox. IP-relay sessions keep all local recipients.
                        if (authenticatedSender is not null)
                            resolvedLocal.RemoveAll(r => r.User.Id != authenticatedSender.Id);

                        // When no local delivery remains, the session is told 250 "Held for DLP
                        // approval" and nothing further runs: no inspection, storage or trace.
                        if (resolvedLocal.Count == 0)
                            return new InboundDeliveryOutcome(true, 250, "2.0.0", "Held for DLP approval");

                        // Both external lists are cleared together, keeping externalTargets and
                        // externalRecipients consistent for later filters.
                        externalRecipients.Clear();
                        externalTargets.Clear();
                    }
                    else
                    {
                        // Any other DLP refusal is a permanent 550 5.7.1, with CR and LF flattened
                        // so the reply stays on one line.
                        var rejectLine = (outboundDlpOutcome.ErrorMessage ?? "Message blocked by outbound DLP policy").Replace('\r', ' ').Replace('\n', ' ').Trim();
                        return new InboundDeliveryOutcome(false, 550, "5.7.1", rejectLine);
                    }
                }
            }

            if (_outboundRecorder is not null && envFrom != "<>")
            {
                // Recording uses the full raw envelope list and the possibly generated Message-ID.
                // It runs only after DLP has allowed or quarantined the message, and never for a
                // null reverse-path.
                await _outboundRecorder.RecordOutboundRecipientsAsync(
                    authenticatedSender?.Id,
                    envFrom,
                    rawEnvelopeRecipients,
                    mimeBodyForInspection.MessageId,
                    ct).ConfigureAwait(false);
            }
        }

        // Every message is inspected, including relayed ones. IP-relayed sessions are flagged as
        // authenticated submissions. The inspector sees the edited MimeMessage but the originally
        // received bytes, and its Authentication-Results drive the restricted-list and bounce
        // decisions below.
        var gatekeeperVerdict = await _inboundInspector.InspectAsync(
            new InboundInspectionContext(
                RemoteIp: remoteIp,
                HeloHost: heloHost,
                EnvelopeFrom: envFrom,
                EnvelopeRecipients: rawEnvelopeRecipients,
                IsAuthenticatedSubmission: okForRelay,
                ServerHostName: serverHostName,
                Message: mimeBodyForInspection,
                RawMessageBytes: rawMessageBytes), ct).ConfigureAwait(false);

        if (gatekeeperVerdict.Disposition == InboundDisposition.Defer)
        {
            // A defer verdict carrying 250 is reported as 451, so a deferral is never sent as
            // success. Any other code passes through unchanged.
            var deferCode = gatekeeperVerdict.SmtpStatusCode == 250 ? 451 : gatekeeperVerdict.SmtpStatusCode;
            // FirstOrDefault on a list of value tuples returns a default tuple whose User is null,
            // so the tenant is null when no local recipient was resolved.
            _eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                DateTimeOffset.UtcNow,
                resolvedLocal.FirstOrDefault().User?.TenantId,
                "Inbound",
                "Greylisted",
                envFrom,
                string.Join(", ", rawEnvelopeRecipients),
                mimeBodyForInspection.Subject ?? string.Empty,
                mimeBodyForInspection.MessageId,
                rawMessageBytes.Length,
                remoteIp.ToString(),
                TlsSummary: null,
                SmtpStatusCode: deferCode,
                SmtpResponse: gatekeeperVerdict.SmtpMessage,
                SpamScore: gatekeeperVerdict.SpamScore));

            return new InboundDeliveryOutcome(false, deferCode, gatekeeperVerdict.SmtpEnhancedCode, gatekeeperVerdict.SmtpMessage);
        }

        if (gatekeeperVerdict.Disposition == InboundDisposition.Reject)
        {
            // A reject verdict carrying 250 is reported as 550. Otherwise the inspector's own code
            // and enhanced code are returned.
            var rejectCode = gatekeeperVerdict.SmtpStatusCode == 250 ? 550 : gatekeeperVerdict.SmtpStatusCode;
            _eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                DateTimeOffset.UtcNow,
                resolvedLocal.FirstOrDefault().User?.TenantId,
                "Inbound",
                "Rejected",
                envFrom,
                string.Join(", ", rawEnvelopeRecipients),
                mimeBodyForInspection.Subject ?? string.Empty,
                mimeBodyForInspection.MessageId,
                rawMessageBytes.Length,
                remoteIp.ToString(),
                TlsSummary: null,
                SmtpStatusCode: rejectCode,
                SmtpResponse: gatekeeperVerdict.SmtpMessage,
                SpamScore: gatekeeperVerdict.SpamScore));

            return new InboundDeliveryOutcome(false, rejectCode, gatekeeperVerdict.SmtpEnhancedCode, gatekeeperVerdict.SmtpMessage);
        }

        // This applies only to sessions without relay rights whose sender fails the
        // restricted-list verification against the inspector's Authentication-Results. Only the
        // RCPTs that crossed a restricted list are removed; other recipients are still served.
        if (restrictedListTraversed && !okForRelay &&
            !MailDeliveryPipeline.IsRestrictedListSenderVerified(envFrom, gatekeeperVerdict.AuthenticationResultsHeaderValue))
        {
            resolvedLocal.RemoveAll(r => restrictedListRcpts.Contains(r.RcptTo));
            externalTargets.RemoveAll(e => restrictedListRcpts.Contains(e.BareEmail));
            externalRecipients.Clear();
            // externalRecipients is rebuilt from the surviving targets so both lists hold the same
            // addresses afterwards.
            externalRecipients.AddRange(externalTargets.Select(e => e.Original));

            // If the restricted lists were the only destinations, the whole message is refused
            // with the distribution-list rejection line.
            if (resolvedLocal.Count == 0 && externalRecipients.Count == 0)
                return MailDeliveryPipeline.ParseSmtpRejection(DistributionListNotAuthorizedLine);

            // The dropped RCPTs are handled only after acceptance, and the bounce-safety flag
            // decides how far that handling may reply to the envelope sender.
            await HandleRestrictedListDropAfterAcceptanceAsync(
                restrictedListRcpts,
                envFrom,
                mimeBodyForInspection,
                MailDeliveryPipeline.IsBounceSafeSender(okForRelay, gatekeeperVerdict.AuthenticationResultsHeaderValue),
                ct).ConfigureAwait(false);
        }

        // The trap check runs only when no deliverable recipient is left and the sender is
        // unauthenticated. The message is then accepted with 250 and discarded, so the sender sees
        // success.
        if (_spamTraps is not null && resolvedLocal.Count == 0 && externalRecipients.Count == 0 &&
            rawEnvelopeRecipients.Any(r => authenticatedSender is null && _spamTraps.IsTrapAddress(MailDeliveryPipeline.ExtractBareEmail(r))))
        {
            _eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                DateTimeOffset.UtcNow,
                null,
                "Inbound",
                "SpamTrap",
                envFrom,
                string.Join(", ", rawEnvelopeRecipients),
                mimeBodyForInspection.Subject ?? string.Empty,
                mimeBodyForInspection.MessageId,
                rawMessageBytes.Length,
                remoteIp.ToString(),
                TlsSummary: null,
                SmtpStatusCode: 250,
                SmtpResponse: "Spam trap: accepted and discarded",
                SpamScore: gatekeeperVerdict.SpamScore));

            return new InboundDeliveryOutcome(true, 250, "2.0.0", "OK");
        }

        // Sender-supplied trust headers are stripped here unless the caller reports it already did
        // so.
        if (!senderTrustHeadersStripped)
            InboundTrustHeaders.StripSenderSupplied(mimeBodyForInspection.Headers, serverHostName);

        // Every header in this section is inserted at index 0, so the last insert ends up on top.
        // From the top the order is: Delivered-To, the gatekeeper's prepend headers,
        // X-Evribex-Sender-Service, Authentication-Results, Received, X-Evribex-Origin.
        if (!okForRelay)
            mimeBodyForInspection.Headers.Insert(0, "X-Evribex-Origin", "smtp-inbound");

        string receivedHeaderLine;
        {
            // One timestamp serves every Received variant. Each variant gets a fresh GUID id in
            // "N" format, 32 hex digits without hyphens.
            var internalDate = DateUtils.FormatDate(OutboundMimeNormalizer.ResolveSenderDate(null, null));
            if (authenticatedSender is not null)
            {
                // Authenticated submissions record a fixed loopback origin instead of the client's
                // HELO name and IP.
                receivedHeaderLine =
                    $"from authenticated-submission (localhost [127.0.0.1]) by {serverHostName} with ESMTPSA id {Guid.NewGuid():N}; {internalDate}";
            }
            else if (ipRelayGranted)
            {
                // IP-relay and plain inbound lines differ only in the parenthesized label after
                // the server host name.
                receivedHeaderLine =
                    $"from {heloHost} ([{remoteIp}]) by {serverHostName} (evribex ESMTP relay) id {Guid.NewGuid():N}; {internalDate}";
            }
            else
            {
                receivedHeaderLine =
                    $"from {heloHost} ([{remoteIp}]) by {serverHostName} (evribex ESMTP) id {Guid.NewGuid():N}; {internalDate}";
            }
        }
        mimeBodyForInspection.Headers.Insert(0, HeaderId.Received, receivedHeaderLine);

        if (!string.IsNullOrWhiteSpace(gatekeeperVerdict.AuthenticationResultsHeaderValue))
        {
            mimeBodyForInspection.Headers.Insert(0, "Authentication-Results", gatekeeperVerdict.AuthenticationResultsHeaderValue);
        }

        // Sender-service detection runs only for unauthenticated mail. Authenticated submissions
        // never get the header.
        var senderService = authenticatedSender is not null
            ? null
            : SenderServiceDetector.Detect(mimeBodyForInspection, heloHost, null, envFrom);

        // Both internal headers are removed whatever the detection result, so copies carried in
        // the message itself cannot survive into storage.
        mimeBodyForInspection.Headers.RemoveAll("X-Evribex-Sender-Service");
        mimeBodyForInspection.Headers.RemoveAll("X-Evribex-Require-Tls");
        if (senderService is not null)
        {
            mimeBodyForInspection.Headers.Insert(0, "X-Evribex-Sender-Service", senderService.HeaderValue);
        }

        if (gatekeeperVerdict.PrependHeaders is { Count: > 0 })
        {
            // Each prepend header is inserted at index 0, so the list ends up reversed: for [A,
            // B], B sits above A.
            foreach (var (name, value) in gatekeeperVerdict.PrependHeaders)
                mimeBodyForInspection.Headers.Insert(0, name, value);
        }

        // Delivered-To is added only when exactly one distinct local principal remains and nothing
        // is forwarded. Example: two RCPT aliases of the same user count as one principal, and the
        // header gets the first alias's bare address.
        var deliveryRecipientsDeduped = resolvedLocal.DistinctBy(x => x.User.Id).ToArray();
        if (_smtpOpts.AddDeliveredToHeader && deliveryRecipientsDeduped.Length == 1 && externalRecipients.Count == 0)
            mimeBodyForInspection.Headers.Insert(0, "Delivered-To", deliveryRecipientsDeduped[0].RcptTo);

        // The stream is disposed when the method returns.
        await using var spoolStream = new SmtpSpoolStream(1048576);

        // The message is serialized exactly once, with CRLF line endings. The same bytes feed
        // reports, webhooks, holds, DSNs and forwarding, and the stream itself is rewound later
        // for the blob write and content extraction.
        await mimeBodyForInspection.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, spoolStream, ct).ConfigureAwait(false);
        var rawBytesForStorage = await spoolStream.ToByteArrayAsync(ct).ConfigureAwait(false);

        // Report inspection runs only for sessions without relay rights that still have local or
        // report-only recipients. Its failure publishes an event with the exception type name and
        // does not stop delivery, while cancellation still propagates.
        if (!okForRelay && _inboundReports is not null &&
            (resolvedLocal.Count > 0 || reportOnlyBareRcpts.Count > 0))
        {
            try
            {
                await _inboundReports.InspectAsync(
                    envFrom,
                    resolvedLocal.Select(l => l.RcptTo).Concat(reportOnlyBareRcpts).ToArray(),
                    rawBytesForStorage,
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "DeliveryReportInspectionFailed", ex.GetType().Name, null));
            }
        }

        // Webhook dispatch receives the final stored bytes, score and authentication results. A
        // dispatch failure is reported under the first match's tenant and does not stop delivery.
        if (_inboundParse is not null && inboundParseMatches.Count > 0)
        {
            try
            {
                await _inboundParse.DispatchInboundAsync(
                    inboundParseMatches,
                    remoteIp,
                    heloHost,
                    envFrom,
                    rawBytesForStorage,
                    gatekeeperVerdict.SpamScore,
                    gatekeeperVerdict.AuthenticationResultsHeaderValue,
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "InboundParseDispatchFailed", ex.GetType().Name,
                    inboundParseMatches[0].Resolution.TenantId));
            }

            // When webhook recipients were the only destinations, the message counts as accepted
            // once dispatch has been attempted, even if the dispatch failed.
            if (resolvedLocal.Count == 0 && externalRecipients.Count == 0)
            {
                _eventBus.Publish(new MessageTraceRecordedEvent(
                    Guid.CreateVersion7(),
                    DateTimeOffset.UtcNow,
                    inboundParseMatches[0].Resolution.TenantId,
                    authenticatedSender is not null ? "Internal" : "Inbound",
                    "InboundParsed",
                    envFrom,
                    string.Join(", ", inboundParseMatches.Select(m => m.Recipient)),
                    mimeBodyForInspection.Subject ?? string.Empty,
                    $"<{mimeBodyForInspection.MessageId?.Trim('<', '>')}>",
                    rawBytesForStorage.Length,
                    remoteIp.ToString(),
                    TlsSummary: null,
                    SmtpStatusCode: 250,
                    SmtpResponse: "250 2.0.0 Accepted for Inbound Parse webhook",
                    SpamScore: gatekeeperVerdict.SpamScore,
                    SenderService: senderService?.Name));

                return new InboundDeliveryOutcome(true, 250, "2.0.0", "OK");
            }
        }

        // Report-only recipients with no other destination are accepted without storing the
        // message.
        if (reportOnlyBareRcpts.Count > 0 && resolvedLocal.Count == 0 && externalRecipients.Count == 0)
            return new InboundDeliveryOutcome(true, 250, "2.0.0", "OK");

        // Future release applies only when the release time is strictly in the future. Local
        // recipients are queued too, by principal name, instead of being delivered now. An empty
        // recipient set falls through to normal delivery.
        if (futureReleaseUtc is { } r && r > DateTimeOffset.UtcNow)
        {
            var commaMerged = resolvedLocal.Select(x => x.User.Name)
                .Concat(externalRecipients)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (commaMerged.Length > 0)
            {
                if (dsnPolicy is not null)
                {
                    foreach (var (u, rcptTo) in resolvedLocal)
                    {
                        // DSN policy entries keyed by an RCPT alias are copied to the principal
                        // name, because the queue item lists names. TryAdd keeps an entry that
                        // already exists for that name.
                        if (!rcptTo.Equals(u.Name, StringComparison.OrdinalIgnoreCase) &&
                            dsnPolicy.Recipients.TryGetValue(rcptTo, out var orig))
                        {
                            dsnPolicy.Recipients.TryAdd(u.Name, orig);
                        }
                    }
                }
                // The release payload carries the queue markers for DSN and REQUIRETLS and is
                // stored without a retention lock. The queue item starts Queued, with its next
                // attempt at the release time and the lastError text set to a FUTURERELEASE
                // marker.
                var futureReleasePayload = MailDeliveryPipeline.ApplyOutboundQueueMarkers(rawBytesForStorage, dsnPolicy, requireTls);
                var backingFuture = await _blobStore.PutAsync(
                        new MemoryStream(futureReleasePayload, writable: false),
                        new BlobWriteRequest { LockMode = BlobLockMode.None },
                        ct).ConfigureAwait(false);
                await EnqueueExternalAsync(
                        authenticatedSender?.TenantId ?? resolvedLocal.FirstOrDefault().User?.TenantId,
                        envFrom,
                        commaMerged,
                        backingFuture,
                        priority: 0,
                        status: QueueItemStatus.Queued,
                        nextAttemptAtUtc: r,
                        lastError: $"FUTURERELEASE (RFC 4865): {r:yyyy-MM-dd HH:mm:ss} UTC",
                        ct: ct)
                    .ConfigureAwait(false);
                return new InboundDeliveryOutcome(Accepted: true, SmtpCode: 250, SmtpEnhancedCode: "2.0.0",
                    SmtpMessage: $"Queued for future release at {r:O}", BlobSha256Hex: backingFuture.Sha256Hex);
            }
        }

        // A gatekeeper hold applies only without relay rights, with at least one local recipient
        // and with a hold handler present. Otherwise a Hold verdict falls through to normal
        // delivery.
        if (!okForRelay && gatekeeperVerdict.Disposition == InboundDisposition.Hold &&
            deliveryRecipientsDeduped.Length != 0 && _gatekeeperHoldHandler is not null)
        {
            var gatekeeperHold = await _gatekeeperHoldHandler.HoldIncomingMessageAsync(
                    remoteIp,
                    heloHost,
                    serverHostName,
                    envFrom,
                    deliveryRecipientsDeduped,
                    mimeBodyForInspection,
                    rawBytesForStorage,
                    gatekeeperVerdict,
                    ct)
                .ConfigureAwait(false);
            // Unless the handler asks for a bypass, its own SMTP result is returned. That result
            // may accept or refuse the message.
            if (!gatekeeperHold.BypassHoldAndDeliverNormally)
            {
                _eventBus.Publish(new MessageTraceRecordedEvent(
                    Guid.CreateVersion7(),
                    DateTimeOffset.UtcNow,
                    deliveryRecipientsDeduped[0].User.TenantId,
                    "Inbound",
                    "HeldGatekeeper",
                    envFrom,
                    string.Join(", ", deliveryRecipientsDeduped.Select(x => x.User.Name)),
                    mimeBodyForInspection.Subject ?? string.Empty,
                    $"<{mimeBodyForInspection.MessageId?.Trim('<', '>')}>",
                    rawBytesForStorage.Length,
                    remoteIp.ToString(),
                    TlsSummary: null,
                    SmtpStatusCode: gatekeeperHold.SmtpCode,
                    SmtpResponse: gatekeeperHold.SmtpMessage,
                    SpamScore: gatekeeperVerdict.SpamScore,
                    SenderService: senderService?.Name));
                return new InboundDeliveryOutcome(gatekeeperHold.AcceptedInSmtp, gatekeeperHold.SmtpCode,
                    gatekeeperHold.SmtpEnhancedCode, gatekeeperHold.SmtpMessage);
            }

            // A bypass may still force Junk delivery for the rest of this method.
            if (gatekeeperHold.ForceJunkOnBypass)
                forceQuarantine = true;
        }

        // Sieve is skipped entirely for messages headed to Junk.
        var isJunk = gatekeeperVerdict.Disposition == InboundDisposition.Quarantine || forceQuarantine;
        var sieveRejected = new Dictionary<Guid, string>();

        if (!isJunk)
        {
            // Sieve runs once per distinct principal, with the RCPT address that reached it.
            // Reasons are sanitized and keyed by user Id.
            foreach (var (sieveUser, sieveSmtpRcpt) in resolvedLocal.DistinctBy(x => x.User.Id))
            {
                var rejectReason = await EvaluateSieveRejectReasonAsync(
                    sieveUser, envFrom, sieveSmtpRcpt, mimeBodyForInspection, rawBytesForStorage.Length, ct).ConfigureAwait(false);
                if (rejectReason is not null)
                    sieveRejected[sieveUser.Id] = MailDeliveryPipeline.SanitizeRejectReason(rejectReason);
            }
        }

        // The whole message is refused only when every distinct local principal rejected it and
        // nothing is forwarded. Example: with two principals of whom one rejects, the message is
        // accepted and only that one is handled as a post-acceptance reject.
        if (sieveRejected.Count > 0 && externalRecipients.Count == 0 &&
            sieveRejected.Count == resolvedLocal.DistinctBy(x => x.User.Id).Count())
        {
            var reason = sieveRejected.Values.First();
            this._eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                DateTimeOffset.UtcNow,
                resolvedLocal.FirstOrDefault().User?.TenantId,
                authenticatedSender is not null ? "Internal" : "Inbound",
                "Rejected",
                envFrom,
                string.Join(", ", rawEnvelopeRecipients),
                mimeBodyForInspection.Subject ?? string.Empty,
                mimeBodyForInspection.MessageId,
                rawMessageBytes.Length,
                remoteIp.ToString(),
                TlsSummary: null,
                SmtpStatusCode: 550,
                SmtpResponse: $"550 5.7.1 Sieve reject: {reason}",
                SpamScore: gatekeeperVerdict.SpamScore));

            return new InboundDeliveryOutcome(false, 550, "5.7.1", reason);
        }

        // Computed once and reused for both Sieve reject DSNs and success DSNs.
        var isBounceSafeSender = MailDeliveryPipeline.IsBounceSafeSender(okForRelay, gatekeeperVerdict.AuthenticationResultsHeaderValue);

        foreach (var (sieveUser, sieveSmtpRcpt) in resolvedLocal.DistinctBy(x => x.User.Id))
        {
            if (!sieveRejected.TryGetValue(sieveUser.Id, out var reason)) continue;

            // A synchronous reject DSN is sent only to a bounce-safe sender, and only when there
            // is no DSN policy or the policy asks for failure notices for this RCPT.
            var shouldSendSynchronousSieveRejectDsn =
                isBounceSafeSender && (dsnPolicy is null || dsnPolicy.WantsFailure(sieveSmtpRcpt));
            await HandleSieveRejectAfterAcceptanceAsync(
                sieveUser,
                envFrom,
                sieveSmtpRcpt,
                mimeBodyForInspection,
                reason,
                shouldSendSynchronousSieveRejectDsn,
                ct).ConfigureAwait(false);
        }

        // Every entry for a rejecting user is removed, whichever RCPT alias reached it.
        resolvedLocal.RemoveAll(x => sieveRejected.ContainsKey(x.User.Id));

        MailDomain? retentionDomain;
        // Retention settings come from the first remaining local recipient's domain, then from the
        // authenticated sender's domain, and otherwise none apply. Recipients on other domains
        // share the blob stored under that first choice.
        if (resolvedLocal.Count > 0 && resolvedLocal[0].User.DomainId is { } recipientDomainId)
            retentionDomain = await _mailStore.GetDomainByIdAsync(recipientDomainId, ct).ConfigureAwait(false);
        else if (authenticatedSender?.DomainId is { } senderDomainId)
            retentionDomain = await _mailStore.GetDomainByIdAsync(senderDomainId, ct).ConfigureAwait(false);
        else
            retentionDomain = null;

        var retentionLockMode = retentionDomain?.RetentionLockMode ?? BlobLockMode.None;
        var retentionDays = retentionDomain?.RetentionDays ?? 0;
        // Retention applies only with a lock mode set and a positive day count. Example: 30 days
        // with a lock gives now plus 30 days, while 0 days gives null.
        DateTimeOffset? retainUntilUtc = retentionLockMode == BlobLockMode.None || retentionDays <= 0
            ? null
            : DateTimeOffset.UtcNow.AddDays(retentionDays);

        // The spool stream was just written, so it is rewound before the blob write and again
        // before extraction, because the blob write read from the same stream.
        spoolStream.Position = 0;
        var descriptor = await _blobStore.PutAsync(spoolStream, new BlobWriteRequest
        {
            LockMode = retentionLockMode,
            RetainUntilUtc = retainUntilUtc,
        }, ct).ConfigureAwait(false);

        var junkFlagged = gatekeeperVerdict.Disposition == InboundDisposition.Quarantine || forceQuarantine;
        var deliveryTargets = resolvedLocal.DistinctBy(x => x.User.Id).ToArray();

        // Content is extracted once and shared by all local deliveries, and not at all when no
        // local target remains.
        ExtractedMailContent? sharedContent = null;
        if (deliveryTargets.Length != 0)
        {
            spoolStream.Position = 0;
            sharedContent = await _documentExtractor.ExtractStage1Async(spoolStream, ct).ConfigureAwait(false);
        }

        foreach (var (user, bareRcpt) in deliveryTargets)
        {
            // Each distinct principal gets the same stored blob, retention date, junk flag, score
            // and extracted content. A trace follows each delivery, and a score of 12.345 shows as
            // "12.3" in a Junk response.
            await DeliverToLocalPrincipalAsync(
                    user,
                    envFrom,
                    bareRcpt,
                    mimeBodyForInspection,
                    rawBytesForStorage,
                    descriptor,
                    retainUntilUtc,
                    junkFlagged,
                    0,
                    ct,
                    true,
                    gatekeeperVerdict.SpamScore,
                    sharedContent,
                    requireTls)
                .ConfigureAwait(false);
            this._eventBus.Publish(new MessageTraceRecordedEvent(
                Guid.CreateVersion7(),
                DateTimeOffset.UtcNow,
                user.TenantId,
                authenticatedSender is not null ? "Internal" : "Inbound",
                junkFlagged ? "Quarantined" : "Delivered",
                envFrom,
                user.Name,
                mimeBodyForInspection.Subject ?? string.Empty,
                $"<{mimeBodyForInspection.MessageId?.Trim('<', '>')}>",
                rawBytesForStorage.Length,
                remoteIp.ToString(),
                TlsSummary: null,
                SmtpStatusCode: 250,
                SmtpResponse: junkFlagged ? $"Delivered to Junk (score {gatekeeperVerdict.SpamScore:F1})" : "250 2.0.0 Delivered to local mailbox",
                SpamScore: gatekeeperVerdict.SpamScore,
                SenderService: senderService?.Name));
        }

        // Success DSNs require a non-Junk delivery, a non-null reverse-path, a bounce-safe sender,
        // a DSN policy and at least one local target. Only RCPTs whose policy asks for success
        // notices are listed.
        if (!junkFlagged && envFrom != "<>" && isBounceSafeSender &&
            dsnPolicy is not null && deliveryTargets.Length != 0)
        {
            var successDsnPrincipals = new List<DsnRecipientStatus>();
            foreach (var (_, successRcpt) in deliveryTargets)
            {
                if (dsnPolicy.WantsSuccess(successRcpt))
                {
                    successDsnPrincipals.Add(new DsnRecipientStatus(successRcpt, DsnAction.Delivered, "2.0.0",
                        "250 2.0.0 Delivered to local mailbox",
                        null,
                        dsnPolicy.GetOriginalRecipient(successRcpt)));
                }
            }

            if (successDsnPrincipals.Count > 0)
            {
                try
                {
                    // The DSN is attributed to the first target's tenant. Any failure other than
                    // cancellation becomes an event so the accepted message is not affected.
                    await this.DeliverDsnNotificationAsync(DsnAction.Delivered,
                            envFrom,
                            successDsnPrincipals,
                            serverHostName,
                            rawBytesForStorage,
                            dsnPolicy.EnvId,
                            dsnPolicy.ReturnMode,
                            null,
                            deliveryTargets[0].User.TenantId,
                            ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex2) when (!(ex2 is OperationCanceledException))
                {
                    this._eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "DsnNotificationFailed",
                        ex2.GetType().Name, null));
                }
            }
        }

        if (externalRecipients.Count == 0)
        {
            // With nothing forwarded, no queue entry will reference the stored blob, so it is
            // handed over together with the local principals and the lock mode.
            await DropUnreferencedPlaintextBlobAsync(
                    resolvedLocal.Select(x => x.User).DistinctBy(u => u.Id),
                    descriptor,
                    retentionLockMode,
                    ct)
                .ConfigureAwait(false);
        }

        if (externalRecipients.Count > 0)
        {
            var recipientEmails = externalRecipients.Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The inspector's Authentication-Results are preferred, and the header already on the
            // message is the fallback.
            var remoteSmtpAuthResults = gatekeeperVerdict.AuthenticationResultsHeaderValue ??
                                        mimeBodyForInspection.Headers["Authentication-Results"];
            // VERP domains are collected only for unauthenticated senders. TryAdd keeps the first
            // domain when one forwarded address appears for several RCPTs.
            var remoteVerpDomains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (authenticatedSender is null)
            {
                foreach (var target in externalTargets)
                {
                    if (!string.IsNullOrEmpty(target.RemoteDomainForVerp))
                        remoteVerpDomains.TryAdd(target.Original, target.RemoteDomainForVerp);
                }
            }

            // Addresses with a VERP domain are grouped per domain, and the rest form one ungrouped
            // batch. Example: a@x and b@x from non-local RCPTs give group "x" = [a, b], and an
            // address forwarded from a local alias goes to the ungrouped batch.
            if (authenticatedSender is null && remoteVerpDomains.Count > 0)
            {
                var groupedRemoteVerp = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                List<string> unmatchedEmail = [];
                foreach (var emailItem in recipientEmails)
                {
                    if (remoteVerpDomains.TryGetValue(emailItem, out var vd))
                    {
                        if (!groupedRemoteVerp.TryGetValue(vd, out var lst))
                        {
                            lst = [];
                            groupedRemoteVerp[vd] = lst;
                        }

                        lst.Add(emailItem);
                    }
                    else
                    {
                        unmatchedEmail.Add(emailItem);
                    }
                }

                foreach (var (verpBareDomain, verpRecipients) in groupedRemoteVerp)
                {
                    // Each group gets its own ARC seal for its domain, then the queue markers. A
                    // new unlocked blob is stored only when that produces a different array; an
                    // unchanged reference reuses the main descriptor.
                    var verpSealRoot = await TrySealArcForForwardAsync(rawBytesForStorage, verpBareDomain,
                        remoteSmtpAuthResults, ct).ConfigureAwait(false);
                    var blobNeededVerp = MailDeliveryPipeline.ApplyOutboundQueueMarkers(verpSealRoot, dsnPolicy, requireTls);
                    var verpDescriptorOut = blobNeededVerp == rawBytesForStorage
                        ? descriptor
                        : await this._blobStore.PutAsync(new MemoryStream(blobNeededVerp, false),
                                new BlobWriteRequest { LockMode = BlobLockMode.None }, ct)
                            .ConfigureAwait(false);
                    // In this branch the sender is unauthenticated, so the tenant comes from a
                    // domain row with that name, if one exists.
                    var verpDomainRow = _hotPathCache?.GetDomain(verpBareDomain) ??
                                        await this._mailStore.GetDomainByNameAsync(verpBareDomain, ct).ConfigureAwait(false);
                    await this.EnqueueExternalAsync(
                            authenticatedSender?.TenantId ?? verpDomainRow?.TenantId,
                            envFrom,
                            verpRecipients,
                            verpDescriptorOut,
                            0,
                            ct: ct)
                        .ConfigureAwait(false);
                }

                if (unmatchedEmail.Count > 0)
                {
                    // Ungrouped addresses get the queue markers without ARC sealing. Their tenant
                    // is null because this branch runs only for unauthenticated senders.
                    var unmatchedPayload = MailDeliveryPipeline.ApplyOutboundQueueMarkers(rawBytesForStorage, dsnPolicy, requireTls);
                    var unmatchedDescriptor = unmatchedPayload == rawBytesForStorage
                        ? descriptor
                        : await this._blobStore.PutAsync(new MemoryStream(unmatchedPayload, writable: false),
                                new BlobWriteRequest { LockMode = BlobLockMode.None }, ct)
                            .ConfigureAwait(false);
                    await this.EnqueueExternalAsync(
                            authenticatedSender?.TenantId,
                            envFrom,
                            unmatchedEmail,
                            unmatchedDescriptor,
                            0,
                            ct: ct)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                // Authenticated senders, and unauthenticated ones without VERP domains, get a
                // single queue item without ARC sealing.
                var smtpSendPayload = MailDeliveryPipeline.ApplyOutboundQueueMarkers(rawBytesForStorage, dsnPolicy, requireTls);
                var smtpSendDescriptor = smtpSendPayload == rawBytesForStorage
                    ? descriptor
                    : await this._blobStore.PutAsync(new MemoryStream(smtpSendPayload, false),
                            new BlobWriteRequest { LockMode = BlobLockMode.None }, ct)
                        .ConfigureAwait(false);
                await this.EnqueueExternalAsync(
                        authenticatedSender?.TenantId,
                        envFrom,
                        recipientEmails,
                        smtpSendDescriptor,
                        0,
                        ct: ct)
                    .ConfigureAwait(false);
            }
        }

        // Acceptance reports the first 12 hex characters of the main blob's SHA-256, even when
        // forwarding queued a separately stored payload.
        return new InboundDeliveryOutcome(true, 250, "2.0.0",
            "OK queued as " + descriptor.Sha256Hex.Substring(0, 12), BlobSha256Hex: descriptor.Sha256Hex);
    }
}
