/*
 * Sends a message submitted by an authenticated sender through one pipeline. It collects the
 * unique recipient addresses, asks the outbound guard for approval, and normalizes the message
 * headers. It then resolves each address to local principals or external addresses and applies
 * signature, transport and DLP policy. Next it serializes the message once into a blob, saves a
 * copy to the sender if requested, delivers to each local principal, queues external mail and
 * publishes an event.
 */
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Utils;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.Outbound;
using Evribex.Server.Endpoints;

namespace Evribex.Server.Services;

public static class MailSubmission
{
    /// <summary>Shared submit pipeline with outbound policy enforcement.</summary>
    public static async Task<MailSubmitStatus> SubmitAsync(
        Principal sender,
        MimeMessage mime,
        string envelopeFrom,
        Mailbox? saveCopyTo,
        IMailStore store,
        IBlobStore blobStore,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        ITransportRulesProvider transportRules,
        string channel,
        CancellationToken ct,
        ICentralSignatureApplier? centralSignatures = null,
        OutboundDlpService? dlpService = null)
    {
        var rcpts = mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes)
            .Select(m => m.Address.Trim().ToLowerInvariant()).Where(a => a.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (rcpts.Length == 0) return MailSubmitStatus.NoRecipients;

        MailDomain? domain = sender.DomainId == null ? null : await store.GetDomainByIdAsync(sender.DomainId.Value, ct);
        var tenant = await store.GetTenantByIdAsync(sender.TenantId, ct);
        // Runs before any change to the message, and is given the unique recipient count rather
        // than the number of header entries.
        var decision = await outboundGuard.EvaluateAndRecordAsync(envelopeFrom, rcpts.Length, sender, domain, tenant, ct: ct);
        if (!decision.Allowed) return MailSubmitStatus.Blocked;

        // This runs after the recipient list is built, so Bcc recipients are still delivered to.
        mime.Bcc.Clear(); // BCC addresses are never written into the delivered copy
        if (string.IsNullOrWhiteSpace(mime.MessageId))
            mime.MessageId = MimeUtils.GenerateMessageId(domain?.Name ?? "evribex.com");
        // A missing Date header, or one with a zero offset such as +0000, is replaced.
        if (!mime.Headers.Contains(HeaderId.Date) || mime.Date.Offset == TimeSpan.Zero)
            mime.Date = OutboundMimeNormalizer.ResolveSenderDate();

        var resolvedRecipients = new List<(string RecipientAddress, IReadOnlyList<Principal> TargetPrincipals)>(rcpts.Length);
        var externalRecipients = new List<string>();
        foreach (var rcpt in rcpts)
        {
            var resolved = await deliveryPipeline.ResolveRecipientAddressAsync(
                rcpt, envelopeFrom, depth: 0, ct);
            resolvedRecipients.Add((rcpt, resolved.LocalUsers.ToList()));
            externalRecipients.AddRange(resolved.ExternalAddresses);
        }

        // Policy treats an address as external if it resolved externally or reached a principal in
        // another tenant. A local address owned by a different tenant therefore still triggers
        // external-only signatures and DLP.
        var policyExternalRecipients = externalRecipients
            .Concat(resolvedRecipients
                .Where(r => r.TargetPrincipals.Any(u => u.TenantId != sender.TenantId))
                .Select(r => r.RecipientAddress))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (centralSignatures != null)
            await centralSignatures
                .ApplyOutboundSignatureAsync(mime, envelopeFrom, policyExternalRecipients.Length > 0, ct)
                .ConfigureAwait(false);

        ExchangeActiveSyncEndpoints.ApplyEasOutboundPolicy(
            mime, transportRules, envelopeFrom, allRecipientsInternal: policyExternalRecipients.Length == 0);

        if (dlpService != null && policyExternalRecipients.Length > 0)
        {
            var dlpResult = await dlpService.EvaluateAndEnforceAsync(
                    mime,
                    sender,
                    policyExternalRecipients,
                    OutboundDlpScanner.IsMessageProtected(mime),
                    ct,
                    channel: channel)
                .ConfigureAwait(false);
            if (!dlpResult.Allowed) return MailSubmitStatus.Blocked;
        }

        // The message is serialized only after signing and policy have changed it, so the saved
        // copy, local deliveries and the queued external message all use the same bytes and blob.
        using var cleanStream = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, cleanStream, ct);
        var finalMimeBytes = cleanStream.ToArray();
        var blobDesc = await blobStore.PutAsync(new MemoryStream(finalMimeBytes), null, ct);

        if (saveCopyTo != null)
            await deliveryPipeline.StoreAndIndexIntoMailboxAsync(sender, saveCopyTo, mime, finalMimeBytes, blobDesc,
                MessageFlags.Seen, Array.Empty<string>(), null, ct);

        foreach (var (rcpt, principals) in resolvedRecipients)
        {
            foreach (var target in principals)
            {
                await deliveryPipeline.DeliverToLocalPrincipalAsync(
                    target, envelopeFrom, rcpt, mime, finalMimeBytes, blobDesc, retainUntil: null, ct: ct);
            }
        }

        if (externalRecipients.Count > 0)
        {
            // The list is de-duplicated again because different recipient addresses can resolve to
            // the same external address.
            await deliveryPipeline.EnqueueExternalAsync(
                sender.TenantId, envelopeFrom, externalRecipients.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                blobDesc, ct: ct);
        }

        // The channel "ActiveSync" maps to "EasMailSubmitted". Any other channel, such as "Smtp",
        // yields "SmtpMailSubmitted".
        eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow,
            channel == "ActiveSync" ? "EasMailSubmitted" : $"{channel}MailSubmitted",
            $"{channel} message submitted by {envelopeFrom} to {rcpts.Length} recipient(s).", sender.TenantId));

        return MailSubmitStatus.Sent;
    }
}
