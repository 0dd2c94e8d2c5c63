using System.Text;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// Pulls keys out of a vCard (RFC 6350) — its <c>KEY</c> property — and ties them to the
/// card's <c>EMAIL</c> addresses.
///
/// <para>A key is taken from a <c>data:</c> URI, from a value marked <c>ENCODING=B</c>, or
/// from a raw <c>-----BEGIN</c> block. Its kind comes from the parameters or the media type,
/// and otherwise from parsing the key bytes.</para>
///
/// <para>vCard parameters are compared upper-cased, so their case does not matter.</para>
/// </summary>
public static class VCardKeyExtractor
{
    public sealed record VCardKey(IReadOnlyList<string> Emails, string Kind, byte[] Data);

    /// <summary>Anything we couldn't parse is skipped rather than failing the whole card.</summary>
    public static IReadOnlyList<VCardKey> Extract(string raw)
    {
        // Cheap pre-filter: a card without the text "KEY" anywhere cannot have a KEY property. The
        // text may also appear elsewhere, so this only rejects cards.
        if (string.IsNullOrEmpty(raw) || raw.IndexOf("KEY", StringComparison.OrdinalIgnoreCase) < 0)
            return Array.Empty<VCardKey>();

        var lines = Unfold(raw);
        var emails = new List<string>();
        var keyLines = new List<(string? KindHint, byte[] Data)>();

        foreach (var line in lines)
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;

            var name = line[..colon];
            var value = line[(colon + 1)..].Trim();

            // Parameters — `TYPE=X`, `TYPE=X,Y`, `ENCODING=B`…
            var parts = name.Split(';');
            var prop = parts[0];
            // Drops a group prefix, so "item1.EMAIL" is read as EMAIL.
            var dot = prop.LastIndexOf('.');
            if (dot >= 0) prop = prop[(dot + 1)..];
            prop = prop.ToUpperInvariant();

            var parameters = parts.Skip(1).Select(p => p.ToUpperInvariant()).ToList();

            if (prop == "EMAIL")
            {
                // Lower-cased so that case variants of one address merge in the Distinct below.
                var mail = value.Trim().ToLowerInvariant();
                // 7 is the length of "mailto:".
                if (mail.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) mail = mail[7..];
                if (mail.Contains('@')) emails.Add(mail);
                continue;
            }

            if (prop != "KEY") continue;

            byte[]? bytes = null;
            // Substring match, so "TYPE=APPLICATION/PGP-KEYS" gives "pgp". A data: media type
            // below overrides this.
            string? kind = parameters.Any(p => p.Contains("PGP")) ? "pgp"
                         : parameters.Any(p => p.Contains("X509") || p.Contains("PKIX")) ? "smime"
                         : null;

            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = value.IndexOf(',');
                if (comma > 0)
                {
                    // The text between "data:" and the first comma, e.g.
                    // "application/pgp-keys;base64".
                    var meta = value.Substring(5, comma - 5).ToLowerInvariant();
                    if (meta.Contains("pgp")) kind = "pgp";
                    else if (meta.Contains("x509") || meta.Contains("pkix") || meta.Contains("pkcs")) kind = "smime";
                    // If the media part lacks base64, or the payload is not valid base64, the
                    // percent-decoded text is used as UTF-8 bytes.
                    bytes = TryBase64(meta.Contains("base64") ? value[(comma + 1)..] : null)
                         ?? Encoding.UTF8.GetBytes(Uri.UnescapeDataString(value[(comma + 1)..]));
                }
            }
            else if (parameters.Any(p => p.Contains("ENCODING=B") || p.Contains("ENCODING=BASE64")))
            {
                bytes = TryBase64(value);
            }
            else if (value.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                // Some exporters emit a raw PGP block; line breaks may be literal \n (§ 3.4).
                bytes = Encoding.ASCII.GetBytes(value.Replace("\\n", "\n").Replace("\\N", "\n"));
            }

            // Values that are empty or could not be decoded are dropped.
            if (bytes is { Length: > 0 })
                keyLines.Add((kind, bytes));
        }

        var result = new List<VCardKey>();
        // Addresses are gathered over the whole card first, so EMAIL may follow KEY. Keys are
        // dropped when the card has no address.
        if (emails.Count == 0) return result;

        foreach (var (kindHint, data) in keyLines)
        {
            var kind = kindHint ?? Detect(data);
            if (kind is not null)
                result.Add(new VCardKey(emails.Distinct().ToList(), kind, data));
        }

        return result;
    }

    /// <summary>
    /// Tries OpenPGP first, then S/MIME. Returns null when neither yields anything.
    /// </summary>
    private static string? Detect(byte[] data)
    {
        try
        {
            var (pub, sec) = Evribex.Security.MailCrypto.PgpEngine.ParseKeys(data);
            if (pub.Count + sec.Count > 0) return "pgp";
        }
        catch (Evribex.Security.MailCrypto.MailCryptoException) { }
        try { return Evribex.Security.MailCrypto.SmimeEngine.ParseCertificates(data).Count > 0 ? "smime" : null; }
        catch (Evribex.Security.MailCrypto.MailCryptoException) { return null; }
    }

    /// <summary>Decodes base64 after dropping all whitespace; null when it isn't valid base64.</summary>
    private static byte[]? TryBase64(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return Convert.FromBase64String(new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray())); }
        catch (FormatException) { return null; }
    }

    /// <summary>RFC 6350 § 3.2: a line beginning with space/tab continues the previous one.</summary>
    private static List<string> Unfold(string raw)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        foreach (var line in raw.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                // Removes exactly one leading space or tab.
                current.Append(line, 1, line.Length - 1);
                continue;
            }

            // Empty lines are never emitted.
            if (current.Length > 0) lines.Add(current.ToString());
            current.Clear().Append(line);
        }
        if (current.Length > 0) lines.Add(current.ToString());
        return lines;
    }
}
