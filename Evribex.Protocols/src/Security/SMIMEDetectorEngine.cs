/*
 * Sorts a message's top-level body into one of three S/MIME cases: a clear-signed multipart, an
 * opaque signed-data part decoded straight away, or not signed. Nested parts are never examined.
 */
using MimeKit;
using MimeKit.Cryptography;
using Evribex.Security.MailCrypto;

namespace Evribex.Protocols.Security;

/// <summary>Finds the S/MIME signature form of a message's top-level body.</summary>
public sealed class SMIMEDetectorEngine
{
    public SMIMESignatureClassification Classify(MimeMessage message)
    {
        switch (message.Body)
        {
            // The protocol check trims, lowercases and uses a substring match. A missing parameter
            // is treated as empty, never matches, and the body falls through to NotSigned.
            case MultipartSigned signed when (signed.ContentType.Parameters["protocol"] ?? string.Empty)
                .Trim().ToLowerInvariant().Contains("pkcs7-signature"):
                return new SMIMESignatureClassification.ClearSignedMultipart(signed);
            case ApplicationPkcs7Mime pkcs7 when pkcs7.SecureMimeType == SecureMimeType.SignedData:
                return new SMIMESignatureClassification.OpaqueSignedCms(pkcs7, SmimeEngine.Decode(pkcs7));
            default:
                return new SMIMESignatureClassification.NotSigned();
        }
    }
}
