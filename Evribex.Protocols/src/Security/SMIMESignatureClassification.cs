using MimeKit;
using MimeKit.Cryptography;

namespace Evribex.Protocols.Security;

/// <summary>How a message carries an S/MIME signature (RFC 8551), as found by <see cref="SMIMEDetectorEngine"/>.</summary>
public abstract record SMIMESignatureClassification
{
    /// <summary>No S/MIME signature at the top of the message.</summary>
    public sealed record NotSigned : SMIMESignatureClassification;

    /// <summary>A clear-signed multipart/signed with an application/pkcs7-signature part.</summary>
    public sealed record ClearSignedMultipart(MultipartSigned Signed) : SMIMESignatureClassification;

    /// <summary>An opaque-signed application/pkcs7-mime part (smime-type=signed-data) and its CMS bytes.</summary>
    public sealed record OpaqueSignedCms(ApplicationPkcs7Mime Part, byte[] CmsSignedDataBytes) : SMIMESignatureClassification;
}
