using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
namespace Evribex.Security.Webmail;
/// <summary>Sanitizes the user's HTML signature for display in the compose editor / signed outbound
/// mail, and makes its plain-text alternative.</summary>
public static partial class SignatureHtml
{
    public const int MaxChars = 524288;
    /// <summary>
    /// Each pattern times out after 500 ms, so pathological input throws instead of hanging.
    /// </summary>
    [GeneratedRegex("<[^>]+>", RegexOptions.None, 500)] private static partial Regex TagRegex();
    [GeneratedRegex(@"(?is)<(script|style|head|title|xmp|noembed|noframes|plaintext|template|noscript|svg|math)\b.*?</\1\s*>", RegexOptions.None, 500)]
    private static partial Regex BlockRegex();
    [GeneratedRegex(@"(?i)<\s*(br|/p|/div|/li|/h[1-6]|/tr)\s*/?>", RegexOptions.None, 500)] private static partial Regex LineBreakRegex();
    [GeneratedRegex(@"\n{3,}", RegexOptions.None, 500)] private static partial Regex MultiBlankLineRegex();
    /// <summary>Cleans a raw signature (as entered in the compose editor) for storage/send: strips
    /// dangerous markup while keeping inline styles and the user's deliberate formatting.</summary>
    public static string Clean(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        // Input over MaxChars is cut, not rejected, which bounds the sanitizer's work.
        if (html.Length > MaxChars) html = html[..MaxChars];
        // Signatures are user-authored, so we keep their inline styles (Sanitize keeps them) while removing
        // scripts/handlers/remote resources — unlike an inbound message's HTML.
        return HtmlMailSanitizer.Sanitize(html).SafeHtml.Trim();
    }
    /// <summary>Plain-text version of a signature's HTML: drops invisible blocks, turns line breaks
    /// into newlines, strips tags and decodes entities.</summary>
    public static string ToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        // Blocks go first so their inner text (script bodies, CSS, SVG) is dropped whole rather
        // than surviving once the tags are stripped; the backreference only ends a block at its
        // own closing tag.
        var text = BlockRegex().Replace(html, string.Empty);
        text = LineBreakRegex().Replace(text, "\n");
        // Decoding must follow tag removal, or an encoded "&lt;b&gt;" would turn into a tag and be
        // stripped.
        text = WebUtility.HtmlDecode(TagRegex().Replace(text, string.Empty));
        var lines = text.Replace("\r", string.Empty).Split('\n').Select(l => l.TrimEnd());
        // Three or more newlines collapse to one blank line, e.g. "a\n\n\n\nb" becomes "a\n\nb".
        return MultiBlankLineRegex().Replace(string.Join("\n", lines), "\n\n").Trim();
    }
}
