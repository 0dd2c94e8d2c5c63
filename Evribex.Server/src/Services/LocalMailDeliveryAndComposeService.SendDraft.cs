using MimeKit;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class LocalMailDeliveryAndComposeService
{
    /// <summary>
    /// Sends a saved draft as it stands: the stored message is read back into a compose request
    /// and goes through <see cref="ComposeAndSendAsync"/>, which removes the draft once the Sent
    /// copy is stored. Only the owner's live draft is sent; without <paramref name="force"/> it
    /// must still lie in the Drafts folder (a draft moved or sent on another device is refused).
    /// </summary>
    public async Task<ComposeMailResultDto> SendDraftAsync(Guid draftId, Principal senderPrincipal, bool force, CancellationToken ct = default)
    {
        var meta = await _mailStore.GetMessageByIdAsync(draftId, ct).ConfigureAwait(false);
        if (meta is null || meta.PrincipalId != senderPrincipal.Id || meta.DeletedAtUtc is not null)
        {
            return new ComposeMailResultDto(false, null, null, "DRAFT_NOT_FOUND", "The draft does not exist.");
        }
        if (!force)
        {
            var box = await _mailStore.GetMailboxByIdAsync(meta.MailboxId, ct).ConfigureAwait(false);
            if (box is not { SpecialUse: SpecialUseFolder.Drafts })
            {
                return new ComposeMailResultDto(false, null, null, "DRAFT_GONE", "The draft was changed, sent or deleted on another device.");
            }
        }

        await using var blob = await _blobStore.OpenReadAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false);
        if (blob is null)
        {
            return new ComposeMailResultDto(false, null, null, "DRAFT_NOT_FOUND", "The draft content is missing.");
        }
        var mime = await MimeMessage.LoadAsync(blob, ct).ConfigureAwait(false);

        var from = mime.From.Mailboxes.FirstOrDefault();
        var attachments = new List<ComposeAttachmentDto>();
        foreach (var part in mime.Attachments.OfType<MimePart>())
        {
            if (part.Content is null) continue;
            using var ms = new MemoryStream();
            await part.Content.DecodeToAsync(ms, ct).ConfigureAwait(false);
            attachments.Add(new ComposeAttachmentDto(
                part.FileName ?? "attachment", part.ContentType.MimeType, Convert.ToBase64String(ms.ToArray())));
        }

        var req = new ComposeMailRequestDto(
            from?.Address ?? senderPrincipal.Name,
            mime.To.Mailboxes.Select(m => m.Address).ToList(),
            mime.Cc.Mailboxes.Select(m => m.Address).ToList(),
            mime.Bcc.Mailboxes.Select(m => m.Address).ToList(),
            mime.Subject,
            mime.HtmlBody,
            mime.TextBody,
            InReplyToMessageId: mime.InReplyTo,
            Attachments: attachments.Count > 0 ? attachments : null,
            FromDisplayName: string.IsNullOrWhiteSpace(from?.Name) ? null : from.Name,
            DraftMessageIdToReplace: draftId,
            ReplyTo: mime.ReplyTo.Mailboxes.Select(m => m.Address).ToList() is { Count: > 0 } replyTo ? replyTo : null);

        return await ComposeAndSendAsync(senderPrincipal, req, ct: ct).ConfigureAwait(false);
    }
}
