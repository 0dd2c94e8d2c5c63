using System.Text.RegularExpressions;

namespace Evribex.Server.Services.Notifications;

public static partial class SmsText
{
    public const int MaxSegments = 9;

    // Basic GSM-7 alphabet (3GPP TS 23.038) plus the escape-only extension table: each extension
    // character occupies two septets of a segment.
    private const string GsmBasic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    private const string GsmExtension = "^{}\\[~]|€\f";

    public static bool IsGsm7(string text) =>
        text.All(c => GsmBasic.Contains(c) || GsmExtension.Contains(c));

    public static int Units(string text, bool gsm)
    {
        if (!gsm)
            return text.Length;
        int units = 0;
        foreach (var c in text)
            units += GsmExtension.Contains(c) ? 2 : 1;
        return units;
    }

    // Segment budget: 160 units (GSM-7) or 70 chars (UCS-2) in one segment,
    // 67/153 per segment in a concatenated message - a 153-unit budget in a single segment is
    // the classic trap that splits the message into two.
    public static (bool Gsm, int Units, int Segments) Measure(string text)
    {
        var gsm = IsGsm7(text);
        int units = Units(text, gsm);
        int single = gsm ? 160 : 70;
        int multi = gsm ? 153 : 67;
        // Example: 161 GSM units exceed 160, so (161 + 152) / 153 = 2 segments. Empty text still
        // counts as one segment.
        int segments = units == 0 ? 1 : units <= single ? 1 : (units + multi - 1) / multi;
        return (gsm, units, segments);
    }

    /// <summary>
    /// Example: three GSM segments hold 3 * 153 = 459 units, while one UCS-2 segment holds 70.
    /// </summary>
    public static int Capacity(bool gsm, int segments) =>
        segments <= 1 ? (gsm ? 160 : 70) : segments * (gsm ? 153 : 67);

    // Truncates a message to the segment budget, reserving room for the ellipsis.
    public static string Fit(string text, int maxSegments, bool forceGsm = false)
    {
        // CRLF becomes LF so each line break costs one unit, not two.
        text = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
        // Transliteration runs before the capacity check, so the budget is measured on the text
        // that is actually sent.
        if (forceGsm)
            text = ToGsm(text);

        // Zero or negative limits become one segment, and larger ones are capped at MaxSegments.
        maxSegments = Math.Clamp(maxSegments, 1, MaxSegments);
        bool gsm = IsGsm7(text);
        int capacity = Capacity(gsm, maxSegments);
        if (Units(text, gsm) <= capacity)
            return text;

        var sb = new System.Text.StringBuilder();
        int units = 0;
        foreach (var c in text)
        {
            int cost = gsm && GsmExtension.Contains(c) ? 2 : 1;
            // Three units stay free for the "..." suffix, and a high surrogate needs room for its
            // low half too, so a pair is taken whole or not at all.
            if (units + cost > capacity - 3 || (char.IsHighSurrogate(c) && units + 2 > capacity - 3))
                break;
            sb.Append(c);
            units += cost;
        }
        if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1]))
            sb.Length--;
        return sb.ToString().TrimEnd() + "...";
    }

    // Replaces non-GSM-7 characters with transliterations so the whole message travels in the
    // 160-character GSM-7 encoding. Characters with no sensible latin equivalent are dropped.
    public static string ToGsm(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (GsmBasic.Contains(c) || GsmExtension.Contains(c))
            {
                sb.Append(c);
                continue;
            }
            // Unlisted printable ASCII is kept as is. Control characters and other unlisted
            // characters are removed.
            sb.Append(c switch
            {
                '`' or '´' or '‘' or '’' or '‚' => "'",
                '«' or '»' or '“' or '”' or '„' => "\"",
                '–' or '—' or '−' => "-",
                '…' => "...",
                '·' or '•' => "-",
                '\t' or '\u00A0' => " ",
                'á' or 'â' or 'ã' => "a",
                'Á' or 'À' or 'Â' or 'Ã' => "A",
                'ê' or 'ë' => "e",
                'È' or 'Ê' or 'Ë' => "E",
                'í' or 'î' or 'ï' => "i",
                'ó' or 'ô' or 'õ' => "o",
                'ú' or 'û' => "u",
                'ç' => "c",
                _ => c < 128 && !char.IsControl(c) ? c.ToString() : string.Empty
            });
        }
        return sb.ToString();
    }

    // Alphanumeric originator: max 11 chars, at least one letter (so it does not look like a number).
    [GeneratedRegex(@"^(?=.*[A-Za-z])[A-Za-z0-9 .\-_&]{1,11}$", RegexOptions.CultureInvariant)]
    private static partial Regex AlphaOriginatorRegex();

    /// <summary>
    /// Checks a sender id: an alphanumeric name of 1 to 11 characters with at least one letter, or a
    /// phone number of up to 15 digits (optionally with a leading plus). Null when valid, else the reason.
    /// </summary>
    public static string? ValidateOriginator(string? originator)
    {
        var o = (originator ?? string.Empty).Trim();
        if (o.Length == 0)
            return "The SMS sender (originator) is missing.";
        var digits = o.StartsWith('+') ? o[1..] : o;
        if (digits.Length > 0 && digits.All(char.IsAsciiDigit))
            return digits.Length <= 15 ? null : "A numeric SMS sender has at most 15 digits.";
        return AlphaOriginatorRegex().IsMatch(o)
            ? null
            : "An alphanumeric SMS sender has 1 to 11 characters (letters, digits, space, . - _ &) and at least one letter.";
    }
}
