using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Parameters;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Evribex.Storage;

/// <summary>
/// The X.509 certificates an administrator placed beside the server's key file (*.cer, *.crt,
/// *.pem, *.der), used as trust anchors when S/MIME signatures are verified; and checks for
/// certificates too weak to be trusted.
/// </summary>
public sealed class SignatureVerifierKeyStore
{
    private static readonly string[] CertificateExtensions = [".cer", ".crt", ".pem", ".der"];

    // Signature algorithms on MD2, MD5 or SHA-1.
    private static readonly HashSet<string> WeakSignatureAlgorithmOids = new(StringComparer.Ordinal)
    {
        "1.2.840.113549.1.1.2",  // md2WithRSAEncryption
        "1.2.840.113549.1.1.4",  // md5WithRSAEncryption
        "1.2.840.113549.1.1.5",  // sha1WithRSAEncryption
        "1.3.14.3.2.29",         // sha1WithRSA (OIW)
        "1.2.840.10040.4.3",     // dsaWithSha1
        "1.2.840.10045.4.1",     // ecdsaWithSHA1
    };

    private const int MinimumRsaBits = 2048;
    private const int MinimumEcBits = 256;

    /// <param name="keyFilePath">A file in the key directory (the server secret key file); the
    /// certificates are read from its directory.</param>
    public SignatureVerifierKeyStore(string keyFilePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(keyFilePath));
        var certificates = new List<byte[]>();
        if (directory is not null && Directory.Exists(directory))
        {
            foreach (var file in Directory.EnumerateFiles(directory)
                         .Where(f => CertificateExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                         .OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    using var certificate = X509CertificateLoader.LoadCertificateFromFile(file);
                    certificates.Add(certificate.RawData);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A file that holds no readable certificate is skipped.
                }
            }
        }
        TrustedCertificatesDer = certificates;
    }

    /// <summary>DER encodings of the certificates found.</summary>
    public IReadOnlyList<byte[]> TrustedCertificatesDer { get; }

    /// <summary>
    /// True when a certificate in the CMS SignedData carries a DSA key, an RSA key under 2048 bits
    /// or an EC key under 256 bits. Unreadable data answers false.
    /// </summary>
    public static bool CertificateHasWeakPublicKeyAlgorithm(byte[] cmsSignedData)
        => CertificatesIn(cmsSignedData).Any(cert => cert.GetPublicKey() switch
        {
            RsaKeyParameters rsa => rsa.Modulus.BitLength < MinimumRsaBits,
            DsaPublicKeyParameters => true,
            ECPublicKeyParameters ec => ec.Parameters.Curve.FieldSize < MinimumEcBits,
            _ => false
        });

    /// <summary>
    /// True when a certificate in the CMS SignedData is signed with MD2, MD5 or SHA-1. Unreadable
    /// data answers false.
    /// </summary>
    public static bool CertificateUsesWeakHash(byte[] cmsSignedData)
        => CertificatesIn(cmsSignedData).Any(cert => WeakSignatureAlgorithmOids.Contains(cert.SigAlgOid));

    private static IReadOnlyList<BcX509Certificate> CertificatesIn(byte[] cmsSignedData)
    {
        try
        {
            return new CmsSignedData(cmsSignedData).GetCertificates().EnumerateMatches(null).ToList();
        }
        catch (Exception ex) when (ex is CmsException or IOException or ArgumentException or InvalidCastException)
        {
            return [];
        }
    }
}
