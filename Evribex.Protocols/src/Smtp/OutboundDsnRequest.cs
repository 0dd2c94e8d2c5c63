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

    /// <summary>
    /// Takes the <see cref="HeaderName"/> line that <see cref="PrependHeader"/> put in front of a
    /// queued message back off and rebuilds the DSN request from it. Without that line the policy
    /// is null and the bytes come back unchanged.
    /// </summary>
    public static byte[] TakeHeader(byte[] raw, out OutboundDsnPolicy? policy)
    {
        policy = null;
        var prefix = Encoding.ASCII.GetBytes(HeaderName + ": ");
        if (raw is null || raw.Length < prefix.Length || !raw.AsSpan(0, prefix.Length).SequenceEqual(prefix))
            return raw;
        var lineEnd = raw.AsSpan().IndexOf("\r\n"u8);
        if (lineEnd < 0)
            return raw;
        var value = Encoding.ASCII.GetString(raw, prefix.Length, lineEnd - prefix.Length);
        var returnMode = DsnReturnMode.Unspecified;
        string? envId = null;
        var recipients = new List<(string Address, DsnRecipientSpec Spec)>();
        foreach (var part in value.Split("; ", StringSplitOptions.RemoveEmptyEntries))
        {
            string? recipient = null;
            var notify = DsnNotifyFlags.Unspecified;
            string? orcpt = null;
            foreach (var parameter in part.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (parameter.StartsWith("RCPT=", StringComparison.Ordinal))
                    recipient = DecodeXtext(parameter[5..]);
                else if (parameter.Equals("RET=FULL", StringComparison.OrdinalIgnoreCase))
                    returnMode = DsnReturnMode.Full;
                else if (parameter.Equals("RET=HDRS", StringComparison.OrdinalIgnoreCase))
                    returnMode = DsnReturnMode.Hdrs;
                else if (parameter.StartsWith("ENVID=", StringComparison.OrdinalIgnoreCase))
                    envId = DecodeXtext(parameter[6..]);
                else if (parameter.StartsWith("NOTIFY=", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var word in parameter[7..].Split(','))
                        notify |= word.ToUpperInvariant() switch
                        {
                            "NEVER" => DsnNotifyFlags.Never,
                            "SUCCESS" => DsnNotifyFlags.Success,
                            "FAILURE" => DsnNotifyFlags.Failure,
                            "DELAY" => DsnNotifyFlags.Delay,
                            _ => DsnNotifyFlags.Unspecified,
                        };
                }
                else if (parameter.StartsWith("ORCPT=", StringComparison.OrdinalIgnoreCase) && parameter.IndexOf(';') is var semi and > 6)
                    orcpt = parameter[6..semi] + ";" + DecodeXtext(parameter[(semi + 1)..]);
            }
            if (recipient is not null)
                recipients.Add((recipient, new DsnRecipientSpec(notify, orcpt)));
        }
        policy = new OutboundDsnPolicy { ReturnMode = returnMode, EnvId = envId };
        foreach (var (address, spec) in recipients)
            policy.Recipients[OutboundDsnPolicy.NormalizeBare(address)] = spec;
        return raw[(lineEnd + 2)..];
    }
}
