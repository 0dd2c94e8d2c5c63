using System.Linq;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Security.MailCrypto;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// Reply and forward composition for "smart" commands: the server fills
/// quote and threading headers, so the client never has to build them.
/// </summary>
public static partial class EasSmartMail
{
    /// <summary>
    /// The reply side: if the message has no In-Reply-To yet, the original's
    /// Message-ID goes there, and one References chain (the original's own
    /// chain, then the original's identifier) is built when none is present.
    /// Existing values are never overwritten: a client that asked for a
    /// particular header keeps it, so the backend only fills the gaps.
    /// </summary>
    public static void ApplyThreading(MimeMessage outgoing, MimeMessage original)
    {
        string originalId = original.MessageId;
        // Without an identifier on the original there is nothing to thread to, so neither header
        // is touched.
        if (string.IsNullOrWhiteSpace(originalId))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(outgoing.InReplyTo))
        {
            outgoing.InReplyTo = originalId;
        }

        if (outgoing.References.Count == 0)
        {
            foreach (string reference in original.References)
            {
                outgoing.References.Add(reference);
            }

            // Guards against the original's identifier already being the last entry of its own
            // chain.
            if (!outgoing.References.Contains(originalId))
            {
                outgoing.References.Add(originalId);
            }
        }
    }

    /// <summary>
    /// The forward side: appends the original as a quoted block in the
    /// outgoing message's own bodies and hands up the original's attachments
    /// and inline resources. Returns false for a message that is protected by
    /// a signature: its body is covered, appending would break it, so it
    /// stays untouched.
    /// </summary>
    /// <param name="labels">
    /// The quote header lines; null uses the German defaults.
    /// </param>
    public static bool AppendOriginal(
        MimeMessage outgoing,
        MimeMessage original,
        ForwardLabels? labels = null)
    {
        if (SignedMimeProtection.IsProtectedMessage(outgoing))
        {
            return false;
        }

        ForwardLabels l = labels ?? ForwardLabels.German;
        string header = l.Header;
        string from = original.From.ToString();
        string to = original.To.ToString();
        // An unset date gives an empty Date line; otherwise it is written in RFC 1123 form, e.g.
        // "Mon, 03 Mar 2025 10:00:00 GMT".
        string date = original.Date == default ? string.Empty : original.Date.ToString("R");
        string subject = original.Subject ?? string.Empty;

        string prefix =
            $"{header}\r\n{l.From}: {from}\r\n{l.Date}: {date}\r\n{l.Subject}: {subject}\r\n{l.To}: {to}\r\n\r\n";

        string originalText = original.TextBody ?? (original.HtmlBody == null ? string.Empty
            : StripHtml(original.HtmlBody));
        string? originalHtml = original.HtmlBody;
        static string E(string u) => System.Net.WebUtility.HtmlEncode(u);
        var rebuilt = new BodyBuilder();
        string? outText = outgoing.TextBody;
        string? outHtml = outgoing.HtmlBody;
        // Trailing whitespace is trimmed, so exactly one blank line separates the new text from
        // the quote header.
        rebuilt.TextBody = (outText ?? (outHtml == null ? string.Empty : StripHtml(outHtml))).TrimEnd()
                           + "\r\n\r\n" + prefix + originalText;
        if (outHtml != null || originalHtml != null)
        {
            string quoteOpen = "<hr><div>" + E(header) + "<br>"
                + $"<b>{E(l.From)}:</b> {E(from)}<br><b>{E(l.Date)}:</b> {E(date)}<br>"
                + $"<b>{E(l.Subject)}:</b> {E(subject)}<br><b>{E(l.To)}:</b> {E(to)}</div><br>";
            // A text-only outgoing message is wrapped with pre-wrap so its line breaks survive in
            // the HTML body.
            string outgoingHtml = outHtml ?? "<div style=\"white-space:pre-wrap\">"
                + E(outText ?? string.Empty) + "</div>";
            string originalHtmlBody = originalHtml == null
                ? "<div style=\"white-space:pre-wrap\">" + E(originalText) + "</div>"
                : BodyOf(originalHtml);

            // The quote goes inside the outgoing body's own </body>.
            int bodyClose = outgoingHtml.LastIndexOf("</body>", System.StringComparison.OrdinalIgnoreCase);
            // With no closing body tag the quote is simply appended after the whole outgoing HTML.
            rebuilt.HtmlBody = bodyClose < 0
                ? outgoingHtml + quoteOpen + originalHtmlBody
                : outgoingHtml.Substring(0, bodyClose) + quoteOpen + originalHtmlBody
                  + outgoingHtml.Substring(bodyClose);
        }

        // The outgoing attachments are added first, so the original's follow them in the rebuilt
        // message.
        foreach (MimeEntity attachment in outgoing.Attachments)
        {
            rebuilt.Attachments.Add(attachment);
        }

        foreach (MimeEntity attachment in original.Attachments)
        {
            rebuilt.Attachments.Add(attachment);
        }

        // Inline images referenced by Content-ID are carried over as linked resources; text parts
        // are excluded because they are the bodies already quoted.
        foreach (MimePart linked in outgoing.BodyParts.Concat(original.BodyParts)
                     .OfType<MimePart>()
                     .Where(p => !p.IsAttachment && !string.IsNullOrEmpty(p.ContentId) && p is not TextPart))
        {
            rebuilt.LinkedResources.Add(linked);
        }

        // The body is replaced as a whole; any other structure in the outgoing body is not kept.
        outgoing.Body = rebuilt.ToMessageBody();
        return true;
    }

    /// <summary>
    /// The quote header's labels; German is the default set, the caller may
    /// pass a set matching the original's language.
    /// </summary>
    public sealed record ForwardLabels(string Header, string From, string Date, string Subject, string To)
    {
        public static readonly ForwardLabels German = new(
            "-------- Weitergeleitete Nachricht --------", "Von", "Datum", "Betreff", "An");
    }

    private static string BodyOf(string html)
    {
        int open = html.IndexOf("<body", System.StringComparison.OrdinalIgnoreCase);
        int close = html.LastIndexOf("</body>", System.StringComparison.OrdinalIgnoreCase);
        // Without both markers the whole string is quoted as is, so a fragment with no body
        // element still gets forwarded.
        if (open < 0 || close < 0)
        {
            return html;
        }

        // The opening tag may carry attributes, so content starts after its first '>'; if that '>'
        // lies past the closing tag, the whole string is used instead.
        int contentStart = html.IndexOf('>', open);
        return contentStart >= 0 && contentStart <= close
            ? html.Substring(contentStart + 1, close - contentStart - 1)
            : html;
    }

    [GeneratedRegex(@"<(br|/p|/div)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex HtmlBreakRegex();

    [GeneratedRegex("<[^>]+>", RegexOptions.None, 500)]
    private static partial Regex HtmlTagRegex();

    private static string StripHtml(string html)
    {
        try
        {
            // Breaks and closing paragraphs become newlines before the remaining tags are dropped,
            // so block structure stays readable; entities are decoded last so a decoded "<" is not
            // taken for a tag.
            return System.Net.WebUtility.HtmlDecode(
                HtmlTagRegex().Replace(HtmlBreakRegex().Replace(html, "\n"), string.Empty));
        }
        catch (RegexMatchTimeoutException)
        {
            // If a pattern hits its 500 ms limit, only entities are decoded and the tags stay in
            // the text.
            return System.Net.WebUtility.HtmlDecode(html);
        }
    }
}
