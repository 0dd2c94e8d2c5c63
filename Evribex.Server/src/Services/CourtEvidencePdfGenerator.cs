/*
 * Builds a court-evidence PDF for one stored mail message. GenerateEvidencePdf first collects
 * styled text lines (text, bold, font size) in five numbered sections: metadata, addressing,
 * attachment digests, body text and raw headers. Long values are split into fixed column counts by
 * AddWrappedField and WrapLine, which fits the monospaced Courier fonts. RenderLinesToPdf then
 * lays the lines top-down onto A4 pages and adds a localized footer once the page total is known.
 * It then writes a minimal PDF 1.4 file, cross-reference table included, with EscapePdfWinAnsi
 * making every string fit a WinAnsi literal string.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Evribex.Core.Domain;
using Evribex.Server.Localization;
using MimeKit;

namespace Evribex.Server.Services;

/// <summary>
/// Court-admissible preservation evidence PDF: a cover page with the message's metadata,
/// addressing, attachment digests, a text rendering of its content and the verbatim raw
/// header block, produced without any third-party PDF dependency.
/// </summary>
public static class CourtEvidencePdfGenerator
{
    private const int LabelWidth = 25;
    /// <summary>
    /// 595 by 842 points is A4 in PDF user space (72 points per inch); Marg is the left and right
    /// margin, and FooterH is the baseline height of the footer text.
    /// </summary>
    private const int PageW = 595;
    private const int PageH = 842;
    private const int Marg = 38;
    private const int FooterH = 32;

    public static byte[] GenerateEvidencePdf(
        MailMessageMeta meta,
        MimeMessage mime,
        string rawHeaderBlock,
        IReadOnlyList<(string FileName, string ContentType, long SizeBytes, string Sha256Hex)> attachmentDigests,
        string? lang = null)
    {
        // Any unsupported or missing language resolves to English, so I18n lookups always use one
        // of the listed codes.
        var code = EvidenceLanguage(lang);
        // This culture is used only for the thousands grouping of byte counts (format N0) in the
        // localized size strings.
        var zh = UiLanguages.Culture(code);
        string L(string key, object? args = null) => I18n.T(code, "server.evidence." + key, args);
        // The rule lines are 96 characters long, which matches the 96-column width that field
        // values and raw headers are wrapped to.
        var lines = new List<(string Text, bool Bold, int FontSize, bool Wrap)>
        {
            (L("title"), Bold: true, FontSize: 12, Wrap: true),
            (L("subtitle"), Bold: false, FontSize: 8, Wrap: false),
            (new string('=', 96), Bold: false, FontSize: 8, Wrap: false),
            ("", Bold: false, FontSize: 6, Wrap: false),
            ("1. " + L("section1"), Bold: true, FontSize: 10, Wrap: false),
            (new string('-', 96), Bold: false, FontSize: 8, Wrap: false),
        };
        // The creation time is the moment of generation in UTC, not a time stored with the
        // message.
        AddWrappedField(lines, L("created"), $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss 'UTC'}");
        AddWrappedField(lines, L("messageUuid"), meta.Id.ToString());
        AddWrappedField(lines, "IMAP UID / Mailbox-ID", $"UID {meta.Uid} (Mailbox {meta.MailboxId})");
        AddWrappedField(lines, "RFC 5322 Message-ID", meta.MessageIdHeader ?? "-");
        // The internal date is shown twice: in its stored offset and converted to UTC.
        AddWrappedField(lines, L("receivedAt"), $"{meta.InternalDateUtc:yyyy-MM-dd HH:mm:ss zzz} ({meta.InternalDateUtc.ToUniversalTime():yyyy-MM-dd HH:mm:ss 'UTC'})");
        // A default Date means the message had no usable Date header, so a dash is shown.
        AddWrappedField(lines, L("headerDate"), mime.Date != default ? mime.Date.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) : "-");
        AddWrappedField(lines, L("rawSize"), L("bytes", new { n = meta.SizeBytes.ToString("N0", zh) }));
        // Written unwrapped and in bold: the prefix is 28 columns (25-wide label plus " : "), so a
        // 64-character SHA-256 hex digest ends at column 92, within the 96-column width.
        lines.Add(($"{"Blob SHA-256 Digest",-25} : {meta.BlobSha256Hex}", Bold: true, FontSize: 8, Wrap: false));
        if (!string.IsNullOrWhiteSpace(meta.IntegrityChainHashHex))
        {
            AddWrappedField(lines, "Audit-Chain Hash", meta.IntegrityChainHashHex);
        }

        // The retention line appears only when the message carries a retention date.
        if (meta.RetainUntilUtc is { } retainUntil)
        {
            lines.Add(($"{L("wormRetention"),-25} : {L("lockedUntil", new { date = retainUntil.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) })}", Bold: true, FontSize: 8, Wrap: false));
        }

        lines.Add(("", Bold: false, FontSize: 6, Wrap: false));
        lines.Add(("2. " + L("section2"), Bold: true, FontSize: 10, Wrap: false));
        lines.Add((new string('-', 96), Bold: false, FontSize: 8, Wrap: false));
        AddWrappedField(lines, L("from"), mime.From.ToString());
        AddWrappedField(lines, L("to"), mime.To.ToString());
        if (mime.Cc.Count > 0)
            AddWrappedField(lines, L("cc"), mime.Cc.ToString());
        if (mime.Bcc.Count > 0)
            AddWrappedField(lines, L("bcc"), mime.Bcc.ToString());
        if (!string.IsNullOrWhiteSpace(mime.InReplyTo))
        {
            AddWrappedField(lines, L("inReplyTo"), $"<{mime.InReplyTo}>");
        }

        AddWrappedField(lines, L("subject"), mime.Subject ?? L("noSubject"));
        // The three priority headers are tried in this order and the first one present wins;
        // "Normal" is shown when none exists.
        var priority = mime.Headers["X-Priority"] ?? mime.Headers["Importance"] ?? mime.Headers["Priority"] ?? "Normal";
        AddWrappedField(lines, L("priority"), priority);
        if (meta.Keywords is { Length: > 0 })
        {
            AddWrappedField(lines, L("keywords"), string.Join(", ", meta.Keywords));
        }

        // The Authentication-Results value is printed as found; when the header is absent, a
        // localized local-delivery note stands in its place.
        var authResults = mime.Headers["Authentication-Results"] ?? L("localDelivery");
        AddWrappedField(lines, "SPF / DKIM / DMARC", authResults);
        lines.Add(("", Bold: false, FontSize: 6, Wrap: false));

        lines.Add(("3. " + L("section3", new { count = attachmentDigests.Count }), Bold: true, FontSize: 10, Wrap: false));
        lines.Add((new string('-', 96), Bold: false, FontSize: 8, Wrap: false));
        if (attachmentDigests.Count == 0)
        {
            lines.Add((L("noAttachments"), Bold: false, FontSize: 8, Wrap: false));
        }
        else
        {
            int idx = 1;
            foreach (var a in attachmentDigests)
            {
                // Each attachment takes two lines, a 1-based numbered title and its digest, so the
                // count in the section heading matches the numbering.
                lines.Add(($"[{idx}] {a.FileName} ({a.ContentType}, {L("bytes", new { n = a.SizeBytes.ToString("N0", zh) })})", Bold: true, FontSize: 8, Wrap: false));
                lines.Add(($"    SHA-256: {a.Sha256Hex}", Bold: false, FontSize: 8, Wrap: false));
                idx++;
            }
        }

        lines.Add(("", Bold: false, FontSize: 6, Wrap: false));
        lines.Add(("4. " + L("section4"), Bold: true, FontSize: 10, Wrap: false));
        lines.Add((new string('-', 96), Bold: false, FontSize: 8, Wrap: false));
        // Plain text is preferred; the HTML part is stripped to text only when the text body is
        // empty or whitespace.
        var bodyText = !string.IsNullOrWhiteSpace(mime.TextBody) ? mime.TextBody : StripHtmlForEvidence(mime.HtmlBody ?? string.Empty);
        if (string.IsNullOrWhiteSpace(bodyText))
        {
            lines.Add((L("noTextContent"), Bold: false, FontSize: 8, Wrap: false));
        }
        else
        {
            foreach (var raw in NormalizeLines(bodyText))
            {
                // Body lines wrap at 94 columns, while raw headers below wrap at 96 in a smaller
                // 7-point font.
                foreach (var line in WrapLine(raw, maxCols: 94))
                {
                    lines.Add((line, Bold: false, FontSize: 8, Wrap: false));
                }
            }
        }

        lines.Add(("", Bold: false, FontSize: 6, Wrap: false));
        lines.Add(("5. " + L("section5"), Bold: true, FontSize: 10, Wrap: false));
        lines.Add((new string('-', 96), Bold: false, FontSize: 8, Wrap: false));
        foreach (var raw in NormalizeLines(rawHeaderBlock))
        {
            foreach (var line in WrapLine(raw, maxCols: 96))
            {
                lines.Add((line, Bold: false, FontSize: 7, Wrap: false));
            }
        }

        // The footer shows the first 24 hex characters of the blob digest; Math.Min keeps the
        // slice in range when the digest is shorter.
        return RenderLinesToPdf(lines, (page, total) => L("footer", new { id = meta.MessageIdHeader, sha = meta.BlobSha256Hex[..Math.Min(24, meta.BlobSha256Hex.Length)], page, total }));
    }

    /// <summary>
    /// The language a request's <c>?lang=</c> value resolves to for the evidence PDF: one of
    /// the supported set, English otherwise. Exposed so the download endpoint can name the
    /// file in the same language.
    /// </summary>
    internal static string EvidenceLanguage(string? lang) => UiLanguages.Normalize(lang) switch
    {
        "en" or "de" or "fr" or "es" or "it" or "pt" or "nl" or "sv" or "da" or "no" or "fi" or "sq" or "id" => UiLanguages.Normalize(lang),
        _ => "en",
    };

    /// <summary>
    /// Export file name: the localized evidence file name, date and the first UUID segment
    /// for uniqueness.
    /// </summary>
    public static string FileName(string? lang, DateTimeOffset date, Guid id) =>
        $"{I18n.T(EvidenceLanguage(lang), "server.evidence.fileName")}-{date:yyyy-MM-dd}-{id.ToString("N")[..8]}.pdf";

    /// <summary>
    /// The label is padded to 25 columns, so the prefix is 28 characters and the value wraps at 68;
    /// a 150-character value gives lines of 68, 68 and 14 characters, the later ones indented by 28
    /// spaces. A label longer than 25 widens the prefix and narrows the value width.
    /// </summary>
    private static void AddWrappedField(List<(string Text, bool Bold, int FontSize, bool Wrap)> lines, string label, string value)
    {
        var prefix = $"{label,-25} : ";
        var wrapped = WrapLine(value ?? string.Empty, 96 - prefix.Length);
        if (wrapped.Count == 0)
        {
            lines.Add((prefix + "-", Bold: false, FontSize: 8, Wrap: false));
            return;
        }

        lines.Add((prefix + wrapped[0], Bold: false, FontSize: 8, Wrap: false));
        var indent = new string(' ', prefix.Length);
        for (int i = 1; i < wrapped.Count; i++)
        {
            lines.Add((indent + wrapped[i], Bold: false, FontSize: 8, Wrap: false));
        }
    }

    /// <summary>
    /// CRLF is turned into LF first, then any lone CR, so each line break yields one split; an
    /// empty or null text gives a single empty line.
    /// </summary>
    private static IReadOnlyList<string> NormalizeLines(string text)
        => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

    /// <summary>
    /// A hard cut by character count with no regard for word boundaries; 200 characters at 96
    /// columns give pieces of 96, 96 and 8.
    /// </summary>
    private static List<string> WrapLine(string line, int maxCols)
    {
        var result = new List<string>();
        // An empty input still yields one empty line, so blank lines in the body and headers keep
        // their vertical space.
        if (string.IsNullOrEmpty(line))
        {
            result.Add(string.Empty);
            return result;
        }

        int pos = 0;
        while (pos < line.Length)
        {
            int take = Math.Min(maxCols, line.Length - pos);
            result.Add(line[pos..(pos + take)]);
            pos += take;
        }

        return result;
    }

    private static string StripHtmlForEvidence(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Block-level tags become line breaks first, so paragraphs and rows still end up on
        // separate lines after all tags are removed below.
        var text = Regex.Replace(html, "<(br|p|div|tr|li|h[1-6])\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Style and script elements are dropped together with their contents, which the generic
        // tag removal on the next steps would otherwise leave behind as text.
        text = Regex.Replace(text, "<style\\b[^>]*>[\\s\\S]*?</style>", string.Empty, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<script\\b[^>]*>[\\s\\S]*?</script>", string.Empty, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", string.Empty);
        // Entities are decoded only after the tags are removed, so a decoded "&lt;" cannot be
        // mistaken for a tag.
        return WebUtility.HtmlDecode(text).Trim();
    }

    // ── compact PDF writer ─────────────────────────────────────────────────────

    private static byte[] RenderLinesToPdf(
        List<(string Text, bool Bold, int FontSize, bool Wrap)> lines,
        Func<int, int, string> footer)
    {
        var pages = new List<string>();
        var current = new StringBuilder();
        int y = PageH - 46;

        // Each page opens with a 1.5-point dark bar at y 808 across the 519-point content width,
        // then resets the fill colour to black for text; the first line then starts at y 792.
        void StartNewPage(int pageNumber)
        {
            current.Clear();
            current.AppendLine("0.15 0.18 0.24 rg");
            current.AppendLine($"{Marg} {PageH - 34} {PageW - 2 * Marg} 1.5 re f");
            current.AppendLine("0 0 0 rg");
            y = PageH - 50;
        }

        StartNewPage(1);
        foreach (var (raw, bold, fontSize, _) in lines)
        {
            // Line height follows font size: 7 points or less take 9, 11 or more take 15, and
            // everything else takes 11.
            var lineH = fontSize <= 7 ? 9 : fontSize >= 11 ? 15 : 11;
            // A new page starts when the next line would fall below y 52, which keeps text clear
            // of the footer at y 32.
            if (y - lineH < FooterH + 20)
            {
                pages.Add(current.ToString());
                StartNewPage(pages.Count + 1);
            }

            // An empty line emits no text operator but still uses its height, which is how the
            // spacer lines create gaps.
            if (!string.IsNullOrEmpty(raw))
            {
                var font = bold ? "/F2" : "/F1";
                var esc = EscapePdfWinAnsi(raw);
                current.AppendLine($"BT {font} {fontSize} Tf {Marg} {y} Td ({esc}) Tj ET");
            }

            y -= lineH;
        }

        // Footers are added only after every page exists, so each one can show its page number and
        // the final total.
        pages.Add(current.ToString());
        var total = pages.Count;
        for (int i = 0; i < total; i++)
        {
            var f = EscapePdfWinAnsi(footer(i + 1, total));
            pages[i] += $"\n0.4 0.4 0.4 rg\nBT /F1 7 Tf {Marg} {FooterH} Td ({f}) Tj ET\n";
        }

        using var ms = new MemoryStream();
        void WriteAscii(string str) => ms.Write(Encoding.ASCII.GetBytes(str));

        WriteAscii("%PDF-1.4\n%âãÏÓ\n");

        // Object layout: 1 catalog, 2 page tree, 3 Courier, 4 Courier-Bold, then for page i a page
        // object 5+2i and its content stream 6+2i; three pages give 10 objects.
        int contentObjCount = total;
        int totalObjs = 4 + contentObjCount * 2;
        // Index 0 stays unused because object 0 is the free head entry of the cross-reference
        // table.
        var offsets = new long[totalObjs + 1];

        // Each object's byte offset is recorded before it is written so the xref table can point
        // at it.
        void BeginObj(int id) { offsets[id] = ms.Position; WriteAscii($"{id} 0 obj\n"); }
        void EndObj() => WriteAscii("endobj\n");

        BeginObj(1);
        WriteAscii("<< /Type /Catalog /Pages 2 0 R >>\n");
        EndObj();

        var kids = new StringBuilder();
        for (int i = 0; i < contentObjCount; i++)
        {
            if (i > 0)
            {
                kids.Append(' ');
            }

            kids.Append($"{5 + i * 2} 0 R");
        }

        BeginObj(2);
        WriteAscii($"<< /Type /Pages /Kids [{kids}] /Count {contentObjCount} >>\n");
        EndObj();

        BeginObj(3);
        WriteAscii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>\n");
        EndObj();

        BeginObj(4);
        WriteAscii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>\n");
        EndObj();

        for (int i = 0; i < contentObjCount; i++)
        {
            var pageId = 5 + i * 2;
            var contentId = 6 + i * 2;
            // The page content is pure ASCII because every text piece passed through
            // EscapePdfWinAnsi, so the byte count is the correct /Length.
            var stream = Encoding.ASCII.GetBytes(pages[i]);
            BeginObj(pageId);
            WriteAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageW} {PageH}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentId} 0 R >>\n");
            EndObj();
            BeginObj(contentId);
            WriteAscii($"<< /Length {stream.Length} >>\nstream\n");
            ms.Write(stream);
            WriteAscii("\nendstream\n");
            EndObj();
        }

        var xrefStart = ms.Position;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, the type
        // letter, a space and a newline.
        WriteAscii($"xref\n0 {totalObjs + 1}\n");
        WriteAscii("0000000000 65535 f \n");
        for (int i = 1; i <= totalObjs; i++)
        {
            WriteAscii($"{offsets[i]:D10} 00000 n \n");
        }

        // Size counts object 0 as well, and startxref gives the byte position of the xref keyword.
        WriteAscii($"trailer\n<< /Size {totalObjs + 1} /Root 1 0 R >>\nstartxref\n{xrefStart}\n%%EOF\n");

        return ms.ToArray();
    }

    /// <summary>Escape for a PDF literal string in WinAnsiEncoding: printable ASCII passes
    /// through literally (backslash and parentheses escaped), other characters up to U+00FF
    /// become an octal escape, the euro sign maps to its WinAnsi code, en/em dashes degrade
    /// to a hyphen-minus, and anything else becomes '?'.</summary>
    private static string EscapePdfWinAnsi(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(input.Length + 16);
        foreach (var c in input)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '(': sb.Append("\\("); break;
                case ')': sb.Append("\\)"); break;
                default:
                    // Printable ASCII other than the three escaped characters is copied unchanged.
                    if (c >= ' ' && c <= '~')
                    {
                        sb.Append(c);
                    }
                    else if (c <= 0xFF)
                    {
                        // Characters up to U+00FF are written as three-digit octal escapes, for
                        // example U+00E9 becomes \351.
                        sb.Append('\\');
                        sb.Append(Convert.ToString(c, 8).PadLeft(3, '0'));
                    }
                    else if (c == '\u20AC')
                    {
                        // The euro sign is code 0x80 in WinAnsi, which is octal 200.
                        sb.Append("\\200");
                    }
                    else if (c == '–' || c == '—')
                    {
                        // U+2013/U+2014 (en/em dash) have no WinAnsi code point; a plain
                        // hyphen-minus keeps the text readable.
                        sb.Append('-');
                    }
                    else
                    {
                        sb.Append('?');
                    }

                    break;
            }
        }

        return sb.ToString();
    }
}
