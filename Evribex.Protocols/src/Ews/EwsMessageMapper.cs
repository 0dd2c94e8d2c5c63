/*
 * Translates between MimeKit messages and EWS Message XML, in both directions. On the read side,
 * ToEws builds the property elements for one stored message from its metadata (MailMessageMeta)
 * and, when available, its parsed MIME. It uses AttachmentsOf for attachment indexing, BodyElement
 * for the body, the recipient helpers and ComputeConversationId for a stable conversation key.
 * AttachmentsOf's order is shared with AttachmentName and AttachmentBytes, so attachment ids stay
 * aligned. On the write side, FromProperties rebuilds a MimeMessage from a client's Message
 * element, using AddAddresses and AddFileAttachment, and Serialize turns it into CRLF-terminated
 * bytes.
 */
using Evribex.Core.Domain;
using MimeKit;
using MimeKit.Utils;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Evribex.Protocols.Ews;

/// <summary>Maps the server's MIME model onto EWS Message items (design §6e). All
/// wire output goes through EwsXml.Sanitize (§6e: level 2/3 wide XML defense — the
/// §4b write-path rule lifted onto the EWS wire).</summary>
public static class EwsMessageMapper
{
    /// <summary>
    /// Short alias for the EWS types namespace; every element this mapper emits is qualified with
    /// it.
    /// </summary>
    static readonly XNamespace T = EwsXml.T;

    /// <summary>MIME parts EWS exposes, in order — the index is the AttachmentId index.
    /// Text bodies are excluded (in EWS they are Body/UniqueBody); inline ContentId
    /// parts count, like an Exchange FileAttachment with IsInline=true, and so do
    /// message/rfc822 parts.</summary>
    public static List<MimeEntity> AttachmentsOf(MimeMessage mime) =>
        [.. mime.BodyParts.Where(p => p is MessagePart
            || (p is MimePart part
                && (part.IsAttachment
                    || (!string.IsNullOrEmpty(part.ContentId) && p is not TextPart))))];

    /// <summary>Display name: FileName, "Nachricht.eml" for a message/rfc822 part
    /// (design §9e), else "attachmentN".</summary>
    public static string AttachmentName(MimeEntity e, int index) => e switch
    {
        MimePart part when !string.IsNullOrWhiteSpace(part.FileName) => part.FileName,
        MessagePart mp => (mp.Message?.Subject is { Length: > 0 } s ? s : "Nachricht") + ".eml",
        _ => $"attachment{index + 1}",
    };

    /// <summary>Decoded bytes — for GetAttachment and the .eml GetItem Attachments
    /// array (design §9e).</summary>
    public static byte[] AttachmentBytes(MimeEntity e)
    {
        // Entity kinds that match neither case below (for example a multipart container) or have
        // null content fall through and yield an empty array rather than throwing.
        using var ms = new MemoryStream();
        switch (e)
        {
            // Transfer encoding is undone here, so a base64 part returns its original bytes, not
            // the encoded text.
            case MimePart part when part.Content is not null:
                part.Content.DecodeTo(ms);
                break;
            case MessagePart mp when mp.Message is not null:
                // An embedded message is written out whole, headers included, which is what makes
                // the .eml download complete.
                mp.Message.WriteTo(ms);
                break;
        }
        return ms.ToArray();
    }

    /// <summary>The item properties for one message under the requested shape.</summary>
    public static List<XElement> ToEws(MailMessageMeta meta, MimeMessage? mime, byte[]? rawMime,
        string parentFolderId, IReadOnlySet<string> myAddresses, EwsMessageShape shape,
        bool includeFlag, IReadOnlyList<XElement>? extendedProperties = null,
        HeaderList? headersOnly = null)
    {
        // Properties are appended in one fixed sequence; moving a block changes where its element
        // appears in the output the client parses.
        var props = new List<XElement>();
        // MimeContent needs both the shape flag and the raw stored bytes; the bytes are
        // base64-encoded unchanged, and the CharacterSet attribute is fixed regardless of the
        // actual content.
        if (shape.IncludeMime && rawMime is not null)
            props.Add(new XElement(T + "MimeContent",
                new XAttribute("CharacterSet", "UTF-8"),
                Convert.ToBase64String(rawMime)));
        // The ChangeKey comes from the message's ModSeq, so it moves whenever the stored ModSeq
        // moves, while the ItemId stays fixed by meta.Id.
        props.Add(new XElement(T + "ItemId",
            new XAttribute("Id", EwsIds.ItemId(EwsItemKey.ForMessage(meta.Id))),
            new XAttribute("ChangeKey", EwsIds.ChangeKey(meta.ModSeq))));
        props.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", parentFolderId)));
        props.Add(new XElement(T + "ItemClass", "IPM.Note"));
        // Parsed MIME wins over metadata for the subject; metadata covers the case where no MIME
        // was loaded.
        props.Add(new XElement(T + "Subject", EwsXml.Sanitize(mime?.Subject ?? meta.Subject)));
        props.Add(new XElement(T + "Sensitivity", SensitivityOf(mime)));
        if (shape.IncludeBody && mime is not null)
            props.Add(BodyElement(mime, shape.BodyType));

        // Without MIME there is no attachment list at all; HasAttachments below then falls back to
        // the stored metadata flag.
        var attachments = mime is null ? [] : AttachmentsOf(mime);
        // Position i in this list is the AttachmentId index, so AttachmentsOf must return the same
        // order whenever the same message is parsed again. IsInline is true only for MIME parts
        // not marked as attachments (the Content-ID inline parts). An attached message/rfc822 part
        // is always reported as not inline.
        if (attachments.Count > 0)
            props.Add(new XElement(T + "Attachments", attachments.Select((a, i) =>
                new XElement(T + "FileAttachment",
                    new XElement(T + "AttachmentId", new XAttribute("Id", EwsIds.AttachmentId(meta.Id, i))),
                    new XElement(T + "Name", EwsXml.Sanitize(AttachmentName(a, i))),
                    new XElement(T + "ContentType", a.ContentType.MimeType),
                    a is MimePart { ContentId.Length: > 0 } p
                        ? new XElement(T + "ContentId", EwsXml.Sanitize(p.ContentId)) : null,
                    new XElement(T + "Size", EstimateSize(a).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new XElement(T + "IsInline", EwsXml.FormatBool(a is MimePart part && !part.IsAttachment))))));
        props.Add(new XElement(T + "DateTimeReceived", EwsXml.FormatDateTime(meta.InternalDateUtc)));
        props.Add(new XElement(T + "Size", meta.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Keywords starting with '$' or '\' are treated as flags and dropped. For example,
        // "$Forwarded", "\Seen" and "Work" yield a single category, "Work".
        props.Add(new XElement(T + "Categories", meta.Keywords
            .Where(k => !k.StartsWith('$') && !k.StartsWith('\\'))
            .Select(k => new XElement(T + "String", EwsXml.Sanitize(k)))));   // §5 keyword→category
        props.Add(new XElement(T + "Importance", ImportanceOf(mime)));
        // MimeKit holds In-Reply-To without angle brackets; they are added back here, mirroring
        // the bracket trim in FromProperties.
        var inReplyTo = mime?.InReplyTo;
        if (inReplyTo?.Length > 0)
            props.Add(new XElement(T + "InReplyTo", EwsXml.Sanitize($"<{inReplyTo}>")));

        var isDraft = meta.Flags.HasFlag(MessageFlags.Draft);
        // The sender address is lowercased before the lookup, so IsFromMe only matches if
        // myAddresses holds lowercase forms or compares case-insensitively.
        var fromAddr = (mime?.From.Mailboxes.FirstOrDefault()?.Address ?? meta.FromAddress).ToLowerInvariant();
        props.Add(new XElement(T + "IsSubmitted", "false"));
        props.Add(new XElement(T + "IsDraft", EwsXml.FormatBool(isDraft)));
        props.Add(new XElement(T + "IsFromMe", EwsXml.FormatBool(myAddresses.Contains(fromAddr))));
        props.Add(new XElement(T + "IsResend", "false"));
        // IsUnmodified is simply the inverse of the Draft flag.
        props.Add(new XElement(T + "IsUnmodified", EwsXml.FormatBool(!isDraft)));
        if (shape.IncludeHeaders)
        {
            // Full MIME headers take priority over a headers-only list; output is capped at the
            // first 200 headers.
            var src = mime?.Headers ?? headersOnly;
            if (src is not null)
                props.Add(new XElement(T + "InternetMessageHeaders",
                    src.Take(200).Select(h => new XElement(T + "InternetMessageHeader",
                        new XAttribute("HeaderName", EwsXml.Sanitize(h.Field)), EwsXml.Sanitize(h.Value)))));
        }
        // A Date of DateTimeOffset.MinValue is treated as missing, and the receive time is used
        // for DateTimeSent instead.
        var sent = mime is not null && mime.Date != DateTimeOffset.MinValue ? mime.Date : meta.InternalDateUtc;
        props.Add(new XElement(T + "DateTimeSent", EwsXml.FormatDateTime(sent)));
        props.Add(new XElement(T + "DateTimeCreated", EwsXml.FormatDateTime(meta.CreatedAtUtc)));
        props.Add(new XElement(T + "ReminderIsSet", "false"));
        props.Add(new XElement(T + "DisplayCc", EwsXml.Sanitize(DisplayList(mime?.Cc, meta.CcAddresses))));
        props.Add(new XElement(T + "DisplayTo", EwsXml.Sanitize(DisplayList(mime?.To, meta.ToAddresses))));
        // True only if some attachment is not an inline MIME part. A mail whose only extra parts
        // are inline images reports false, while an attached message counts. With no list, the
        // metadata value decides.
        props.Add(new XElement(T + "HasAttachments", EwsXml.FormatBool(
            attachments.Count > 0 ? attachments.Any(a => a is not MimePart { IsAttachment: false })
                : meta.HasAttachments)));
        // Caller-supplied extended properties are inserted at this fixed point in the sequence,
        // unmodified.
        if (extendedProperties is { Count: > 0 })
            props.AddRange(extendedProperties);
        // Uses the later of creation time and internal date, so the value never precedes either
        // timestamp.
        props.Add(new XElement(T + "LastModifiedTime",
            EwsXml.FormatDateTime(meta.CreatedAtUtc > meta.InternalDateUtc ? meta.CreatedAtUtc : meta.InternalDateUtc)));

        // Passes headersOnly through so that header-only fetches derive the same conversation id
        // as full fetches.
        var conversationId = ComputeConversationId(meta, mime, headersOnly);
        props.Add(new XElement(T + "ConversationId", new XAttribute("Id", conversationId)));
        // includeFlag gates both the Flag element and the Preview; Preview also requires parsed
        // MIME.
        if (includeFlag)
        {
            props.Add(new XElement(T + "Flag", new XElement(T + "FlagStatus",
                meta.Flags.HasFlag(MessageFlags.Flagged) ? "Flagged" : "NotFlagged")));
            if (mime is not null)
            {
                var preview = ExtractPreview(mime);
                if (preview.Length > 0)
                    props.Add(new XElement(T + "Preview", EwsXml.Sanitize(preview)));
            }
        }

        // Sender: explicit Sender header when present, else From.
        if (mime?.Sender is { } sender)
            props.Add(new XElement(T + "Sender", Mailbox(sender)));
        else if (mime?.From.Mailboxes.FirstOrDefault() is { } from)
            props.Add(new XElement(T + "Sender", Mailbox(from)));

        // MIME recipients are preferred; the metadata address strings are parsed only when the
        // MIME list is empty or absent.
        AddRecipients(props, "ToRecipients", mime?.To, meta.ToAddresses);
        AddRecipients(props, "CcRecipients", mime?.Cc, meta.CcAddresses);
        // Bcc has no metadata fallback, so it appears only when the parsed MIME carries Bcc
        // mailboxes.
        if (mime is not null && mime.Bcc.Mailboxes.Any())
            AddRecipients(props, "BccRecipients", mime.Bcc, string.Empty);
        // A read receipt is reported whenever a Disposition-Notification-To header exists,
        // whatever its value.
        props.Add(new XElement(T + "IsReadReceiptRequested", EwsXml.FormatBool(
            mime?.Headers.Contains("Disposition-Notification-To") ?? false)));
        props.Add(new XElement(T + "IsDeliveryReceiptRequested", "false"));
        // The topic is the subject with reply and forward prefixes removed, see ConversationTopic.
        props.Add(new XElement(T + "ConversationTopic", EwsXml.Sanitize(ConversationTopic(mime?.Subject ?? meta.Subject))));

        // Without MIME, From is rebuilt from the stored address text; an empty stored address
        // emits no From.
        if (mime?.From.Mailboxes.FirstOrDefault() is { } fromBox)
            props.Add(new XElement(T + "From", Mailbox(fromBox)));
        else if (meta.FromAddress.Length > 0)
            props.Add(new XElement(T + "From", MailboxFromText(meta.FromAddress)));
        // A MIME Message-ID is re-bracketed, but the metadata header is used exactly as stored; if
        // both are empty the element is omitted.
        var mid = mime?.MessageId is { Length: > 0 } m ? $"<{m}>" : meta.MessageIdHeader;
        if (mid.Length > 0)
            props.Add(new XElement(T + "InternetMessageId", EwsXml.Sanitize(mid)));
        props.Add(new XElement(T + "IsRead", EwsXml.FormatBool(meta.Flags.HasFlag(MessageFlags.Seen))));
        props.Add(new XElement(T + "IsResponseRequested", "false"));
        // References are re-bracketed and space-joined, the same format FromProperties splits
        // apart again.
        if (mime?.References is { Count: > 0 } refs)
            props.Add(new XElement(T + "References", EwsXml.Sanitize(
                string.Join(' ', refs.Select(r => "<" + r + ">")))));
        if (mime is not null && mime.ReplyTo.Mailboxes.Any())
            props.Add(new XElement(T + "ReplyTo",
                mime.ReplyTo.Mailboxes.Select(Mailbox).ToArray<object>()));
        return props;
    }

    // --- Body ------------------------------------------------------------

    /// <summary>text/html with sanitize level 1 when available, else the text body
    /// rendered as escaped pre (design §6e); explicit bodyType requests honored.</summary>
    public static XElement BodyElement(MimeMessage mime, string bodyType)
    {
        // Both bodies are read up front because each branch may need the other as a fallback.
        var html = mime.HtmlBody;
        var text = mime.TextBody;
        // HTML is used when explicitly requested, or when no "Text" request was made and an HTML
        // body exists. For example, a "Best" request on a text-only mail yields Text.
        var useHtml = bodyType == "HTML" || (bodyType != "Text" && html is not null);
        if (useHtml)
        {
            // When HTML is requested but only text exists, the text is HTML-encoded inside a pre
            // block so that line breaks survive and markup characters stay literal.
            var html2 = html ?? "<html><body><pre>" + System.Net.WebUtility.HtmlEncode(text ?? "") + "</pre></body></html>";
            return new XElement(T + "Body",
                new XAttribute("BodyType", "HTML"), EwsXml.Sanitize(html2));
        }
        // When Text is requested but only HTML exists, the HTML is wrapped in a synthetic Body
        // element and handed to EwsCalendarMapper.BodyText for conversion. With neither body, the
        // result is an empty Text body.
        var text2 = text ?? (html is null ? string.Empty
            : EwsCalendarMapper.BodyText(new XElement("Body", new XAttribute("BodyType", "HTML"), EwsXml.Sanitize(html))));
        return new XElement(T + "Body", new XAttribute("BodyType", "Text"), EwsXml.Sanitize(text2));
    }

    // --- Recipients & identity --------------------------------------------

    public static XElement Mailbox(MailboxAddress a) => new(T + "Mailbox",
        new XElement(T + "Name", EwsXml.Sanitize(string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name)),
        new XElement(T + "EmailAddress", EwsXml.Sanitize(a.Address)),
        new XElement(T + "RoutingType", "SMTP"), new XElement(T + "MailboxType", "OneOff"));

    /// <summary>
    /// If the text does not parse as a mailbox, the raw string becomes both name and address, so a
    /// From element is still produced.
    /// </summary>
    private static XElement MailboxFromText(string raw) =>
        MailboxAddress.TryParse(raw, out var a) ? Mailbox(a) : Mailbox(new MailboxAddress(raw, raw));

    /// <summary>
    /// Appends a recipient list element only when at least one mailbox results. MIME mailboxes come
    /// first, otherwise the parsed fallback string. The list is truncated to 500 entries.
    /// </summary>
    private static void AddRecipients(List<XElement> list, string name,
        InternetAddressList? addresses, string fallback)
    {
        var boxes = addresses?.Mailboxes.ToList() ?? [];
        if (boxes.Count == 0 && fallback.Length > 0 && InternetAddressList.TryParse(fallback, out var parsed))
            boxes = parsed.Mailboxes.ToList();
        if (boxes.Count == 0) return;
        list.Add(new XElement(T + name, boxes.Take(500).Select(Mailbox).ToArray<object>()));
    }

    /// <summary>
    /// Joins display names (or the address when a name is blank) with "; ". An empty or missing
    /// list returns the fallback text unchanged, not parsed.
    /// </summary>
    private static string? DisplayList(InternetAddressList? list, string fallback)
    {
        var boxes = list?.Mailboxes.ToList() ?? [];
        return boxes.Count == 0 ? fallback : string.Join("; ",
            boxes.Select(b => string.IsNullOrWhiteSpace(b.Name) ? b.Address : b.Name));
    }

    /// <summary>
    /// Matches the Sensitivity header after trimming and lowercasing; absent or unrecognized values
    /// map to "Normal".
    /// </summary>
    private static string SensitivityOf(MimeMessage? mime) =>
        mime?.Headers[HeaderId.Sensitivity]?.Trim().ToLowerInvariant() switch
        {
            "personal" => "Personal",
            "private" => "Private",
            "company-confidential" => "Confidential",
            _ => "Normal",
        };

    /// <summary>
    /// The Importance header decides first. Only when it is Normal (including absent) is the
    /// X-Priority style Priority consulted, so Priority can still raise or lower the result.
    /// </summary>
    private static string ImportanceOf(MimeMessage? mime) =>
        mime is null ? "Normal" : mime.Importance switch
        {
            MessageImportance.Low => "Low",
            MessageImportance.High => "High",
            _ => mime.Priority switch { MessagePriority.NonUrgent => "Low", MessagePriority.Urgent => "High", _ => "Normal" },
        };

    /// <summary>Strips leading Re:/Fw:/AW:/Wg:/Fwd: prefixes to get the
    /// conversation topic.</summary>
    public static string ConversationTopic(string subject)
    {
        // Trims once, then repeatedly strips a recognized prefix. For example, "RE: AW: Hello"
        // becomes "AW: Hello" and then "Hello".
        var s = subject.Trim();
        while (true)
        {
            var colon = s.IndexOf(':');
            // Stops when there is no colon, the colon is first, or the colon lies beyond index 4.
            // That keeps text like "Meeting: notes" intact, since only short prefixes qualify.
            if (colon <= 0 || colon > 4) break;
            // The prefix is trimmed, so "Re :" is stripped too, and case is ignored.
            var prefix = s[..colon].Trim().ToLowerInvariant();
            if (prefix is not ("re" or "aw" or "fw" or "fwd" or "wg")) break;
            s = s[(colon + 1)..].TrimStart();
        }
        return s;
    }

    /// <summary>Deterministic per key (rule 1b): derived from the thread root's
    /// Message-ID (lowercased, trimmed) — stable and identical across items of a
    /// conversation. For a stored MimeMessage use References[0] → InReplyTo →
    /// MessageId. For a headers-only HeaderList use the References →
    /// In-Reply-To → Message-ID headers. Last resort (no usable id): the
    /// message's stored MessageIdHeader, then meta.Id, so the id does not change
    /// with flag updates.</summary>
    public static string ComputeConversationId(MailMessageMeta meta, MimeMessage? mime, HeaderList? headersOnly = null)
    {
        // Normalizes an id by trimming whitespace and angle brackets and lowercasing; for example
        // "<ABC@host>" becomes "abc@host". Blank results count as missing.
        static string? Clean(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var t = raw.Trim().Trim('<', '>').Trim().ToLowerInvariant();
            return t.Length > 0 ? t : null;
        }
        string? root = null;
        if (mime is not null)
        {
            // References[0] is tried first so that every reply in a thread pointing at the same
            // first reference gets the same root.
            if (mime.References.Count > 0) root = Clean(mime.References[0]);
            root ??= Clean(mime.InReplyTo);
            root ??= Clean(mime.MessageId);
        }
        else if (headersOnly is not null)
        {
            // Header values here are raw strings, so References and In-Reply-To are tokenized with
            // MimeUtils.EnumerateReferences, taking the first usable id.
            var refs = headersOnly[HeaderId.References];
            if (refs is not null)
                root = MimeUtils.EnumerateReferences(refs).Select(Clean).FirstOrDefault(x => x is not null);
            var irt = headersOnly[HeaderId.InReplyTo];
            if (root is null && irt is not null)
                root = MimeUtils.EnumerateReferences(irt).Select(Clean).FirstOrDefault(x => x is not null);
            var mid = headersOnly[HeaderId.MessageId];
            // Message-ID is cleaned directly, without tokenizing.
            if (root is null && mid is not null) root = Clean(mid);
        }
        root ??= Clean(meta.MessageIdHeader);
        // Deterministic, name-spaced digest.
        // Last resort: meta.Id (immutable per message; see the summary).
        root ??= meta.Id.ToString("D");
        // The root is hashed with SHA-256 behind a fixed prefix and base64-encoded, always giving
        // a 44-character id. Equal roots give equal ids, and flag changes cannot alter it.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("nxconv:" + root)));
    }

    /// <summary>~255-char plain-text preview from the text body (HTML tags
    /// stripped when only an HTML body exists).</summary>
    public static string ExtractPreview(MimeMessage mime, int maxLength = 255)
    {
        // A non-blank text body is preferred; HTML is only the fallback.
        string text;
        if (!string.IsNullOrWhiteSpace(mime.TextBody))
            text = mime.TextBody!;
        else if (!string.IsNullOrWhiteSpace(mime.HtmlBody))
            text = System.Net.WebUtility.HtmlDecode(Regex.Replace(
                Regex.Replace(mime.HtmlBody!, @"<(script|style)\b[^>]*>[\s\S]*?</\1>", " ", RegexOptions.IgnoreCase),
                @"<[^>]+>", " "));
        else return string.Empty;
        // Whitespace runs collapse to single spaces. Text longer than maxLength is cut at
        // maxLength and trailing space is trimmed, so a 300-character body yields at most 255
        // characters.
        var collapsed = Regex.Replace(text, @"\s+", " ").Trim();
        return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength].TrimEnd();
    }

    /// <summary>
    /// Approximates decoded size from the stored stream length. Base64 content is scaled by three
    /// quarters, so 4000 encoded bytes report 3000. A null stream, a missing content object or a
    /// non-MIME-part entity gives 0.
    /// </summary>
    private static long EstimateSize(MimeEntity e)
    {
        if (e is MimePart { Content: { } content })
        {
            try
            {
                // Some streams cannot report their length and throw NotSupportedException; that
                // case is reported as size 0.
                var len = content.Stream?.Length ?? 0;
                return content.Encoding == ContentEncoding.Base64 ? len * 3 / 4 : len;
            }
            catch (NotSupportedException) { return 0; }
        }
        return 0;
    }

    // --- CreateItem/UpdateItem (message draft) ----------------------------

    /// <summary>Builds a MIME message from an EWS Message element: Subject,
    /// From/To/Cc/Bcc/ReplyTo, Importance, InReplyTo/References, body
    /// (HTML→html, else Text, else empty) and FileAttachments.
    /// IsReadReceiptRequested sets Disposition-Notification-To to the default
    /// sender.</summary>
    public static MimeMessage FromProperties(XElement message, MailboxAddress defaultFrom)
    {
        // Builds a fresh message each call; nothing from an existing stored message is merged in.
        var mime = new MimeMessage();
        mime.Subject = EwsXml.Val(message, "Subject");
        var fromBox = EwsXml.Child(message, "From") is { } fromContainer
            ? EwsXml.Child(fromContainer, "Mailbox") : null;
        // The client's From is accepted only if its EmailAddress contains '@'; otherwise
        // defaultFrom is used, so From is never left empty.
        mime.From.Add(fromBox is not null && EwsXml.Val(fromBox, "EmailAddress").Contains('@')
            ? new MailboxAddress(EwsXml.Val(fromBox, "Name"), EwsXml.Val(fromBox, "EmailAddress"))
            : defaultFrom);
        AddAddresses(mime.To, EwsXml.Child(message, "ToRecipients"));
        AddAddresses(mime.Cc, EwsXml.Child(message, "CcRecipients"));
        AddAddresses(mime.Bcc, EwsXml.Child(message, "BccRecipients"));
        AddAddresses(mime.ReplyTo, EwsXml.Child(message, "ReplyTo"));
        // Only the exact values "High" and "Low" change importance; anything else leaves the
        // MimeKit default.
        if (EwsXml.Val(message, "Importance") == "High") mime.Importance = MessageImportance.High;
        else if (EwsXml.Val(message, "Importance") == "Low") mime.Importance = MessageImportance.Low;
        var inReplyTo = EwsXml.Val(message, "InReplyTo");
        // Brackets are stripped because MimeKit stores message ids bare, matching the
        // re-bracketing done in ToEws.
        if (inReplyTo.Length > 0) mime.InReplyTo = inReplyTo.Trim('<', '>');
        var references = EwsXml.Val(message, "References");
        // References are split on spaces with empty entries dropped, and each id has its brackets
        // trimmed.
        if (references.Length > 0)
            foreach (var r in references.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                mime.References.Add(r.Trim('<', '>'));
        // The receipt always goes to defaultFrom, even if the client supplied a different From.
        if (EwsXml.Bool(message, "IsReadReceiptRequested") == true)
            mime.Headers["Disposition-Notification-To"] = defaultFrom.ToString();

        var builder = new BodyBuilder();
        var body = EwsXml.Child(message, "Body");
        // The HTML check ignores case. Any other or missing BodyType is treated as text, and a
        // missing Body element yields an empty text body.
        if (body is not null)
        {
            if (EwsXml.Attr(body, "BodyType").Equals("HTML", StringComparison.OrdinalIgnoreCase))
                builder.HtmlBody = body.Value;
            else builder.TextBody = body.Value;
        }
        else builder.TextBody = string.Empty;
        // Attachments are added before ToMessageBody so that the builder places them in the final
        // structure.
        foreach (var att in EwsXml.Children(EwsXml.Child(message, "Attachments"), "FileAttachment"))
            AddFileAttachment(builder, att);
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    /// <summary>Adds an EWS FileAttachment (Name/ContentType/IsInline/Content,
    /// base64) as a builder attachment or linked resource (ContentId). Returns
    /// false on malformed base64 (the caller answers InvalidParameterValue).</summary>
    public static bool AddFileAttachment(BodyBuilder builder, XElement att)
    {
        byte[] bytes;
        // Malformed base64 aborts before anything is added to the builder, leaving it unchanged.
        try { bytes = Convert.FromBase64String(EwsXml.Val(att, "Content")); }
        catch (FormatException) { return false; }
        // Defaults: the name "attachment", and application/octet-stream when the ContentType does
        // not parse.
        var name = EwsXml.Val(att, "Name") is { Length: > 0 } n ? n : "attachment";
        var ct = ContentType.TryParse(EwsXml.Val(att, "ContentType"), out var parsed)
            ? parsed : new ContentType("application", "octet-stream");
        // Inline attachments become linked resources, which the builder places alongside the HTML
        // body; other attachments become regular ones.
        var part = EwsXml.Bool(att, "IsInline") == true
            ? builder.LinkedResources.Add(name, bytes, ct)
            : builder.Attachments.Add(name, bytes, ct);
        // A supplied ContentId is stored without angle brackets.
        if (EwsXml.Val(att, "ContentId") is { Length: > 0 } cid)
            part.ContentId = cid.Trim('<', '>');
        return true;
    }

    /// <summary>EWS mailbox list → InternetAddressList (strips an "smtp:" prefix and
    /// skips addresses without '@' — EWS clients also send X500/LEGACY entries).</summary>
    static void AddAddresses(InternetAddressList target, XElement? container)
    {
        // A null container yields no children here, as FromProperties relies on when recipient
        // lists are missing.
        foreach (var mb in EwsXml.Children(container, "Mailbox"))
        {
            var addr = EwsXml.Val(mb, "EmailAddress");
            if (addr.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
                addr = addr[5..]; // LEGACY-style entries
            // Entries without '@' after prefix stripping are skipped. A name equal to the address
            // is dropped, so only a real display name is kept.
            if (addr.Contains('@'))
                target.Add(new MailboxAddress(
                    EwsXml.Val(mb, "Name") is { Length: > 0 } n && n != addr ? n : null, addr));
        }
    }

    /// <summary>
    /// Writes the message with CRLF line endings regardless of platform.
    /// </summary>
    public static byte[] Serialize(MimeMessage mime)
    {
        using var ms = new MemoryStream();
        mime.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes bytes as UTF-8.
    /// </summary>
    public static string Utf8(byte[] b) => Encoding.UTF8.GetString(b);
}
