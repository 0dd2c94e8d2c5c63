/*
 * Declares source-generated, case-insensitive regexes over raw HTML; the 500 ms timeout makes a
 * pathological input throw RegexMatchTimeoutException rather than run unbounded.
 */
using System.Text.RegularExpressions;

namespace Evribex.Security.Html;

/// <summary>
/// Sanitizes HTML for email rendering. Holds the source-generated patterns that find active
/// content (script, iframe, object and similar blocks), style blocks, CSS injection tokens and
/// cid: image references.
/// </summary>
public sealed partial class HtmlSanitizerService
{
    /// <summary>
    /// \1 requires the closing tag to repeat the opening element's name; the lazy .*? ends each
    /// match at the first such close.
    /// </summary>
    private const string _pattScript = "<\\s*(script|iframe|object|embed|applet|svg|math|frameset|title|xmp|noembed|noframes|plaintext|template|noscript)\\b[^>]*>.*?<\\s*/\\s*\\1\\s*>";
    private const string _pattStyle = "<\\s*style\\b[^>]*>(.*?)<\\s*/\\s*style\\s*>";
    private const string _pattCssExpression = "@import[^;]*;?|expression\\s*\\(|behavior\\s*:|-moz-binding|javascript\\s*:|vbscript\\s*:";
    /// <summary>
    /// Attributes written after the closing quote of src fall outside the match.
    /// </summary>
    private const string _pattCidSrc = "(<img\\b[^>]*?)\\bsrc\\s*=\\s*[\"']\\s*cid:([^\"']+)[\"']";

    [GeneratedRegex(_pattScript, RegexOptions.IgnoreCase | RegexOptions.Singleline, matchTimeoutMilliseconds: 500)]
    private static partial Regex EmbeddedContentRegex();

    [GeneratedRegex(_pattStyle, RegexOptions.IgnoreCase | RegexOptions.Singleline, matchTimeoutMilliseconds: 500)]
    private static partial Regex StyleBlockRegex();

    [GeneratedRegex(_pattCssExpression, RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 500)]
    private static partial Regex CssInjectionRegex();

    // Matches <img ... src="cid:xxx" ...>; group 1 is the tag prefix, group 2 the CID reference.
    [GeneratedRegex(_pattCidSrc, RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 500)]
    private static partial Regex CidImageRegex();
}
