using System.Text.RegularExpressions;

namespace Evribex.Protocols.Ews;

/// <summary>
/// Linearises an HTML body into plain text lines: script and style go with their content, block
/// ends and line breaks become newlines, every other tag is dropped. Entities stay encoded, so
/// the caller decodes them after the tags are gone.
/// </summary>
internal static partial class LinearHtmlText
{
    public static string HtmlToTextLines(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }
        try
        {
            var text = ScriptStyleRegex().Replace(html, string.Empty);
            text = LineBreakRegex().Replace(text, "\n");
            text = TagRegex().Replace(text, string.Empty);
            text = SpaceRunRegex().Replace(text, " ");
            return BlankLinesRegex().Replace(text, "\n\n").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            return string.Empty;
        }
    }

    [GeneratedRegex(@"<(script|style)[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, 500)]
    private static partial Regex ScriptStyleRegex();

    [GeneratedRegex(@"<br\s*/?>|</(p|div|li|tr|h[1-6]|blockquote|pre|table|ul|ol)\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 500)]
    private static partial Regex LineBreakRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.CultureInvariant, 500)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"[ \t\r\f]+", RegexOptions.CultureInvariant, 500)]
    private static partial Regex SpaceRunRegex();

    [GeneratedRegex(@"\n\s*\n(\s*\n)+", RegexOptions.CultureInvariant, 500)]
    private static partial Regex BlankLinesRegex();
}
