using System.Text;

namespace Evribex.Protocols.Contacts;

/// <summary>
/// RFC line unfolding (vCard RFC 6350 section 3.2, iCalendar RFC 5545): a line whose first
/// character is a space or tab extends the current logical line, and CR, LF or CRLF all break
/// physical lines. Bare text scanning, no grammar.
/// </summary>
public static class RfcLineUnfolder
{
    /// <summary>Every logical line of <paramref name="raw"/>, physical lines unfolded.</summary>
    public static List<string> Unfold(string raw)
    {
        var lines = new List<string>();
        foreach (var logical in Enumerate(raw))
            lines.Add(logical);
        return lines;
    }

    /// <summary>
    /// Lazily unfolds <paramref name="raw"/>. Empty physical lines are skipped, and a
    /// continuation line arriving with no preceding line starts a logical line of its own.
    /// </summary>
    public static IEnumerable<string> Enumerate(string raw)
    {
        if (string.IsNullOrEmpty(raw)) yield break;
        var current = new StringBuilder();
        var open = false;
        var pos = 0;
        // Looping up to and including raw.Length lets a final line with no trailing break be
        // handled by the same code path.
        while (pos <= raw.Length)
        {
            var end = raw.IndexOfAny(LineBreaks, pos);
            if (end < 0) end = raw.Length;
            var length = end - pos;
            if (length > 0)
            {
                var first = raw[pos];
                // A leading space or tab with nothing open starts a new logical line with the
                // whitespace kept.
                if (first is ' ' or '\t' && open)
                    current.Append(raw, pos + 1, length - 1); // continuation, prefix dropped
                else
                {
                    // A logical line is only emitted once the next non-continuation line appears,
                    // since a later line may still extend it.
                    if (open) yield return current.ToString();
                    current.Clear().Append(raw, pos, length);
                    open = true;
                }
            }
            // Ending here also covers text ending in a lone CR or LF, so no empty trailing line is
            // produced.
            if (end >= raw.Length) break;
            pos = end + 1;
            // CRLF is consumed as one break; a bare CR or LF counts as one break too.
            if (raw[end] == '\r' && pos < raw.Length && raw[pos] == '\n') pos++;
        }
        if (open) yield return current.ToString();
    }

    /// <summary>
    /// The value of the first property named <paramref name="propName"/> (case-insensitive,
    /// parameters ignored), trimmed and TEXT-unescaped; empty when there is none.
    /// </summary>
    public static string FindIcsProperty(string raw, string propName)
    {
        foreach (var logical in Enumerate(raw))
        {
            var colon = logical.IndexOf(':');
            if (colon <= 0) continue;
            // Searching for ';' only before the colon keeps semicolons in the value from cutting
            // the name, so "SUMMARY;LANGUAGE=en:a;b" yields name SUMMARY.
            var semicolon = logical.IndexOf(';', 0, colon);
            var name = (semicolon >= 0 ? logical[..semicolon] : logical[..colon]).Trim();
            if (!name.Equals(propName, StringComparison.OrdinalIgnoreCase)) continue;
            // Trimming happens before unescaping, so an escaped "\n" at the ends survives as a
            // newline.
            var value = logical[(colon + 1)..].Trim();
            return UnescapeText(value);
        }
        return string.Empty;
    }

    /// <summary>
    /// RFC 5545 §3.3.11 TEXT unescaping — \n/\N, \,, \; and \\ — with no other backslash
    /// resolution.
    /// </summary>
    public static string UnescapeText(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Any other backslash is copied as is, so "\t" stays two characters and a trailing
            // lone backslash is kept.
            if (c == '\\' && i + 1 < text.Length && text[i + 1] is 'n' or 'N' or ',' or ';' or '\\')
            {
                var next = text[++i];
                result.Append(next is 'n' or 'N' ? '\n' : next);
            }
            else
                result.Append(c);
        }
        return result.ToString();
    }

    private static readonly char[] LineBreaks = ['\r', '\n'];
}
