/*
 * Turns a PstMessage read from a PST file into a MimeKit message and a CRLF-serialized copy, plus
 * catalog flags derived from its MAPI properties. Build runs BuildCore through PstGuard. BuildCore
 * calls BuildMessage, which writes headers either from the stored transport headers or from
 * properties and then calls BuildBody for the part tree. BuildBody recurses into BuildMessage for
 * each embedded message and passes along the same warning list and ContentBudget. One size limit
 * therefore covers the whole tree, and exceeding it aborts the build instead of adding a warning.
 * Identity hashes header fields into a hex seed used for fallback message IDs and multipart
 * boundaries.
 */
using System.Security.Cryptography;
using System.Text;
using MimeKit;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Ergebnis der Rekonstruktion: die MIME-Nachricht kommt als
/// <see cref="MimeKit.MimeMessage"/> (der Aufrufer muss sie disposen) und
/// zusätzlich als Rohdatei. Metadaten sind für den Katalog schon aufgelöst.</summary>
public sealed class PstMimeResult
{
    /// <summary>
    /// Raw is a separate byte array, so disposing this message leaves Raw intact.
    /// </summary>
    public required MimeKit.MimeMessage Message { get; init; }
    /// <summary>Serialisierte Nachricht.</summary>
    public required byte[] Raw { get; init; }
    /// <summary>Message-ID ohne <c>&lt;</c>/<c>&gt;</c>.</summary>
    public required string MessageId { get; init; }
    /// <summary>Versanddatum der Nachricht.</summary>
    public DateTimeOffset Date { get; init; }
    /// <summary>
    /// Delivery time if set; otherwise the Date header when it is not default; otherwise the time
    /// of the build.
    /// </summary>
    public DateTimeOffset InternalDate { get; init; }
    public bool IsRead { get; init; }
    public bool IsFlagged { get; init; }
    public bool IsDraft { get; init; }
    public bool IsAnswered { get; init; }
    public bool IsForwarded { get; init; }
    /// <summary>
    /// Counts every attachment entry of the top-level message, including embedded messages and
    /// entries skipped with a warning.
    /// </summary>
    public int AttachmentCount { get; init; }
    /// <summary>
    /// Shared by the top-level message and all embedded messages, so warnings from nested messages
    /// appear here too.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
}

/// <summary>
/// Rekonstruiert RFC-5322-Nachrichten aus einer <see cref="PstMessage"/>.
/// Enthalten die Transport-Header From oder To, werden sie übernommen;
/// sonst entstehen die Kopfzeilen aus den Eigenschaften.
///
/// Struktur: HTML mit referenzierten Inline-Anhängen wird related(html, …);
/// mit Text und HTML alternative(plain, body); mit Anhängen mixed(body, …).
/// </summary>
public static class PstMimeBuilder
{
    /// <summary>Obergrenze der zusammengesetzten Nachricht.</summary>
    public const long DefaultMaxMessageBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Uses the 256 MB limit (268,435,456 bytes) for the whole message, embedded messages included.
    /// </summary>
    public static PstMimeResult Build(PstMessage msg)
        => Build(msg, DefaultMaxMessageBytes);

    /// <summary>Variante mit eigenem Nachrichtenlimit.</summary>
    public static PstMimeResult Build(PstMessage msg, long maxContentBytes)
        => PstGuard.Run(() => BuildCore(msg, new(maxContentBytes)));

    /// <summary>
    /// The message is built and serialized before the flags are read, so a budget failure inside
    /// BuildMessage throws before any result is created.
    /// </summary>
    private static PstMimeResult BuildCore(PstMessage msg, ContentBudget budget)
    {
        List<string> warnings = [];
        var p = msg.Properties;
        var message = BuildMessage(msg, warnings, budget);
        byte[] raw;
        using (var mem = new MemoryStream())
        {
            // Serializes with CRLF line endings, so Raw uses CRLF even where the source text used
            // bare LF.
            message.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, mem);
            raw = mem.ToArray();
        }

        // Missing flags count as 0, so the message is neither read nor draft; for example, 0x09
        // sets both Read (0x01) and Unsent (0x08).
        var flags = p.GetInt32(PstPropertyTag.MessageFlags) ?? 0;
        // The last verb maps 102 and 103 to answered and 104 to forwarded; 0 or any other value
        // sets neither.
        int lastVerb = p.GetInt32(PstPropertyTag.LastVerbExecuted) ?? 0;
        var date = message.Date;
        // IsFlagged holds only for a FlagStatus of exactly 2; a missing value is not equal to 2
        // and gives false.
        return new PstMimeResult
        {
            Message = message,
            Raw = raw,
            MessageId = message.MessageId ?? string.Empty,
            Date = date,
            InternalDate = p.GetTime(PstPropertyTag.MessageDeliveryTime)
                           ?? (date != default ? date : DateTimeOffset.UtcNow),
            IsRead = (flags & PstMessageFlags.Read) != 0,
            IsDraft = (flags & PstMessageFlags.Unsent) != 0,
            IsFlagged = p.GetInt32(PstPropertyTag.FlagStatus) == 2,
            IsAnswered = lastVerb is 102 or 103,
            IsForwarded = lastVerb == 104,
            AttachmentCount = msg.Attachments.Count,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Also called from BuildBody for each embedded message; each call gets its own seed and
    /// boundary counter but uses the caller's warnings and budget.
    /// </summary>
    private static MimeMessage BuildMessage(
        PstMessage msg, List<string> warnings, ContentBudget budget)
    {
        var p = msg.Properties;
        var seed = Identity(msg);
        // Captured by the boundary lambda; each multipart created for this message takes the next
        // two-digit suffix.
        var boundaryCounter = 0;
        // Standardkopfzeilen einer neuen MimeMessage verwerfen.
        var message = new MimeMessage();
        message.Headers.Clear();

        // ── 1. Transport-Header übernehmen
        var transportChecked = false;
        // When the stored headers yield From or To, steps 2 to 4 are skipped entirely, so subject,
        // recipients and references then come only from the transport headers.
        if (!string.IsNullOrWhiteSpace(p.GetString(PstPropertyTag.TransportMessageHeaders)))
        {
            try
            {
                // Normalizes every line ending to CRLF, trims trailing blank lines and appends
                // exactly one empty line, so HeaderList.Load finds the end of the header block.
                var raw = p.GetString(PstPropertyTag.TransportMessageHeaders)!
                    .Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd() + "\r\n\r\n";
                using var mem = new MemoryStream(Encoding.UTF8.GetBytes(raw));
                foreach (var h in HeaderList.Load(mem))
                {
                    // MIME-Kopfzeilen gehören zum neu gebauten Body.
                    if (DroppedTransportHeaders.Contains(h.Field))
                        continue;
                    message.Headers.Add(h);
                }
                // Ohne From oder To gelten die Transport-Header als unbrauchbar.
                transportChecked = message.Headers.Contains(HeaderId.From) ||
                                   message.Headers.Contains(HeaderId.To);
                if (!transportChecked)
                    message.Headers.Clear();
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                // A parse error discards any headers already copied, and the message falls back to
                // headers built from properties.
                warnings.Add("Transport-Header nicht lesbar, " +
                             "Kopfzeilen aus Eigenschaften erzeugt.");
                message.Headers.Clear();
            }
        }

        // ── 2. From/Sender
        if (!transportChecked)
        {
            // The sent-representing address wins as From; the actual sender is the fallback.
            var from = SenderAddress(p, sentRepresenting: true) ??
                       SenderAddress(p, sentRepresenting: false);
            var sender = SenderAddress(p, sentRepresenting: false);
            if (from is not null)
                message.From.Add(from);
            // Sender is set only when both addresses exist and differ, ignoring case.
            if (sender is not null && from is not null &&
                !string.Equals(sender.Address, from.Address, StringComparison.OrdinalIgnoreCase))
                message.Sender = sender;

            // ── 3. Empfänger
            foreach (var r in msg.Recipients)
            {
                // A recipient whose address cannot be parsed comes back null and is left out
                // without a warning.
                var addr = Address(r.DisplayName, r.SmtpAddress,
                    r.EmailAddress, r.AddressType);
                if (addr is null)
                    continue;
                // Only the low four bits select the field: 2 goes to Cc, 3 to Bcc, and every other
                // value, unknown ones included, to To.
                switch (r.Type & 0x0F)
                {
                    case PstRecipientType.Cc: message.Cc.Add(addr); break;
                    case PstRecipientType.Bcc: message.Bcc.Add(addr); break;
                    default: message.To.Add(addr); break;
                }
            }

            // ── 4. Kopf
            message.Subject = msg.Subject;
            // Property values are trimmed before use; an empty value adds no header.
            var inReplyTo = p.GetString(PstPropertyTag.InReplyToId);
            if (!string.IsNullOrEmpty(inReplyTo))
                message.Headers.Add(HeaderId.InReplyTo, inReplyTo.Trim());
            var references = p.GetString(PstPropertyTag.InternetReferences);
            if (!string.IsNullOrEmpty(references))
                message.Headers.Add(HeaderId.References, references.Trim());
            // A missing importance counts as normal (1) and adds nothing; 2 sets high with
            // X-Priority 1, 0 sets low with X-Priority 5, and any other value is ignored.
            var importance = p.GetInt32(PstPropertyTag.Importance) ?? 1; // Normal
            if (importance == 2)
            {
                message.Importance = MessageImportance.High;
                message.Headers.Add("X-Priority", "1");
            }
            else if (importance == 0)
            {
                message.Importance = MessageImportance.Low;
                message.Headers.Add("X-Priority", "5");
            }
            // Needs a resolved From, because the notification header repeats that address.
            if (p.GetBool(PstPropertyTag.ReadReceiptRequested) == true && from is not null)
                message.Headers.Add("Disposition-Notification-To", from.ToString());
        }
        // Runs in both branches; the date falls back through client submit, delivery, creation and
        // modification time, then to a fixed date when none is set.
        if (!message.Headers.Contains(HeaderId.Date))
        {
            var sent = p.GetTime(PstPropertyTag.ClientSubmitTime) ??
                       p.GetTime(PstPropertyTag.MessageDeliveryTime) ??
                       p.GetTime(PstPropertyTag.CreationTime) ??
                       p.GetTime(PstPropertyTag.LastModificationTime) ??
                       new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
            message.Date = sent;
        }

        if (!message.Headers.Contains(HeaderId.MessageId))
        {
            // Angle brackets are removed; a value that is blank, contains a space or lacks '@' is
            // replaced by a synthetic ID built from the first 32 hex characters of the identity
            // hash.
            var msgId = p.GetString(PstPropertyTag.InternetMessageId)?.Trim().Trim('<', '>');
            message.MessageId = string.IsNullOrWhiteSpace(msgId) || msgId.Contains(' ') || !msgId.Contains('@')
                ? "pst." + seed[..32] + "@import.evribex.invalid"
                : msgId;
        }
        // MIME-Version is dropped when transport headers are copied, so this adds it for the
        // rebuilt body.
        if (!message.Headers.Contains(HeaderId.MimeVersion))
            message.Headers.Add(HeaderId.MimeVersion, "1.0");
        message.Headers.Add("X-Evribex-Import", "PST");

        // ── 5. Body inkl. Anhänge, Inline-Bilder und eingebetteter Nachrichten
        message.Body = BuildBody(msg, warnings, () =>
        {
            // Each boundary combines the first 16 hex characters of the seed with the counter; the
            // first multipart gets suffix _00, the second _01.
            var b = $"----=_PST_{seed[..16]}_{boundaryCounter++:D2}";
            return b;
        }, budget);
        return message;
    }

    private static MimeEntity BuildBody(
        PstMessage msg, List<string> warnings, Func<string> boundary, ContentBudget budget)
    {
        var p = msg.Properties;
        var text = p.GetString(PstPropertyTag.Body);
        // Text is charged at two bytes per character; for example, a 1,000,000-character body
        // takes 2,000,000 bytes of the budget.
        budget.Take((text?.Length ?? 0) * 2L);
        string? html = null;
        // A PT_UNICODE HTML property is read as a string; any other type is treated as bytes and
        // decoded by DecodeHtml.
        if (p.TryGetValue(PstPropertyTag.HtmlBody, out var htmlProp))
            html = htmlProp.Type == 0x001F // PT_UNICODE
                ? p.GetString(PstPropertyTag.HtmlBody)
                : DecodeHtml(htmlProp.Data, p);
        budget.Take((html?.Length ?? 0) * 2L);
        if (string.IsNullOrEmpty(html))
        {
            // Compressed RTF is used only when there is no HTML body; its compressed size is
            // charged to the budget before decompression.
            if (p.GetBinary(PstPropertyTag.RtfCompressed) is { Length: > 0 } rtf)
            {
                budget.Take(rtf.Length);
                try
                {
                    // Entpackt höchstens 64 MB, Textauszug höchstens 32 MB.
                    var content = PstRtf.Extract(
                        PstRtf.Decompress(rtf, 64 * 1024 * 1024),
                        32 * 1024 * 1024);
                    // RTF that wraps HTML becomes the HTML body, while plain RTF text only
                    // replaces a blank text body. A decompression error becomes a warning instead
                    // of failing the message.
                    if (content.Kind == PstRtf.RtfKind.Html)
                        html = content.Content;
                    else if (string.IsNullOrWhiteSpace(text))
                        text = content.Content;
                }
                catch (PstFormatException ex)
                {
                    warnings.Add($"RTF-Text nicht lesbar: {ex.Message}");
                }
            }
        }
        // Guarantees at least an empty text body when neither form exists.
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(html))
            text = string.Empty;

        // A text part exists whenever text is non-null, even if empty, so an empty Body property
        // next to HTML still produces a multipart/alternative.
        MimeEntity? textPart = text is null ? null : TextPartOf("plain", text);
        MimeEntity? htmlPart = string.IsNullOrEmpty(html) ? null : TextPartOf("html", html);

        // Anhänge, deren Content-ID im HTML referenziert wird, gehören in
        // ein multipart/related neben den HTML-Part.
        List<MimeEntity> related = [];
        List<MimeEntity> attachments = [];
        foreach (var a in msg.Attachments)
        {
            try
            {
                if (a.IsEmbeddedMessage)
                {
                    // A missing embedded message yields a warning, and the attachment is skipped.
                    var embedded = a.GetEmbeddedMessage();
                    if (embedded is null)
                    {
                        warnings.Add($"Eingebettete Nachricht \"{a.FileName}\" fehlt.");
                        continue;
                    }
                    // Nested messages draw on the same budget, so their content counts against the
                    // outer limit.
                    var sub = BuildMessage(embedded, warnings, budget);
                    var fileName = SafeFileName(string.IsNullOrWhiteSpace(embedded.Subject)
                        ? a.FileName : embedded.Subject);
                    // The subject is preferred over the attachment name as file name, and .eml is
                    // appended unless already present.
                    if (!fileName.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                        fileName += ".eml";
                    attachments.Add(new MessagePart
                    {
                        Message = sub,
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment)
                        {
                            FileName = fileName
                        }
                    });
                    continue;
                }

                // Deklarierte Größe vor dem Laden der Daten prüfen.
                if (a.Properties.GetInt32(PstAttachProps.AttachSize) is { } declaredSize &&
                    declaredSize > budget.Remaining)
                    budget.Fail($"Anhang \"{a.FileName}\" passt nicht mehr in das Größenlimit der Nachricht.");

                // The declared-size check above throws before the data is loaded; the actual
                // length is charged here because the declared size may be absent.
                var data = a.Data;
                budget.Take(data?.Length ?? 0);
                if (data is null)
                {
                    // With no data, the reference, reference-only and web-file methods get a
                    // message about an external file; any other method gets a generic message.
                    warnings.Add(a.Method is PstAttachMethod.ByReference
                        or PstAttachMethod.ByReferenceOnly
                        or PstAttachMethod.WebFile
                        ? $"Anhang \"{a.FileName}\" ist nur ein Verweis auf eine externe Datei und wurde nicht übernommen."
                        : $"Anhang \"{a.FileName}\" (Methode {a.Method}) wurde nicht übernommen.");
                    continue;
                }
                var safeName = SafeFileName(a.FileName);
                // A declared MIME type is used only if it contains '/'; otherwise the type is
                // guessed from the sanitized file name, and an unparsable type becomes
                // application/octet-stream.
                var mediaType = !string.IsNullOrWhiteSpace(a.MimeType) &&
                                a.MimeType!.Contains('/')
                    ? a.MimeType!.Trim()
                    : MimeTypes.GetMimeType(safeName);
                ContentType ct;
                try { ct = ContentType.Parse(mediaType); }
                catch (ParseException) { ct = new ContentType("application", "octet-stream"); }

                // An attachment counts as inline only when the HTML contains "cid:" plus its
                // content ID, compared ignoring case; for example, <img1> is trimmed to img1 and
                // matches cid:IMG1.
                var cid = a.ContentId?.Trim().Trim('<', '>');
                var isInline = !string.IsNullOrEmpty(cid) && html?.Contains("cid:" + cid,
                    StringComparison.OrdinalIgnoreCase) == true;

                var part = new MimePart(ct)
                {
                    Content = new MimeContent(new MemoryStream(data, writable: false)),
                    ContentDisposition = new ContentDisposition(
                        isInline ? ContentDisposition.Inline : ContentDisposition.Attachment)
                    {
                        FileName = safeName
                    },
                    ContentTransferEncoding = ContentEncoding.Base64
                };
                // The Content-ID is kept on regular attachments too.
                if (!string.IsNullOrEmpty(cid))
                    part.ContentId = cid;
                (isInline ? related : attachments).Add(part);
            }
            catch (PstFormatException ex) when (!budget.Exceeded)
            {
                // The catch filter lets a budget failure propagate, so only other format errors in
                // a single attachment become warnings.
                warnings.Add($"Anhang \"{a.FileName}\" nicht lesbar: {ex.Message}");
            }
        }

        MimeEntity? body = htmlPart;
        // Inline parts are grouped with the HTML part in multipart/related, which requests its
        // boundary first.
        if (htmlPart is not null && related.Count > 0)
        {
            var multipart = new MultipartRelated { Boundary = boundary() };
            multipart.Add(htmlPart);
            foreach (var r in related)
                multipart.Add(r);
            body = multipart;
        }
        else if (related.Count > 0)
        {
            // Ohne HTML-Fassung werden Inline-Anhänge gewöhnliche Anhänge.
            attachments.InsertRange(0, related);
        }

        MimeEntity main;
        // When both text and HTML (or its related group) exist, they become multipart/alternative
        // with plain text first; otherwise the single available part is used.
        if (textPart is not null && body is not null)
        {
            var alternative = new MultipartAlternative { Boundary = boundary() };
            alternative.Add(textPart);
            alternative.Add(body);
            main = alternative;
        }
        else
        {
            main = body ?? textPart ?? TextPartOf("plain", string.Empty);
        }

        // Everything is wrapped in multipart/mixed only when attachments remain, with the main
        // body as the first part.
        if (attachments.Count == 0)
            return main;
        var mixed = new Multipart("mixed") { Boundary = boundary() };
        mixed.Add(main);
        foreach (var at in attachments)
            mixed.Add(at);
        return mixed;
    }

    /// <summary>
    /// Chooses 7bit only when every character is ASCII and every line split on LF is shorter than
    /// 900 characters; a single non-ASCII character or a 900-character line switches to
    /// quoted-printable.
    /// </summary>
    private static TextPart TextPartOf(string subtype, string content)
    {
        var part = new TextPart(subtype);
        part.SetText(Encoding.UTF8, content);
        part.ContentTransferEncoding = content.All(static c => c < 128) &&
                                       content.Split('\n').All(static l => l.Length < 900)
            ? ContentEncoding.SevenBit
            : ContentEncoding.QuotedPrintable;
        return part;
    }

    /// <summary>HTML-Body: BOM, sonst PidTagInternetCodepage; fehlt diese,
    /// eine `charset=`-Angabe im HTML, dann strenges UTF-8, zuletzt
    /// Windows-1252.</summary>
    private static string DecodeHtml(byte[] data, PstPropertyBag p)
    {
        // Order matters: a UTF-8 BOM wins even over a stored codepage, and the sniffing below runs
        // only when no positive codepage is stored.
        var codepage = p.GetInt32(PstPropertyTag.InternetCodepage) ?? 0;
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        if (codepage <= 0)
        {
            // `charset`-Angabe der Datei selbst.
            var head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 2048));
            // Only the first 2048 bytes are searched, read as ASCII.
            var pos = head.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (pos >= 0)
            {
                // Takes the characters after charset= up to the first one that is not a letter,
                // digit, '-' or '_'; for example, charset="utf-8"> gives utf-8. An unknown or
                // empty name falls through to the UTF-8 test.
                var name = new string(head[(pos + 8)..].TrimStart('"', '\'')
                    .TakeWhile(static ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
                try
                {
                    return Encoding.GetEncoding(name).GetString(data);
                }
                catch (ArgumentException) { }
            }
            // UTF-8 ohne BOM, sonst Windows-1252.
            try
            {
                // Strict decoding throws on invalid UTF-8, which selects Windows-1252 instead of
                // producing replacement characters.
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                codepage = 1252;
            }
        }
        // Stored codepages go through PstEncodings.Get, which maps 1200 and 1201 to Windows-1252,
        // 65001 to UTF-8 without BOM, and unknown codepages to Latin-1.
        return PstEncodings.Get(codepage).GetString(data);
    }

    /// <summary>
    /// Returns null only when name, SMTP and email address are all blank; a name alone still yields
    /// a placeholder address through Address.
    /// </summary>
    private static MailboxAddress? SenderAddress(PstPropertyBag p, bool sentRepresenting)
    {
        var name = p.GetString(sentRepresenting
            ? PstPropertyTag.SentRepresentingName : PstPropertyTag.SenderName);
        var smtp = p.GetString(sentRepresenting
            ? PstPropertyTag.SentRepresentingSmtpAddress : PstPropertyTag.SenderSmtpAddress);
        var email = p.GetString(sentRepresenting
            ? PstPropertyTag.SentRepresentingEmailAddress : PstPropertyTag.SenderEmailAddress);
        var type = p.GetString(sentRepresenting
            ? PstPropertyTag.SentRepresentingAddressType : PstPropertyTag.SenderAddressType);
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(smtp) &&
            string.IsNullOrWhiteSpace(email))
            return null;
        return Address(name, smtp, email, type);
    }

    /// <summary>Wählt die SMTP- vor der E-Mail-Adresse; Exchange-Adressen ohne
    /// SMTP-Form werden zu einer Platzhalteradresse unter .invalid.</summary>
    public static MailboxAddress? Address(string? name, string? smtp, string? email, string? type)
    {
        name = name?.Trim();
        string? address = null;
        // An SMTP value is taken only if it contains '@'; an email address only if it contains '@'
        // and its type is not EX.
        if (!string.IsNullOrWhiteSpace(smtp) && smtp.Contains('@'))
            address = smtp.Trim();
        else if (!string.IsNullOrWhiteSpace(email) && email.Contains('@') &&
                 !string.Equals(type, "EX", StringComparison.OrdinalIgnoreCase))
            address = email.Trim();
        if (address is not null && address.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase))
            address = address[5..];
        if (address is null)
        {
            // Kein SMTP: letzter Bestandteil des DN bzw. der Name als lokaler Teil.
            var raw = string.IsNullOrWhiteSpace(email) ? name ?? string.Empty : email.Split('/', '=').Last();
            // Keeps ASCII letters, digits, '-', '.' and '_' and trims dots; for example, a DN
            // ending in cn=user1 gives user1, and the name Sales Team gives SalesTeam.
            var local = new string(raw.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray())
                .Trim('.');
            if (local.Length == 0)
                local = "unknown";
            // The local part is cut to 64 characters and placed under unresolved.invalid.
            address = local[..Math.Min(local.Length, 64)] + "@unresolved.invalid";
        }
        // The display name is dropped when blank or equal to the address; an address MimeKit
        // cannot parse makes the whole result null.
        return MailboxAddress.TryParse(address, out var parsed)
            ? new MailboxAddress(
                string.IsNullOrWhiteSpace(name) || name == address ? null : name, parsed.Address)
            : null;
    }

    /// <summary>
    /// Replaces control characters and the characters " * / : &lt; &gt; ? \ | with '_', trims
    /// spaces and dots, and caps the length at 180; for example, report:v1?.pdf becomes
    /// report_v1_.pdf, and an empty result becomes attachment.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name)
            sb.Append(char.IsControl(ch) || "\"*/:<>?\\|".Contains(ch) ? '_' : ch);
        var result = sb.ToString().Trim().Trim('.');
        if (result.Length > 180)
            result = result[..180];
        return result.Length == 0 ? "attachment" : result;
    }

    /// <summary>
    /// These headers describe the original MIME structure, so they are skipped when transport
    /// headers are copied; BuildBody creates a new body with its own.
    /// </summary>
    private static readonly HashSet<string> DroppedTransportHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type", "Content-Transfer-Encoding", "Content-Disposition", "Content-ID",
        "Content-Description", "MIME-Version", "Content-Language", "Content-Class", "Content-Base",
        "Content-Location"
    };

    /// <summary>Stabile Kennung aus Kopf-, Zeit- und Größenfeldern; ohne
    /// Zeitangaben kommt die Nid der Nachricht hinzu.</summary>
    public static string Identity(PstMessage msg)
    {
        // Fields are joined with '|' and a missing value adds nothing, so two messages with equal
        // fields and no times are told apart only by their Nid; the SHA-256 result is 64 lowercase
        // hex characters.
        var p = msg.Properties;
        var sb = new StringBuilder()
            .Append(p.GetString(PstPropertyTag.InternetMessageId)).Append('|')
            .Append(msg.Subject).Append('|')
            .Append(p.GetTime(PstPropertyTag.ClientSubmitTime)?.ToUnixTimeSeconds()).Append('|')
            .Append(p.GetTime(PstPropertyTag.MessageDeliveryTime)?.ToUnixTimeSeconds()).Append('|')
            .Append(p.GetString(PstPropertyTag.SenderEmailAddress)).Append('|')
            .Append(p.GetString(PstPropertyTag.DisplayTo)).Append('|')
            .Append(p.GetInt32(PstPropertyTag.MessageSize));
        if (p.GetTime(PstPropertyTag.ClientSubmitTime) is null &&
            p.GetTime(PstPropertyTag.MessageDeliveryTime) is null)
            sb.Append('|').Append(msg.Nid);
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>Größenkontingent der Nachricht samt eingebetteter Nachrichten.</summary>
    private sealed class ContentBudget(long max)
    {
        /// <summary>Aktueller Rest im Kontingent.</summary>
        public long Remaining => max - _used;

        /// <summary>
        /// Counts across the top-level message and every embedded message, because a single
        /// instance is passed down.
        /// </summary>
        private long _used;

        /// <summary>Das Limit wurde überschritten; Anhangsfehler werden dann
        /// nicht mehr als Warnung abgefangen.</summary>
        public bool Exceeded { get; private set; }

        /// <summary>
        /// Negative sizes count as zero; the first Take that pushes the total above the limit
        /// throws, and the message gives the limit in whole MB, such as 256 MB for the default.
        /// </summary>
        public void Take(long bytes)
        {
            _used += Math.Max(0, bytes);
            if (_used > max) Fail(
                $"Nachricht ist größer als das Limit von {max / 1048576} MB.");
        }

        /// <summary>
        /// Exceeded is set before throwing, so the attachment catch filter no longer swallows the
        /// error.
        /// </summary>
        public void Fail(string message) { Exceeded = true; throw new PstFormatException(message); }
    }
}
