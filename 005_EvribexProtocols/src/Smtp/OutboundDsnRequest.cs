using System.Text;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// RFC 3461 DSN request carried with a queued message: the xtext encoding of ENVID and ORCPT, the
/// spool header that keeps the submitter's RET/ENVID/NOTIFY/ORCPT with the queued bytes, and the
/// check for a relay's DSN capability.
/// </summary>
public static class OutboundDsnRequest
{
    /// <summary>Header prepended to the spooled message holding the DSN request.</summary>
    public const string HeaderName = "X-Evribex-Dsn";

    /// <summary>
    /// RFC 3461 section 4 xtext: characters outside "!" to "~", and "+" and "=", are written as
    /// "+" and two upper-case hex digits.
    /// </summary>
    public static string EncodeXtext(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            if (b < 33 || b > 126 || b == (byte)'+' || b == (byte)'=')
                sb.Append('+').Append(b.ToString("X2"));
            else
                sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>Decodes RFC 3461 xtext; a malformed "+" escape is kept as it stands.</summary>
    public static string DecodeXtext(string value)
    {
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '+' && i + 2 < value.Length
                && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
                continue;
            }
            bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>Whether a relay advertised RFC 3461 <c>DSN</c> in its EHLO reply.</summary>
    public static bool ServerSupportsDsn(IEnumerable<string>? capabilities)
    {
        if (capabilities is null) return false;
        return capabilities.Any(c => (c ?? string.Empty).Trim().Equals("DSN", StringComparison.OrdinalIgnoreCase)
            || (c ?? string.Empty).Trim().StartsWith("DSN ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prepends the <see cref="HeaderName"/> line with the policy's MAIL FROM parameters and, for
    /// each recipient entry, its RCPT TO parameters, so the queued copy keeps the request.
    /// </summary>
    public static byte[] PrependHeader(byte[] raw, OutboundDsnPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var parts = new List<string>();
        var mail = policy.FormatMailFromParams().Trim();
        if (mail.Length > 0) parts.Add(mail);
        foreach (var recipient in policy.Recipients.Keys)
        {
            var rcpt = policy.FormatRcptToParams(recipient).Trim();
            parts.Add("RCPT=" + EncodeXtext(recipient) + (rcpt.Length > 0 ? " " + rcpt : string.Empty));
        }
        var header = Encoding.ASCII.GetBytes(HeaderName + ": " + string.Join("; ", parts) + "\r\n");
        var result = new byte[header.Length + raw.Length];
        Buffer.BlockCopy(header, 0, result, 0, header.Length);
        Buffer.BlockCopy(raw, 0, result, header.Length, raw.Length);
        return result;
    }
}
