using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// Answers a read receipt request for one message (RFC 3798, "Message Disposition Notification").
/// The client resolves the request headers and asks; the server decides (possibly consulting
/// <see cref="WebmailReadingPreferencesService"/>) and either sends one MDN or returns why it
/// didn't. The notification is ordinary outbound mail — composed by
/// <see cref="MessageReceiptBuilder"/> and routed through the standard send path.
/// </summary>
public sealed class MessageReceiptService
{
    /// <summary>Keyword stamped on a message once its read receipt has been handled one way or
    /// another, so the prompt is not raised again.</summary>
    public const string MdnSentKeyword = "$MDNSent";
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly OutboundGuard _guard;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly IMailEventBus _events;
    private readonly WebmailReadingPreferencesService _preferences;
    private readonly ITransportRulesProvider? _transportRules;

    public MessageReceiptService(
        IMailStore store,
        IBlobStore blobStore,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline,
        IMailEventBus eventBus,
        WebmailReadingPreferencesService preferences,
        ITransportRulesProvider? transportRules = null)
    {
        _store = store;
        _blobs = blobStore;
        _deliveryPipeline = deliveryPipeline;
        _events = eventBus;
        _preferences = preferences;
        _guard = outboundGuard;
        _transportRules = transportRules;
    }

    public async Task<ReadReceiptResult> HandleAsync(Principal user, Guid messageId, string? action, string? language, CancellationToken ct)
    {
        var meta = await _store.GetMessageByIdAsync(messageId, ct).ConfigureAwait(false);
        // A message owned by another principal is reported exactly like a missing one.
        if (meta is null || meta.PrincipalId != user.Id) return new ReadReceiptResult("notFound", null, null);

        // Never answer a receipt for mail in Junk.
        var mailboxes = await _store.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        var mailbox = mailboxes.FirstOrDefault(b => b.Id == meta.MailboxId);
        // The Spam flag counts even outside Junk. A mailbox absent from the list does not block
        // here.
        if (mailbox?.SpecialUse == SpecialUseFolder.Junk || (meta.Flags & MessageFlags.Junk) != 0)
            return new ReadReceiptResult("junk", null, null);
        // Mail in Sent or Drafts is your own: there is nothing to acknowledge.
        if (mailbox?.SpecialUse is SpecialUseFolder.Sent or SpecialUseFolder.Drafts)
            return new ReadReceiptResult("none", null, null);
        // Any case variant of the keyword counts. Denied, suppressed and sent outcomes set it; ask
        // and blocked do not, so those can be asked again.
        if (meta.Keywords?.Any(k => k.Equals(MdnSentKeyword, StringComparison.OrdinalIgnoreCase)) == true)
            return new ReadReceiptResult("done", null, null);

        // "auto" reads the reader's own policy. Unless that policy is "always", or the user
        // chose "send", the headers alone are enough to answer.
        var mode = (action ?? "auto").Trim().ToLowerInvariant();
        // Unknown actions return before any blob read or keyword change.
        if (mode is not ("auto" or "send" or "deny")) return new ReadReceiptResult("none", null, null);
        // For send and deny the policy is an empty string, which never matches "always" or "never"
        // below.
        var isReadingReceipt = mode == "auto"
            ? _preferences.Get(user.Id).ReceiptPolicy
            : string.Empty;
        // This branch reads only the header block, not the body.
        if (mode == "deny" || (mode == "auto" && isReadingReceipt != "always"))
        {
            var raw = await _blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
            if (raw is null) return new ReadReceiptResult("notFound", null, null);
            HeaderList headers;
            await using (raw)
            {
                headers = await HeaderList.LoadAsync(raw, ct).ConfigureAwait(false);
            }

            var disposition = headers[HeaderId.DispositionNotificationTo];
            if (string.IsNullOrWhiteSpace(disposition) || !InternetAddressList.TryParse(disposition, out var addresses)) return new ReadReceiptResult("none", null, null); // no Disposition-Notification-To: nothing to answer
            var recipients = addresses.Mailboxes.ToList();
            if (recipients.Count == 0) return new ReadReceiptResult("none", null, null);
            // Only the first listed mailbox receives the receipt. It is lowercased so later
            // comparisons match.
            var receiptTo = recipients[0].Address.Trim().ToLowerInvariant();
            if (mode == "deny")
            {
                await MarkHandledAsync(meta, ct).ConfigureAwait(false);
                return new ReadReceiptResult("denied", receiptTo);
            }
            // Under auto, any policy other than "always" or "never" ends in "ask".
            if (isReadingReceipt == "never")
            {
                await MarkHandledAsync(meta, ct).ConfigureAwait(false);
                return new ReadReceiptResult("suppressed", receiptTo);
            }
            return new ReadReceiptResult("ask", receiptTo);
        }

        // Sending: parse the whole message, since the receipt refers to it and the eligibility
        // checks need its To/Cc and sender headers.
        var stream = await _blobs.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        if (stream is null) return new ReadReceiptResult("notFound", null, null);
        await using (stream)
        {
            MimeMessage parsed;
            // A non-seekable stream is copied fully into memory, and the parser reads from the
            // copy.
            if (stream.CanSeek) parsed = await MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);
            else
            {
                using var copy = new MemoryStream();
                await stream.CopyToAsync(copy, ct).ConfigureAwait(false);
                copy.Position = 0;
                parsed = await MimeMessage.LoadAsync(copy, ct).ConfigureAwait(false);
            }

            var disposition = parsed.Headers[HeaderId.DispositionNotificationTo];
            if (string.IsNullOrWhiteSpace(disposition) || !InternetAddressList.TryParse(disposition, out var addresses))
                return new ReadReceiptResult("none", null, null); // no Disposition-Notification-To: nothing to answer
            var recipients = addresses.Mailboxes.ToList();
            if (recipients.Count == 0) return new ReadReceiptResult("none", null, null);
            var receiptTo = recipients[0].Address.Trim().ToLowerInvariant();

            // Our own address: the primary one, or an enabled alias.
            var own = (await _store.ListAddressesAsync(user.Id, ct).ConfigureAwait(false))
                .Where(a => a.IsEnabled).Select(a => a.Address.ToLowerInvariant())
                .Append(user.Name.ToLowerInvariant()).ToHashSet();
            // This is the first To or Cc address in the user's own set, or null when none matches.
            // It drives both the From address and the notInToOrCc check.
            var addressedOwnAddress = parsed.To.Mailboxes.Concat(parsed.Cc.Mailboxes)
                .Select(m => m.Address.ToLowerInvariant()).FirstOrDefault(own.Contains);
            var ownAddress = addressedOwnAddress ?? user.Name.ToLowerInvariant();

            // An automatic send must pass the eligibility checks; an explicit send skips them.
            var autoBlockReason = false;
            if (mode == "auto")
            {
                // Only auto is checked here; an explicit "send" skips these checks.
                var addressExceptionBlocksReceipt = MessageReceiptService.AutomaticReceiptBlocker(
                    parsed, recipients, receiptTo, addressedOwnAddress);
                // An ineligible automatic request falls back to asking and leaves the message
                // unmarked.
                if (addressExceptionBlocksReceipt is not null)
                    return new ReadReceiptResult("ask", receiptTo, addressExceptionBlocksReceipt);
                // True only for an automatic send that passed the checks; an explicit send passes
                // false to the builder.
                autoBlockReason = true;
            }

            // The fixed domain is used only when the own address has no usable domain part.
            var domain = DomainOf(ownAddress) ?? "evribex.com";
            var mdn = MessageReceiptBuilder.BuildMdn(domain, ownAddress, user.DisplayName ?? string.Empty, receiptTo, parsed, autoBlockReason, language);

            // Submit through the normal outbound path; a refused send leaves the message unhandled.
            var status = await MailSubmission.SubmitAsync(user, mdn, ownAddress, null, _store, _blobs, _guard, _deliveryPipeline, _events, _transportRules, "ReadReceipt", ct).ConfigureAwait(false);
            // A refused submission skips MarkHandledAsync, so a later request can try again.
            if (status != MailSubmitStatus.Sent) return new ReadReceiptResult("blocked", receiptTo);

            await MarkHandledAsync(meta, ct).ConfigureAwait(false);
            return new ReadReceiptResult("sent", receiptTo);
        }
    }

    /// <summary>
    /// RFC 3798 automatic-action eligibility, checked against the MDN's decided recipient.
    /// Returns the reason the request is ineligible (the prompt stays), or <c>null</c> when the
    /// automatic send is allowed. A request naming more than one recipient, mail not addressed to
    /// one of the user's addresses, or a Return-Path (or sender) that differs from the receipt
    /// recipient never gets an automatic reply.
    /// </summary>
    public static string? AutomaticReceiptBlocker(MimeMessage mime, IReadOnlyList<MailboxAddress> dnt,
        string receiptTo, string? addressedOwnAddress)
    {
        // The count is of mailboxes only, so two addresses in one header give "multipleAddresses".
        if (dnt.Count != 1) return "multipleAddresses"; // a list of recipients is never auto-acked
        if (addressedOwnAddress is null) return "notInToOrCc"; // not addressed to one of your addresses
        var origin = mime.Headers[HeaderId.ReturnPath];
        var sender = !string.IsNullOrWhiteSpace(origin)
            ? origin.Trim().Trim('<', '>').Trim().ToLowerInvariant()
            : mime.From.Mailboxes.FirstOrDefault()?.Address.ToLowerInvariant();
        if (string.IsNullOrEmpty(sender) || !sender.Equals(receiptTo, StringComparison.OrdinalIgnoreCase))
            return "addressMismatch";
        return null;
    }

    /// <summary>Tag the message with $MDNSent so the client stops asking again, and nudge any
    /// open client. Idempotent: handling an already-handled message is a keyword no-op.</summary>
    private async Task MarkHandledAsync(MailMessageMeta meta, CancellationToken ct)
    {
        // Any case variant is dropped before appending, so exactly one copy remains. For example,
        // ["urgent", "$mdnsent"] becomes ["urgent", "$MDNSent"].
        var keywords = (meta.Keywords ?? Array.Empty<string>())
            .Where(k => !k.Equals(MdnSentKeyword, StringComparison.OrdinalIgnoreCase)).Append(MdnSentKeyword).ToArray();
        await _store.UpdateMessageFlagsAsync(meta.Id, meta.Flags, keywords, ct).ConfigureAwait(false);
        // The event reuses the flags read earlier; only the keyword set changed.
        _events.Publish(new MessageFlagsChangedEvent(
            meta.PrincipalId, meta.MailboxId, meta.Id, meta.Uid, meta.ModSeq + 1, meta.Flags));
    }

    private static string? DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        return at > 0 && at < address.Length - 1 ? address[(at + 1)..] : null;
    }
}
