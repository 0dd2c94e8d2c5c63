/*
 * Helpers for writing iCalendar text: Esc escapes text values, Line appends a CRLF-terminated
 * content line folded to at most 75 UTF-8 octets per physical line, three formatters render
 * DateTime in invariant basic format, and Hash derives a fixed-length hex token from a string.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

internal static class PstIcs
{
    public static readonly string[] Days = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

    /// <summary>
    /// Backslash is doubled first so the backslashes added by later replacements are not escaped
    /// again; CRLF is replaced before lone LF and CR so a Windows line break yields one \n, not
    /// two.
    /// </summary>
    public static string Esc(string? s) => (s ?? "")
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");

    // RFC 5545 §3.1: fold lines longer than 75 octets (UTF-8) on code-point boundaries.
    public static void Line(StringBuilder sb, string line)
    {
        if (Encoding.UTF8.GetBytes(line).Length <= 75) { sb.Append(line).Append("\r\n"); return; }
        // The first physical line may hold 75 octets, and each continuation holds 74 because its
        // leading space counts too, so 100 ASCII characters become 75, then a space plus 25.
        int i = 0, limit = 75;
        bool first = true;
        while (i < line.Length)
        {
            // Consume whole code points only: 4-byte UTF-8 scalars (e.g. emoji)
            // occupy two UTF-16 units, so never separate that surrogate pair.
            int take = 0, bytes = 0;
            while (i + take < line.Length)
            {
                int units = char.IsHighSurrogate(line[i + take]) && i + take + 1 < line.Length ? 2 : 1;
                int next = Encoding.UTF8.GetByteCount(line.AsSpan(i + take, units));
                if (bytes + next > limit) break;
                bytes += next; take += units;
            }
            if (take == 0) take = 1; // single scalar larger than the limit, unavoidable
            if (!first) sb.Append(' ');
            sb.Append(line, i, take).Append("\r\n");
            i += take; first = false; limit = 74;
        }
    }

    public static string Utc(DateTime utc) => utc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
    public static string Local(DateTime local) => local.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
    public static string Date(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the first 32 lowercase hex digits, which are 128 of the 256 hash bits.
    /// </summary>
    public static string Hash(string s)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 32);
}
