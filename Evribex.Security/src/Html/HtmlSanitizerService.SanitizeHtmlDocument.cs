/*
 * Declares a pattern that finds an anchor with an http or https href wrapping an image.
 */
using System.Text.RegularExpressions;

namespace Evribex.Security.Html;

/// <summary>Pattern for external links that wrap an image.</summary>
public sealed partial class HtmlSanitizerService
{
    /// <summary>
    /// Up to eight tags may sit between the anchor and the img.
    /// </summary>
    [GeneratedRegex(@"<a\b[^>]+href\s*=\s*[""']https?://[^""']+[""'][^>]*>\s*(?:<[^>]+>\s*){0,8}<img\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex LinkedImageRegex();
}
