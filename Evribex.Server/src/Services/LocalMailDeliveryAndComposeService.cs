/*
 * Turns a compose request into a MIME message, stores it once as a blob, and fans it out. It files
 * copies into Sent folders, delivers to local principals and queues external recipients, and it
 * also saves drafts and recompiles a principal's Sieve script. ComposeAndSendAsync runs in a fixed
 * order: recipient caps, sender-identity authorization, backup-MX gate, recipient resolution,
 * quota planning, crypto preparation, outbound guard, MIME build, signature and disclaimer, DLP,
 * encryption, blob write, Sent copies, local delivery or deferral, receipts, and external enqueue.
 * Most validation failures come back as a ComposeMailResultDto with an error code rather than as
 * an exception. SaveDraftAsync shares the Reply-To, priority, keyword and HTML-stripping helpers
 * with the send path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using MimeKit.Utils;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.EmailAuth;
using Evribex.Security.Outbound;
using Evribex.Server.Services.Crypto;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services;

/// <summary>
/// Composes a new outbound message from <see cref="ComposeMailRequestDto"/>, delivers it through
/// <see cref="MailDeliveryPipeline.DeliverToLocalPrincipalAsync"/> for any recipient that resolves to a
/// local principal, hands everything else to <see cref="MailDeliveryPipeline.EnqueueExternalAsync"/>,
/// and optionally drops a copy in the sender's own Sent folder. Also saves compose sessions as drafts.
/// </summary>
public sealed partial class LocalMailDeliveryAndComposeService
{
    /// <summary>
    /// Store and blob store are used by both the send and the draft path; every stored copy goes
    /// through _deliveryPipeline.StoreAndIndexIntoMailboxAsync.
    /// </summary>
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly OutboundGuard _outboundGuard;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _eventBus;
    /// <summary>
    /// The nullable dependencies below switch optional steps: when one is null the related step is
    /// skipped or falls back to a default.
    /// </summary>
    private readonly ITransportRulesProvider? _transportRules;
    private readonly SharingService? _sharing;
    private readonly MailCryptoService? _mailCrypto;
    private readonly IOutboundCorrespondentRecorder? _outboundRecorder;
    /// <summary>
    /// Used only to resolve services at call time: BackupMxContinuityService always, and
    /// ICentralSignatureApplier or OutboundDlpService when the matching field below is null.
    /// </summary>
    private readonly IServiceProvider? _services;
    private readonly ICentralSignatureApplier? _centralSignatures;
    private readonly OutboundDlpService? _dlpService;

    /// <summary>
    /// Applies to the distinct, trimmed, '@'-containing recipients of To, Cc and Bcc together; four
    /// times this value bounds the raw entry count.
    /// </summary>
    public const int MaxRecipientsPerMessage = 1000;
    public const int MaxReplyToAddresses = 10;
    public const int MaxReplyToDisplayNameLength = 100;

    /// <summary>
    /// Only the first five dependencies are required; each optional one defaults to null and turns
    /// its feature off.
    /// </summary>
    public LocalMailDeliveryAndComposeService(
        IMailStore mailStore,
        IBlobStore blobStore,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        ITransportRulesProvider? transportRules = null,
        SharingService? sharing = null,
        MailCryptoService? mailCrypto = null,
        IOutboundCorrespondentRecorder? outboundRecorder = null,
        IServiceProvider? services = null,
        ICentralSignatureApplier? centralSignatures = null,
        OutboundDlpService? dlpService = null)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _outboundGuard = outboundGuard;
        _deliveryPipeline = deliveryPipeline;
        _eventBus = eventBus;
        _transportRules = transportRules;
        _sharing = sharing;
        _mailCrypto = mailCrypto;
        _outboundRecorder = outboundRecorder;
        _services = services;
        _centralSignatures = centralSignatures;
        _dlpService = dlpService;
    }

    /// <summary>
    /// Fast pre-check matching <see cref="ComposeAndSendAsync"/>'s own cap checks: rejects a
    /// send whose combined To/Cc/Bcc list exceeds <see cref="MaxRecipientsPerMessage"/> or
    /// that alone already exceeds the sender's own daily outbound limit - before any MIME
    /// build, signing or store work is ever attempted.
    /// </summary>
    public static ComposeMailResultDto? CheckRecipientLimits(Principal senderPrincipal, ComposeMailRequestDto req)
    {
        // The three list counts are summed as long so very large lists cannot overflow int before
        // the comparison.
        var rawRecipientCount =
            (long)(req.To?.Count ?? 0) +
            (long)(req.Cc?.Count ?? 0) +
            (req.Bcc?.Count ?? 0);

        // A cheap bound on raw entries before any trimming or deduplication: 4001 entries are
        // refused here even if they are all the same address, so huge lists are never enumerated
        // below.
        if (rawRecipientCount > MaxRecipientsPerMessage * 4L)
        {
            return new ComposeMailResultDto(
                false, null, null, "TOO_MANY_RECIPIENTS",
                $"At most {MaxRecipientsPerMessage} recipients per message are allowed.");
        }

        var recipientCount = (req.To ?? Array.Empty<string>())
            .Concat(req.Cc ?? Array.Empty<string>())
            .Concat(req.Bcc ?? Array.Empty<string>())
            .Select(r => r.Trim())
            .Where(r => r.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        if (recipientCount > MaxRecipientsPerMessage)
        {
            return new ComposeMailResultDto(
                false, null, null, "TOO_MANY_RECIPIENTS",
                $"At most {MaxRecipientsPerMessage} recipients per message are allowed.");
        }

        // A daily limit of 0 or less means no limit is checked here, and bulk-exempt principals
        // skip this check entirely; with a limit of 50, a single message to 51 distinct recipients
        // is refused.
        if (!senderPrincipal.IsBulkExempt && senderPrincipal.OutboundDailyLimit > 0 && recipientCount > senderPrincipal.OutboundDailyLimit)
        {
            return new ComposeMailResultDto(
                false, null, null, "ACCOUNT_DAILY_LIMIT",
                $"Account daily recipient limit ({senderPrincipal.OutboundDailyLimit}) exceeded.");
        }

        // Null tells the caller every cap passed.
        return null;
    }

    /// <summary>
    /// The planner may refuse the send or split external recipients into batches; the personalizer
    /// may return per-recipient MIME bytes; onBeforeEnqueue and envelopeSenderFor are only
    /// forwarded to EnqueueExternalAsync.
    /// </summary>
    public async Task<ComposeMailResultDto> ComposeAndSendAsync(
        Principal senderPrincipal,
        ComposeMailRequestDto req,
        bool saveToSentFolder = true,
        Func<IReadOnlyList<string>, CancellationToken, Task<(bool Allowed, string? ErrorCode, string? ErrorMessage, IReadOnlyList<TransactionalEnqueueBatch> Batches)>>? externalQuotaPlanner = null,
        CancellationToken ct = default,
        Func<MimeMessage, string, CancellationToken, Task<byte[]?>>? externalPersonalizer = null,
        Func<DeliveryQueueRegistration, CancellationToken, Task>? onBeforeEnqueue = null,
        Func<string, string>? envelopeSenderFor = null)
    {
        // Repeated here so that direct callers get the same caps as callers that ran the static
        // pre-check.
        var limitBreach = CheckRecipientLimits(senderPrincipal, req);
        if (limitBreach is not null)
        {
            return limitBreach;
        }

        // Bcc entries join delivery here but never reach the To or Cc headers built below.
        // Addresses are trimmed and lowercased, so resolution and every later count use this
        // deduplicated list.
        var toAddresses = new[] { req.To, req.Cc, req.Bcc }
            .SelectMany(r => r ?? Array.Empty<string>())
            .Select(r => r.Trim().ToLowerInvariant())
            .Where(r => r.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Reached when, for example, every entry lacks '@', even though the caps above passed.
        if (toAddresses.Length == 0)
        {
            return new ComposeMailResultDto(
                false, null, null, "NO_RECIPIENTS",
                "At least one valid recipient email address is required.");
        }

        // Reply-To is checked before any store access so an invalid entry fails the request
        // cheaply.
        var replyToError = ParseReplyTo(req.ReplyTo, out var replyToAddresses);
        if (replyToError is not null)
        {
            return new ComposeMailResultDto(false, null, null, "INVALID_REPLY_TO", replyToError);
        }

        // By default the principal sends as its own lowercased name; the branches below may
        // replace it.
        var senderIdentity = senderPrincipal.Name.ToLowerInvariant();
        SendDelegation? delegation = null;
        // An API-key principal named "apikey-…" that gives no From sends as its first enabled
        // address; with no enabled address it keeps its own name.
        if (string.IsNullOrWhiteSpace(req.FromAddress) && senderPrincipal.Type == PrincipalType.ApiKey && senderPrincipal.Name.StartsWith("apikey-", StringComparison.OrdinalIgnoreCase))
        {
            var ownerAddresses = await _mailStore.ListAddressesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
            var ownerAddress = ownerAddresses.Where(a => a.IsEnabled).ToArray();
            if (ownerAddress.Length > 0)
            {
                senderIdentity = ownerAddress[0].Address.ToLowerInvariant();
            }
        }
        else if (!string.IsNullOrWhiteSpace(req.FromAddress))
        {
            // A "Name <addr>" form is accepted; canonicalFrom is the bare address, which is then
            // compared and used as the sender identity.
            if (!TryValidateFromAddress(req.FromAddress, out var canonicalFrom) || string.IsNullOrWhiteSpace(canonicalFrom))
            {
                return new ComposeMailResultDto(
                    false, null, null, "INVALID_FROM",
                    $"'{req.FromAddress.Trim()}' is not a valid sender email address.");
            }

            var candidate = canonicalFrom.ToLowerInvariant();
            var isOwnAddress = candidate.Equals(senderPrincipal.Name, StringComparison.OrdinalIgnoreCase);
            // For API keys, any enabled address of the key's principal counts as its own. If it
            // has none, any address in an active domain of the same tenant is accepted, limited to
            // the principal's domain when DomainId is set.
            if (!isOwnAddress && senderPrincipal.Type == PrincipalType.ApiKey)
            {
                var ownerAddresses = await _mailStore.ListAddressesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
                var ownerAddress = ownerAddresses.Where(a => a.IsEnabled).ToArray();
                isOwnAddress = ownerAddress.Any(a => a.Address.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                if (!isOwnAddress && ownerAddress.Length == 0 && candidate.Contains('@'))
                {
                    var candidateDomain = await _mailStore.GetDomainByNameAsync(candidate.Substring(candidate.LastIndexOf('@') + 1), ct).ConfigureAwait(false);
                    isOwnAddress = candidateDomain is { IsActive: true } && candidateDomain.TenantId == senderPrincipal.TenantId &&
                                   (!senderPrincipal.DomainId.HasValue || candidateDomain.Id == senderPrincipal.DomainId.Value);
                }
            }
            // A send-as or send-on-behalf grant from another mailbox is looked up only when the
            // address is not already the caller's own.
            if (!isOwnAddress && _sharing is not null)
            {
                delegation = await _sharing.ResolveSendDelegationAsync(senderPrincipal, candidate, ct).ConfigureAwait(false);
            }

            // As a last resort, a ServerAdmin may send as any address, and a TenantAdmin as any
            // address whose domain belongs to its tenant; the domain's active state is not checked
            // here.
            if (!isOwnAddress && delegation is null)
            {
                var isAdmin = senderPrincipal.Role == AdminRole.ServerAdmin;
                if (!isAdmin && senderPrincipal.Role == AdminRole.TenantAdmin && candidate.Contains('@'))
                {
                    var domainName = candidate.Substring(candidate.LastIndexOf('@') + 1);
                    var candidateDomain = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);
                    isAdmin = candidateDomain is not null && candidateDomain.TenantId == senderPrincipal.TenantId;
                }

                if (!isAdmin)
                {
                    return new ComposeMailResultDto(
                        false, null, null, "FORBIDDEN_FROM_ALIAS",
                        $"You are not authorized to send as '{candidate}'.");
                }
            }

            senderIdentity = candidate;
        }

        // When the backup-MX continuity service is registered it can veto the send, and a returned
        // activation is kept so the message is recorded after storage.
        var backupContinuity = _services?.GetService<Evribex.Server.Services.BackupMx.BackupMxContinuityService>();
        BackupMxDomain? backupActivation = null;
        if (backupContinuity is not null)
        {
            var (allowed, activation, error, message) = await backupContinuity.ValidateComposePermissionAsync(senderIdentity, ct).ConfigureAwait(false);
            if (!allowed)
            {
                return new ComposeMailResultDto(false, null, null, error, message);
            }
            backupActivation = activation;
        }

        // recipientOutcomes keeps local principals per address, externalRecipientSet collects
        // expanded external addresses, and perRecipientOutcomes is the per-address status returned
        // to the caller.
        var recipientOutcomes = new List<(string RecipientAddress, IReadOnlyList<Principal> LocalUsers)>(toAddresses.Length);
        var externalRecipientSet = new List<string>();
        var perRecipientOutcomes = new Dictionary<string, ComposeRecipientOutcome>(StringComparer.OrdinalIgnoreCase);
        foreach (var recipient in toAddresses)
        {
            // Resolution may expand one address into several local principals and external
            // addresses. It is classified local when any local principal exists, else external,
            // else rejected with the pipeline's SMTP line or a default 550.
            var resolution = await _deliveryPipeline.ResolveRecipientAddressAsync(recipient, senderIdentity, 0, ct).ConfigureAwait(false);
            recipientOutcomes.Add((recipient, resolution.LocalUsers));
            externalRecipientSet.AddRange(resolution.ExternalAddresses);
            perRecipientOutcomes[recipient] = resolution.LocalUsers.Count > 0
                ? new ComposeRecipientOutcome("local")
                : resolution.ExternalAddresses.Count > 0
                    ? new ComposeRecipientOutcome("external")
                    : new ComposeRecipientOutcome("rejected", resolution.RejectionSmtpLine ?? "550 5.1.1 Recipient address not deliverable");
        }
        // Deduplicated because different addresses, such as aliases, can expand to the same
        // external target.
        var uniqueExternalRecipients = externalRecipientSet.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        IReadOnlyList<TransactionalEnqueueBatch>? externalTransactionalBatches = null;
        if (externalQuotaPlanner is not null)
        {
            // The planner sees only unique external addresses; a refusal aborts the whole send,
            // and its batches later decide queue timing, status and priority.
            var quotaPlan = await externalQuotaPlanner(uniqueExternalRecipients, ct).ConfigureAwait(false);
            if (!quotaPlan.Allowed)
            {
                return new ComposeMailResultDto(
                    false,
                    null,
                    null,
                    quotaPlan.ErrorCode ?? "PROVIDER_QUOTA_EXCEEDED",
                    quotaPlan.ErrorMessage ?? "Recipient provider or domain quota exceeded.");
            }

            externalTransactionalBatches = quotaPlan.Batches;
        }

        // The sender domain comes from the principal's DomainId, or failing that from the part of
        // the sender identity after its last '@'; it drives the Message-ID domain, disclaimers and
        // retention.
        MailDomain? senderDomain = senderPrincipal.DomainId.HasValue
            ? await _mailStore.GetDomainByIdAsync(senderPrincipal.DomainId.Value, ct).ConfigureAwait(false)
            : null;
        if (senderDomain is null && senderIdentity.Contains('@'))
        {
            senderDomain = await _mailStore.GetDomainByNameAsync(senderIdentity[(senderIdentity.LastIndexOf('@') + 1)..], ct).ConfigureAwait(false);
        }

        // The tenant record supplies outbound limits and default retention settings.
        var senderTenantForLimits = await _mailStore.GetTenantByIdAsync(senderPrincipal.TenantId, ct).ConfigureAwait(false);

        MailCryptoSendPlan? cryptoPlan = null;
        if (_mailCrypto is not null && req.Crypto is not null)
        {
            // Crypto preparation runs before the outbound guard so a missing key or certificate
            // fails without being counted; delegated sends are flagged to it.
            var (plan, cryptoError, cryptoMessage) = await _mailCrypto.PrepareSendAsync(
                senderPrincipal,
                senderIdentity,
                toAddresses,
                req.Crypto,
                delegation is not null,
                ct).ConfigureAwait(false);
            if (plan is null)
            {
                return new ComposeMailResultDto(false, null, null, cryptoError, cryptoMessage);
            }

            cryptoPlan = plan;
        }

        // The guard evaluates the full deduplicated recipient count, including addresses that
        // resolved as rejected.
        var outboundDecision = await _outboundGuard.EvaluateAndRecordAsync(
            senderIdentity,
            toAddresses.Length,
            senderPrincipal,
            senderDomain,
            senderTenantForLimits,
            ct: ct).ConfigureAwait(false);
        if (!outboundDecision.Allowed)
        {
            // A blocked send carries the guard's alert flag back to the caller.
            return new ComposeMailResultDto(
                false,
                null,
                outboundDecision.AlertFlag,
                outboundDecision.ReasonCode,
                outboundDecision.Message);
        }

        var mime = new MimeMessage();
        // A signed Message-ID from the outbound recorder is preferred; without a recorder MimeKit
        // generates one.
        mime.MessageId = _outboundRecorder?.GenerateSignedMessageId(senderDomain?.Name ?? "mail.example")
                         ?? MimeUtils.GenerateMessageId(senderDomain?.Name ?? "mail.example");
        // A future scheduled time becomes the Date header; otherwise the date is derived from the
        // client's UTC offset.
        mime.Date = req.ScheduledSendUtc is { } scheduledSendDate && scheduledSendDate > DateTimeOffset.UtcNow
            ? scheduledSendDate
            : OutboundMimeNormalizer.ResolveSenderDate(req.UtcOffsetMinutes, null);

        // Display name precedence: request value, then the principal's display name, then the bare
        // sender identity.
        var fromDisplayName = !string.IsNullOrWhiteSpace(req.FromDisplayName)
            ? req.FromDisplayName.Trim()
            : string.IsNullOrWhiteSpace(senderPrincipal.DisplayName) ? senderIdentity : senderPrincipal.DisplayName;

        // Under delegation the owner's name is shown unless the request names one, and
        // send-on-behalf adds a Sender header naming the principal that actually sent.
        if (delegation is not null)
        {
            fromDisplayName = !string.IsNullOrWhiteSpace(req.FromDisplayName)
                ? req.FromDisplayName.Trim()
                : SharingService.DisplayNameOf(delegation.Owner);

            if (delegation.Mode == SendDelegationMode.SendOnBehalf)
            {
                mime.Sender = new MailboxAddress(SharingService.DisplayNameOf(senderPrincipal), senderPrincipal.Name.ToLowerInvariant());
            }
        }

        mime.From.Add(new MailboxAddress(fromDisplayName, senderIdentity));
        // Only entries containing '@' become header addresses; the untrimmed list is filtered but
        // each address is trimmed before parsing.
        foreach (var to in (req.To ?? []).Where(x => x.Contains('@')))
        {
            mime.To.Add(MailboxAddress.Parse(to.Trim()));
        }

        foreach (var cc in (req.Cc ?? []).Where(x => x.Contains('@')))
        {
            mime.Cc.Add(MailboxAddress.Parse(cc.Trim()));
        }

        if (replyToAddresses is not null && replyToAddresses.Count > 0)
        {
            mime.ReplyTo.AddRange(replyToAddresses);
        }

        mime.Subject = req.Subject ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(req.InReplyToMessageId))
        {
            // Angle brackets are trimmed from both ends, so "<id@host>" and "id@host" give the
            // same In-Reply-To value.
            mime.InReplyTo = req.InReplyToMessageId.Trim('<', '>');
        }

        ApplyPriorityHeaders(mime, req.Priority);

        if (req.RequestReadReceipt == true)
        {
            // The read-receipt request points at the sender identity, which may be an alias or a
            // delegated owner's address.
            mime.Headers.Replace(HeaderId.DispositionNotificationTo, senderIdentity);
        }

        if (req.RequestDeliveryReceipt == true)
        {
            // A marker header that asks for a success delivery notification for this message.
            mime.Headers.Replace("X-Evribex-Dsn-Request", "success");
        }

        // Without a plain-text body the text part is derived by stripping tags from the HTML; the
        // HTML itself is wrapped into a complete document with subject and language.
        var builder = new BodyBuilder
        {
            TextBody = req.TextBody ?? StripBasicHtml(req.HtmlBody ?? string.Empty),
            HtmlBody = string.IsNullOrWhiteSpace(req.HtmlBody) ? null : OutboundMimeNormalizer.EnsureRfcCompliantHtmlDocument(req.HtmlBody, mime.Subject, req.Language),
        };

        if (req.Attachments is not null && req.Attachments.Count > 0)
        {
            foreach (var att in req.Attachments)
            {
                // Attachment content must be valid base64 or Convert throws; an unparsable content
                // type falls back to application/octet-stream.
                var attBytes = Convert.FromBase64String(att.ContentBase64);
                ContentType contentType = ContentType.TryParse(att.ContentType, out var parsed)
                    ? parsed
                    : new ContentType("application", "octet-stream");
                builder.Attachments.Add(att.FileName, attBytes, contentType);
            }
        }

        // With an iCalendar payload the body is built by BuildCalendarBody, which reuses the
        // builder's text, HTML and attachments.
        mime.Body = string.IsNullOrWhiteSpace(req.CalendarIcs)
            ? builder.ToMessageBody()
            : BuildCalendarBody(builder, req.CalendarIcs!, req.CalendarMethod ?? "REQUEST");

        // Custom headers are applied after the body, so they can overwrite non-protected headers
        // already set, such as priority headers.
        if (req.CustomHeaders is { Count: > 0 })
        {
            foreach (var (rawField, rawValue) in req.CustomHeaders)
            {
                if (string.IsNullOrWhiteSpace(rawField) || rawValue is null)
                {
                    continue;
                }

                var field = rawField.Trim();
                if (!IsSafeCustomHeaderField(field))
                {
                    continue;
                }

                // A custom Reply-To is ignored when structured Reply-To addresses were given, so
                // the validated list wins.
                if (mime.ReplyTo.Count > 0 && field.Equals("Reply-To", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // CR is removed and LF becomes a space, so a value cannot start a second header
                // line; a value that ends up empty is skipped.
                var sanitisedValue = rawValue.Replace("\r", string.Empty, StringComparison.Ordinal)
                                             .Replace("\n", " ", StringComparison.Ordinal)
                                             .Trim();
                if (sanitisedValue.Length == 0)
                {
                    continue;
                }

                // Replace keeps a single instance per field name, so duplicate custom fields end
                // with the last value.
                mime.Headers.Replace(field, sanitisedValue);
            }
        }

        // Recipients outside the sender's tenant: external addresses plus local users of other tenants.
        var outsideTenantRecipients = uniqueExternalRecipients
            .Concat(recipientOutcomes
                .Where(r => r.LocalUsers.Any(u => u.TenantId != senderPrincipal.TenantId))
                .Select(r => r.RecipientAddress))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An injected signature applier takes precedence over one resolved from the service
        // provider.
        var centralSignatureApplier = _centralSignatures ?? _services?.GetService<ICentralSignatureApplier>();
        if (centralSignatureApplier is not null)
        {
            // The flag tells the applier whether any recipient lies outside the sender's tenant.
            await centralSignatureApplier.ApplyOutboundSignatureAsync(
                mime,
                senderIdentity,
                outsideTenantRecipients.Length > 0,
                ct).ConfigureAwait(false);
        }

        if (_transportRules is not null && senderDomain is not null)
        {
            // The second argument is true only when no recipient leaves the sender's tenant.
            var isEncryptedInVisibleBody = outsideTenantRecipients.Length == 0;
            var (applyDisclaimer, disclaimerPlain, disclaimerHtml) = _transportRules.ResolveOutboundDisclaimer(senderDomain.Name, isEncryptedInVisibleBody);
            if (applyDisclaimer)
            {
                OutboundMimeNormalizer.ApplyOutboundLegalFooterIfConfigured(mime, disclaimerPlain, disclaimerHtml);
            }
        }

        // Normalization runs after signature and disclaimer insertion and before DLP, so DLP and
        // every stored copy see the final structure.
        OutboundMimeNormalizer.NormalizeComposedMessage(mime);

        // Outbound DLP inspects the final MIME for recipients outside the sender's tenant,
        // before any encryption is applied.
        OutboundDlpService? dlp = _dlpService ?? _services?.GetService<OutboundDlpService>();
        // DLP runs only when some recipient is outside the tenant; the protected flag is set when
        // encryption is planned or the message already counts as protected.
        if (dlp is not null && outsideTenantRecipients.Length > 0)
        {
            var dlpResult = await dlp.EvaluateAndEnforceAsync(
                mime,
                senderPrincipal,
                outsideTenantRecipients,
                cryptoPlan?.Encrypt == true || OutboundDlpScanner.IsMessageProtected(mime),
                ct,
                channel: "Webmail / HTTP API").ConfigureAwait(false);
            if (!dlpResult.Allowed)
            {
                // The alert flag is "Q" when DLP quarantined the message and "X" otherwise.
                var alert = dlpResult.Quarantined ? "Q" : "X";
                return new ComposeMailResultDto(false, null, alert, dlpResult.ErrorCode, dlpResult.ErrorMessage);
            }
        }

        if (cryptoPlan is not null)
        {
            // Encryption is applied after DLP and before serialization, so the bytes below and
            // every copy stored from them reflect Apply's result.
            _mailCrypto!.Apply(cryptoPlan, mime);
        }

        using var mimeStream = new MemoryStream();
        // CRLF line endings are written for the stored and transmitted form.
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, mimeStream, ct).ConfigureAwait(false);

        var bytes = mimeStream.ToArray();

        // Retention lock: the domain's lock mode wins over the tenant default, and the retention
        // period is the longer of the domain's and the tenant's. Standard mode yields no
        // retain-until date.
        var lockMode = senderDomain?.RetentionLockMode ?? senderTenantForLimits?.DefaultLockMode ?? BlobLockMode.Standard;
        // Example: domain 30 days and tenant 90 days give 90; if the resulting lock mode is
        // Standard or both periods are 0, no retain-until date is set.
        var retentionDays = Math.Max(senderDomain?.RetentionDays ?? 0, senderTenantForLimits?.DefaultRetentionDays ?? 0);
        var retainUntilUtc = lockMode != BlobLockMode.Standard && retentionDays > 0
            ? DateTimeOffset.UtcNow.AddDays(retentionDays)
            : (DateTimeOffset?)null;

        // This single blob backs the Sent copy, local deliveries and queue items unless a
        // personalized variant replaces it.
        var blob = await _blobStore.PutAsync(new MemoryStream(bytes), new BlobWriteRequest
        {
            LockMode = lockMode,
            RetainUntilUtc = retainUntilUtc,
        }, ct).ConfigureAwait(false);

        // Keywords are attached to the sender's Sent copy; the owner's copy under delegation gets
        // none.
        var keywords = NormalizeKeywords(req.Keywords, req.Priority);

        // The sender-visible copy is stored first, so the accepted Message-ID and the Sent copy
        // never depend on a local recipient-mailbox failure.
        if (saveToSentFolder)
        {
            // Default mailboxes are ensured first so that First finds a Sent folder; First throws
            // if there still is none.
            await _mailStore.EnsureDefaultMailboxesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
            var senderMailboxes = await _mailStore.ListMailboxesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
            var sentBox = senderMailboxes.First(m => m.SpecialUse == SpecialUseFolder.Sent);
            await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                senderPrincipal, sentBox, mime, bytes, blob,
                MessageFlags.Seen, keywords, retainUntilUtc, ct).ConfigureAwait(false);
        }

        // The owner copy needs both a saved Sent copy and the delegation's SaveSentCopyToOwner; a
        // missing owner Sent folder is skipped instead of failing.
        if (saveToSentFolder && delegation?.SaveSentCopyToOwner == true)
        {
            await _mailStore.EnsureDefaultMailboxesAsync(delegation.Owner.Id, ct).ConfigureAwait(false);
            var ownerBoxes = await _mailStore.ListMailboxesAsync(delegation.Owner.Id, ct).ConfigureAwait(false);
            var ownerSent = ownerBoxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Sent);
            if (ownerSent is not null)
            {
                await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                    delegation.Owner, ownerSent, mime, bytes, blob,
                    MessageFlags.Seen, [], retainUntilUtc, ct).ConfigureAwait(false);
            }
        }

        if (delegation is not null)
        {
            _sharing?.RecordDelegatedSend(senderPrincipal, delegation, "Webmail / HTTP API", mime.MessageId);
        }

        if (backupActivation is not null && backupContinuity is not null)
        {
            // Under delegation the backup-MX record is attributed to the mailbox owner rather than
            // the acting principal.
            var sendingPrincipal = delegation?.Owner ?? senderPrincipal;
            await backupContinuity.RecordEmergencyComposedMessageAsync(
                backupActivation,
                sendingPrincipal,
                senderIdentity,
                toAddresses,
                mime,
                bytes,
                blob.Sha256Hex,
                ct).ConfigureAwait(false);
        }

        // Remove the draft this message was composed from.
        if (req.DraftMessageIdToReplace is { } draftIdToReplace)
        {
            var existingDraft = await _mailStore.GetMessageByIdAsync(draftIdToReplace, ct).ConfigureAwait(false);
            // The draft is hard-deleted only if it belongs to the sender, so a foreign draft id is
            // silently ignored.
            if (existingDraft is not null && existingDraft.PrincipalId == senderPrincipal.Id)
            {
                await _mailStore.SoftDeleteOrExpungeAsync(existingDraft.Id, hardDelete: true, ct).ConfigureAwait(false);
            }
        }

        // Only times more than 5 seconds ahead count as scheduled. At now+3 s, the Date header
        // uses that time (the check above needs only > now), but delivery happens immediately.
        DateTimeOffset? scheduledSend = req.ScheduledSendUtc is { } sendUtc && sendUtc > DateTimeOffset.UtcNow.AddSeconds(5)
            ? sendUtc
            : null;
        // Only the exact words "high" and "low" change queue priority (10 and -5); "urgent", "1"
        // or "5" set headers but leave priority 0.
        var externalPriority = string.Equals(req.Priority, "high", StringComparison.OrdinalIgnoreCase)
            ? 10
            : string.Equals(req.Priority, "low", StringComparison.OrdinalIgnoreCase)
                ? -5
                : 0;
        var deferredLocalRecipients = new List<string>();

        foreach (var (recipientAddress, localUsers) in recipientOutcomes)
        {
            // Purely external or rejected addresses have no local principals and are handled by
            // the enqueue branches below.
            if (localUsers.Count == 0)
            {
                continue;
            }

            // Scheduled sends queue local recipients for the scheduled time instead of delivering now.
            if (scheduledSend is not null)
            {
                deferredLocalRecipients.Add(recipientAddress);
                continue;
            }

            var localRecipientMime = mime;
            var localRecipientBytes = bytes;
            var localRecipientBlob = blob;
            // Per-recipient personalization applies to immediate local delivery only without
            // encryption and without a Sent copy. A personalized result is stored as its own blob
            // and reparsed so that MIME, bytes and blob agree.
            if (externalPersonalizer is not null && cryptoPlan is null && !saveToSentFolder)
            {
                var personalized = await externalPersonalizer(mime, recipientAddress, ct).ConfigureAwait(false);
                if (personalized is not null)
                {
                    localRecipientBytes = personalized;
                    localRecipientBlob = await _blobStore.PutAsync(new MemoryStream(personalized), new BlobWriteRequest
                    {
                        LockMode = lockMode,
                        RetainUntilUtc = retainUntilUtc,
                    }, ct).ConfigureAwait(false);
                    localRecipientMime = await MimeMessage.LoadAsync(new MemoryStream(personalized), ct).ConfigureAwait(false);
                }
            }
            foreach (var localUser in localUsers)
            {
                // A failed local delivery is recorded per recipient and never undoes the stored original.
                try
                {
                    // Every local principal an address expands to gets its own delivery attempt
                    // with the shared or personalized content.
                    await _deliveryPipeline.DeliverToLocalPrincipalAsync(
                        localUser,
                        senderIdentity,
                        recipientAddress,
                        localRecipientMime,
                        localRecipientBytes,
                        localRecipientBlob,
                        retainUntilUtc,
                        false,
                        0,
                        ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failed principal marks the whole address as failed with a 451 line;
                    // continue skips the trace event for that principal only.
                    perRecipientOutcomes[recipientAddress] = new ComposeRecipientOutcome("failed", "451 4.3.0 Local delivery failed");
                    _eventBus.Publish(new MailServerEvent(
                        DateTimeOffset.UtcNow,
                        "LocalDeliveryFailed",
                        $"Message <{mime.MessageId}> could not be stored for {localUser.Name}: {ex.GetType().Name}",
                        localUser.TenantId));
                    continue;
                }

                // One trace event is published per successfully delivered local principal, using
                // the size of the bytes actually delivered.
                _eventBus.Publish(new MessageTraceRecordedEvent(
                    Guid.CreateVersion7(),
                    DateTimeOffset.UtcNow,
                    localUser.TenantId,
                    "Internal",
                    "Delivered",
                    senderIdentity,
                    localUser.Name,
                    mime.Subject ?? string.Empty,
                    $"<{mime.MessageId}>",
                    (long)localRecipientBytes.Length,
                    "Webmail / HTTP API",
                    "Internal",
                    250,
                    "250 2.0.0 Delivered locally",
                    0d,
                    1,
                    null));
            }
        }

        if (deferredLocalRecipients.Count > 0 && scheduledSend is not null)
        {
            // Deferred local recipients go through the external queue at the scheduled time, one
            // item per distinct address. Personalization here depends only on encryption, not on
            // whether a Sent copy was saved.
            foreach (var localRecipient in deferredLocalRecipients.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var personalized = externalPersonalizer is not null && cryptoPlan is null
                    ? await externalPersonalizer(mime, localRecipient, ct).ConfigureAwait(false)
                    : null;
                var queueBlob = personalized is null ? blob : await _blobStore.PutAsync(new MemoryStream(personalized), new BlobWriteRequest
                {
                    LockMode = lockMode,
                    RetainUntilUtc = retainUntilUtc,
                }, ct).ConfigureAwait(false);
                await _deliveryPipeline.EnqueueExternalAsync(
                    senderPrincipal.TenantId,
                    senderIdentity,
                    [localRecipient],
                    queueBlob,
                    nextAttemptAtUtc: scheduledSend,
                    priority: externalPriority,
                    status: QueueItemStatus.Pending,
                    lastError: $"Geplanter Versand: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC",
                    ct: ct,
                    onBeforeEnqueue: onBeforeEnqueue,
                    envelopeSenderFor: envelopeSenderFor).ConfigureAwait(false);
            }
        }

        // Delivery receipt for local recipients goes straight into the sender's Inbox.
        if (req.RequestDeliveryReceipt == true && scheduledSend is null)
        {
            // Receipt recipients come from resolution results (addresses with local principals),
            // not from the delivery outcomes recorded above.
            var localReceiptRecipients = recipientOutcomes
                .Where(r => r.LocalUsers.Count > 0)
                .Select(r => r.RecipientAddress)
                .ToArray();

            if (localReceiptRecipients.Length > 0)
            {
                try
                {
                    // Non-user senders such as API keys get the receipt only if a user principal
                    // owns the sender identity.
                    var senderPrincipalForNotification = senderPrincipal.Type == PrincipalType.User
                        ? senderPrincipal
                        : await _mailStore.GetPrincipalByAddressAsync(senderIdentity, ct).ConfigureAwait(false);

                    // Deleted, inactive or non-user principals receive no receipt.
                    if (senderPrincipalForNotification is not null && senderPrincipalForNotification.Type == PrincipalType.User && senderPrincipalForNotification.IsActive && senderPrincipalForNotification.DeletedAtUtc is null)
                    {
                        var domainName = senderDomain?.Name ?? "mail.example";
                        var deliveryNotice = MessageReceiptBuilder.BuildDeliveryReport(
                            domainName, senderIdentity, mime, localReceiptRecipients, req.Language);

                        using var notifyStream = new MemoryStream();
                        await deliveryNotice.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, notifyStream, ct).ConfigureAwait(false);
                        var notifyBytes = notifyStream.ToArray();
                        // The receipt is stored without any retention lock.
                        var notifyBlob = await _blobStore.PutAsync(new MemoryStream(notifyBytes), new BlobWriteRequest
                        {
                            LockMode = BlobLockMode.Standard,
                        }, ct).ConfigureAwait(false);

                        await _mailStore.EnsureDefaultMailboxesAsync(senderPrincipalForNotification.Id, ct).ConfigureAwait(false);
                        var senderBoxes = await _mailStore.ListMailboxesAsync(senderPrincipalForNotification.Id, ct).ConfigureAwait(false);
                        var senderInbox = senderBoxes.First(m => m.SpecialUse == SpecialUseFolder.Inbox);

                        // MessageFlags.None leaves the receipt unread in the Inbox.
                        await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                            senderPrincipalForNotification,
                            senderInbox,
                            deliveryNotice,
                            notifyBytes,
                            notifyBlob,
                            MessageFlags.None,
                            Array.Empty<string>(),
                            null,
                            ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Best-effort.
                }
            }
        }

        // External enqueue has three shapes. With a personalizer, no encryption and no planner
        // batches, each recipient gets its own item; with planner batches the batches drive the
        // items; otherwise a single item carries all recipients.
        if (uniqueExternalRecipients.Length > 0 && externalPersonalizer is not null && cryptoPlan is null && externalTransactionalBatches is not { Count: > 0 })
        {
            foreach (var externalRecipient in uniqueExternalRecipients)
            {
                var personalized = await externalPersonalizer(mime, externalRecipient, ct).ConfigureAwait(false);
                var queueBlob = personalized is null ? blob : await _blobStore.PutAsync(new MemoryStream(personalized), new BlobWriteRequest
                {
                    LockMode = lockMode,
                    RetainUntilUtc = retainUntilUtc,
                }, ct).ConfigureAwait(false);
                await _deliveryPipeline.EnqueueExternalAsync(
                    senderPrincipal.TenantId,
                    senderIdentity,
                    [externalRecipient],
                    queueBlob,
                    nextAttemptAtUtc: scheduledSend,
                    priority: externalPriority,
                    status: QueueItemStatus.Pending,
                    lastError: scheduledSend is not null
                        ? $"Geplanter Versand: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC"
                        : null,
                    ct: ct,
                    onBeforeEnqueue: onBeforeEnqueue,
                    envelopeSenderFor: envelopeSenderFor).ConfigureAwait(false);
            }
        }
        else if (uniqueExternalRecipients.Length > 0 && externalTransactionalBatches is { Count: > 0 })
        {
            foreach (var batch in externalTransactionalBatches)
            {
                if (batch.Recipients.Count == 0)
                {
                    continue;
                }

                // A batch is never released before the scheduled time: with a batch at 10:00 and a
                // schedule at 12:00 the item waits until 12:00, and with a batch at 14:00 it waits
                // until 14:00.
                var batchNextAttemptUtc = scheduledSend is not null && scheduledSend > batch.NextAttemptAtUtc
                    ? scheduledSend.Value
                    : batch.NextAttemptAtUtc;
                if (externalPersonalizer is not null && cryptoPlan is null)
                {
                    foreach (var recipient in batch.Recipients)
                    {
                        var personalized = await externalPersonalizer(mime, recipient, ct).ConfigureAwait(false);
                        var queueBlob = personalized is null ? blob : await _blobStore.PutAsync(new MemoryStream(personalized), new BlobWriteRequest
                        {
                            LockMode = lockMode,
                            RetainUntilUtc = retainUntilUtc,
                        }, ct).ConfigureAwait(false);
                        // A nonzero batch priority overrides the request-derived priority; the
                        // batch's own note is used only for unscheduled sends.
                        await _deliveryPipeline.EnqueueExternalAsync(
                            senderPrincipal.TenantId,
                            senderIdentity,
                            [recipient],
                            queueBlob,
                            nextAttemptAtUtc: batchNextAttemptUtc,
                            priority: batch.Priority != 0 ? batch.Priority : externalPriority,
                            status: batch.Status,
                            lastError: scheduledSend is not null
                                ? $"Geplanter Versand: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC"
                                : batch.QueueNote,
                            ct: ct,
                            onBeforeEnqueue: onBeforeEnqueue,
                            envelopeSenderFor: envelopeSenderFor).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Without personalization the whole batch shares one queue item and the common
                    // blob.
                    await _deliveryPipeline.EnqueueExternalAsync(
                        senderPrincipal.TenantId,
                        senderIdentity,
                        batch.Recipients,
                        blob,
                        nextAttemptAtUtc: batchNextAttemptUtc,
                        priority: batch.Priority != 0 ? batch.Priority : externalPriority,
                        status: batch.Status,
                        lastError: scheduledSend is not null
                            ? $"Geplanter Versand: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC"
                            : batch.QueueNote,
                        ct: ct,
                        onBeforeEnqueue: onBeforeEnqueue,
                        envelopeSenderFor: envelopeSenderFor).ConfigureAwait(false);
                }

            }
        }
        else if (uniqueExternalRecipients.Length > 0)
        {
            // The fallback path queues every unique external recipient in a single pending item.
            await _deliveryPipeline.EnqueueExternalAsync(
                senderPrincipal.TenantId,
                senderIdentity,
                uniqueExternalRecipients,
                blob,
                priority: externalPriority,
                nextAttemptAtUtc: scheduledSend,
                status: QueueItemStatus.Pending,
                lastError: scheduledSend is not null
                    ? $"Geplanter Versand: {scheduledSend.Value:yyyy-MM-dd HH:mm} UTC"
                    : null,
                ct: ct,
                onBeforeEnqueue: onBeforeEnqueue,
                envelopeSenderFor: envelopeSenderFor).ConfigureAwait(false);
        }

        // The reported count is the deduplicated address total, including addresses that resolved
        // as rejected.
        _eventBus.Publish(new MailServerEvent(
            DateTimeOffset.UtcNow,
            "MailSubmitted",
            $"Message <{mime.MessageId}> submitted by {senderIdentity} to {toAddresses.Length} recipient(s).",
            senderPrincipal.TenantId));

        if (_outboundRecorder is not null)
        {
            await _outboundRecorder.RecordOutboundRecipientsAsync(
                senderPrincipal.Id,
                senderIdentity,
                toAddresses,
                mime.MessageId,
                ct).ConfigureAwait(false);
        }

        // The Message-ID is returned in angle brackets together with per-address outcomes and the
        // effective scheduled time, which is null when the send was immediate.
        return new ComposeMailResultDto(
            true,
            $"<{mime.MessageId}>",
            outboundDecision.AlertFlag,
            ScheduledSendUtc: scheduledSend,
            RecipientOutcomes: perRecipientOutcomes);
    }

    /// <summary>
    /// Parses the Reply-To entries (bare or "Name &lt;address&gt;"). Returns an error text for the
    /// first entry that is not one mailbox; no entries yield a null list.
    /// </summary>
    public static string? ParseReplyTo(IReadOnlyList<string>? input, out List<MailboxAddress>? replyTo)
    {
        // replyTo starts as null and stays null when no entry is usable, so callers test for null
        // or empty.
        replyTo = null;
        if (input is null) return null;
        foreach (var raw in input)
        {
            // Blank entries are skipped rather than rejected.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Each entry must pass the local-part/domain check and parse as a mailbox; on the
            // first failure the error text is returned and any addresses already collected are
            // left in replyTo.
            if (!TryValidateFromAddress(raw, out _) || !MailboxAddress.TryParse(raw.Trim(), out var mailbox))
            {
                return $"'{raw.Trim()}' is not a valid reply-to email address.";
            }
            (replyTo ??= new List<MailboxAddress>()).Add(mailbox);
        }
        return null;
    }

    /// <summary>A From value (bare or "Name &lt;address&gt;") that parses as one mailbox with a local part and a domain.</summary>
    private static bool TryValidateFromAddress(string raw, out string email)
    {
        // email stays empty on failure, and the success case returns the bare address without its
        // display name.
        email = string.Empty;
        if (!MailboxAddress.TryParse(raw.Trim(), out var mailbox)) return false;
        var at = mailbox.Address.LastIndexOf('@');
        // at <= 0 covers a missing '@' or an empty local part ("@host"); the second test rejects
        // an empty domain ("user@").
        if (at <= 0 || at == mailbox.Address.Length - 1) return false;
        email = mailbox.Address;
        return true;
    }

    // ---- Drafts ------------------------------------------------------------

    /// <summary>
    /// Persists/updates a compose session as a real message in the principal's
    /// <see cref="SpecialUseFolder.Drafts"/> mailbox through the usual blob + index path.
    /// When <paramref name="existingDraftMessageId"/> (or the request's draft id) is set, the old
    /// draft row is removed before the replacement is indexed, so save/autosave never leaves a
    /// duplicate. Drafts are never delivered to any recipient.
    /// </summary>
    public async Task<SaveDraftResultDto> SaveDraftAsync(
        Principal ownerPrincipal,
        ComposeMailRequestDto req,
        Guid? existingDraftMessageId = null,
        CancellationToken ct = default)
    {
        // An invalid Reply-To is the only condition in this method that returns a failed result.
        var replyToError = ParseReplyTo(req.ReplyTo, out var replyToAddresses);
        if (replyToError is not null)
        {
            return new SaveDraftResultDto(false, null, null, DateTimeOffset.UtcNow, "INVALID_REPLY_TO", replyToError);
        }

        var senderIdentity = ownerPrincipal.Name.ToLowerInvariant();
        // Unlike sending, an unauthorized From address is not an error here: the draft silently
        // keeps the principal's own name as sender.
        if (!string.IsNullOrWhiteSpace(req.FromAddress))
        {
            var candidate = req.FromAddress.Trim().ToLowerInvariant();
            // A ServerAdmin may draft as any address; the address is only trimmed and lowercased,
            // not parsed.
            var isOwnAddress = candidate.Equals(ownerPrincipal.Name, StringComparison.OrdinalIgnoreCase) || ownerPrincipal.Role == AdminRole.ServerAdmin;
            if (!isOwnAddress && ownerPrincipal.Role == AdminRole.TenantAdmin && candidate.Contains('@'))
            {
                var domainName = candidate.Substring(candidate.LastIndexOf('@') + 1);
                var candidateDomain = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);
                isOwnAddress = candidateDomain is not null && candidateDomain.TenantId == ownerPrincipal.TenantId;
            }

            if (!isOwnAddress && _sharing is not null)
            {
                var delegation = await _sharing.ResolveSendDelegationAsync(ownerPrincipal, candidate, ct).ConfigureAwait(false);
                isOwnAddress = delegation is not null;
            }

            if (isOwnAddress)
            {
                senderIdentity = candidate;
            }
        }

        // The domain is looked up only from DomainId here; it determines the Message-ID domain.
        MailDomain? senderDomain = null;
        if (ownerPrincipal.DomainId.HasValue)
        {
            senderDomain = await _mailStore.GetDomainByIdAsync(ownerPrincipal.DomainId.Value, ct).ConfigureAwait(false);
        }
        var mime = new MimeMessage();
        mime.MessageId = _outboundRecorder?.GenerateSignedMessageId(senderDomain?.Name ?? "mail.example")
                         ?? MimeUtils.GenerateMessageId(senderDomain?.Name ?? "mail.example");
        mime.Date = OutboundMimeNormalizer.ResolveSenderDate(req.UtcOffsetMinutes, null);

        var fromDisplayName = !string.IsNullOrWhiteSpace(req.FromDisplayName)
            ? req.FromDisplayName.Trim()
            : string.IsNullOrWhiteSpace(ownerPrincipal.DisplayName) ? senderIdentity : ownerPrincipal.DisplayName;

        mime.From.Add(new MailboxAddress(fromDisplayName, senderIdentity));
        // Unparsable entries are dropped silently. Bcc is kept in the draft's headers so that
        // reopening the draft restores it.
        foreach (var to in (req.To ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains('@')))
        {
            if (MailboxAddress.TryParse(to.Trim(), out var parsed))
            {
                mime.To.Add(parsed);
            }
        }

        foreach (var cc in (req.Cc ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains('@')))
        {
            if (MailboxAddress.TryParse(cc.Trim(), out var parsed))
            {
                mime.Cc.Add(parsed);
            }
        }

        foreach (var bcc in (req.Bcc ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains('@')))
        {
            if (MailboxAddress.TryParse(bcc.Trim(), out var parsed))
            {
                mime.Bcc.Add(parsed);
            }
        }

        if (replyToAddresses is not null && replyToAddresses.Count > 0)
        {
            mime.ReplyTo.AddRange(replyToAddresses);
        }

        // An empty subject is replaced by a fixed placeholder text.
        mime.Subject = string.IsNullOrWhiteSpace(req.Subject) ? "(Kein Betreff)" : req.Subject;
        if (!string.IsNullOrWhiteSpace(req.InReplyToMessageId))
        {
            mime.InReplyTo = req.InReplyToMessageId.Trim('<', '>');
        }

        ApplyPriorityHeaders(mime, req.Priority);

        var builder = new BodyBuilder();
        if (!string.IsNullOrWhiteSpace(req.HtmlBody))
        {
            builder.HtmlBody = OutboundMimeNormalizer.EnsureRfcCompliantHtmlDocument(
                req.HtmlBody, mime.Subject, req.Language);
            // The compose-format header records whether the draft was written as HTML or plain
            // text.
            mime.Headers.Replace("X-Evribex-Compose-Format", "html");
        }
        else
        {
            mime.Headers.Replace("X-Evribex-Compose-Format", "plain");
        }

        // The plain part is set in both cases, derived from the HTML when no text body was given.
        builder.TextBody = req.TextBody ?? StripBasicHtml(req.HtmlBody ?? string.Empty);
        if (req.Attachments is not null && req.Attachments.Count > 0)
        {
            foreach (var att in req.Attachments)
            {
                var attBytes = Convert.FromBase64String(att.ContentBase64);
                ContentType contentType = ContentType.TryParse(att.ContentType, out var parsed)
                    ? parsed
                    : new ContentType("application", "octet-stream");
                builder.Attachments.Add(att.FileName, attBytes, contentType);
            }
        }

        mime.Body = builder.ToMessageBody();

        using var mimeStream = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, mimeStream, ct).ConfigureAwait(false);

        var bytes = mimeStream.ToArray();

        // Drafts carry no retention lock and no retain-until date.
        var blob = await _blobStore.PutAsync(new MemoryStream(bytes), new BlobWriteRequest
        {
            LockMode = BlobLockMode.Standard,
        }, ct).ConfigureAwait(false);

        await _mailStore.EnsureDefaultMailboxesAsync(ownerPrincipal.Id, ct).ConfigureAwait(false);
        var senderBoxes = await _mailStore.ListMailboxesAsync(ownerPrincipal.Id, ct).ConfigureAwait(false);
        // First throws if no Drafts folder exists even after the default mailboxes are ensured.
        var draftsBox = senderBoxes.First(m => m.SpecialUse == SpecialUseFolder.Drafts);

        // Replace any ID already known (either the explicit `existingDraftMessageId` passed by the caller, or
        // the draft being re-saved via autosave/a manual re-save), so each save call just
        // overwrites its own previous version instead of leaving an orphaned draft row per save.
        var draftIdToReplace = existingDraftMessageId ?? req.DraftMessageIdToReplace;
        // The old draft is removed before the new one is indexed and only when the caller owns it;
        // a foreign id is ignored.
        if (draftIdToReplace is not null)
        {
            var existingDraft = await _mailStore.GetMessageByIdAsync(draftIdToReplace.Value, ct).ConfigureAwait(false);
            if (existingDraft is not null && existingDraft.PrincipalId == ownerPrincipal.Id)
            {
                await _mailStore.SoftDeleteOrExpungeAsync(existingDraft.Id, hardDelete: true, ct).ConfigureAwait(false);
            }
        }

        var drafts = NormalizeKeywords(req.Keywords, req.Priority);
        // Drafts are marked Seen and Draft and get the normalized keywords, including the priority
        // keyword.
        var draft = await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
            ownerPrincipal, draftsBox, mime, bytes, blob, MessageFlags.Seen | MessageFlags.Draft, drafts, null,
            ct).ConfigureAwait(false);

        // The new message id is returned so the caller can pass it as the id to replace on the
        // next save.
        return new SaveDraftResultDto(true, draft.Id, draft.MessageIdHeader, DateTimeOffset.UtcNow);
    }

    // ---- Internals ---------------------------------------------------------

    /// <summary>
    /// Converts a minimal VCALENDAR payload into a proper MIME body: plain text, optional
    /// HTML, and a text/calendar part with a METHOD parameter so mail clients recognise the
    /// invitation, reply, or cancellation, plus the same calendar as an .ics attachment.
    /// </summary>
    private static MimeEntity BuildCalendarBody(BodyBuilder b, string ics, string method)
    {
        // The resulting layout is multipart/mixed: a multipart/alternative (plain, optional HTML,
        // text/calendar), then an .ics attachment, then the builder's attachments.
        var normalizedMethod = method.Trim().ToUpperInvariant();
        var alt = new MultipartAlternative();
        alt.Add(new TextPart("plain") { Text = b.TextBody ?? string.Empty });
        if (!string.IsNullOrEmpty(b.HtmlBody))
        {
            alt.Add(new TextPart("html") { Text = b.HtmlBody });
        }

        var calendarPart = new TextPart("calendar") { Text = ics };
        // The METHOD parameter is the uppercased method, so "request" and "REQUEST" give the same
        // value.
        calendarPart.ContentType.Parameters.Add("method", normalizedMethod);
        calendarPart.ContentType.Charset = "utf-8";
        alt.Add(calendarPart);

        var body = new Multipart("mixed") { alt };

        // The same iCalendar text is also attached as base64 application/ics.
        var icsAttachment = new MimePart("application", "ics")
        {
            Content = new MimeContent(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ics))),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64,
        };
        // REPLY and CANCEL get their own file names; any other method, such as REQUEST or PUBLISH,
        // is attached as invite.ics.
        icsAttachment.FileName = normalizedMethod switch
        {
            "REPLY" => "reply.ics",
            "CANCEL" => "cancel.ics",
            _ => "invite.ics",
        };
        body.Add(icsAttachment);

        // Attachments are taken from the builder because its own multipart is not used on this
        // path.
        foreach (var att in b.Attachments)
        {
            body.Add(att);
        }

        return body;
    }

    /// <summary>
    /// Applies X-Priority / Importance / Priority headers for high and low priority.
    /// </summary>
    private static void ApplyPriorityHeaders(MimeMessage mime, string? priority)
    {
        if (string.IsNullOrWhiteSpace(priority))
        {
            return;
        }

        // Matching is trimmed and case-insensitive; values such as "normal" or "3" add no headers.
        var p = priority.Trim().ToLowerInvariant();
        if (p is "high" or "urgent" or "1")
        {
            mime.Headers.Replace("X-Priority", "1 (Highest)");
            mime.Headers.Replace("Importance", "high");
            mime.Headers.Replace("Priority", "urgent");
        }
        else if (p is "low" or "5")
        {
            mime.Headers.Replace("X-Priority", "5 (Lowest)");
            mime.Headers.Replace("Importance", "low");
            mime.Headers.Replace("Priority", "non-urgent");
        }
    }

    /// <summary>
    /// Keywords are trimmed, must be 1 to 48 characters long, and are deduplicated
    /// case-insensitively, with the first spelling kept; ["Work", " work ", ""] yields ["Work"].
    /// </summary>
    private static string[] NormalizeKeywords(IReadOnlyList<string>? keywords, string? priority)
    {
        var list = new List<string>();
        if (keywords is not null)
        {
            foreach (var k in keywords)
            {
                var v = (k ?? string.Empty).Trim();
                if (v.Length > 0 && v.Length <= 48 && !list.Contains(v, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(v);
                }
            }
        }

        // High/low priority also become keywords.
        if (string.Equals(priority, "high", StringComparison.OrdinalIgnoreCase) && !list.Contains("$Important", StringComparer.OrdinalIgnoreCase))
        {
            list.Add("$Important");
        }
        else if (string.Equals(priority, "low", StringComparison.OrdinalIgnoreCase) && !list.Contains("$LowPriority", StringComparer.OrdinalIgnoreCase))
        {
            list.Add("$LowPriority");
        }

        return list.ToArray();
    }

    /// <summary>
    /// Rules come from the override or from the stored script's JSON, otherwise they are empty.
    /// Vacation and forwarding settings from the principal are compiled in too. The upsert keeps an
    /// existing script's id, name and creation time and always marks the script active.
    /// </summary>
    public async Task RecompilePrincipalSieveAsync(Principal principal, IReadOnlyList<Evribex.Sieve.Models.VisualRule>? rulesOverride = null, CancellationToken ct = default)
    {
        var existingScript = await _mailStore.GetActiveSieveScriptAsync(principal.Id, ct).ConfigureAwait(false);
        // The JSON form of the rules is stored next to the compiled Sieve source so a later call
        // can recompile from it.
        IReadOnlyList<Evribex.Sieve.Models.VisualRule> rules = rulesOverride ?? (existingScript is null || string.IsNullOrWhiteSpace(existingScript.VisualRulesJson)
            ? Array.Empty<Evribex.Sieve.Models.VisualRule>()
            : System.Text.Json.JsonSerializer.Deserialize<Evribex.Sieve.Models.VisualRule[]>(existingScript.VisualRulesJson) ?? Array.Empty<Evribex.Sieve.Models.VisualRule>());

        var vacation = new Evribex.Sieve.Models.VacationSchedule(
            principal.VacationEnabled,
            principal.VacationSubject,
            principal.VacationBody,
            principal.VacationStartsAtUtc,
            principal.VacationExpiresAtUtc
        );

        var forwarding = new Evribex.Sieve.Models.ForwardingRule(
            principal.ForwardAddress,
            principal.ForwardKeepOriginal
        );

        var compiled = Evribex.Sieve.VisualRuleCompiler.Compile(rules, vacation, forwarding);

        var script = new UserSieveScript
        {
            Id = existingScript?.Id ?? Guid.CreateVersion7(),
            PrincipalId = principal.Id,
            Name = existingScript?.Name ?? "exchange-visual-rules",
            VisualRulesJson = System.Text.Json.JsonSerializer.Serialize(rules),
            SieveSource = compiled,
            IsActive = true,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            CreatedAtUtc = existingScript?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
        };

        await _mailStore.UpsertSieveScriptAsync(script, ct).ConfigureAwait(false);
    }

    /// <summary>Matches HTML tags; bounded by a 500 ms match timeout.</summary>
    [GeneratedRegex("<[^>]+>", RegexOptions.None, 500)]
    private static partial Regex HtmlTagStripRegex();

    /// <summary>
    /// Tags are replaced by spaces without decoding entities;
    /// "&lt;p&gt;Hi&lt;/p&gt;&lt;b&gt;x&lt;/b&gt;" becomes "Hi  x" after trimming.
    /// </summary>
    private static string StripBasicHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        try
        {
            return HtmlTagStripRegex().Replace(html, " ").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            // A pathological document yields an empty text body instead of failing the request.
            return string.Empty;
        }
    }

    /// <summary>
    /// Permits only custom header fields that cannot corrupt addressing, transport or signing
    /// metadata; standard routing/signature headers remain service-owned.
    /// </summary>
    public static bool IsSafeCustomHeaderField(string field)
    {
        // Names must be 1 to 76 characters long and contain only ASCII letters, digits and
        // hyphens, so colons, spaces, underscores or CR/LF never reach a header name.
        if (field.Length is 0 or > 76)
        {
            return false;
        }

        foreach (var c in field)
        {
            var tokenChar = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-';
            if (!tokenChar)
            {
                return false;
            }
        }

        // Addressing, identity, MIME structure, trace and resend fields are refused, together with
        // whatever InboundTrustHeaders classes as a server trust header.
        if (field.Equals("Bcc", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("From", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Sender", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("To", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Cc", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Subject", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Date", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Message-Id", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("MIME-Version", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Received", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Return-Path", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Delivered-To", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Original-Recipient", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-From", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-Sender", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-To", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-Cc", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-Bcc", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-Date", StringComparison.OrdinalIgnoreCase) ||
            field.Equals("Resent-Message-ID", StringComparison.OrdinalIgnoreCase) ||
            InboundTrustHeaders.IsServerTrustHeader(field))
        {
            return false;
        }

        // Authentication-Results and every ARC- field are refused as well.
        return !field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase) &&
               !field.StartsWith("ARC-", StringComparison.OrdinalIgnoreCase);
    }
}
