/*
 * Builds a minimal PDF by hand from one or more messages. Generate turns a subject and messages
 * into a flat list of styled text lines, and Wrap breaks bodies by character count. Render then
 * lays the lines out top to bottom on A4-sized pages and writes the PDF objects, cross-reference
 * table and trailer itself. Text reaches a page only through EscapeWinAnsi, so every content
 * stream stays ASCII. HtmlToText is a separate helper that turns message HTML into body text.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Evribex.Server.Localization;

namespace Evribex.Server.Services;

/// <summary>
/// Plain PDF export of one message or a whole conversation: a title, then per message its header
/// lines, attachment list and body text. Written with the PDF base fonts (Helvetica, WinAnsi), so
/// only languages whose script WinAnsi covers get their own labels; others fall back to English.
/// </summary>
public static partial class ConversationPdfGenerator
{
    private const int PageWidth = 595;
    private const int PageHeight = 842;
    private const int Margin = 50;
    /// <summary>
    /// Break width counted in characters, not in measured glyph widths.
    /// </summary>
    private const int WrapColumns = 96;

    /// <summary>Languages whose texts the WinAnsi base fonts can show.</summary>
    private static readonly HashSet<string> WinAnsiLanguages = new(StringComparer.Ordinal)
    {
        "en", "de", "fr", "es", "it", "pt", "nl", "sv", "da", "no", "fi", "sq", "id",
    };

    /// <summary>The language to use for texts in a PDF: the UI language where WinAnsi covers it, else English.</summary>
    public static string PdfLanguage(string? lang)
    {
        // A null or unrecognised code, and any language outside the set, both end on the fallback.
        var code = UiLanguages.Normalize(lang) ?? UiLanguages.Fallback;
        return WinAnsiLanguages.Contains(code) ? code : UiLanguages.Fallback;
    }

    /// <summary>
    /// Renders <paramref name="messages"/> under <paramref name="subject"/>. Dates are shown at the
    /// reader's UTC offset <paramref name="utcOffsetMinutes"/>.
    /// </summary>
    public static byte[] Generate(string subject, IReadOnlyList<ConversationPdfMessage> messages, string lang, int utcOffsetMinutes)
    {
        lang = PdfLanguage(lang);
        var culture = UiLanguages.Culture(lang);
        // The offset is clamped to ±14 h (±840 min), the range DateTimeOffset accepts, so ToOffset
        // cannot throw.
        var offset = TimeSpan.FromMinutes(Math.Clamp(utcOffsetMinutes, -14 * 60, 14 * 60));
        // Each entry is text, a bold flag and a point size. An entry with empty text only adds
        // vertical space.
        var lines = new List<(string Text, bool Bold, int Size)>
        {
            (string.IsNullOrWhiteSpace(subject) ? I18n.T(lang, "server.pdf.noSubject") : subject, true, 14),
            (string.Empty, false, 8),
        };
        foreach (var m in messages)
        {
            // A rule of 86 underscores separates messages.
            lines.Add((new string('_', 86), false, 8));
            lines.Add((I18n.T(lang, "server.pdf.from") + ": " + m.From, true, 10));
            if (!string.IsNullOrWhiteSpace(m.To)) lines.Add((I18n.T(lang, "server.pdf.to") + ": " + m.To, false, 10));
            if (!string.IsNullOrWhiteSpace(m.Cc)) lines.Add((I18n.T(lang, "server.pdf.cc") + ": " + m.Cc, false, 10));
            lines.Add((I18n.T(lang, "server.pdf.date") + ": " + m.DateUtc.ToOffset(offset).ToString("g", culture), false, 10));
            lines.Add((I18n.T(lang, "server.pdf.subject") + ": " + m.Subject, false, 10));
            foreach (var (fileName, size) in m.Attachments)
                lines.Add((I18n.T(lang, "server.pdf.attachment") + ": " + fileName + " (" + FormatSize(size, culture) + ")", false, 9));
            lines.Add((string.Empty, false, 8));
            foreach (var text in Wrap(m.BodyText))
                lines.Add((text, false, 10));
            lines.Add((string.Empty, false, 8));
        }
        return Render(lines);
    }

    /// <summary>
    /// Text of (already sanitized) HTML: block ends and &lt;br&gt; become line breaks, tags are dropped,
    /// entities decoded, runs of blank lines collapsed.
    /// </summary>
    public static string HtmlToText(string? html)
    {
        // Order matters. Style and script blocks are removed first so their contents are not kept
        // as text, and breaks and block ends become newlines before tags are stripped. Entities
        // are decoded last so an encoded &lt; is never taken for a tag.
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var s = StyleOrScript().Replace(html, string.Empty);
        s = LineBreak().Replace(s, "\n");
        s = BlockEnd().Replace(s, "\n");
        s = Tag().Replace(s, string.Empty);
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        // Trailing spaces are trimmed per line, so whitespace-only lines count as blank for the
        // collapse below.
        s = string.Join('\n', s.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()));
        return BlankLines().Replace(s, "\n\n").Trim();
    }

    /// <summary>
    /// For example, 1023 gives 1023 B, 1536 gives 1.5 KB (1,5 KB in a German culture), and 3 MiB
    /// gives 3 MB.
    /// </summary>
    private static string FormatSize(long bytes, CultureInfo culture) => bytes switch
    {
        < 1024 => bytes.ToString(culture) + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", culture) + " KB",
        _ => (bytes / (1024.0 * 1024.0)).ToString("0.#", culture) + " MB",
    };

    private static IEnumerable<string> Wrap(string? text)
    {
        foreach (var raw in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Replace('\t', ' ');
            while (line.Length > WrapColumns)
            {
                // Finds the last space at or before index 96. With none, or only at index 0, the
                // line is cut hard at 96. For example, 120 chars with a space at 90 give 90 chars,
                // then the 29 after the trimmed space.
                var cut = line.LastIndexOf(' ', WrapColumns);
                if (cut <= 0) cut = WrapColumns;
                yield return line[..cut];
                line = line[cut..].TrimStart();
            }
            yield return line;
        }
    }

    private static byte[] Render(List<(string Text, bool Bold, int Size)> lines)
    {
        var pages = new List<string>();
        var current = new StringBuilder();
        // The baseline starts 50 pt below the top. A line needing size+4 pt that would drop below
        // 70 pt starts a new page, which keeps room for the page number at 28 pt.
        var y = PageHeight - Margin;
        foreach (var (text, bold, size) in lines)
        {
            var lineHeight = size + 4;
            if (y - lineHeight < Margin + 20)
            {
                pages.Add(current.ToString());
                current.Clear();
                y = PageHeight - Margin;
            }
            y -= lineHeight;
            if (text.Length > 0)
                current.Append("BT ").Append(bold ? "/F2 " : "/F1 ").Append(size).Append(" Tf ")
                    .Append(Margin).Append(' ').Append(y).Append(" Td (").Append(EscapeWinAnsi(text)).Append(") Tj ET\n");
        }
        pages.Add(current.ToString());
        // Page numbers are added after layout, once the total is known, and drawn in grey.
        for (var i = 0; i < pages.Count; i++)
            pages[i] += $"0.45 0.45 0.45 rg\nBT /F1 8 Tf {Margin} 28 Td ({i + 1}/{pages.Count}) Tj ET\n";

        using var ms = new MemoryStream();
        // Object ids are 1 for the catalog, 2 for the page tree, and 3 and 4 for the fonts. Each
        // page i then gets page object 5+2i and content object 6+2i. Index 0 stays the free xref
        // entry, so one page gives 7 entries.
        var offsets = new long[5 + pages.Count * 2];
        void Write(string s) => ms.Write(Encoding.ASCII.GetBytes(s));
        // Records each object's byte offset for the xref table.
        void Begin(int id) { offsets[id] = ms.Position; Write($"{id} 0 obj\n"); }

        Write("%PDF-1.4\n");
        Begin(1); Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        var kids = string.Join(' ', Enumerable.Range(0, pages.Count).Select(i => $"{5 + i * 2} 0 R"));
        Begin(2); Write($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");
        Begin(3); Write("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
        Begin(4); Write("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");
        for (var i = 0; i < pages.Count; i++)
        {
            var content = Encoding.ASCII.GetBytes(pages[i]);
            Begin(5 + i * 2);
            Write($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + i * 2} 0 R >>\nendobj\n");
            Begin(6 + i * 2);
            // Length is the byte count of the ASCII content and is written before the stream.
            Write($"<< /Length {content.Length} >>\nstream\n");
            ms.Write(content);
            Write("\nendstream\nendobj\n");
        }
        var xref = ms.Position;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a generation number and an n or
        // f flag.
        Write($"xref\n0 {offsets.Length}\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Length; i++)
            Write($"{offsets[i]:D10} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Length} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>A PDF string literal in WinAnsi: printable ASCII as is, Latin-1 as octal escapes, others '?'.</summary>
    private static string EscapeWinAnsi(string input)
    {
        var sb = new StringBuilder(input.Length + 8);
        foreach (var ch in input)
        {
            // Backslash and parentheses would break the literal, so they are escaped first.
            // Latin-1 characters become 3-digit octal escapes, e.g. ä (0xE4) becomes \344. The
            // euro sign maps to WinAnsi code 0x80 as \200, and dashes and curly quotes fold to
            // ASCII.
            if (ch is '\\' or '(' or ')') sb.Append('\\').Append(ch);
            else if (ch >= 0x20 && ch <= 0x7E) sb.Append(ch);
            else if (ch >= 0xA0 && ch <= 0xFF) sb.Append('\\').Append(Convert.ToString(ch, 8).PadLeft(3, '0'));
            else if (ch == '€') sb.Append("\\200");
            else if (ch is '–' or '—') sb.Append('-');
            else if (ch is '‘' or '’') sb.Append('\'');
            else if (ch is '“' or '”') sb.Append('"');
            else sb.Append('?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lazy matching with Singleline spans line breaks but stops at the first matching closing tag.
    /// </summary>
    [GeneratedRegex(@"<(style|script)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex StyleOrScript();

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LineBreak();

    [GeneratedRegex(@"</(p|div|li|tr|h[1-6]|blockquote|pre|table)\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BlockEnd();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.CultureInvariant)]
    private static partial Regex Tag();

    [GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLines();
}
