using System.Globalization;
using System.Text;
using MimeKit;
using MimeKit.Utils;
using Evribex.Server.Localization;

namespace Evribex.Server.Services;

/// <summary>
/// Erzeugt die automatischen Zustellnachrichten eines Providers:
/// Lesebestätigung (RFC 8098) und Zustellbericht (RFC 3464).
/// Reine Funktionen ohne I/O – leicht testbar.
///
/// Jeder Bau nimmt den Sprachcode der UI (<see cref="UiLanguages"/>). Die maschinell
/// auszuwertenden Zeilen (Final-Recipient, Action, Status …) bleiben englisch nach
/// ihren Protokoll-Token, einzig Menschentext und Betreff folgen der Sprache.
/// </summary>
public static class MessageReceiptBuilder
{
    /// <summary>Selbstkennung des Berichtenden.</summary>
    public const string ReportingUa = "evribex Webmail";

    /// <summary>Auflösung der Sprache auf einen unterstützten Code (Standard Deutsch).</summary>
    private static string LangOf(string? language)
        => UiLanguages.Normalize(language) ?? "de";

    /// <summary>Zeilenenden auf CRLF bringen</summary>
    private static string Crlf(string text) => text.ReplaceLineEndings("\r\n");

    // ------------------------------------------------------------------
    // Lesebestätigung (RFC 8098): multipart/report; report-type=disposition-notification
    // ------------------------------------------------------------------

    /// <param name="reportingHost">Host für Reporting-UA (und Domäne der Message-ID, falls das Postfach keine hat)</param>
    /// <param name="finalRecipient">lokales Postfach, das die Bestätigung schickt</param>
    /// <param name="fromDisplayName">Anzeigename des lokalen Postfachs (Mantelbrief 'From')</param>
    /// <param name="receiptTo">Empfänger, an den die Bestätigung geht (Disposition-Notification-To)</param>
    /// <param name="original">die Nachricht, deren Empfang bestätigt wird</param>
    /// <param name="automatic">true = automatisch (auto-action + auto-replied)</param>
    /// <param name="language">Sprachcode der UI (Berichtsteil und Betreff)</param>
    /// <param name="displayedAtUtc">Anzeigezeitpunkt; fehlt er, jetzt (UTC)</param>
    public static MimeMessage BuildMdn(
        string reportingHost, string finalRecipient, string fromDisplayName,
        string receiptTo, MimeMessage original, bool automatic, string language,
        DateTimeOffset? displayedAtUtc = null)
    {
        // A null or unsupported language falls back to German.
        string lang = LangOf(language);
        var message = new MimeMessage();
        // An empty or blank display name is replaced by the address itself.
        message.From.Add(new MailboxAddress(
            string.IsNullOrWhiteSpace(fromDisplayName) ? finalRecipient : fromDisplayName,
            finalRecipient));
        message.To.Add(MailboxAddress.Parse(receiptTo));
        // A missing subject becomes empty. The same value feeds both the subject line and the
        // body.
        string subject = original.Subject ?? string.Empty;
        message.Subject = I18n.T(lang, "server.receipt.readSubject", subject);
        message.Date = DateTimeOffset.Now;
        // The ID domain comes from the local mailbox. reportingHost is used only when the address
        // has no domain.
        message.MessageId = MimeUtils.GenerateMessageId(DomainOf(finalRecipient) ?? reportingHost);
        if (!string.IsNullOrWhiteSpace(original.MessageId))
        {
            message.InReplyTo = original.MessageId;
            message.References.Add(original.MessageId);
        }
        // A manual confirmation is marked "no", so it is not treated as an automatic reply.
        message.Headers.Replace(HeaderId.AutoSubmitted, automatic ? "auto-replied" : "no");

        // The display time is shown with a literal "UTC" suffix. The original date instead keeps
        // its own offset.
        DateTimeOffset displayedAt = displayedAtUtc ?? DateTimeOffset.UtcNow;
        // MimeKit reports a missing Date header as MinValue. In that case the body shows "-"
        // instead of a date.
        var originalDate = original.Date == DateTimeOffset.MinValue ? "-" : FormatDate(lang, original.Date, " zzz");
        string humanText = Crlf(I18n.T(lang, "server.receipt.readBody",
            finalRecipient, subject, originalDate, FormatDate(lang, displayedAt, " 'UTC'")));

        var machinePart = new StringBuilder();
        machinePart.Append("Reporting-UA: ").Append(reportingHost).Append("; ").Append(ReportingUa).Append("\r\n");
        var origRecipient = original.Headers["Original-Recipient"];
        if (!string.IsNullOrWhiteSpace(origRecipient))
            machinePart.Append("Original-Recipient: ").Append(OneLine(origRecipient)).Append("\r\n");
        machinePart.Append("Final-Recipient: rfc822;").Append(finalRecipient).Append("\r\n");
        if (!string.IsNullOrWhiteSpace(original.MessageId))
            machinePart.Append("Original-Message-ID: <").Append(original.MessageId).Append(">\r\n");
        machinePart.Append("Disposition: ")
            .Append(automatic ? "automatic-action/MDN-sent-automatically" : "manual-action/MDN-sent-manually")
            .Append("; displayed\r\n");

        message.Body = BuildReport("disposition-notification", humanText,
            new MimePart("message", "disposition-notification")
            {
                Content = new MimeContent(
                    new MemoryStream(Encoding.ASCII.GetBytes(machinePart.ToString())), ContentEncoding.Default),
                ContentTransferEncoding = ContentEncoding.SevenBit
            },
            original);
        return message;
    }

    // ------------------------------------------------------------------
    // Zustellbericht (RFC 3464): multipart/report; report-type=delivery-status
    // ------------------------------------------------------------------

    /// <param name="sender">Absender der Ursprungsnachricht (Empfänger des Berichts)</param>
    /// <param name="deliveredTo">lokale Postfächer, an die tatsächlich zugestellt wurde – je eine Statuszeile mit Aktion 'delivered'</param>
    /// <param name="language">Sprachcode der UI (Berichtsteil und Betreff)</param>
    public static MimeMessage BuildDeliveryReport(
        string reportingMta, string sender, MimeMessage original,
        IReadOnlyList<string> deliveredTo, string language)
    {
        string lang = LangOf(language);
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(
            I18n.T(lang, "server.receipt.mailDeliverySystem"),
            "postmaster@" + reportingMta));
        message.To.Add(MailboxAddress.Parse(sender));
        string subject = original.Subject ?? string.Empty;
        message.Subject = I18n.T(lang, "server.receipt.deliveredSubject", subject);
        message.Date = DateTimeOffset.Now;
        message.MessageId = MimeUtils.GenerateMessageId(reportingMta);
        if (!string.IsNullOrWhiteSpace(original.MessageId))
        {
            message.InReplyTo = original.MessageId;
            message.References.Add(original.MessageId);
        }
        // A delivery report is always automatic.
        message.Headers.Replace(HeaderId.AutoSubmitted, "auto-replied");

        // Each recipient sits on its own line, indented by two spaces, in the human text.
        string recipientLines = string.Join("\r\n", deliveredTo.Select(r => "  " + r));
        string humanText = Crlf(I18n.T(lang, "server.receipt.deliveredBody", subject, recipientLines));

        var machinePart = new StringBuilder();
        machinePart.Append("Reporting-MTA: dns;").Append(reportingMta).Append("\r\n");
        // The arrival date is the build time, not a time taken from the original.
        machinePart.Append("Arrival-Date: ").Append(DateUtils.FormatDate(DateTimeOffset.Now)).Append("\r\n");
        foreach (var recipient in deliveredTo)
        {
            // je Empfänger eine Feldgruppe (RFC 3464 §2.3): Action und Status sind Pflicht
            machinePart.Append("\r\n");
            machinePart
                .Append("Final-Recipient: rfc822;").Append(recipient).Append("\r\n")
                .Append("Action: delivered\r\n")
                .Append("Status: 2.0.0\r\n");
        }
        message.Body = BuildReport("delivery-status", humanText,
            new MimePart("message", "delivery-status")
            {
                Content = new MimeContent(
                    new MemoryStream(Encoding.ASCII.GetBytes(machinePart.ToString())), ContentEncoding.Default),
                ContentTransferEncoding = ContentEncoding.SevenBit
            },
            original);
        return message;
    }

    // ------------------------------------------------------------------
    // gemeinsame Bausteine
    // ------------------------------------------------------------------

    /// <summary>Datum/Uhrzeit im Mantelbriefstil der Sprache: Deutsch TT.MM.JJJJ, Englisch TT MMM JJJJ, andere die Kulturform</summary>
    private static string FormatDate(string lang, DateTimeOffset value, string suffix)
        => lang switch
        {
            "en" => value.ToString("dd MMM yyyy HH:mm" + suffix, CultureInfo.InvariantCulture),
            "de" => value.ToString("dd.MM.yyyy HH:mm" + suffix, CultureInfo.InvariantCulture),
            _ => value.ToString("g", UiLanguages.Culture(lang)) + value.ToString(suffix, CultureInfo.InvariantCulture)
        };

    private static Multipart BuildReport(string reportType, string humanText,
        MimePart machinePart, MimeMessage original)
    {
        // The parts must stay in this order: human text, then machine part, then the original's
        // headers.
        var multipart = new Multipart("report");
        multipart.ContentType.Parameters["report-type"] = reportType;

        multipart.Add(new TextPart("plain") { Text = humanText });
        multipart.Add(machinePart);

        // 'text/rfc822-headers' mit den belegten Kopfzeilen der Ursprungsnachricht
        using var ms = new MemoryStream();
        // Only the header block is written, not the body. ToArray copies the bytes, so disposing
        // ms later does not affect the part.
        original.Headers.WriteTo(ms);
        multipart.Add(new MimePart("text", "rfc822-headers")
        {
            Content = new MimeContent(new MemoryStream(ms.ToArray()), ContentEncoding.Default),
            ContentTransferEncoding = ContentEncoding.SevenBit
        });
        return multipart;
    }

    /// <summary>belegte Header-Werte dürfen auch in den maschinellen Berichtsteilen keinen Zeilenumbruch tragen</summary>
    private static string OneLine(string s) => s.Replace("\r", " ").Replace("\n", " ").Trim();

    private static string? DomainOf(string address)
    {
        int at = address.LastIndexOf('@');
        // The last '@' is used. A missing local part or domain gives null, e.g. "a@b" gives "b",
        // while "@b" and "a@" give null.
        return at > 0 && at < address.Length - 1 ? address[(at + 1)..] : null;
    }
}
