using System.Text;

namespace Evribex.Security.Webmail;

public static partial class HtmlMailSanitizer
{
    /// <summary>
    /// The form in which a URL is judged: HTML entities decoded, and every whitespace and control
    /// character removed (browsers ignore them, so "java&amp;#9;script:" is "javascript:").
    /// </summary>
    private static string NormalizeUrlForCheck(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;
        var decoded = DecodeEntities(raw);
        var sb = new StringBuilder(decoded.Length);
        foreach (var c in decoded)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
                continue;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
