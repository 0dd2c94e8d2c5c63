using System.Buffers.Text;
using Evribex.Protocols.Delivery;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    /// <summary>
    /// Attachments of a send request as compose attachments. The content comes from ContentBase64
    /// or else Base64Content and must be Base64; a blank content type becomes
    /// application/octet-stream. The first bad entry gives the error text and its index.
    /// </summary>
    private static string? ParseAttachments(IReadOnlyList<SendAttachmentDto>? input,
        out List<ComposeAttachmentDto>? attachments, out int? errorIndex)
    {
        attachments = null;
        errorIndex = null;
        if (input is null || input.Count == 0) return null;
        var list = new List<ComposeAttachmentDto>(input.Count);
        for (var i = 0; i < input.Count; i++)
        {
            var a = input[i];
            if (string.IsNullOrWhiteSpace(a.FileName))
            {
                errorIndex = i;
                return $"Attachment {i} needs a file name.";
            }
            var content = (a.ContentBase64 ?? a.Base64Content)?.Trim();
            if (string.IsNullOrEmpty(content))
            {
                errorIndex = i;
                return $"Attachment {i} has no content.";
            }
            if (!Base64.IsValid(content))
            {
                errorIndex = i;
                return $"Attachment {i} is not valid Base64.";
            }
            list.Add(new ComposeAttachmentDto(a.FileName.Trim(),
                string.IsNullOrWhiteSpace(a.ContentType) ? "application/octet-stream" : a.ContentType.Trim(), content));
        }
        attachments = list;
        return null;
    }

    /// <summary>
    /// The sender display name: trimmed, surrounding quotes removed, blank meaning none. A name
    /// with line breaks or other control characters is refused, since it would end up in the From
    /// header.
    /// </summary>
    private static string? CleanFromName(string? raw, out string? name)
    {
        name = null;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var cleaned = raw.Trim();
        if (cleaned.Length >= 2 && cleaned[0] == '"' && cleaned[^1] == '"') cleaned = cleaned[1..^1].Trim();
        if (cleaned.Any(char.IsControl)) return "The from name must not contain line breaks or control characters.";
        name = cleaned.Length == 0 ? null : cleaned;
        return null;
    }

    /// <summary>A From value (bare or "Name &lt;address&gt;") that parses as one mailbox with a local part and a domain.</summary>
    private static bool TryValidateFromAddress(string raw, out string email)
    {
        email = string.Empty;
        if (!MimeKit.MailboxAddress.TryParse(raw.Trim(), out var mailbox)) return false;
        var at = mailbox.Address.LastIndexOf('@');
        if (at <= 0 || at == mailbox.Address.Length - 1) return false;
        email = mailbox.Address;
        return true;
    }

    /// <summary>The lower-cased bare address of a recipient entry, the key topic suppression is kept under.</summary>
    private static string BareKey(string recipient) =>
        MailDeliveryPipeline.ExtractBareEmail(recipient.Trim()).ToLowerInvariant();
}
