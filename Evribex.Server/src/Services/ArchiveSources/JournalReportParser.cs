using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>Envelope of one parsed journal message. Sender and recipients are
/// the ENVELOPE's — lower-cased and trimmed. MessageId is the Message-ID named
/// by the report, else the carried message's, else the journal message's.</summary>
public sealed record JournalEnvelope(
    string? Sender,
    IReadOnlyList<string> Recipients,
    string MessageId,
    string Format);

/// <summary>Result of one parse. OriginalMessage is the carried original when a
/// journal report contains one (Unpacked = true), otherwise the journal
/// mailbox's own message. A report without a carried original yields
/// Unpacked = false.</summary>
public sealed record ParsedJournalMessage(
    byte[] OriginalMessage,
    JournalEnvelope Envelope,
    bool Unpacked);

/// <summary>
/// Parses journal MIME into the communication envelope. Format "auto" detects:
/// envelope when the X-MS-Journal-Report header is present, else BCC-derived.
/// </summary>
public static partial class JournalReportParser
{
    /// <summary>
    /// The format strings are compared after trimming and lower-casing, so callers may pass any
    /// case or surrounding spaces.
    /// </summary>
    public const string FormatAuto = "auto";
    public const string FormatEnvelope = "envelope";
    public const string FormatBcc = "bcc";

    [GeneratedRegex(@"[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+", RegexOptions.CultureInvariant, 500)]
    private static partial Regex AddressRegex();

    // A tag-free body version keeps address extraction unchanged for HTML-only
    // report notifications.
    [GeneratedRegex(@"<br\s*/?>|</p>|</div>|</tr>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlBreakRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlTagRegex();

    public static ParsedJournalMessage Parse(byte[] raw, string format, string journalAddress)
    {
        using var stream = new MemoryStream(raw, writable: false);
        var message = MimeMessage.Load(stream);
        // A null format behaves as "auto"; any unrecognised value also falls through to header
        // detection rather than failing.
        var resolved = (format ?? FormatAuto).Trim().ToLowerInvariant();
        // An explicit "bcc" wins even when the X-MS-Journal-Report header is present; only "auto"
        // and unknown values consult the header.
        var isEnvelope = resolved == FormatEnvelope
                         || (resolved != FormatBcc && message.Headers.Contains("X-MS-Journal-Report"));
        return isEnvelope
            ? ParseEnvelope(raw, message, journalAddress)
            : ParseBcc(raw, message, journalAddress);
    }

    /// <summary>
    /// Every address in <paramref name="text"/>, lower-cased, de-duplicated,
    /// in first-appearance order.
    /// </summary>
    public static List<string> Addresses(string? text)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(text)) return found;
        foreach (Match match in AddressRegex().Matches(text))
        {
            var address = match.Value.Trim().ToLowerInvariant();
            if (!found.Contains(address))
            {
                found.Add(address);
            }
        }
        return found;
    }

    // The report's own envelope lines that name recipients.
    private static readonly string[] EnvelopeRecipientKeys =
        { "to", "cc", "bcc", "recipient", "recipients", "envelope-to" };

    // Headers that may carry the journaled recipients of a BCC copy.
    private static readonly string[] BccRecipientHeaders =
    {
        "X-Gm-Original-To",
        "X-Original-To",
        "Delivered-To",
        "Envelope-To",
        "X-Envelope-To",
        "X-Forwarded-To",
    };

    // ---------------------------------------------------------------
    // format = "envelope": report + carried original
    // ---------------------------------------------------------------
    private static ParsedJournalMessage ParseEnvelope(byte[] raw, MimeMessage report, string journalAddress)
    {
        string? sender = null;
        string? innerId = null;
        var recipients = new List<string>();
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF text, which the Trim below
        // removes before the key is read.
        foreach (var line in EnvelopeText(report).Split('\n'))
        {
            var trimmed = line.Trim();
            var idx = trimmed.IndexOf(':');
            // Lines with no colon, or starting with one, carry no key and are skipped.
            if (idx <= 0) continue;
            var key = trimmed[..idx].Trim().ToLowerInvariant();
            var value = trimmed[(idx + 1)..].Trim();
            if (key is "sender" or "from" or "on-behalf-of")
            {
                // First only ("on-behalf-of" can carry a second address).
                sender ??= Addresses(value).FirstOrDefault();
            }
            else if (key is "message-id" or "message id")
            {
                // An empty Message-ID line leaves innerId unset so a later non-empty line, or the
                // fallbacks below, can still supply it.
                innerId ??= value.Length == 0 ? null : value;
            }
            else if (Array.Exists(EnvelopeRecipientKeys, k => k == key))
            {
                foreach (var address in Addresses(value))
                {
                    if (!recipients.Contains(address)) recipients.Add(address);
                }
            }
        }

        var carried = ExtractAttachedMessage(report);
        var self = journalAddress.Trim().ToLowerInvariant();
        // The journal mailbox is removed after collection, so it is dropped even when it appeared
        // under several recipient keys; List.Remove drops one entry, which is enough because
        // entries were de-duplicated.
        recipients.Remove(self);
        if (carried is null)
        {
            // Report without the original (some configurations carry no
            // message-rfc822 part): the whole report is the stored object.
            var reportEnvelope = new JournalEnvelope(sender, recipients, innerId ?? report.MessageId, FormatEnvelope);
            return new ParsedJournalMessage(raw, reportEnvelope, false);
        }

        // If the carried bytes fail to parse or name no Message-ID, the journal
        // message's own ID is used.
        innerId ??= TryMessageId(carried) ?? report.MessageId;
        var envelope = new JournalEnvelope(sender, recipients, innerId!, FormatEnvelope);
        return new ParsedJournalMessage(carried, envelope, true);
    }

    // ---------------------------------------------------------------
    // format = "bcc": the journal copy itself
    // ---------------------------------------------------------------
    private static ParsedJournalMessage ParseBcc(byte[] raw, MimeMessage message, string journalAddress)
    {
        // Lower-casing here matches the lower-cased addresses fed to Collect, so the
        // self-exclusion compares like with like.
        var self = journalAddress.Trim().ToLowerInvariant();
        // From wins; the Sender header is used only when From has no mailbox.
        var from = message.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant()
                   ?? message.Sender?.Address?.ToLowerInvariant();
        var recipients = new List<string>();
        void Collect(IEnumerable<string> addrs)
        {
            foreach (var address in addrs)
            {
                if (address != self && !recipients.Contains(address)) recipients.Add(address);
            }
        }
        Collect(message.To.Mailboxes.Select(m => m.Address.ToLowerInvariant()));
        Collect(message.Cc.Mailboxes.Select(m => m.Address.ToLowerInvariant()));
        Collect(message.Bcc.Mailboxes.Select(m => m.Address.ToLowerInvariant()));
        foreach (var field in BccRecipientHeaders)
        {
            foreach (var header in message.Headers.Where(x => x.Field.Equals(field, StringComparison.OrdinalIgnoreCase)))
            {
                Collect(Addresses(header.Value));
            }
        }

        var envelope = new JournalEnvelope(from, recipients, message.MessageId, FormatBcc);
        // A BCC copy is already the original message, so it is stored as-is but still reported as
        // Unpacked.
        return new ParsedJournalMessage(raw, envelope, Unpacked: true);
    }

    // ---------------------------------------------------------------
    // MIME plumbing
    // ---------------------------------------------------------------
    private static string EnvelopeText(MimeMessage report)
    {
        TextPart? html = null;
        foreach (var part in TopLevelParts(report.Body))
        {
            if (part is not TextPart text || text.IsAttachment) continue;
            // The first non-attachment plain-text part wins outright; HTML is used only when no
            // plain part exists.
            if (text.IsPlain) return text.Text ?? string.Empty;
            if (text.IsHtml && html is null) html = text;
        }
        if (html is null) return string.Empty;
        try
        {
            // Block-closing tags become newlines before tags are stripped, so each envelope field
            // stays on its own line for the key parser.
            var withBreaks = HtmlBreakRegex().Replace(html.Text ?? string.Empty, "\n");
            return WebUtility.HtmlDecode(HtmlTagRegex().Replace(withBreaks, string.Empty));
        }
        catch (RegexMatchTimeoutException)
        {
            // Hostile/huge body: addresses can be missing from this probe, but
            // the caller finds nothing rather than throwing mid-sync.
            return string.Empty;
        }
    }

    /// <summary>
    /// Flattens nested multiparts depth-first into leaf parts in document order; a MessagePart is a
    /// leaf, so its inner body is not entered.
    /// </summary>
    private static IEnumerable<MimeEntity> TopLevelParts(MimeEntity? entity)
    {
        if (entity is null) yield break;
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
            {
                foreach (var part in TopLevelParts(child)) yield return part;
            }
            yield break;
        }
        yield return entity;
    }

    private static byte[]? ExtractAttachedMessage(MimeMessage report)
    {
        foreach (var part in TopLevelParts(report.Body))
        {
            // The first carried message found wins; later attachments are ignored.
            if (part is MessagePart attached && attached.Message is { } attachedMessage)
            {
                return Serialize(attachedMessage);
            }

            // A part typed message/rfc822 or named *.eml but not parsed as a MessagePart is taken
            // as raw decoded bytes without re-serialisation.
            if (part is MimePart mime
                && mime.Content is not null
                && (mime.ContentType.IsMimeType("message", "rfc822")
                    || (mime.FileName ?? string.Empty).EndsWith(".eml", StringComparison.OrdinalIgnoreCase)))
            {
                using var decoded = new MemoryStream();
                mime.Content.DecodeTo(decoded);
                return decoded.ToArray();
            }
        }
        return null;
    }

    private static byte[] Serialize(MimeMessage message)
    {
        using var stream = new MemoryStream();
        var options = FormatOptions.Default.Clone();
        // CRLF line endings give the stored original the standard wire form of a mail message.
        options.NewLineFormat = NewLineFormat.Dos;
        message.WriteTo(options, stream);
        return stream.ToArray();
    }

    private static string? TryMessageId(byte[] raw)
    {
        try
        {
            using var stream = new MemoryStream(raw, writable: false);
            return MimeMessage.Load(stream).MessageId;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
