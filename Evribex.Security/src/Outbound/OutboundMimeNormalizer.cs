/*
 * Prepares outbound MIME messages: it picks the Date header's offset, wraps or completes HTML
 * bodies into full documents, sets explicit transfer encodings on leaf parts, and appends a legal
 * footer to text and HTML bodies. NormalizeComposedMessage and
 * EnsureExplicitTransferEncodingsBeforeSigning share one recursive walk that differs only in
 * whether text is rewritten as UTF-8 with CRLF endings. ApplyOutboundLegalFooterIfConfigured walks
 * the tree the same way. Both walks skip any multipart that SignedMimeProtection reports as a
 * protected container and any text part it reports as inline PGP, so those bytes stay as they are.
 * NormalizeCrLf turns line endings into CRLF in the text these paths build.
 */
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Security.MailCrypto;

namespace Evribex.Security.Outbound;

/// <summary>
/// Normalizes composer-built MIME bodies so they carry explicit <c>base64</c>/<c>quoted-printable</c>
/// transfer encodings. Signed/encrypted containers and inline PGP text bodies are left untouched.
/// </summary>
public static partial class OutboundMimeNormalizer
{
    /// <summary>
    /// Last-resort zone ids, tried after the caller's and the environment's: one IANA and one
    /// Windows spelling of the same zone, so lookup can succeed on either kind of zone database.
    /// </summary>
    private static readonly string[] DefaultFallbackTimeZones = ["Europe/Berlin", "W. Europe Standard Time"];

    /// <summary>
    /// Local date for the outbound <c>Date:</c> header. Prefer the browser UTC offset; when the server runs in UTC
    /// and the client does not send one, fall back to <c>EVRIBEX_TIMEZONE</c> / <c>SHARPMAIL_TIMEZONE</c> / <c>TZ</c> or Europe/Berlin.
    /// </summary>
    public static DateTimeOffset ResolveSenderDate(int? clientUtcOffsetMinutes = null, string? fallbackTimeZoneId = null)
    {
        // Captured once so every branch converts the same instant.
        var utc = DateTimeOffset.UtcNow;
        // Accepts offsets within ±840 minutes (±14 hours); e.g. 120 yields the same instant shown
        // as +02:00. Null or out-of-range values fall through to the server and zone fallbacks.
        if (clientUtcOffsetMinutes is >= -840 and <= 840)
            return utc.ToOffset(TimeSpan.FromMinutes(clientUtcOffsetMinutes.Value));

        // A non-zero server offset is taken as the sender's local time; only a server running at
        // +00:00 goes on to the zone lookup.
        var serverLocal = DateTimeOffset.Now;
        if (serverLocal.Offset != TimeSpan.Zero)
            return serverLocal;

        // The first variable that is set wins, even if it names UTC or an unknown zone; the loop
        // then skips it and moves on to the defaults.
        var configured = System.Environment.GetEnvironmentVariable("EVRIBEX_TIMEZONE")
            ?? System.Environment.GetEnvironmentVariable("SHARPMAIL_TIMEZONE")
            ?? System.Environment.GetEnvironmentVariable("TZ");

        // Order: explicit argument, then environment, then the two defaults; null or blank entries
        // are skipped.
        foreach (var candidate in new[] { fallbackTimeZoneId, configured }.Concat(DefaultFallbackTimeZones))
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var id = candidate.Trim();
            // UTC ids are skipped because they would return the +00:00 this fallback exists to
            // replace.
            if (id.Equals("UTC", StringComparison.OrdinalIgnoreCase) || id.Equals("Etc/UTC", StringComparison.OrdinalIgnoreCase))
                continue;
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz))
                return TimeZoneInfo.ConvertTime(utc, tz);
        }

        // Reached only when no candidate resolves, so the result stays at the server's +00:00.
        return serverLocal;
    }

    /// <summary>Wraps fragment HTML in a minimal RFC-shaped <c>text/html</c> document for the composer.</summary>
    public static string? EnsureRfcCompliantHtmlDocument(string? html, string? subject = null, string language = "de")
    {
        // Blank input returns null, not an empty document.
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Anything other than a 2–3 letter tag with at most one subtag becomes de, so the lang
        // attribute cannot carry quotes or markup.
        var lang = NormalizeLanguageTag(language);
        // The title is the trimmed subject, HTML-encoded, or Message when the subject is blank.
        var encodedTitle = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(subject) ? "Message" : subject.Trim());
        var trimmed = html.Trim();

        // Without an <html> tag, the input is treated as a fragment and a full document is built
        // around it.
        if (!HtmlOpenTagRegex().IsMatch(trimmed))
        {
            var wrapped = new StringBuilder(trimmed.Length + 160);
            wrapped.Append("<!DOCTYPE html>\r\n");
            wrapped.Append("<html lang=\"").Append(lang).Append("\">\r\n");
            wrapped.Append("<head>\r\n");
            wrapped.Append("<meta charset=\"utf-8\">\r\n");
            wrapped.Append("<title>").Append(encodedTitle).Append("</title>\r\n");
            wrapped.Append("</head>\r\n");
            wrapped.Append("<body>\r\n");
            wrapped.Append(NormalizeCrLf(trimmed)).Append("\r\n");
            wrapped.Append("</body>\r\n");
            wrapped.Append("</html>\r\n");
            return wrapped.ToString();
        }

        // The input already has <html>, so only missing pieces are patched in place.
        var normalized = NormalizeCrLf(trimmed);
        if (!DoctypeRegex().IsMatch(normalized))
            normalized = "<!DOCTYPE html>\r\n" + normalized;

        if (!HeadOpenTagRegex().IsMatch(normalized))
        {
            // The head, with charset and title, is inserted directly after the first <html ...>
            // tag only.
            var headBlock = "\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<title>" + encodedTitle + "</title>\r\n</head>";
            normalized = HtmlOpenTagRegex().Replace(normalized, m => m.Value + headBlock, 1);
        }
        else if (!TitleOpenTagRegex().IsMatch(normalized) && HeadCloseTagRegex().IsMatch(normalized))
        {
            normalized = HeadCloseTagRegex().Replace(normalized, m => "<title>" + encodedTitle + "</title>\r\n" + m.Value, 1);
        }

        // Both branches end the output with CRLF.
        if (!normalized.EndsWith("\r\n", StringComparison.Ordinal))
            return normalized + "\r\n";

        return normalized;
    }

    /// <summary>
    /// Full normalization for composer output: each text part outside protected containers is
    /// rewritten as UTF-8 with CRLF endings and sent quoted-printable.
    /// </summary>
    public static void NormalizeComposedMessage(MimeMessage message)
    {
        if (message.Body is null)
            return;

        NormalizeEntityRecursive(message.Body, rewriteUtf8Text: true);
    }

    /// <summary>Fix transfer encodings on cloned MIME parts before S/MIME/PGP signing (no text re-normalization).</summary>
    public static void EnsureExplicitTransferEncodingsBeforeSigning(MimeMessage message)
    {
        if (message.Body is null)
            return;

        // false keeps the text bytes; only a missing charset and unset or 7bit/8bit encodings are
        // filled in.
        NormalizeEntityRecursive(message.Body, rewriteUtf8Text: false);
    }

    private static void NormalizeEntityRecursive(MimeEntity entity, bool rewriteUtf8Text)
    {
        // Case order matters: the protected checks must come before the general Multipart and
        // TextPart cases, and TextPart and MessageDeliveryStatus before MimePart, since both
        // derive from MimePart.
        switch (entity)
        {
            // Returns before recursing, so nothing inside a protected container is touched.
            case Multipart multipart when SignedMimeProtection.IsProtectedContainer(multipart):
                return;
            case Multipart multipart:
                foreach (var child in multipart)
                    NormalizeEntityRecursive(child, rewriteUtf8Text);
                return;
            case TextPart text when SignedMimeProtection.IsInlinePgp(text):
                return;
            case TextPart text:
            {
                if (rewriteUtf8Text)
                {
                    // Null text becomes empty; SetText re-encodes as UTF-8 and sets the charset
                    // parameter to match.
                    var normalized = NormalizeCrLf(text.Text ?? string.Empty);
                    text.SetText(Encoding.UTF8, normalized);
                }
                else if (string.IsNullOrWhiteSpace(text.ContentType.Charset))
                {
                    text.ContentType.Charset = "utf-8";
                }

                // Rewritten text always becomes quoted-printable; otherwise only unset, 7bit or
                // 8bit parts change, so existing base64 or quoted-printable stays.
                if (rewriteUtf8Text || text.ContentTransferEncoding is
                    ContentEncoding.Default or ContentEncoding.SevenBit or ContentEncoding.EightBit)
                {
                    text.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
                }

                return;
            }
            // Delivery status reports keep their encoding; this case must come before MimePart.
            case MessageDeliveryStatus:
                return;
            // Other leaf parts: unset, 8bit and binary become base64, while 7bit, base64 and
            // quoted-printable stay. Entities that match no case, such as message parts, are left
            // alone.
            case MimePart part:
                switch (part.ContentTransferEncoding)
                {
                    case ContentEncoding.Default:
                    case ContentEncoding.EightBit:
                    case ContentEncoding.Binary:
                        part.ContentTransferEncoding = ContentEncoding.Base64;
                        break;
                }

                break;
        }
    }

    /// <summary>Appends disclaimer text/html when set and the message is not already signed/encrypted.</summary>
    public static void ApplyOutboundLegalFooterIfConfigured(
        MimeMessage message,
        string? textFooter,
        string? htmlFooter)
    {
        // Nothing to do without a body or when both footers are blank.
        if (message.Body is null || (string.IsNullOrWhiteSpace(textFooter) && string.IsNullOrWhiteSpace(htmlFooter)))
            return;

        // A top-level multipart/signed or multipart/encrypted, in any letter case, is skipped
        // before the helper check runs.
        var protectedType = message.Body.ContentType?.MediaSubtype ?? string.Empty;
        if (protectedType.Equals("signed", StringComparison.OrdinalIgnoreCase)
            || protectedType.Equals("encrypted", StringComparison.OrdinalIgnoreCase))
            return;
        if (SignedMimeProtection.IsProtectedMessage(message))
            return;

        var cleanText = (textFooter ?? string.Empty).Trim();
        // A given HTML footer is used trimmed and verbatim. Otherwise the text footer is
        // HTML-encoded, its line breaks become <br>, and it is wrapped in a styled div marked
        // data-sm-disclaimer; e.g. Line1\nLine2 becomes Line1<br>Line2 inside the div. With
        // neither footer the HTML footer is empty.
        var cleanHtml = !string.IsNullOrWhiteSpace(htmlFooter)
            ? htmlFooter.Trim()
            : (!string.IsNullOrEmpty(cleanText)
                ? "<div data-sm-disclaimer=\"1\" style=\"margin-top:16px;padding-top:10px;border-top:1px solid #cbd5e1;font-size:12px;color:#64748b;\">"
                  + System.Net.WebUtility.HtmlEncode(cleanText).Replace("\r\n", "<br>", StringComparison.Ordinal).Replace("\n", "<br>", StringComparison.Ordinal)
                  + "</div>"
                : string.Empty);

        AppendDisclaimerRecursive(message.Body, cleanText, cleanHtml);
    }

    private static void AppendDisclaimerRecursive(MimeEntity entity, string cleanText, string cleanHtml)
    {
        switch (entity)
        {
            case Multipart multipart when SignedMimeProtection.IsProtectedContainer(multipart):
                return;
            case Multipart multipart:
                // multipart/signed is skipped here as well, even when the helper did not flag it.
                if (string.Equals(multipart.ContentType.MediaSubtype, "signed", StringComparison.OrdinalIgnoreCase))
                    return;
                foreach (var child in multipart)
                    AppendDisclaimerRecursive(child, cleanText, cleanHtml);
                return;
            case TextPart text when SignedMimeProtection.IsInlinePgp(text):
                return;
            case TextPart text:
            {
                // Text parts marked as attachments are never altered.
                if (text.IsAttachment)
                    return;

                if (text.IsHtml && !string.IsNullOrEmpty(cleanHtml))
                {
                    var currentHtml = text.Text ?? string.Empty;
                    // Skips the part if a marked disclaimer or the text footer is already present,
                    // so repeated calls do not stack footers.
                    if (currentHtml.Contains("data-sm-disclaimer=\"1\"", StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrEmpty(cleanText) && currentHtml.Contains(cleanText, StringComparison.OrdinalIgnoreCase)))
                        return;

                    // Caller HTML without the marker is wrapped in the marked div, so the check
                    // above finds it on a later call.
                    var snippet = cleanHtml.Contains("data-sm-disclaimer", StringComparison.OrdinalIgnoreCase)
                        ? cleanHtml
                        : "<div data-sm-disclaimer=\"1\" style=\"margin-top:16px;padding-top:10px;border-top:1px solid #cbd5e1;font-size:12px;color:#64748b;\">"
                          + cleanHtml + "</div>";
                    // The snippet goes before the last </body>; without one, it is appended at the
                    // end.
                    var bodyEnd = currentHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                    var withHtmlFooter = bodyEnd >= 0
                        ? currentHtml[..bodyEnd] + NormalizeCrLf(snippet) + "\r\n" + currentHtml[bodyEnd..]
                        : currentHtml + "\r\n" + NormalizeCrLf(snippet);
                    text.SetText(Encoding.UTF8, withHtmlFooter);
                    text.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
                    return;
                }

                // A plain part needs a text footer. HTML parts with an empty HTML footer and other
                // text subtypes also end here.
                if (!text.IsPlain || string.IsNullOrEmpty(cleanText))
                    return;

                var current = text.Text ?? string.Empty;
                if (current.Contains(cleanText, StringComparison.OrdinalIgnoreCase))
                    return;

                // Trailing whitespace is trimmed, then a "-- " separator line precedes the footer;
                // e.g. Hi\n\n with footer Footer gives Hi\r\n\r\n-- \r\nFooter\r\n.
                var withFooter = current.TrimEnd() + "\r\n\r\n-- \r\n" + NormalizeCrLf(cleanText) + "\r\n";
                text.SetText(Encoding.UTF8, withFooter);
                text.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
                return;
            }
        }
    }

    /// <summary>
    /// Turns each lone CR, lone LF and CRLF into one CRLF; e.g. a\rb\nc\r\n becomes
    /// a\r\nb\r\nc\r\n. Null or empty input gives an empty string.
    /// </summary>
    public static string NormalizeCrLf(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var sb = new StringBuilder(input.Length + 16);
        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            if (ch == '\r')
            {
                sb.Append("\r\n");
                // Consumes the LF of a CRLF pair so that pair is not doubled.
                if (i + 1 < input.Length && input[i + 1] == '\n')
                    i++;
                continue;
            }

            if (ch == '\n')
            {
                sb.Append("\r\n");
                continue;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    private static string NormalizeLanguageTag(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
            return "de";
        var tag = lang.Trim();
        return SafeLangTagRegex().IsMatch(tag) ? tag : "de";
    }

    [GeneratedRegex(@"<!doctype\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DoctypeRegex();

    [GeneratedRegex(@"<html\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HtmlOpenTagRegex();

    [GeneratedRegex(@"<head\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HeadOpenTagRegex();

    /// <summary>
    /// Allows whitespace before the closing bracket, e.g. &lt;/head &gt;.
    /// </summary>
    [GeneratedRegex(@"</head\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HeadCloseTagRegex();

    [GeneratedRegex(@"<title\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TitleOpenTagRegex();

    /// <summary>
    /// Anchored, so the whole tag must match: 2–3 letters plus at most one hyphenated 2–8 character
    /// alphanumeric subtag. de and en-US pass; de-DE-1996 fails and falls back to de.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z]{2,3}(?:-[a-zA-Z0-9]{2,8})?$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeLangTagRegex();
}
