/*
 * Two adapters connect data-loss-prevention handling to server services that they resolve from the
 * service provider at call time. The first turns flagged outbound attachments into an encrypted
 * share transfer. It finds the sender, picks a public base URL, builds the request from policy
 * settings, creates the transfer, optionally mails the password to each recipient, and renders the
 * notification for the first recipient. The second acts on an approval decision. It either writes
 * the approved MIME to blob storage and queues it for external delivery, or puts a rejection
 * notice into the sender's inbox.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Server.Services.Crypto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Server.Services;

/// <summary>
/// Server implementation of IDlpSecureShareAdapter that delegates DLP attachment
/// conversion to the existing SecureShareService encrypted-file-share pipeline.
/// </summary>
internal sealed class ServiceProviderSecureShareDlpAdapter : IDlpSecureShareAdapter
{
    /// <summary>
    /// Held rather than resolving services in the constructor, so a service that is not registered
    /// produces an error result at call time instead of a construction failure.
    /// </summary>
    private readonly IServiceProvider _sp;
    public ServiceProviderSecureShareDlpAdapter(IServiceProvider services) => _sp = services;

    /// <summary>
    /// Every path returns a result object rather than throwing for expected failures; the error
    /// paths fill only Succeeded=false, an error code and a message. The policy's expiry is clamped
    /// to 1–90 days, so 0 becomes 1 and 120 becomes 90. Per-recipient download limits and open,
    /// download and upload notifications are always off for these transfers.
    /// </summary>
    public async Task<DlpSecureShareConversionResult> CreateTransferForDlpAsync(
        Principal? sender,
        string senderAddress,
        string? senderDisplayName,
        string subject,
        string messageText,
        IReadOnlyList<string> externalRecipients,
        IReadOnlyList<DlpSecureShareAttachmentPayload> files,
        DlpPolicy policy,
        string publicBaseUrl,
        CancellationToken ct)
    {
        // GetService returns null when the type is not registered, which is reported as
        // SECURESHARE_UNAVAILABLE.
        var secureShare = _sp.GetService<SecureShareService>();
        if (secureShare is null)
            return new DlpSecureShareConversionResult(false, null, null, null, null, false, null, null, null, "SECURESHARE_UNAVAILABLE",
                "Encrypted File Share service is not configured.");

        // 1) Sender identity
        var owner = sender;
        // The mail store is consulted only when no principal was passed, and only when there is a
        // non-blank address to look up.
        if (owner is null && !string.IsNullOrWhiteSpace(senderAddress))
        {
            var store = _sp.GetService<Evribex.Core.Abstractions.IMailStore>();
            if (store is not null)
                owner = await store.GetPrincipalByAddressAsync(senderAddress, ct).ConfigureAwait(false);
        }
        // A transfer needs a local owning principal, so an unknown external or unresolved sender
        // stops here.
        if (owner is null)
            return new DlpSecureShareConversionResult(false, null, null, null, null, false, null, null, null, "SENDER_NOT_FOUND",
                "Authenticated local sender mailbox is required to create an Encrypted File Share transfer.");

        // 2) Public base URL
        var baseUrl = publicBaseUrl ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            var diag = _sp.GetService<ServerNetworkDiagnosticsService>();
            var host = !string.IsNullOrWhiteSpace(diag?.CurrentServerHostName) ? diag.CurrentServerHostName : "localhost";
            baseUrl = $"https://{host}";
        }

        // 3) Build SecureShareFileInputDto from DLP attachment payloads
        var fileInputs = files.Select(f => new SecureShareFileInputDto(
            f.FileName,
            f.ContentType,
            Convert.ToBase64String(f.Bytes))).ToArray();

        // 4) Build request DTO using DLP policy defaults
        var createRequest = new CreateSecureShareRequestDto(
            Mode: "Outbound",
            Subject: string.IsNullOrWhiteSpace(subject) ? "Geschuetzte Nachricht" : subject,
            MessageText: messageText,
            Recipients: externalRecipients,
            Password: policy.AutoSecureShareRequirePassword ? null : string.Empty,
            ExpiryDays: Math.Clamp(policy.AutoSecureShareExpiryDays, 1, 90),
            MaxDownloadsPerRecipient: 0,
            NotifyOnOpen: false,
            NotifyOnDownload: false,
            NotifyOnUpload: false,
            SendSeparatePasswordMail: policy.AutoSecureShareSendSeparatePasswordMail,
            Files: fileInputs,
            IncludePasswordInMail: policy.AutoSecureShareIncludePasswordInMail);

        // 5) Create the encrypted transfer via shared pipeline
        var (success, errorCode, errorMessage, record, _) = await secureShare.CreateTransferAsync(
            owner, createRequest, baseUrl, "dlp-auto", ct).ConfigureAwait(false);

        // A null record is treated as failure even when success is true; missing error details
        // fall back to SECURESHARE_FAILED and a generic message.
        if (!success || record is null)
            return new DlpSecureShareConversionResult(false, null, null, null, null, false, null, null, null,
                errorCode ?? "SECURESHARE_FAILED", errorMessage ?? "Encrypted File Share creation failed.");
        // The share service keeps the password it generated on the record (its fifth result is a warning).
        var plainPassword = record.GeneratedPasswordHint;

        // Null when the transfer has no recipient grants, which selects the fallback result at the
        // end.
        var firstGrant = record.Recipients.FirstOrDefault();
        // Case-insensitive keys, so grants whose addresses differ only by case would collide, and
        // ToDictionary throws on such duplicates.
        var grantMap = record.Recipients.ToDictionary(r => r.RecipientEmail, r => r.ShareUrl, StringComparer.OrdinalIgnoreCase);
        // The same language is used for the password mails and the notification, so they stay
        // consistent.
        var lang = secureShare.TransferLanguage(record);

        // Deliver the password separately only when configured.
        var inlinePw = policy.AutoSecureShareIncludePasswordInMail ? plainPassword : null;
        // Stays false unless at least one password mail is sent, and it is passed to the renderer.
        var separatePwSent = false;
        // Inline and separate delivery exclude each other: if the policy includes the password in
        // the mail, no separate mail goes out even when that option is also set.
        if (policy.AutoSecureShareSendSeparatePasswordMail && !policy.AutoSecureShareIncludePasswordInMail
            && !string.IsNullOrEmpty(plainPassword))
        {
            // Without the compose service the separate mails are skipped silently and the flag
            // remains false.
            var compose = _sp.GetService<LocalMailDeliveryAndComposeService>();
            if (compose is not null)
            {
                // Separate password mail per recipient.
                foreach (var g in record.Recipients)
                {
                    // Failures are swallowed per recipient, so one bad address does not stop mails
                    // to the others.
                    try
                    {
                        // Rendered per grant, so each mail refers to that recipient's own grant.
                        var pw = SecureShareMailRenderer.SeparatePassword(lang, record, g, plainPassword);
                        await compose.ComposeAndSendAsync(
                            owner,
                            new ComposeMailRequestDto(
                                FromAddress: owner.Name,
                                To: new[] { g.RecipientEmail },
                                Cc: Array.Empty<string>(),
                                Bcc: Array.Empty<string>(),
                                Subject: pw.Subject,
                                HtmlBody: pw.Html,
                                TextBody: pw.Text,
                                InReplyToMessageId: null,
                                Attachments: null,
                                ScheduledSendUtc: null,
                                Language: lang),
                            ct: ct).ConfigureAwait(false);
                        // Set after any single successful send, so true does not mean every
                        // recipient received a password mail.
                        separatePwSent = true;
                    }
                    catch
                    {
                        // non-blocking
                    }
                }
            }
        }

        // 6) Render the external notification mail for the first recipient grant.
        if (firstGrant is not null)
        {
            // Only the first grant's URL is rendered into the notification; other recipients' URLs
            // are available only in RecipientShareUrls.
            var msg = SecureShareMailRenderer.ShareReceived(lang, record, firstGrant, inlinePw, separatePwSent);
            return new DlpSecureShareConversionResult(
                Succeeded: true,
                TransferId: record.Id,
                PrimaryShareUrl: firstGrant.ShareUrl,
                RecipientShareUrls: grantMap,
                PlainPassword: plainPassword,
                PasswordSentSeparately: separatePwSent,
                NotificationSubject: msg.Subject,
                NotificationHtml: msg.Html,
                NotificationText: msg.Text,
                ErrorCode: null,
                ErrorMessage: null);
        }

        // With no grants there is no primary URL or rendered body, and the subject is the caller's
        // raw subject, not the fallback subject used for the request.
        return new DlpSecureShareConversionResult(
            Succeeded: true,
            TransferId: record.Id,
            PrimaryShareUrl: null,
            RecipientShareUrls: grantMap,
            PlainPassword: plainPassword,
            PasswordSentSeparately: separatePwSent,
            NotificationSubject: subject,
            NotificationHtml: null,
            NotificationText: null,
            ErrorCode: null,
            ErrorMessage: null);
    }
}

/// <summary>
/// Server implementation of IDlpApprovalDispatcher that re-enqueues approved
/// quarantined messages through the mail delivery pipeline.
/// </summary>
internal sealed class ServiceProviderDlpApprovalDispatcher : IDlpApprovalDispatcher
{
    /// <summary>
    /// Services are resolved per call for the same reason as in the share adapter.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public ServiceProviderDlpApprovalDispatcher(IServiceProvider services, Microsoft.Extensions.Logging.ILogger logger)
    {
        _sp = services;
        _logger = logger;
    }

    /// <summary>
    /// Returns (true, null) only after both the blob write and the enqueue complete. Exceptions
    /// from either call are not caught and reach the caller. The bytes are stored unchanged,
    /// without lock mode.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ReleaseApprovedMessageAsync(
        DlpPendingApproval approval,
        byte[] decryptedMimeBytes,
        CancellationToken ct = default)
    {
        var blob = _sp.GetService<Evribex.Core.Abstractions.IBlobStore>();
        var deliveryPipeline = _sp.GetService<Evribex.Protocols.Delivery.MailDeliveryPipeline>();

        // Missing services are reported as an error tuple, so the caller can keep the approval
        // pending instead of failing with an exception.
        if (blob is null || deliveryPipeline is null)
            return (false, "Mail delivery pipeline is not available to release the quarantined message.");

        // 1) Store the decrypted MIME bytes in blob storage
        var descriptor = await blob.PutAsync(
            new MemoryStream(decryptedMimeBytes),
            new BlobWriteRequest { LockMode = BlobLockMode.None },
            ct).ConfigureAwait(false);

        // 2) Enqueue for outbound delivery
        await deliveryPipeline.EnqueueExternalAsync(
            tenantId: approval.TenantId,
            senderAddress: approval.SenderEmail,
            recipients: approval.ExternalRecipients,
            blob: descriptor,
            ct: ct).ConfigureAwait(false);

        return (true, null);
    }

    /// <summary>
    /// Best effort: any failure other than cancellation is logged and swallowed, so a rejection is
    /// not undone by a failed notice.
    /// </summary>
    public async Task NotifySenderRejectedAsync(
        DlpPendingApproval approval,
        string rejectedBy,
        string reason,
        CancellationToken ct = default)
    {
        try
        {
            var mailStore = _sp.GetService<Evribex.Core.Abstractions.IMailStore>();
            var blobStore = _sp.GetService<Evribex.Core.Abstractions.IBlobStore>();
            var deliveryPipeline = _sp.GetService<Evribex.Protocols.Delivery.MailDeliveryPipeline>();
            // If a required service is missing, the method returns without logging.
            if (mailStore is null || blobStore is null || deliveryPipeline is null) return;

            // Resolve sender principal
            Principal? sender = approval.SenderPrincipalId.HasValue
                ? await mailStore.GetPrincipalByIdAsync(approval.SenderPrincipalId.Value, ct).ConfigureAwait(false)
                : await mailStore.GetPrincipalByAddressAsync(approval.SenderEmail, ct).ConfigureAwait(false);

            // Only active, non-deleted user principals receive the notice; the lookup prefers the
            // stored principal id over the address.
            if (sender is null || sender.Type != PrincipalType.User || !sender.IsActive || sender.DeletedAtUtc is not null)
                return;

            // Compose a short notice into the sender's INBOX
            var tenantDomain = approval.SenderEmail.Contains('@')
                ? approval.SenderEmail[(approval.SenderEmail.LastIndexOf('@') + 1)..]
                : "evribex.local";
            var fromAddr = $"postmaster@{tenantDomain}";
            // A blank reason becomes the default text, and a given reason is trimmed.
            var reasonText = string.IsNullOrWhiteSpace(reason) ? "Durch Administrator abgelehnt." : reason.Trim();
            var sb = new StringBuilder();
            sb.AppendLine("Ihre ausgehende E-Mail wurde von der evribex Smart-DLP Freigabe abgelehnt und nicht versendet.");
            sb.AppendLine();
            sb.AppendLine($"Vorgangs-ID: {approval.PendingId}");
            sb.AppendLine($"Betreff: {approval.Subject}");
            sb.AppendLine($"Externe Empfaenger: {string.Join(", ", approval.ExternalRecipients)}");
            sb.AppendLine($"Geprueft von: {rejectedBy}");
            sb.AppendLine($"Begruendung: {reasonText}");
            sb.AppendLine();
            sb.AppendLine("Erkannte Richtlinien-Treffer (maskiert):");
            foreach (var f in approval.Findings)
            {
                // Only the masked match is written, so the notice does not repeat the detected
                // sensitive content.
                sb.AppendLine($"  - [{f.Severity}] {f.RuleName} ({f.Location}): {f.MaskedMatch} (x{f.Count})");
            }
            sb.AppendLine();
            sb.AppendLine("Tipp: Fuer den sicheren externen Versand sensibler Dokumente nutzen Sie bitte evribex Encrypted File Share oder S/MIME / OpenPGP.");

            var notice = new MimeKit.MimeMessage();
            // The Message-ID is generated under the same domain as the From address.
            notice.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(tenantDomain);
            notice.Date = Evribex.Security.Outbound.OutboundMimeNormalizer.ResolveSenderDate(null);
            notice.From.Add(new MimeKit.MailboxAddress("evribex Smart-DLP", fromAddr));
            notice.To.Add(new MimeKit.MailboxAddress(sender.DisplayName ?? sender.Name, sender.Name));
            notice.Subject = "[DLP abgelehnt] " + approval.Subject;
            notice.Headers.Replace("Auto-Submitted", "auto-generated");
            notice.Body = new MimeKit.TextPart("plain") { Text = sb.ToString() };
            // Normalization runs after all headers and the body are set and before serialization,
            // so the stored bytes include its changes.
            Evribex.Security.Outbound.OutboundMimeNormalizer.NormalizeComposedMessage(notice);

            using var ms = new MemoryStream();
            // Serialized with CRLF line endings, and the same bytes go to the blob and to
            // indexing, so both describe the same message.
            await notice.WriteToAsync(new MimeKit.FormatOptions { NewLineFormat = MimeKit.NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
            var rawBytes = ms.ToArray();

            var descriptor = await blobStore.PutAsync(
                new MemoryStream(rawBytes),
                new BlobWriteRequest { LockMode = BlobLockMode.None },
                ct).ConfigureAwait(false);

            // Default mailboxes are created first so that a principal without folders still gets
            // an Inbox to list.
            await mailStore.EnsureDefaultMailboxesAsync(sender.Id, ct).ConfigureAwait(false);
            var mailboxes = await mailStore.ListMailboxesAsync(sender.Id, ct).ConfigureAwait(false);
            var inbox = mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Inbox);
            // If no Inbox is found, the method returns without delivering the notice.
            if (inbox is not null)
            {
                // Stored with no flags and no keywords, so the notice shows as unread.
                await deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                    sender, inbox, notice, rawBytes, descriptor,
                    Evribex.Core.Domain.MessageFlags.None, Array.Empty<string>(),
                    null, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and still propagates to the caller.
            _logger.LogWarning(ex, "Could not deliver DLP rejection notice to sender {Sender}", approval.SenderEmail);
        }
    }
}
