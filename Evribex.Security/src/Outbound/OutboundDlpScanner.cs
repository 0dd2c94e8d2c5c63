using MimeKit;

namespace Evribex.Security.Outbound;

/// <summary>
/// Content checks the outbound DLP path makes before scanning a message's text.
/// </summary>
public static partial class OutboundDlpScanner
{
    /// <summary>
    /// True when the message is already end-to-end protected, so its body cannot be read for
    /// DLP rules: S/MIME enveloped data, PGP/MIME (multipart/encrypted) or an inline PGP message.
    /// </summary>
    public static bool IsMessageProtected(MimeMessage message)
    {
        foreach (var entity in message.BodyParts.Prepend(message.Body).Where(e => e is not null))
        {
            var type = entity.ContentType;
            if (type.IsMimeType("multipart", "encrypted"))
                return true;
            if (type.IsMimeType("application", "pkcs7-mime") || type.IsMimeType("application", "x-pkcs7-mime"))
            {
                var smimeType = type.Parameters["smime-type"];
                if (smimeType is null || smimeType.Equals("enveloped-data", StringComparison.OrdinalIgnoreCase)
                    || smimeType.Equals("authEnveloped-data", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        var text = message.TextBody;
        return text is not null && text.Contains("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal);
    }
}
