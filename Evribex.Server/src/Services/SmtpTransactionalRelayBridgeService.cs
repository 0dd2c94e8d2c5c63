/*
 * Turns an authenticated SMTP submission into a transactional send. It checks the license and
 * API-key scope, parses the MIME message, reads and removes its control headers, and then narrows
 * the recipient list through several suppression filters before running the DKIM, quota, rate and
 * provider checks. Every refusal comes back as an outcome with a reply code, an enhanced status
 * and a text, and refusals made after the monthly quota reservation refund it. Accepted mail is
 * stored in a user sender's Sent folder, delivered or queued for local recipients, and queued one
 * item per recipient for external ones. Each recipient gets either a private copy (unsubscribe
 * headers, HTML tracking) or one shared untracked blob. A delivery insight record, opened by
 * BeginSend and closed by CompleteSendAsync, brackets the accepted path, and every queue item
 * registers against it through a callback.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Outbound;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Server.Endpoints;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;

namespace Evribex.Server.Services;

/// <summary>
/// Every field is readonly and set once in the constructor, so per-submission state lives only in
/// locals and in the local functions of the handling method.
/// </summary>
public sealed class SmtpTransactionalRelayBridgeService : ISmtpTransactionalRelayBridge
{
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly OutboundGuard _outboundGuard;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _eventBus;
    private readonly LicenseFeatureGate _licenseGate;
    private readonly TransactionalSendPolicyService _txPolicy;
    private readonly ReputationShieldService _reputationShield;
    private readonly DeliveryInsightService _insight;
    private readonly EspStreamsAndIpPoolService _espStreams;
    /// <summary>
    /// Read only for its ServerHostName, the fallback name used when the caller supplies no server
    /// host name.
    /// </summary>
    private readonly IOptions<SmtpOptions> _smtpOpts;
    /// <summary>
    /// Optional collaborators are resolved from here on each call (API key scopes, topic
    /// suppression, correspondent recorder, transport rules, tracking rewriter). Every use checks
    /// for null, so an unregistered service just turns its feature off.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<SmtpTransactionalRelayBridgeService> _logger;

    public SmtpTransactionalRelayBridgeService(
        IMailStore mailStore,
        IBlobStore blobStore,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        LicenseFeatureGate licenseGate,
        TransactionalSendPolicyService txPolicy,
        ReputationShieldService reputationShield,
        DeliveryInsightService insight,
        EspStreamsAndIpPoolService espStreams,
        IOptions<SmtpOptions> smtpOpts,
        IServiceProvider services,
        ILogger<SmtpTransactionalRelayBridgeService> logger)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _outboundGuard = outboundGuard;
        _deliveryPipeline = deliveryPipeline;
        _eventBus = eventBus;
        _licenseGate = licenseGate;
        _txPolicy = txPolicy;
        _reputationShield = reputationShield;
        _insight = insight;
        _espStreams = espStreams;
        _smtpOpts = smtpOpts;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// The checks run from cheapest and stateless to those that reserve or record state. License,
    /// scope, MIME parsing, control headers, schedule, metadata, circuit breaker and recipient
    /// filtering all run before the monthly quota is reserved. The caller's byte array is only
    /// read; header stripping, the Message-ID and the footer apply to the parsed message and to
    /// copies serialized from it.
    /// </summary>
    public async Task<SmtpTransactionalRelayOutcome> TryHandleAuthenticatedSubmissionAsync(
        Principal authenticatedSender,
        string envelopeFrom,
        IReadOnlyList<string> rawEnvelopeRecipients,
        byte[] rawMessageBytes,
        IPAddress remoteIp,
        string? serverHostName,
        CancellationToken ct = default)
    {
        // The transactional relay needs an active Business license or demo mode.
        if (!await _licenseGate.BusinessFeaturesAvailableAsync(ct).ConfigureAwait(false))
            return new SmtpTransactionalRelayOutcome(true, 550, "5.7.1",
                "Transactional SMTP API relay requires an active Business license or demo mode.", null);

        // API keys must carry the 'mail.send' scope to relay here.
        if (authenticatedSender.Type == PrincipalType.ApiKey)
        {
            // When no ApiKeyScopeService is registered, the scope check is skipped and the key is
            // allowed through.
            var keyScopes = _services.GetService<ApiKeyScopeService>();
            if (keyScopes is not null && !keyScopes.AllowsMailSend(authenticatedSender.Id))
                return new SmtpTransactionalRelayOutcome(true, 550, "5.7.1",
                    "This API key lacks the scope 'mail.send'.", null);
        }

        MimeMessage mime;
        try
        {
            // The stream wraps the caller's array read-only instead of copying it, and it is
            // disposed as soon as the parse finishes.
            await using var ms = new MemoryStream(rawMessageBytes, writable: false);
            mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);
        }
        catch (FormatException)
        {
            // Only FormatException maps to 5.6.0. Cancellation and any other exception propagate
            // to the caller.
            return new SmtpTransactionalRelayOutcome(true, 550, "5.6.0", "Malformed MIME message", null);
        }

        // The call mutates the message by removing the control headers, so every copy serialized
        // later lacks them. When headerProblem is set, the returned record is empty and is never
        // used.
        var extracted = ExtractAndStripControlHeaders(mime, out var headerProblem);
        if (headerProblem is not null)
            return new SmtpTransactionalRelayOutcome(true, 550, "5.6.0", headerProblem, null);

        // Scheduled send: validated up front so a bad timestamp cannot touch
        // quota or reputation state.
        var acceptUtc = DateTimeOffset.UtcNow;
        // Example with acceptance at 12:00:00: a send_at of 12:00:03 falls inside the 5-second
        // window and becomes an immediate send. A time 30 days and 4 minutes ahead is kept as
        // scheduled, and 30 days and 6 minutes ahead is refused.
        var scheduledSend = extracted.ScheduledSendUtc;
        if (scheduledSend is not null)
        {
            // At most 30 days ahead (with a few minutes of tolerance).
            if (scheduledSend.Value > acceptUtc.AddDays(30) + TimeSpan.FromMinutes(5d))
                return new SmtpTransactionalRelayOutcome(true, 550, "5.6.0",
                    "Scheduled send time may be at most 30 days in the future", null);
            // Immediate (or effectively immediate) promises take the fast path.
            if (scheduledSend.Value <= acceptUtc + TimeSpan.FromSeconds(5d))
                scheduledSend = null;
        }

        // Stream resolution per tenant; an explicit category wins over the
        // stream's default category.
        var resolvedStream = _espStreams.ResolveStream(authenticatedSender.TenantId,
            extracted.StreamSlug, extracted.Category);
        // A category from any category header, including one taken from X-SMTPAPI, beats the
        // stream default. rawCategory later drives the provider quota reservation, while
        // effectiveCategory drives the breaker, unsubscribe decisions, the topic check and the
        // insight record.
        var rawCategory = !string.IsNullOrWhiteSpace(extracted.Category)
            ? extracted.Category!
            : resolvedStream.DefaultCategory;
        // The send policy may map the requested category to an effective one.
        var effectiveCategory = _txPolicy.ResolveEffectiveCategorySlug(rawCategory,
            authenticatedSender.Id);

        // On success the normalized batchId, tags and metaJson come out through the out parameters
        // and are reused by both BeginSend calls. A non-null result carries a Code and Message
        // that are joined into the 550 text.
        var meta = DeliveryInsightValidation.Validate(extracted.BatchId, extracted.Tags,
            extracted.Metadata, out var batchId, out var tags, out var metaJson);
        if (meta is not null)
            return new SmtpTransactionalRelayOutcome(true, 550, "5.6.0",
                $"{meta.Value.Code}: {meta.Value.Message}", null);

        // Reputation circuit breaker: while it is tripped for the category,
        // acceptance is deferred with a transient 4xx.
        var (breakerAllowed, breakerMessage, _) =
            _reputationShield.EvaluateCircuitBreaker(effectiveCategory);
        // The transient 451 lets the client retry later. Nothing has been reserved or recorded at
        // this point, so there is nothing to undo.
        if (!breakerAllowed)
            return new SmtpTransactionalRelayOutcome(true, 451, "4.7.1",
                SanitizeSmtpText(breakerMessage ?? "Reputation circuit breaker tripped"), null);

        var senderHint = !string.IsNullOrWhiteSpace(envelopeFrom) && envelopeFrom != "<>"
            ? MailDeliveryPipeline.ExtractBareEmail(envelopeFrom).ToLowerInvariant()
            : (mime.From.Mailboxes.FirstOrDefault()?.Address?.Trim().ToLowerInvariant()
               ?? authenticatedSender.Name.ToLowerInvariant());

        // Only API-key senders get a mailbox scope, and it is the key's own id. It scopes the
        // monthly quota, app suppressions and the insight record.
        Guid? mailboxScope = authenticatedSender.Type == Evribex.Core.Domain.PrincipalType.ApiKey
            ? authenticatedSender.Id
            : null;
        // User attribution: the sender itself, or for an API key its owning user
        // (only when the key is not in tenant mode).
        Guid? ownerUserId = authenticatedSender.Id;
        if (authenticatedSender.Type == Evribex.Core.Domain.PrincipalType.ApiKey)
        {
            // Reset first so that a key in tenant mode, or one with no owning UserId, ends up with
            // no user attribution at all.
            ownerUserId = null;
            var keyRow = _services.GetService<ApiKeyScopeService>()?.Get(authenticatedSender.Id);
            if (keyRow is { IsTenantMode: false, UserId: { } ownerId })
                ownerUserId = ownerId;
        }

        var rcptValues = rawEnvelopeRecipients.Select(r => MailDeliveryPipeline.ExtractBareEmail(r).ToLowerInvariant()).Where(r => r.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Refused before any quota or insight state is touched.
        if (rcptValues.Length == 0)
            return new SmtpTransactionalRelayOutcome(true, 550, "5.1.3", "No valid recipient addresses", null);

        // suppressedSet gathers the addresses dropped by this pass and by every later filter, and
        // is handed to CompleteSendAsync. rcpts is the working list that each filter narrows.
        var partitioned = _reputationShield.PartitionApiRecipientsIfEnabled(senderHint, rcptValues, null, null);
        var rcpts = partitioned.AllowedTo.ToList();
        var suppressed = partitioned.Suppressed;
        var suppressedSet = new HashSet<string>(suppressed.Select(s => s.Email), StringComparer.OrdinalIgnoreCase);
        // Holds a human-readable reason per address. Only the app suppression list and the topic
        // unsubscribe check fill it, and it is passed to CompleteSendAsync as suppressedReasons.
        var rejected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (rcpts.Count > 0)
        {
            // Second partition pass for outbound relay recipients.
            var (kept, pass2Suppressed) = _reputationShield.FilterOutboundRelayRecipients(senderHint, rcpts);
            // rcpts is replaced only when the second pass actually dropped something. Otherwise
            // the kept list is ignored and rcpts stays as it was.
            if (pass2Suppressed.Count > 0)
            {
                rcpts = kept.ToList();
                foreach (var dropped in pass2Suppressed)
                {
                    var bareKey = MailDeliveryPipeline.ExtractBareEmail(dropped).ToLowerInvariant();
                    suppressedSet.Add(bareKey);
                }
            }
        }

        // The pattern match runs the lookup only when SuppressionScope yields a non-null scope for
        // this key and user pair.
        if (rcpts.Count > 0 && DeliveryInsightService.SuppressionScope(mailboxScope, ownerUserId) is { } suppressScope)
        {
            var listed = await _insight.GetAppSuppressionsAsync(suppressScope, rcpts, ct).ConfigureAwait(false);
            if (listed.Count > 0)
            {
                // The listed map is keyed by the bare lowercased address, so each recipient is
                // normalized the same way before the lookup. Example reason: Reason "bounce" with
                // BounceClass "hard" gives "(bounce, hard)".
                rcpts = rcpts.Where(a => !listed.ContainsKey(MailDeliveryPipeline.ExtractBareEmail(a).ToLowerInvariant())).ToList();
                foreach (var s in listed.Values)
                {
                    suppressedSet.Add(s.Address);
                    rejected[s.Address] = $"Not sent: the address is on the suppression list of this app ({s.Reason}{(s.BounceClass is null ? "" : ", " + s.BounceClass)}).";
                }
            }
        }

        // Recipient unsubscribe check only applies to topic-scoped sends or the
        // marketing category.
        var espTopicCheck = _services.GetService<IEspTopicSuppressionCheck>();
        // Runs only for topic-scoped sends or the marketing category. In the marketing case
        // IsTopicUnsubscribed receives a null or blank topic.
        if (rcpts.Count > 0 && espTopicCheck is not null
            && (!string.IsNullOrWhiteSpace(extracted.TopicId)
                || string.Equals(effectiveCategory, "marketing", StringComparison.OrdinalIgnoreCase)))
        {
            // Survivors go into a new list so rcpts is not modified while it is being enumerated.
            var allowed = new List<string>(rcpts.Count);
            foreach (var rcpt in rcpts)
            {
                var bare = MailDeliveryPipeline.ExtractBareEmail(rcpt).ToLowerInvariant();
                if (espTopicCheck.IsTopicUnsubscribed(authenticatedSender.TenantId, bare, extracted.TopicId))
                {
                    suppressedSet.Add(bare);
                    rejected[bare] = !string.IsNullOrWhiteSpace(extracted.TopicId)
                        ? $"Not sent: recipient unsubscribed from topic '{extracted.TopicId}'."
                        : "Not sent: recipient unsubscribed from marketing communications.";
                    continue;
                }
                allowed.Add(rcpt);
            }
            rcpts = allowed;
        }

        // Even when nothing is left to send, a send record is opened and closed so the
        // suppressions stay visible. No quota has been reserved on this path, so nothing needs
        // refunding.
        if (rcpts.Count == 0)
        {
            var allSuppressedDelivery = _insight.BeginSend(authenticatedSender.TenantId,
                ownerUserId, mailboxScope, batchId, tags, metaJson, senderHint, effectiveCategory, rcptValues);
            await _insight.CompleteSendAsync(allSuppressedDelivery, suppressedSet, null, ct, suppressedReasons: rejected).ConfigureAwait(false);
            // When every recipient is suppressed the configured behavior decides
            // between a no-op 250 and a 550 5.7.1.
            var allSuppressed = _reputationShield.GetSnapshot(false).AllSuppressedBehavior;
            // Only the exact value "accept_noop" (case-insensitive) gives the 250. Any other
            // configured value falls through to the 550, and both replies carry the send id.
            if (string.Equals(allSuppressed, "accept_noop", StringComparison.OrdinalIgnoreCase))
                return new SmtpTransactionalRelayOutcome(true, 250, "2.0.0", $"OK queued as send {allSuppressedDelivery.SendId}", allSuppressedDelivery.SendId);
            return new SmtpTransactionalRelayOutcome(true, 550, "5.7.1", "All recipients are on the active suppression list", allSuppressedDelivery.SendId);
        }

        // perRcpt pairs each surviving recipient with its local principals. externalAddresses
        // gathers the external targets the pipeline resolved for each recipient.
        var perRcpt = new List<(string Rcpt, IReadOnlyList<Principal> Locals)>(rcpts.Count);
        var externalAddresses = new List<string>();
        // Per-recipient outcomes for the delivery insight record.
        var perRecipient = new Dictionary<string, ComposeRecipientOutcome>(StringComparer.OrdinalIgnoreCase);
        foreach (var rcpt in rcpts)
        {
            // Recipients are resolved one after another, in order, with the pipeline's own result
            // deciding local, external or rejected.
            var resolved = await _deliveryPipeline.ResolveRecipientAddressAsync(rcpt, senderHint, depth: 0, ct: ct).ConfigureAwait(false);
            perRcpt.Add((rcpt, resolved.LocalUsers));
            externalAddresses.AddRange(resolved.ExternalAddresses);
            // A recipient with any local user is recorded as "local", even if it also resolved
            // externally. A rejection keeps the pipeline's SMTP line, or a default 550 5.1.1 when
            // none was given.
            perRecipient[rcpt] = resolved.LocalUsers.Count > 0 ? new("local", null)
                : resolved.ExternalAddresses.Count > 0 ? new("external", null)
                : new("rejected", resolved.RejectionSmtpLine ?? "550 5.1.1 Recipient address not deliverable");
        }
        // Several recipients can resolve to the same external target, hence the dedupe. This array
        // drives the DKIM check, the provider quota, the disclaimer's internal-only flag and the
        // fallback queue loop.
        var uniqueExternal = externalAddresses.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Sender domain: taken from the sender address, else the principal's own domain.
        var atIdx = senderHint.LastIndexOf('@');
        var senderDomainName = atIdx > 0 && atIdx < senderHint.Length - 1 ? senderHint[(atIdx + 1)..] : string.Empty;
        MailDomain? senderMailDomain = null;
        if (!string.IsNullOrEmpty(senderDomainName))
            senderMailDomain = await _mailStore.GetDomainByNameAsync(senderDomainName, ct).ConfigureAwait(false);
        else if (authenticatedSender.DomainId is { } sdid)
            senderMailDomain = await _mailStore.GetDomainByIdAsync(sdid, ct).ConfigureAwait(false);

        // DKIM key required before external relay, when configured.
        if (uniqueExternal.Length > 0 && _reputationShield.GetSnapshot(false).RequireDkimConfiguredForApiSend)
        {
            // Any one of the three private-key PEM fields counts as configured, and a domain that
            // cannot be found always fails the check.
            var dkimReady = senderMailDomain is not null
                && (!string.IsNullOrWhiteSpace(senderMailDomain.DkimPrivateKeyPem)
                    || !string.IsNullOrWhiteSpace(senderMailDomain.DkimRsaPrivateKeyPem)
                    || !string.IsNullOrWhiteSpace(senderMailDomain.DkimEd25519PrivateKeyPem));
            // The reply names the stored domain when there is one, otherwise the parsed name.
            // Nothing has been reserved yet.
            if (!dkimReady)
                return new SmtpTransactionalRelayOutcome(true, 550, "5.7.1",
                    $"DKIM key required on domain '{senderMailDomain?.Name ?? senderDomainName}' before external relay.",
                    null);
        }

        // Tenant monthly quota before any further reservation.
        var monthlyQuota = await _espStreams.CheckAndReserveMonthlyQuotaAsync(
                authenticatedSender.TenantId, mailboxScope, rcpts.Count, ct)
            .ConfigureAwait(false);
        // The reservation counts the surviving recipients, local and external alike, not just the
        // external targets. The reply shows the used and limit figures the service returned.
        if (!monthlyQuota.Allowed)
            return new SmtpTransactionalRelayOutcome(true, 451, "4.7.1",
                $"Monthly outbound quota exceeded ({monthlyQuota.Used}/{monthlyQuota.Limit})", null);

        // Outbound rate guard; a refusal refunds the monthly quota reservation.
        var relayTenant = await _mailStore.GetTenantByIdAsync(authenticatedSender.TenantId, ct).ConfigureAwait(false);
        // relayTenant may be null. Later uses go through null-conditional access and fall back to
        // defaults.
        var decision = await _outboundGuard.EvaluateAndRecordAsync(
            senderHint, rcpts.Count, authenticatedSender, senderMailDomain, relayTenant,
            ct: ct).ConfigureAwait(false);
        if (!decision.Allowed)
        {
            // Refunds exactly the count reserved above, rcpts.Count, for the same tenant and
            // mailbox scope.
            _espStreams.RefundMonthlyQuota(authenticatedSender.TenantId, mailboxScope, rcpts.Count);
            return new SmtpTransactionalRelayOutcome(true, 451, "4.7.1",
                SanitizeSmtpText(decision.Message ?? "Outbound rate limit exceeded"), null);
        }

        // Stays null when every recipient is local, leaving priority at 0 and no provider batches.
        TransactionalQuotaReservationResult? relayQuota = null;
        if (uniqueExternal.Length > 0)
        {
            // Reserves against the unique external addresses under the raw requested category, not
            // the policy-mapped one.
            relayQuota = await _txPolicy.EvaluateAndReserveAsync(
                uniqueExternal, rawCategory, authenticatedSender.Id, ct: ct).ConfigureAwait(false);
            if (!relayQuota.Allowed)
            {
                // Same refund as for the rate guard, so the monthly counter matches what was
                // actually accepted.
                _espStreams.RefundMonthlyQuota(authenticatedSender.TenantId, mailboxScope, rcpts.Count);
                return new SmtpTransactionalRelayOutcome(true, 451, "4.7.1",
                    SanitizeSmtpText(relayQuota.Rejection?.Message ?? "Recipient provider quota exceeded"), null);
            }
        }

        // A caller-supplied host name wins and is trimmed here. The untrimmed serverHostName is
        // what goes to the unsubscribe headers and the tracking rewriter.
        var ehloName = !string.IsNullOrWhiteSpace(serverHostName) ? serverHostName!.Trim() : _smtpOpts.Value.ServerHostName;
        var corr = _services.GetService<IOutboundCorrespondentRecorder>();
        // A Message-ID is generated only when the message has none. The domain comes from the
        // sender's stored domain, then the EHLO name, then the literal fallback, and a signed id
        // is used when a correspondent recorder is registered.
        if (string.IsNullOrWhiteSpace(mime.MessageId))
        {
            var idDomain = senderMailDomain?.Name ?? (string.IsNullOrWhiteSpace(ehloName) ? "evribex.example" : ehloName);
            mime.MessageId = corr?.GenerateSignedMessageId(idDomain) ?? MimeUtils.GenerateMessageId(idDomain);
        }

        // The disclaimer is resolved with an internal-only flag (no external targets). It is
        // applied to the shared message before serialization, so every stored and sent copy
        // carries it.
        var rules = _services.GetService<ITransportRulesProvider>();
        if (rules is not null && senderMailDomain is not null)
        {
            var (inject, block, plain) = rules.ResolveOutboundDisclaimer(senderMailDomain.Name, uniqueExternal.Length == 0);
            if (inject)
                OutboundMimeNormalizer.ApplyOutboundLegalFooterIfConfigured(mime, block, plain);
        }

        // The send record is registered on every queue item so queue state feeds
        // the delivery insight.
        var delivery = _insight.BeginSend(authenticatedSender.TenantId, ownerUserId, mailboxScope,
            batchId, tags, metaJson, senderHint, effectiveCategory, rcptValues);
        // The same VERP factory is passed to every EnqueueExternalAsync call, local scheduled ones
        // included.
        var verpFactory = await _insight.VerpSenderForAsync(delivery, _deliveryPipeline, ct).ConfigureAwait(false);

        var trackingRewriter = _services.GetService<IEmailTrackingRewriter>();
        // The lock mode comes from the domain, then the tenant default, then Off. Retention takes
        // the larger of the two day counts. Example: domain 30, tenant 90 gives 90, and
        // retainUntil is acceptance plus 90 days unless the lock mode is Off or the count is 0.
        var lockModeRow = senderMailDomain?.RetentionLockMode
                          ?? relayTenant?.DefaultLockMode
                          ?? BlobLockMode.Off;
        var retentionDaysSmtp = Math.Max(senderMailDomain?.RetentionDays ?? 0,
            relayTenant?.DefaultRetentionDays ?? 0);
        var retainUntilSmtp = lockModeRow != BlobLockMode.Off && retentionDaysSmtp > 0
            ? acceptUtc.AddDays(retentionDaysSmtp)
            : (DateTimeOffset?)null;

        // Untracked copy of the message, serialized once; its blob is stored on
        // first use and shared by every recipient whose copy needs no changes.
        await using var neutralMs = new MemoryStream();
        // Serialized with CRLF line endings after header stripping, Message-ID generation and the
        // footer, so these bytes are the final shared form of the message.
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, neutralMs, ct).ConfigureAwait(false);
        var neutralBytes = neutralMs.ToArray();
        BlobDescriptor? neutralBlob = null;
        // The blob is written on first call, and ??= caches its descriptor for every later caller.
        // Calls in this method are awaited one after another, and the user-sender Sent copy and
        // every unchanged recipient copy share this one blob.
        async ValueTask<BlobDescriptor> NeutralBlobAsync() =>
            neutralBlob ??= await _blobStore.PutAsync(new MemoryStream(neutralBytes, writable: false),
                new BlobWriteRequest { LockMode = lockModeRow, RetainUntilUtc = retainUntilSmtp }, ct).ConfigureAwait(false);

        // Per-recipient message: one-click unsubscribe headers and HTML tracking
        // are applied to a private copy; otherwise the untracked copy is reused.
        async Task<(MimeMessage Mime, byte[] Bytes, BlobDescriptor Blob)> PrepareRecipientMessageAsync(string rcptEmail)
        {
            // The id comes from the insight record's map when it knows this address, otherwise a
            // fresh version 7 GUID. It is only passed to the tracking rewriter.
            var bareRcpt = MailDeliveryPipeline.ExtractBareEmail(rcptEmail).ToLowerInvariant();
            var recipientId = delivery.RecipientIds.TryGetValue(bareRcpt, out var knownRecipient)
                ? knownRecipient
                : Guid.CreateVersion7();

            // Injection is wanted when the shield asks for it for this category, when the stream
            // allows the header on marketing mail, or whenever a topic is set.
            var shouldInjectUnsub = _reputationShield.ShouldInjectOneClickUnsubscribe(effectiveCategory)
                || (resolvedStream.AllowUnsubscribeHeader
                    && string.Equals(effectiveCategory, "marketing", StringComparison.OrdinalIgnoreCase))
                || !string.IsNullOrWhiteSpace(extracted.TopicId);
            // A List-Unsubscribe header already in the message is left alone, and no per-recipient
            // unsubscribe headers are added.
            var shouldRewriteUnsub = shouldInjectUnsub && !mime.Headers.Contains("List-Unsubscribe");

            // A rewrite is possible only with a registered rewriter and at least one
            // non-attachment HTML part. The rewriter may still return the text unchanged.
            var mayRewriteHtml = trackingRewriter is not null
                                 && mime.BodyParts.OfType<TextPart>()
                                     .Any(p => p.IsHtml && !p.IsAttachment);

            // Neither change applies, so the recipient gets the shared message, bytes and blob.
            if (!shouldRewriteUnsub && !mayRewriteHtml)
                return (mime, neutralBytes, await NeutralBlobAsync().ConfigureAwait(false));

            // Clone the canonical message bytes so changes only ever apply to
            // this recipient's copy.
            MimeMessage copy;
            // The copy is parsed from the shared bytes, so it already includes the stripped
            // headers, the Message-ID and the footer.
            await using (var cloneStream = new MemoryStream(neutralBytes, writable: false))
                copy = await MimeMessage.LoadAsync(cloneStream, ct).ConfigureAwait(false);
            var modified = false;

            if (shouldRewriteUnsub)
            {
                // Headers are built per recipient with the send id and topic, and Replace
                // overwrites any existing header with the same name.
                var unsubscribeHeaders = TransactionalSendEndpoints.BuildUnsubscribeHeadersWithTopic(
                    _reputationShield, bareRcpt, senderHint,
                    effectiveCategory, serverHostName, delivery.SendId, extracted.TopicId);
                foreach (var kv in unsubscribeHeaders)
                    copy.Headers.Replace(kv.Key, kv.Value);
                modified = true;
            }

            if (mayRewriteHtml && trackingRewriter is not null)
            {
                foreach (var htmlPart in copy.BodyParts.OfType<TextPart>().Where(p => p.IsHtml && !p.IsAttachment))
                {
                    var originalHtml = htmlPart.Text ?? string.Empty;
                    // Blank HTML parts are skipped and cannot mark the copy as modified.
                    if (string.IsNullOrWhiteSpace(originalHtml)) continue;

                    var rewritten = await trackingRewriter.RewriteHtmlIfEnabledAsync(
                        originalHtml,
                        authenticatedSender.TenantId,
                        senderDomainName,
                        delivery.SendId,
                        recipientId,
                        bareRcpt,
                        extracted.TrackOpens,
                        extracted.TrackClicks,
                        resolvedStream.Slug,
                        serverHostName,
                        ct).ConfigureAwait(false);

                    // A null or identical result means tracking left the part unchanged, so the
                    // part is left as it was.
                    if (rewritten is not null && !string.Equals(rewritten, originalHtml, StringComparison.Ordinal))
                    {
                        // The rewritten HTML is set as UTF-8 text on this recipient's copy only.
                        htmlPart.SetText(Encoding.UTF8, rewritten);
                        modified = true;
                    }
                }
            }

            // If nothing changed in the end, the copy is discarded and the shared blob is used, so
            // no identical blob is stored.
            if (!modified)
                return (mime, neutralBytes, await NeutralBlobAsync().ConfigureAwait(false));

            await using var outputStream = new MemoryStream();
            await copy.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, outputStream, ct).ConfigureAwait(false);
            var copyBytes = outputStream.ToArray();
            // Each modified copy gets its own blob, with the same lock mode and retention date as
            // the shared one.
            var copyBlob = await _blobStore.PutAsync(new MemoryStream(copyBytes, writable: false), new BlobWriteRequest
            {
                LockMode = lockModeRow,
                RetainUntilUtc = retainUntilSmtp,
            }, ct).ConfigureAwait(false);
            return (copy, copyBytes, copyBlob);
        }

        // The pipeline invokes this callback for each queue item it creates. It tags the item with
        // the resolved stream, the effective category and the tenant, then registers it in the
        // send record.
        Task RegisterQueuedAsync(DeliveryQueueRegistration reg, CancellationToken token)
        {
            _espStreams.RegisterQueueItemStream(reg.QueueItemId, resolvedStream.Slug, effectiveCategory, authenticatedSender.TenantId);
            return _insight.RegisterQueueItemAsync(delivery, reg, token);
        }

        // Only user principals get a Sent copy: the untracked bytes and shared blob, flagged Seen.
        // Default mailboxes are ensured first, and if no Sent folder exists the copy is skipped.
        if (authenticatedSender.Type == PrincipalType.User)
        {
            var sentBlob = await NeutralBlobAsync().ConfigureAwait(false);
            await _mailStore.EnsureDefaultMailboxesAsync(authenticatedSender.Id, ct).ConfigureAwait(false);
            var sentFolder = (await _mailStore.ListMailboxesAsync(authenticatedSender.Id, ct)
                .ConfigureAwait(false)).FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Sent);
            if (sentFolder is not null)
            {
                await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                    authenticatedSender, sentFolder, mime, neutralBytes, sentBlob,
                    MessageFlags.Seen, Array.Empty<string>(), retainUntilSmtp, ct).ConfigureAwait(false);
            }
        }

        var priority = relayQuota?.Priority ?? 0; // 0 ⇒ per-category default
        // The note has minute precision and replaces batch notes on queued items when a schedule
        // exists.
        var scheduledNote = scheduledSend is null
            ? null
            : $"Scheduled send: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC";

        // Local recipients: delivered now, or queued until the scheduled time.
        foreach (var (rcptAddr, locals) in perRcpt)
        {
            // Addresses with no local principal are left to the external loops below.
            if (locals.Count == 0) continue;
            var (perRcptMime, perRcptMimeBytes, perRcptBlob) =
                await PrepareRecipientMessageAsync(rcptAddr).ConfigureAwait(false);
            // A scheduled local recipient is queued through the external path under its original
            // address, Pending until the scheduled time, instead of being delivered now.
            if (scheduledSend is not null)
            {
                await _deliveryPipeline.EnqueueExternalAsync(
                    authenticatedSender.TenantId, senderHint, new[] { rcptAddr }, perRcptBlob,
                    priority, QueueItemStatus.Pending, scheduledSend, scheduledNote, ct,
                    RegisterQueuedAsync, verpFactory).ConfigureAwait(false);
                continue;
            }
            // Each principal is delivered separately. A failure is logged and recorded but does
            // not stop the others, while cancellation still propagates. A trace event is published
            // only after a successful delivery.
            foreach (var principal in locals)
            {
                try
                {
                    await _deliveryPipeline.DeliverToLocalPrincipalAsync(principal, senderHint, rcptAddr,
                        perRcptMime, perRcptMimeBytes, perRcptBlob, retainUntilSmtp, false, 0, ct).ConfigureAwait(false);
                    _eventBus.Publish(new MessageTraceRecordedEvent(Guid.CreateVersion7(), DateTimeOffset.UtcNow,
                        principal.TenantId, "Internal", "Delivered", senderHint, principal.Name,
                        mime.Subject ?? string.Empty, $"<{mime.MessageId}>", perRcptMimeBytes.Length,
                        "SMTP API Relay", "Internal", 250, "250 2.0.0 Delivered locally"));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "SMTP transactional relay local delivery failed for {Recipient}.", principal.Name);
                    // This overwrites the "local" outcome for the address, so if any of its
                    // principals fails the recipient is reported as failed.
                    perRecipient[rcptAddr] = new("failed", "451 4.3.0 Local delivery failed");
                }
            }
        }

        // External recipients: one queue item per recipient, following the
        // provider batches from the quota reservation when there are any.
        if (uniqueExternal.Length > 0)
        {
            // Batches come from the provider quota reservation and may carry their own status,
            // priority, note and next attempt time.
            var batches = relayQuota?.Batches;
            if (batches is { Count: > 0 })
            {
                foreach (var batch in batches)
                {
                    if (batch.Recipients.Count == 0) continue;
                    // The item is due at the later of the scheduled time and the batch's next
                    // attempt. Example: a batch at 10:00 with a schedule at 12:00 is due at 12:00,
                    // and with a schedule at 09:00 it is due at 10:00.
                    var dueAt = scheduledSend is not null && scheduledSend.Value > batch.NextAttemptAtUtc
                        ? scheduledSend.Value
                        : batch.NextAttemptAtUtc;
                    foreach (var rcptAddr in batch.Recipients)
                    {
                        var (_, _, perRcptBlob) = await PrepareRecipientMessageAsync(rcptAddr).ConfigureAwait(false);
                        // A non-zero batch priority overrides the reservation-wide one, and the
                        // scheduled note overrides the batch's note.
                        await _deliveryPipeline.EnqueueExternalAsync(
                            authenticatedSender.TenantId, senderHint, new[] { rcptAddr }, perRcptBlob,
                            batch.Priority != 0 ? batch.Priority : priority, batch.Status, dueAt,
                            scheduledNote ?? batch.QueueNote, ct,
                            RegisterQueuedAsync, verpFactory).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // With no batches, each unique external address is queued as Pending at the
                // scheduled time, or immediately when scheduledSend is null.
                foreach (var rcptAddr in uniqueExternal)
                {
                    var (_, _, perRcptBlob) = await PrepareRecipientMessageAsync(rcptAddr).ConfigureAwait(false);
                    await _deliveryPipeline.EnqueueExternalAsync(
                        authenticatedSender.TenantId, senderHint, new[] { rcptAddr }, perRcptBlob,
                        priority, QueueItemStatus.Pending, scheduledSend, scheduledNote, ct,
                        RegisterQueuedAsync, verpFactory).ConfigureAwait(false);
                }
            }
        }

        // Normalizes to exactly one pair of angle brackets: "abc@x" and "<abc@x>" both become
        // "<abc@x>".
        var messageIdForJournal = $"<{mime.MessageId.Trim('<', '>')}>";
        // Closes the record opened by BeginSend with the per-recipient outcomes, the suppressed
        // addresses and their reasons.
        await _insight.CompleteSendAsync(delivery, suppressedSet, messageIdForJournal, ct,
            outcomes: perRecipient, suppressedReasons: rejected).ConfigureAwait(false);

        // Remember the correspondents of this send.
        if (corr is not null)
            await corr.RecordOutboundRecipientsAsync(authenticatedSender.Id, senderHint, rcpts, mime.MessageId, ct)
                .ConfigureAwait(false);

        // The count reported is the recipient list after every suppression filter, not the
        // original envelope count.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "MailSubmitted",
            $"SMTP API relay message {messageIdForJournal} submitted by {senderHint} (send {delivery.SendId}) to {rcpts.Count} recipient(s).",
            authenticatedSender.TenantId));

        // Success carries the send id both in the reply text and as a separate field.
        return new SmtpTransactionalRelayOutcome(true, 250, "2.0.0", $"OK queued as send {delivery.SendId}", delivery.SendId);
    }

    /// <summary>
    /// Parsed control values. Null or an empty list means the header was absent or gave nothing
    /// usable.
    /// </summary>
    private sealed record ExtractedRelayControlHeaders(
        string? Category,
        List<string> Tags,
        Dictionary<string, string>? Metadata,
        string? BatchId,
        string? StreamSlug,
        bool? TrackOpens,
        string? TrackClicks,
        string? TopicId,
        DateTimeOffset? ScheduledSendUtc);

    /// <summary>
    /// Control-surface header names (case-insensitive). <c>X-Evribex-*</c> is
    /// preferred; <c>X-Email-Category</c> / <c>X-BrateNor-Category</c> stay accepted for
    /// existing relays. All are stripped before the message is sent on, so
    /// nothing internal rides out on a sending domain's behalf.
    /// </summary>
    private static readonly string[] ControlHeaderNames =
    {
        "X-Evribex-Category", "X-Email-Category", "X-BrateNor-Category",
        "X-Evribex-Tags", "X-Evribex-Metadata",
        "X-Evribex-Batch-Id", "X-Evribex-Stream",
        "X-Evribex-Track-Opens", "X-Evribex-Track-Clicks", "X-Evribex-Topic",
        "X-SMTPAPI",
    };

    /// <summary>
    /// Reads the control headers, parses the two JSON-bearing ones and then removes every control
    /// header from the message. On a JSON error it returns an empty record with parseError set
    /// before any header is removed, and the caller refuses the message.
    /// </summary>
    private static ExtractedRelayControlHeaders ExtractAndStripControlHeaders(MimeMessage mime, out string? parseError)
    {
        // Cleared first so that every successful return leaves the out parameter null.
        parseError = null;

        // The names are tried in order, so X-Evribex-Category beats the alias headers when both
        // are present.
        var category = FirstNonEmptyHeader(mime, "X-Evribex-Category", "X-Email-Category", "X-BrateNor-Category");

        // First occurrence of each typed control header.
        var mailMergeBatchId = FirstNonEmptyHeader(mime, "X-Evribex-Batch-Id");
        // Only the first non-blank value of each of these headers counts.
        var mailMergeStream = FirstNonEmptyHeader(mime, "X-Evribex-Stream");
        bool? mailMergeTrackOpens = null;
        var trackOpensHeader = FirstNonEmptyHeader(mime, "X-Evribex-Track-Opens");
        if (!string.IsNullOrWhiteSpace(trackOpensHeader))
        {
            var normalized = trackOpensHeader.Trim().ToLowerInvariant();
            // Any value present but not on the list turns tracking off rather than leaving it
            // unset. Example: "ON" gives true, and "no" or "maybe" gives false.
            mailMergeTrackOpens = normalized is "true" or "1" or "yes" or "on";
        }
        string? mailMergeTrackClicks = null;
        var trackClicksHeader = FirstNonEmptyHeader(mime, "X-Evribex-Track-Clicks");
        if (!string.IsNullOrWhiteSpace(trackClicksHeader))
            mailMergeTrackClicks = EspStreamsAndIpPoolService.NormalizeTrackClicksMode(trackClicksHeader);
        var topicId = FirstNonEmptyHeader(mime, "X-Evribex-Topic");

        var tags = new List<string>();
        // Tags come from every X-Evribex-Tags header, not just the first; they are not capped
        // here.
        foreach (var header in mime.Headers.Where(h => h.Field.Equals("X-Evribex-Tags", StringComparison.OrdinalIgnoreCase)))
        {
            // Comma lists are split with empty pieces dropped and entries trimmed. Example: "a,
            // b,,c" adds "a", "b" and "c".
            foreach (var piece in (header.Value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (piece.Length > 0)
                    tags.Add(piece);
        }

        // Stays null when the header is absent, so a later unique_args object can create the
        // dictionary.
        Dictionary<string, string>? metadata = null;
        var metadataHeader = FirstNonEmptyHeader(mime, "X-Evribex-Metadata");
        if (!string.IsNullOrWhiteSpace(metadataHeader))
        {
            try
            {
                using var doc = JsonDocument.Parse(metadataHeader);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    // Valid JSON that is not an object, such as an array or a string, is refused
                    // rather than ignored.
                    parseError = "X-Evribex-Metadata must be a JSON object";
                    return new ExtractedRelayControlHeaders(null, new List<string>(), null, null, null, null, null, null, null);
                }
                // Keys compare ordinally (case-sensitive). A key repeated in the JSON keeps its
                // last value through the indexer.
                metadata = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var prop in doc.RootElement.EnumerateObject())
                    metadata[prop.Name] = JsonScalarToString(prop.Value);
            }
            catch (JsonException)
            {
                parseError = "X-Evribex-Metadata contains invalid JSON";
                return new ExtractedRelayControlHeaders(null, new List<string>(), null, null, null, null, null, null, null);
            }
        }

        // X-SMTPAPI JSON body (SendGrid-style: category, unique_args, send_at).
        // An already present category wins; category entries join the tags,
        // capped at 10.
        DateTimeOffset? scheduledSendUtc = null;
        // A root that is not an object is ignored silently. Only invalid JSON or an out-of-range
        // send_at becomes an error.
        var smtpApiHeader = FirstNonEmptyHeader(mime, "X-SMTPAPI");
        if (!string.IsNullOrWhiteSpace(smtpApiHeader))
        {
            try
            {
                using var doc = JsonDocument.Parse(smtpApiHeader);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var root = doc.RootElement;
                    // category — a single string or an array of strings.
                    if (root.TryGetProperty("category", out var smtpApiCategory))
                    {
                        if (smtpApiCategory.ValueKind == JsonValueKind.String)
                        {
                            var label = smtpApiCategory.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(label))
                            {
                                // ??= keeps any category already found in the category headers.
                                // Only the first usable X-SMTPAPI label can set it.
                                category ??= label;
                                var sanitized = SanitizeTagCandidate(label);
                                // The cap of 10 counts tags already taken from X-Evribex-Tags.
                                // With 12 such tags, no category label is added.
                                if (sanitized.Length > 0 && tags.Count < 10)
                                    tags.Add(sanitized);
                            }
                        }
                        else if (smtpApiCategory.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in smtpApiCategory.EnumerateArray())
                            {
                                // Non-string array items and blank labels are skipped, and the
                                // rest follow the same category and tag rules as the single-string
                                // form.
                                if (item.ValueKind != JsonValueKind.String) continue;
                                var label = item.GetString()?.Trim();
                                if (string.IsNullOrEmpty(label)) continue;
                                category ??= label;
                                var sanitized = SanitizeTagCandidate(label);
                                if (sanitized.Length > 0 && tags.Count < 10)
                                    tags.Add(sanitized);
                            }
                        }
                    }
                    // unique_args merged into metadata; existing metadata wins.
                    if (root.TryGetProperty("unique_args", out var uniqueArgs)
                        && uniqueArgs.ValueKind == JsonValueKind.Object)
                    {
                        // TryAdd keeps any key already set by X-Evribex-Metadata, so unique_args
                        // only fills in new keys.
                        metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var prop in uniqueArgs.EnumerateObject())
                            metadata.TryAdd(prop.Name, JsonScalarToString(prop.Value));
                    }
                    // send_at — scheduled send time in unix seconds.
                    if (root.TryGetProperty("send_at", out var smtpApiSend)
                        && smtpApiSend.ValueKind == JsonValueKind.Number
                        && smtpApiSend.TryGetInt64(out var sendAt) && sendAt > 0)
                        scheduledSendUtc = DateTimeOffset.FromUnixTimeSeconds(sendAt);
                }
            }
            catch (JsonException)
            {
                // The error is returned at once and the message is refused.
                parseError = "X-SMTPAPI header contains invalid JSON";
                return new ExtractedRelayControlHeaders(null, new List<string>(), null, null, null, null, null, null, null);
            }
            catch (ArgumentOutOfRangeException)
            {
                // FromUnixTimeSeconds throws this for positive values beyond the supported date
                // range. A fractional or non-positive send_at is ignored instead.
                parseError = "X-SMTPAPI send_at is out of range";
                return new ExtractedRelayControlHeaders(null, new List<string>(), null, null, null, null, null, null, null);
            }
        }

        // Strip every control header so nothing internal rides out on a
        // sending domain's behalf.
        foreach (var name in ControlHeaderNames)
            mime.Headers.RemoveAll(name);

        // tags is never null, and category may come from either the category headers or X-SMTPAPI.
        return new ExtractedRelayControlHeaders(category, tags, metadata,
            mailMergeBatchId, mailMergeStream, mailMergeTrackOpens, mailMergeTrackClicks,
            topicId, scheduledSendUtc);
    }

    /// <summary>
    /// The outer loop runs over names, so an earlier name wins even when a header for a later name
    /// appears first in the message. Whitespace-only values are skipped and the result is trimmed.
    /// </summary>
    private static string? FirstNonEmptyHeader(MimeMessage mime, params string[] names)
    {
        foreach (var name in names)
            foreach (var h in mime.Headers)
                if (h.Field.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(h.Value))
                    return h.Value.Trim();
        return null;
    }

    /// <summary>
    /// Strings lose their JSON quotes, while numbers and booleans keep their literal text. JSON
    /// null becomes empty, and objects or arrays become their raw JSON text. Example:
    /// {"n":5,"ok":true} gives "5" and "true".
    /// </summary>
    private static string JsonScalarToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? string.Empty,
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => el.GetRawText(),
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => el.GetRawText(),
    };

    /// <summary>
    /// Sanitize a raw category label into a tag candidate — lowercase
    /// ASCII alnum plus dash/dot/colon/underscore (whitespace folds to dash);
    /// other characters are dropped. Returns <see cref="string.Empty"/> when
    /// nothing valid survives.
    /// </summary>
    internal static string SanitizeTagCandidate(string raw)
    {
        // Example: "  Order Shipped! " is trimmed and lowercased to "order shipped!", then becomes
        // "order-shipped" with the '!' dropped.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_')
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('-');
        }
        // Leading and trailing separators are trimmed, so "__x-" becomes "x".
        var output = sb.ToString().Trim('.', '_', ':', '-');
        if (output.Length == 0 || !char.IsAsciiLetterOrDigit(output[0])) return string.Empty;
        // Results longer than 64 characters are cut to the first 64.
        return output.Length <= 64 ? output : output[..64];
    }

    /// <summary>Collapse multi-line provider text to one short SMTP reply line.</summary>
    private static string SanitizeSmtpText(string text)
    {
        // CR and LF each become a space. Example: "Rate limit\r\nretry later" becomes "Rate limit
        // retry later" with two spaces, and anything past 240 characters is cut.
        var single = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return single.Length <= 240 ? single : single[..240];
    }
}
