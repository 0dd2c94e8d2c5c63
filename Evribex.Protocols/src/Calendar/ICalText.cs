/*
 * Converts between plain text and escaped iCalendar TEXT. Escape backslash-escapes backslashes,
 * semicolons and commas and writes every line break as \n, and Unescape reverses this. SplitList
 * cuts on unescaped commas, then unescapes, trims and drops empty items.
 */
using System.Text;

namespace Evribex.Protocols.Calendar;

/// <summary>iCalendar/vCard TEXT escaping (RFC 5545 §3.3.11) and list splitting.</summary>
public static class ICalText
{
    /// <summary>
    /// Backslash is escaped first so the later escapes aren't doubled, and CRLF is replaced before
    /// lone LF or CR so it becomes one \n.
    /// </summary>
    public static string Escape(string s) => s.Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace(";", "\\;", StringComparison.Ordinal)
        .Replace(",", "\\,", StringComparison.Ordinal)
        .Replace("\r\n", "\\n", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\r", "\\n", StringComparison.Ordinal);

    public static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0)
            return s;
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                // Any escaped character is kept literally, so \; gives ; and \N gives a newline,
                // while a trailing lone backslash stays as it is.
                var c = s[++i];
                sb.Append(c is 'n' or 'N' ? '\n' : c);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>Splits a TEXT value on unescaped commas (list properties such as CATEGORIES).</summary>
    public static List<string> SplitList(string raw)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] == '\\' && i + 1 < raw.Length)
            {
                // Escape pairs are copied intact so an escaped comma never splits an item, and
                // Unescape resolves them afterwards.
                cur.Append(raw[i]).Append(raw[++i]);
                continue;
            }
            if (raw[i] == ',')
            {
                parts.Add(Unescape(cur.ToString()).Trim());
                cur.Clear();
            }
            else cur.Append(raw[i]);
        }
        parts.Add(Unescape(cur.ToString()).Trim());
        return parts.Where(x => x.Length > 0).ToList();
    }
}
