/*
 * Converts a MAPI message object into a MimeKit message. BuildAsync and BuildEmbeddedAsync both
 * start from BuildCoreAsync, which fills headers, recipients, bodies and attachments; each then
 * adds its own From address. Embedded message attachments go back through BuildEmbeddedAsync, so
 * nested messages are built recursively. AddressAsync turns MAPI address properties into an SMTP
 * address, looking up an Exchange DN in the store. BodyOf picks the HTML and RTF-derived text
 * bodies.
 */
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Protocols.Migration.Pst;
using MimeKit;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>An address a MAPI message names: the SMTP address and its display name.</summary>
public sealed record MapiAddress(string Address, string Name);

/// <summary>
/// MAPI message → MIME, the inverse of <see cref="RopExecutor.ApplyMimeContent"/>: envelope,
/// recipients, plain/HTML body (HTML taken from RTF when that is all the client wrote) and
/// attachments, embedded messages included.
/// </summary>
public static class MapiMimeBuilder
{
    /// <summary>The message a client submits or saves, sent from <paramref name="sender"/>.</summary>
    public static async Task<MimeMessage> BuildAsync(MessageObject message, Principal sender, IMailStore store, CancellationToken ct)
    {
        var mime = await BuildCoreAsync(message, store, ct).ConfigureAwait(false);
        // A blank display name falls back to the principal's Name, which is also used as the
        // address.
        mime.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(sender.DisplayName) ? sender.Name : sender.DisplayName, sender.Name));
        return mime;
    }

    /// <summary>An embedded message: its own sender properties, else the mailbox owner.</summary>
    public static async Task<MimeMessage> BuildEmbeddedAsync(MessageObject message, Principal owner, IMailStore store, CancellationToken ct)
    {
        var mime = await BuildCoreAsync(message, store, ct).ConfigureAwait(false);
        // The message's own sender properties are resolved with no tenant restriction; only the
        // sent-representing fallback is limited to the owner's tenant, and the owner is used when
        // neither names an address.
        var from = await AddressAsync(message.Props, PropTags.SenderSmtpAddress, PropTags.SenderEmailAddress,
                       PropTags.SenderAddressType, PropTags.SenderName, store, null, ct).ConfigureAwait(false)
                   ?? await RepresentingAsync(message.Props, store, owner.TenantId, ct).ConfigureAwait(false);
        mime.From.Add(from is null
            ? new MailboxAddress(string.IsNullOrWhiteSpace(owner.DisplayName) ? owner.Name : owner.DisplayName, owner.Name)
            : new MailboxAddress(from.Name, from.Address));
        // A submit time in year 1601 or earlier, such as the FILETIME zero date, keeps the current
        // time set by BuildCoreAsync; the stored value is read as UTC.
        if (message.Props.Get(PropTags.ClientSubmitTime)?.Value is DateTime sent && sent.Year > 1601)
            mime.Date = new DateTimeOffset(DateTime.SpecifyKind(sent, DateTimeKind.Utc));
        return mime;
    }

    /// <summary>
    /// The identity the message is sent for (PidTagSentRepresenting*), or null when it names
    /// none. An Exchange DN is resolved to the principal's address within the tenant.
    /// </summary>
    public static Task<MapiAddress?> RepresentingAsync(PropertyBag props, IMailStore store, Guid tenantId, CancellationToken ct) =>
        AddressAsync(props, PropTags.SentRepresentingSmtpAddress, PropTags.SentRepresentingEmailAddress,
            PropTags.SentRepresentingAddressType, PropTags.SentRepresentingName, store, tenantId, ct);

    /// <summary>
    /// The HTML body and the text of the RTF body. HTML comes from PidTagHtml (in its
    /// PidTagInternetCodepage) or from RTF that encapsulates HTML; RTF text is null then.
    /// </summary>
    public static (string? Html, string? RtfText) BodyOf(PropertyBag props)
    {
        // PidTagHtml may be stored as bytes, decoded with the message's internet codepage, or as a
        // string; an empty value counts as absent.
        string? html = props.Get(PropTags.Html)?.Value switch
        {
            byte[] { Length: > 0 } bytes => EncodingOf(props.GetValue<int>(PropTags.InternetCodepage)).GetString(bytes),
            string { Length: > 0 } s => s,
            _ => null,
        };
        string? rtfText = null;
        if (props.GetValue<byte[]>(PropTags.RtfCompressed) is { Length: > 0 } compressed)
        {
            try
            {
                var content = PstRtf.Extract(PstRtf.Decompress(compressed));
                // HTML encapsulated in RTF is used only when PidTagHtml gave nothing, and in that
                // case rtfText stays null; otherwise the RTF's text becomes the plain-text
                // fallback.
                if (content.Kind == PstRtf.RtfKind.Html) html ??= content.Content;
                else rtfText = content.Content;
            }
            catch (PstFormatException)
            {
                // An unreadable RTF body leaves the other bodies as they are.
            }
        }
        return (html, rtfText);
    }

    private static async Task<MimeMessage> BuildCoreAsync(MessageObject message, IMailStore store, CancellationToken ct)
    {
        var props = message.Props;
        var mime = new MimeMessage { Subject = props.GetValue<string>(PropTags.Subject) ?? string.Empty };
        // The date defaults to now; BuildEmbeddedAsync replaces it with the submit time when one
        // is stored.
        mime.Date = DateTimeOffset.UtcNow;
        // Angle brackets are stripped before assigning to MimeKit; a value of two characters or
        // fewer, such as "<>", is ignored.
        if (props.GetValue<string>(PropTags.InternetMessageId) is { Length: > 2 } messageId)
            mime.MessageId = messageId.Trim('<', '>');
        if (props.GetValue<string>(PropTags.InReplyToId) is { Length: > 2 } inReplyTo)
            mime.InReplyTo = inReplyTo.Trim('<', '>');
        // References are space-separated ids, each stripped of its brackets.
        if (props.GetValue<string>(PropTags.InternetReferences) is { Length: > 0 } references)
            foreach (var id in references.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                mime.References.Add(id.Trim('<', '>'));
        // The Contains check tells a stored 0 (Low) from an absent property, which also reads as 0
        // and must stay Normal.
        mime.Importance = props.GetValue<int>(PropTags.Importance) switch
        {
            0 when props.Contains(PropTags.Importance) => MessageImportance.Low,
            2 => MessageImportance.High,
            _ => MessageImportance.Normal,
        };

        foreach (var recipient in message.Recipients)
        {
            var address = await AddressAsync(recipient.Props, PropTags.SmtpAddress, PropTags.EmailAddress,
                PropTags.AddressType, PropTags.DisplayName, store, null, ct).ConfigureAwait(false);
            // A recipient with no resolvable address is dropped rather than failing the message.
            if (address is null) continue;
            var mailbox = new MailboxAddress(address.Name, address.Address);
            (recipient.RecipientType switch { 2 => mime.Cc, 3 => mime.Bcc, _ => mime.To }).Add(mailbox);
        }

        var (html, rtfText) = BodyOf(props);
        var text = props.GetValue<string>(PropTags.Body) ?? rtfText;
        // The plain body is set to an empty string only when neither text nor HTML exists, so the
        // message still has a body; with HTML but no text, only HTML is sent.
        var builder = new BodyBuilder { TextBody = text ?? (html is null ? string.Empty : null), HtmlBody = html };

        foreach (var attachment in message.Attachments)
        {
            // Content is loaded before the properties are read, so the data and embedded message
            // are present.
            attachment.EnsureContentLoaded();
            var a = attachment.Props;
            if (attachment.IsEmbeddedMessage)
            {
                // An embedded message object is built recursively with the mailbox owner as
                // fallback sender; otherwise stored EML bytes are parsed; with neither, the
                // attachment is skipped.
                MimeMessage? inner = attachment.Embedded is { } embedded
                    ? await BuildEmbeddedAsync(embedded, message.Logon.Mailbox.Owner, store, ct).ConfigureAwait(false)
                    : attachment.EmbeddedEml is { } eml ? await MimeMessage.LoadAsync(new MemoryStream(eml), ct).ConfigureAwait(false) : null;
                if (inner is not null) builder.Attachments.Add(new MessagePart { Message = inner });
                continue;
            }
            var data = a.GetValue<byte[]>(PropTags.AttachDataBinary) ?? Array.Empty<byte>();
            var name = a.GetValue<string>(PropTags.AttachLongFilename) ?? a.GetValue<string>(PropTags.AttachFilename)
                       ?? a.GetValue<string>(PropTags.DisplayName) ?? $"attachment{attachment.AttachNumber + 1}";
            // A missing or unparsable MIME tag falls back to application/octet-stream.
            var contentType = ContentType.TryParse(a.GetValue<string>(PropTags.AttachMimeTag) ?? "application/octet-stream", out var parsed)
                ? parsed : new ContentType("application", "octet-stream");
            var contentId = a.GetValue<string>(PropTags.AttachContentId);
            // An attachment is inline only with a content id and flag bit 4 set; inline ones go to
            // LinkedResources so HTML can reference them by cid.
            var inline = contentId is not null && (a.GetValue<int>(PropTags.AttachFlags) & 4) != 0;
            var entity = inline
                ? builder.LinkedResources.Add(name, data, contentType)
                : builder.Attachments.Add(name, data, contentType);
            if (contentId is not null) entity.ContentId = contentId.Trim('<', '>');
        }
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    /// <summary>
    /// An SMTP address from a set of address properties: the SMTP property, an SMTP-typed email
    /// address, or an Exchange DN resolved to its principal (within the tenant when one is given).
    /// </summary>
    private static async Task<MapiAddress?> AddressAsync(PropertyBag props, uint smtpTag, uint emailTag, uint typeTag,
        uint nameTag, IMailStore store, Guid? tenantId, CancellationToken ct)
    {
        var name = props.GetValue<string>(nameTag);
        string? address = props.GetValue<string>(smtpTag);
        var email = props.GetValue<string>(emailTag);
        var type = props.GetValue<string>(typeTag);
        if (string.IsNullOrWhiteSpace(address) && !string.IsNullOrWhiteSpace(email))
        {
            // An EX-typed address or one that starts like a DN is resolved to a principal that is
            // not deleted and, when a tenant is given, belongs to it; if that fails the address
            // stays empty.
            if (string.Equals(type, "EX", StringComparison.OrdinalIgnoreCase) || email.StartsWith("/o=", StringComparison.OrdinalIgnoreCase))
            {
                if (MapiIds.PrincipalIdFromDn(email) is { } id
                    && await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) is { DeletedAtUtc: null } p
                    && (tenantId is null || p.TenantId == tenantId))
                {
                    address = p.Name;
                    // A display name already on the message wins over the principal's.
                    name ??= string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName;
                }
            }
            else if (email.Contains('@'))
            {
                address = email;
            }
        }
        // Returns null when no SMTP address was found; the display name falls back to the address
        // itself.
        if (string.IsNullOrWhiteSpace(address)) return null;
        address = address.Trim();
        return new MapiAddress(address, string.IsNullOrWhiteSpace(name) ? address : name);
    }

    private static Encoding EncodingOf(int codepage)
    {
        // Codepage 0 (unset) and 65001 mean UTF-8; an unknown or unsupported codepage also falls
        // back to UTF-8.
        if (codepage is 0 or 65001) return Encoding.UTF8;
        try { return Encoding.GetEncoding(codepage); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return Encoding.UTF8; }
    }
}
