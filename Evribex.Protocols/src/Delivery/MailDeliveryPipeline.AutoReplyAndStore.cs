using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Outbound;
using Evribex.Storage.Indexing;
using MimeKit;
using MimeKit.Utils;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Middle stage of the mail pipeline: resolves recipients, stores the blob + metadata,
/// indexes the message and its attachments, and publishes arrival _eventBus.
/// Also handles the auto-reply emit path (composes and delivers/enqueues a reply).
/// </summary>
public sealed partial class MailDeliveryPipeline
{
    /// <summary>
    /// Simplified auto-submitted reply delivery path for Sieve vacation actions.
    /// Composes a plain-text or <c>multipart/alternative</c> MIME reply,
    /// then calls <see cref="DeliverToLocalPrincipalAsync"/> for local recipients and
    /// <see cref="EnqueueExternalAsync"/> for external ones.
    /// </summary>
    /// <param name="responder">The principal sending the reply (their identity is the sender).</param>
    /// <param name="recipientAddress">Destination RCPT address.</param>
    /// <param name="reply">Computed plain-text and HTML reply content.</param>
    /// <param name="inReplyToId">
    /// Message-ID of the original message, set as the <c>In-Reply-To</c> header.
    /// May be <see langword="null"/> or empty if unavailable.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    public async Task DeliverAutoReplyAsync(
        Principal responder,
        string recipientAddress,
        AutoReplyContent reply,
        string? inReplyToId,
        CancellationToken ct)
    {
        var domainPart = GetDomainPart(responder.Name);
        var mime = new MimeMessage();
        // A Message-ID needs a domain, so a fixed one is used when the responder name has no
        // domain part.
        mime.MessageId = MimeUtils.GenerateMessageId(string.IsNullOrEmpty(domainPart) ? "mail.example" : domainPart);
        mime.Date = OutboundMimeNormalizer.ResolveSenderDate();
        mime.From.Add(new MailboxAddress(responder.DisplayName, responder.Name));
        mime.To.Add(MailboxAddress.Parse(recipientAddress));
        mime.Subject = reply.Subject;
        // These two headers mark the reply as automatic so that other responders and list software
        // do not answer it and start a loop.
        mime.Headers.Add("Auto-Submitted", "auto-replied");
        mime.Headers.Add("Precedence", "bulk");
        // A blank or whitespace id leaves In-Reply-To unset rather than writing an empty header.
        if (!string.IsNullOrWhiteSpace(inReplyToId))
        {
            mime.InReplyTo = inReplyToId;
        }

        // An HTML part is added only when HTML text is present. The plain part comes first because
        // multipart/alternative lists parts from least to most preferred.
        mime.Body = !string.IsNullOrWhiteSpace(reply.HtmlBody)
            ? (MimeEntity)new MultipartAlternative
            {
                new TextPart("plain") { Text = reply.TextBody },
                new TextPart("html") { Text = reply.HtmlBody },
            }
            : new TextPart("plain") { Text = reply.TextBody };
        // Normalised before serialising, so the stored bytes match what every recipient receives.
        OutboundMimeNormalizer.NormalizeComposedMessage(mime);

        using var ms = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        // The same byte array is handed to every local delivery, so all copies are identical.
        var bytes = ms.ToArray();

        // Stored once before recipients are resolved. Local deliveries and the external queue
        // share this blob.
        var blobDesc = await _blobStore.PutAsync(new MemoryStream(bytes), null, ct).ConfigureAwait(false);
        // The reply uses the null reverse-path, so a failed reply produces no bounce back to
        // anyone.
        var resolved = await ResolveRecipientAddressAsync(recipientAddress, "<>", 0, ct).ConfigureAwait(false);
        foreach (var localUser in resolved.LocalUsers)
        {
            await DeliverToLocalPrincipalAsync(
                localUser,
                "<>",
                recipientAddress,
                mime,
                bytes,
                blobDesc,
                null,
                false,
                this.MaxRuleLoops,
                ct).ConfigureAwait(false);
        }

        // The outbound queue is touched only when the recipient resolved to at least one outside
        // address.
        if (resolved.ExternalAddresses.Count > 0)
        {
            await this.EnqueueExternalAsync(responder.TenantId, "<>", resolved.ExternalAddresses, blobDesc, 1, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stores a message into a mailbox, indexes it and announces its arrival; the form the
    /// delivery paths, imports and clients call <see cref="StoreAndNotifyAsync"/> in.
    /// </summary>
    public Task<MailMessageMeta> StoreAndIndexIntoMailboxAsync(
        Principal owner,
        Mailbox mailbox,
        MimeMessage mime,
        byte[] rawBytes,
        BlobDescriptor blobDesc,
        MessageFlags flags,
        IReadOnlyList<string>? keywords,
        DateTimeOffset? retainUntil,
        CancellationToken ct,
        DateTimeOffset? internalDateUtc = null,
        double spamScore = 0,
        bool delivered = false,
        ExtractedMailContent? preExtractedStage1 = null)
        => StoreAndNotifyAsync(owner, mailbox, rawBytes, blobDesc, mime, flags, keywords?.ToArray(), internalDateUtc,
            spamScore, retainUntil, delivered, preExtractedStage1, ct);

    /// <summary>
    /// Persists message metadata, indexes the message, queues OCR when needed, and publishes
    /// the <see cref="MessageArrivedEvent"/>. Called once per local recipient per inbound MAIL.
    /// </summary>
    /// <param name="owner">The recipient principal.</param>
    /// <param name="mailbox">Destination mailbox.</param>
    /// <param name="rawBytes">Serialised MIME bytes.</param>
    /// <param name="blobDesc">Blob descriptor of the stored message.</param>
    /// <param name="mime">Parsed MIME message.</param>
    /// <param name="flags">Initial flags.</param>
    /// <param name="keywords">Keyword flags stored with the message.</param>
    /// <param name="spamScore">Spam score stored with the message.</param>
    /// <param name="retainUntil">When set, stored as the message's retention limit.</param>
    /// <param name="delivered">
    /// Whether this invocation is the terminal delivery step; captured as
    /// <see cref="Evribex.Core.Events.MessageArrivedEvent.Delivered"/>.
    /// </param>
    public async Task<MailMessageMeta> StoreAndNotifyAsync(
        Principal owner,
        Mailbox mailbox,
        byte[] rawBytes,
        BlobDescriptor blobDesc,
        MimeMessage mime,
        MessageFlags flags,
        string[]? keywords,
        DateTimeOffset? internalDateUtc,
        double spamScore,
        DateTimeOffset? retainUntil,
        bool delivered,
        ExtractedMailContent? preExtractedStage1,
        CancellationToken ct)
    {
        // The blob reference is recorded before the message row that names its hash.
        await _mailStore.UpsertBlobRefAsync(blobDesc, ct).ConfigureAwait(false);

        // Extract attachment text unless the caller already did.
        ExtractedMailContent extracted;
        if (preExtractedStage1 != null)
        {
            extracted = preExtractedStage1;
        }
        else
        {
            // A read-only view over rawBytes, used only for extraction.
            using var extractStream = new MemoryStream(rawBytes, writable: false);
            extracted = await _documentExtractor.ExtractStage1Async(extractStream, ct).ConfigureAwait(false);
        }

        var meta = await _mailStore.AppendMessageAsync(new MailMessageMeta
        {
            PrincipalId = owner.Id,
            MailboxId = mailbox.Id,
            BlobSha256Hex = blobDesc.Sha256Hex,
            SizeBytes = rawBytes.Length,
            InternalDateUtc = internalDateUtc ?? (mime.Date != default ? mime.Date : DateTimeOffset.UtcNow),
            Flags = flags,
            Keywords = keywords,
            FromAddress = mime.From.ToString(),
            ToAddresses = mime.To.ToString(),
            CcAddresses = mime.Cc.ToString(),
            Subject = mime.Subject ?? string.Empty,
            MessageIdHeader = "<" + mime.MessageId?.Trim('<', '>') + ">",
            HasAttachments = extracted.Attachments.Count > 0,
            OcrStatus = extracted.HasPendingOcrAttachments ? OcrIndexStatus.Pending : OcrIndexStatus.None,
            SpamScore = spamScore,
            RetainUntilUtc = retainUntil,
        }, ct).ConfigureAwait(false);

        var filenames = string.Join(' ', extracted.Attachments.Select(a => a.FileName));
        // Blank texts are dropped, so texts "a", "" and "b" join to "a\nb".
        var attachmentText = string.Join('\n', extracted.Attachments.Select(a => a.ExtractedText)
            .Where(t => !string.IsNullOrWhiteSpace(t)));

        await _searchEngine.IndexMessageAsync(new IndexedDocument(
            meta.Id, owner.Id, mailbox.Id, meta.Uid, meta.InternalDateUtc, meta.SizeBytes,
            meta.FromAddress, meta.ToAddresses, meta.CcAddresses, meta.Subject,
            extracted.BodyText, filenames, attachmentText), ct).ConfigureAwait(false);

        // The same condition set OcrStatus to Pending on the stored row. The job is queued only
        // after that row exists.
        if (extracted.HasPendingOcrAttachments)
        {
            await _ocrQueue.EnqueueAsync(new OcrIndexingJob(meta.Id, blobDesc.Sha256Hex, attachmentText), ct).ConfigureAwait(false);
        }

        // Published last, once the message is stored and indexed.
        _eventBus.Publish(new MessageArrivedEvent(
            owner.Id, mailbox.Id, meta.Id, meta.Uid, meta.Subject, meta.FromAddress,
            meta.SizeBytes, delivered));

        return meta;
    }
}
