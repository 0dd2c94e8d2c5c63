/*
 * Backs MimeKit's BouncyCastle S/MIME engine with certificates and private keys held in two
 * in-memory lists, filled by the constructor and by certificate import. Lookups scan those lists
 * in insertion order and return the first certificate or key the selector matches. Mailbox-based
 * signer and recipient lookup throws and CanSign/CanEncrypt return false, so callers must pass
 * signers and recipients themselves. No CRLs are stored, and stream imports throw
 * NotSupportedException.
 */
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Evribex.Security.MailCrypto;

/// <summary>
/// In-memory S/MIME context backed by injected identities and certificates.
/// Stream-based imports are not supported.
/// </summary>
internal sealed class EvribexSmimeContext : BouncyCastleSecureMimeContext
{
    /// <summary>
    /// Pairs each identity's certificate with its private key so GetPrivateKey can match on the
    /// certificate.
    /// </summary>
    private readonly List<(X509Certificate Cert, AsymmetricKeyParameter Key)> _keys = [];
    /// <summary>
    /// Holds identity chains plus extra and imported certificates; duplicates are kept and the
    /// earliest match wins.
    /// </summary>
    private readonly List<X509Certificate> _certs = [];

    public EvribexSmimeContext(IEnumerable<SmimeIdentity>? identities = null,
                               IEnumerable<X509Certificate>? extraCertificates = null)
    {
        foreach (var id in identities ?? [])
        {
            _keys.Add((id.Certificate, id.PrivateKey));
            _certs.AddRange(id.Chain);
        }
        _certs.AddRange(extraCertificates ?? []);
    }

    protected override X509Certificate GetCertificate(ISelector<X509Certificate> selector) =>
        _certs.FirstOrDefault(c => selector.Match(c))!;

    /// <summary>
    /// When nothing matches, FirstOrDefault yields the default tuple, so the returned key is null.
    /// </summary>
    protected override AsymmetricKeyParameter GetPrivateKey(ISelector<X509Certificate> selector) =>
        _keys.FirstOrDefault(k => selector.Match(k.Cert)).Key;

    protected override ISet<TrustAnchor> GetTrustedAnchors() => new HashSet<TrustAnchor>();
    /// <summary>
    /// The same certificate list also serves as the intermediate store for chain building.
    /// </summary>
    protected override IStore<X509Certificate> GetIntermediateCertificates() =>
        CollectionUtilities.CreateStore(_certs);
    protected override IStore<X509Crl> GetCertificateRevocationLists() =>
        CollectionUtilities.CreateStore(new List<X509Crl>());

    /// <summary>
    /// MaxValue means the empty CRL set is never reported as due for refresh.
    /// </summary>
    protected override DateTime GetNextCertificateRevocationListUpdate(X509Name issuer) => DateTime.MaxValue;

    protected override CmsRecipient? GetCmsRecipient(MailboxAddress mailbox) =>
        throw new CertificateNotFoundException(mailbox, "Recipients are passed explicitly.");

    protected override CmsSigner GetCmsSigner(MailboxAddress mailbox, DigestAlgorithm digestAlgo) =>
        throw new CertificateNotFoundException(mailbox, "Signers are passed explicitly.");

    protected override void UpdateSecureMimeCapabilities(X509Certificate certificate,
                                                         EncryptionAlgorithm[] algorithms,
                                                         DateTime timestamp) { /* no-op */ }

    public override void Import(Stream stream, string password, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public override Task ImportAsync(Stream stream, string password,
                                     CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Appends without a duplicate check; a later-imported certificate is found only if no earlier
    /// one matches the selector.
    /// </summary>
    public override void Import(X509Certificate certificate, CancellationToken cancellationToken = default)
        => _certs.Add(certificate);

    public override void Import(X509Crl crl, CancellationToken cancellationToken = default) { /* no-op */ }

    public override bool CanSign(MailboxAddress signer, CancellationToken cancellationToken = default) => false;
    public override bool CanEncrypt(MailboxAddress mailbox, CancellationToken cancellationToken = default) => false;
}
