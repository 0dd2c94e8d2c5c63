using Evribex.Security;
using Evribex.Security.MailCrypto;
using Evribex.Storage;

namespace Evribex.Protocols.Security;

/// <summary>The outcome of verifying one S/MIME signed message.</summary>
public sealed record X509SignatureValidationResult(
    MessageAuthenticationStatus Status,
    string? SignerEmailAddress,
    string? SignerCertificateThumbprint,
    bool IsCryptographicallyValid);

/// <summary>
/// Verifies S/MIME signatures with <see cref="SmimeEngine"/>, trusting the certificates of a
/// <see cref="SignatureVerifierKeyStore"/> in addition to the system trust store.
/// </summary>
public sealed class X509SignatureValidator
{
    private readonly MailCryptoUnwrapOptions _options;

    public X509SignatureValidator(SignatureVerifierKeyStore keyStore)
    {
        _options = new MailCryptoUnwrapOptions { TrustedRootsDer = keyStore.TrustedCertificatesDer };
    }

    public X509SignatureValidationResult VerifyClear(SMIMESignatureClassification.ClearSignedMultipart signed)
        => Summarize(SmimeEngine.Verify(signed.Signed, _options));

    public X509SignatureValidationResult VerifyOpaque(SMIMESignatureClassification.OpaqueSignedCms opaque)
        => Summarize(SmimeEngine.VerifyOpaque(opaque.Part, _options).Item2);

    // The first signature speaks for the message. "valid" verifies; a signature whose key is
    // unknown lacks its signer certificate; every other state was checked and is not accepted.
    private static X509SignatureValidationResult Summarize(IReadOnlyList<MailSignatureResult> results)
    {
        var first = results.FirstOrDefault();
        if (first is null) return new X509SignatureValidationResult(MessageAuthenticationStatus.Unknown, null, null, false);
        var status = first.Status switch
        {
            SignatureStatus.Valid => MessageAuthenticationStatus.Valid,
            SignatureStatus.UnknownKey => MessageAuthenticationStatus.MissingSignerCertificate,
            _ => MessageAuthenticationStatus.Invalid
        };
        var thumbprint = first.Certificate is not null ? SmimeEngine.Sha1Thumbprint(first.Certificate) : null;
        return new X509SignatureValidationResult(status, first.SignerEmail, thumbprint, status == MessageAuthenticationStatus.Valid);
    }
}
