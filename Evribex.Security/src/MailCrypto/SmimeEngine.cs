using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using X509ChainStatusFlags = System.Security.Cryptography.X509Certificates.X509ChainStatusFlags;

namespace Evribex.Security.MailCrypto;

using MimeKit;
using MimeKit.Cryptography;

/// <summary>
/// S/MIME operations on top of MimeKit and BouncyCastle: PKCS#12 import and export,
/// certificate inspection, signing, encryption, decryption and signature verification
/// with local X.509 chain validation.
/// </summary>
public static class SmimeEngine
{
    public const string EmailProtectionOid = "1.3.6.1.5.5.7.3.4";
    private const string AnyExtendedKeyUsageOid = "2.5.29.37.0";

    public static SmimeIdentity LoadPkcs12(byte[] pkcs12, string password)
    {
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        try
        {
            using MemoryStream ms = new(pkcs12, writable: false);
            // A null password is read as an empty one.
            store.Load(ms, (password ?? string.Empty).ToCharArray());
        }
        catch (Exception ex) when (ex is IOException or PkcsException or InvalidCastException or ArgumentException or InvalidOperationException or CryptoException)
        {
            throw new MailCryptoException("PKCS12_UNREADABLE", "The PKCS#12 file could not be opened (wrong password or damaged file).", ex);
        }

        SmimeIdentity? best = null;
        int bestScore = int.MinValue;
        foreach (string alias in store.Aliases)
        {
            if (!store.IsKeyEntry(alias))
                continue;
            AsymmetricKeyParameter? key = store.GetKey(alias)?.Key;
            if (key is null || !key.IsPrivate)
                continue;
            // chain[0] is treated as the leaf. If there is no chain, the entry's single
            // certificate is used instead.
            List<X509Certificate> chain = (store.GetCertificateChain(alias) ?? Array.Empty<X509CertificateEntry>())
                .Select(e => e.Certificate).ToList();
            if (chain.Count == 0)
            {
                X509CertificateEntry? single = store.GetCertificate(alias);
                if (single is not null)
                    chain.Add(single.Certificate);
            }
            // An entry whose key does not match its leaf is skipped rather than rejected, so a
            // file with one bad entry and one good entry still loads.
            if (chain.Count == 0 || !PrivateKeyMatches(chain[0], key))
                continue;

            // Candidates are ranked by weight: a certificate with a mail address (4) beats one
            // that is only valid now (2), which beats one with only the email-protection EKU (1).
            // The maximum is 7. On a tie, the first alias in store order is kept, because the test
            // is strictly greater.
            int score = 0;
            if (GetEmails(chain[0]).Count > 0)
                score += 4;
            if (chain[0].IsValidNow)
                score += 2;
            if (AllowsEmailProtection(chain[0]))
                score++;
            if (score > bestScore)
            {
                bestScore = score;
                best = new SmimeIdentity { Chain = chain, PrivateKey = key };
            }
        }

        return best ?? throw new MailCryptoException("NO_PRIVATE_KEY", "The file contains no certificate with a matching private key.");
    }

    public static byte[] ExportPkcs12(SmimeIdentity identity, string password)
    {
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        X509CertificateEntry[] entries = identity.Chain.Select(c => new X509CertificateEntry(c)).ToArray();
        store.SetKeyEntry("smime", new AsymmetricKeyEntry(identity.PrivateKey), entries);
        using MemoryStream ms = new();
        // The password is not null-coalesced here as it is in LoadPkcs12, so a null password
        // throws instead of producing an empty-password file.
        store.Save(ms, password.ToCharArray(), new Org.BouncyCastle.Security.SecureRandom());
        return ms.ToArray();
    }

    public static byte[] EncodePrivateKey(AsymmetricKeyParameter key)
    {
        return PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded();
    }

    public static AsymmetricKeyParameter DecodePrivateKey(byte[] pkcs8)
    {
        return Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pkcs8);
    }

    public static IReadOnlyList<X509Certificate> ParseCertificates(byte[] data)
    {
        try
        {
            return new X509CertificateParser().ReadCertificates(data)?.ToList() ?? [];
        }
        catch (Exception ex) when (ex is IOException or Org.BouncyCastle.Security.Certificates.CertificateException or ArgumentException or InvalidCastException)
        {
            throw new MailCryptoException("CERTIFICATE_UNREADABLE", "The certificate could not be read.", ex);
        }
    }

    public static X509Certificate ParseCertificate(byte[] der)
    {
        return new X509CertificateParser().ReadCertificate(der) ?? throw new MailCryptoException("CERTIFICATE_UNREADABLE", "The certificate could not be read.");
    }

    /// <summary>
    /// Whether <paramref name="key"/> is the private counterpart of the certificate's public
    /// key — compares the public values; key types that can not be compared count as a match.
    /// </summary>
    public static bool PrivateKeyMatches(X509Certificate cert, AsymmetricKeyParameter key)
    {
        AsymmetricKeyParameter pub = cert.GetPublicKey();
        if (pub is RsaKeyParameters rsaPub)
            return key is RsaPrivateCrtKeyParameters priv
                ? rsaPub.Modulus.Equals(priv.Modulus) && rsaPub.Exponent.Equals(priv.PublicExponent)
                : key is not RsaKeyParameters rsaPriv || rsaPub.Modulus.Equals(rsaPriv.Modulus);
        // Q is recomputed as G·D and compared with the certificate's point. Both sides are
        // normalised, so two projective representations of the same point compare equal.
        if (pub is ECPublicKeyParameters ecPub)
            return key is not ECPrivateKeyParameters ecPriv ||
                   ecPriv.Parameters.G.Multiply(ecPriv.D).Normalize().Equals(ecPub.Q.Normalize());
        return true;
    }

    /// <summary>
    /// The cert's email identities: the rfc822Name entries of the SubjectAlternativeName
    /// extension first (RFC 3850: the mailbox SHOULD be in the SAN; the subject DN is
    /// deprecated for this use), then the emailAddress RDNs of the subject. Both are
    /// normalised (trimmed, lower-cased) and de-duplicated.
    /// </summary>
    public static IReadOnlyList<string> GetEmails(X509Certificate cert)
    {
        List<string> emails = [];
        try
        {
            IList<IList<object>>? san = cert.GetSubjectAlternativeNames();
            if (san is not null)
                foreach (IList<object> entry in san)
                    if (entry.Count >= 2 && entry[0] is int type && type == 1 &&
                        entry[1] is string rfc822 && rfc822.Contains('@'))
                        emails.Add(rfc822.Trim().ToLowerInvariant());
        }
        catch (Org.BouncyCastle.Security.Certificates.CertificateParsingException)
        {
            // malformed SAN — fall back to the subject DN below
        }
        foreach (string value in cert.SubjectDN.GetValueList(X509Name.EmailAddress))
            if (value.Contains('@'))
                emails.Add(value.Trim().ToLowerInvariant());
        // Both sources are already lower-cased, so Distinct keeps the first occurrence. SAN
        // entries therefore stay ahead of subject-DN entries.
        return [.. emails.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    public static string? GetCommonName(X509Certificate cert)
    {
        return cert.SubjectDN.GetValueList(X509Name.CN).FirstOrDefault();
    }

    public static string Sha256Fingerprint(X509Certificate cert)
    {
        return Convert.ToHexString(SHA256.HashData(cert.GetEncoded()));
    }

    public static string Sha1Thumbprint(X509Certificate cert)
    {
        return Convert.ToHexString(SHA1.HashData(cert.GetEncoded()));
    }

    public static string KeyAlgorithm(X509Certificate cert)
    {
        return cert.GetPublicKey() switch
        {
            RsaKeyParameters r => $"RSA {r.Modulus.BitLength}",
            ECPublicKeyParameters e => $"EC {e.Parameters.Curve.FieldSize}",
            _ => cert.SigAlgName
        };
    }

    /// <summary>
    /// No EKU extension at all counts as allowed (RFC 5280: the extension is optional).
    /// EKUs present: need emailProtection or anyEKU.
    /// </summary>
    public static bool AllowsEmailProtection(X509Certificate cert)
    {
        IList<DerObjectIdentifier>? eku = cert.GetExtendedKeyUsage();
        return eku is null || eku.Count == 0 ||
               eku.Any(o => o.Id == EmailProtectionOid || o.Id == AnyExtendedKeyUsageOid);
    }

    /// <summary>
    /// No KeyUsage extension counts as allowed (RFC 5280). Otherwise encryption needs the
    /// bit matching the key type (RSA → keyEncipherment, EC → keyAgreement).
    /// </summary>
    public static bool CanEncryptTo(X509Certificate cert)
    {
        bool[]? usage = cert.GetKeyUsage();
        if (usage is null)
            return true;
        // The indices follow RFC 5280 KeyUsage bit order: 0 digitalSignature, 1 nonRepudiation, 2
        // keyEncipherment, 4 keyAgreement. A bit array too short to hold the required bit counts
        // as not allowed.
        return cert.GetPublicKey() is ECPublicKeyParameters
            ? usage.Length > 4 && usage[4]
            : usage.Length > 2 && usage[2];
    }

    public static bool CanSignWith(X509Certificate cert)
    {
        bool[]? usage = cert.GetKeyUsage();
        // The length test requires at least two bits even when only bit 0 would be read, so a
        // one-element array returns false even when digitalSignature is set.
        return usage is null || (usage.Length > 1 && (usage[0] || usage[1]));
    }

    /// <summary>
    /// Why a recipient certificate can not receive S/MIME, or null when it can.
    /// </summary>
    public static string? EncryptionProblem(X509Certificate cert, string? address)
    {
        // Recipient checks use the present time, unlike signature checks, which use the signing
        // time. The first failing check is the one reported.
        if (!cert.IsValidNow)
            return "expired";
        if (!CanEncryptTo(cert))
            return "keyUsage";
        if (!AllowsEmailProtection(cert))
            return "extendedKeyUsage";
        // The address is compared after trimming and lower-casing, the same normalisation
        // GetEmails applies. A null or empty address skips the comparison.
        if (!string.IsNullOrEmpty(address) && !GetEmails(cert).Contains(address.Trim().ToLowerInvariant()))
            return "addressMismatch";
        return null;
    }

    public static MultipartSigned Sign(MimeEntity entity, SmimeIdentity signer)
    {
        using EvribexSmimeContext ctx = new();
        CmsSigner signerInfo = new(signer.Chain, signer.PrivateKey)
        {
            DigestAlgorithm = DigestAlgorithm.Sha256
        };
        return MultipartSigned.Create(ctx, signerInfo, entity);
    }

    /// <summary>
    /// The ciphers are listed in order of preference, strongest first, for each recipient.
    /// </summary>
    private static readonly EncryptionAlgorithm[] PreferredCiphers =
        { EncryptionAlgorithm.Aes256, EncryptionAlgorithm.Aes192, EncryptionAlgorithm.Aes128 };

    /// <summary>
    /// Dedup recipients by certificate fingerprint. A duplicate RecipientIdentifier makes
    /// CMS reject the whole message with a cryptic CmsException.
    /// </summary>
    public static ApplicationPkcs7Mime Encrypt(MimeEntity entity, IEnumerable<X509Certificate> recipients)
    {
        using EvribexSmimeContext ctx = new();
        CmsRecipientCollection cms = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (X509Certificate cert in recipients)
            if (seen.Add(Sha256Fingerprint(cert)))
                cms.Add(new CmsRecipient(cert) { EncryptionAlgorithms = PreferredCiphers });
        if (cms.Count == 0)
            throw new MailCryptoException("NO_RECIPIENT_CERTIFICATES", "No recipient certificate for S/MIME encryption.");
        return ApplicationPkcs7Mime.Encrypt(ctx, cms, entity);
    }

    /// <summary>
    /// Receiving side of Encrypt: tries the given identities of the mailbox.
    /// </summary>
    public static MimeEntity Decrypt(ApplicationPkcs7Mime encrypted, IReadOnlyList<SmimeIdentity> identities)
    {
        // Checked before creating the context, so "no keys" is reported apart from "no key
        // matches".
        if (identities.Count == 0)
            throw new MailCryptoException("NO_PRIVATE_KEY", "No S/MIME private key is available for this mailbox.");
        using EvribexSmimeContext ctx = new(identities: identities);
        try
        {
            return encrypted.Decrypt(ctx);
        }
        catch (Exception ex) when (ex is Org.BouncyCastle.Cms.CmsException or CertificateNotFoundException
                                      or PrivateKeyNotFoundException or CryptoException
                                      or ArgumentException or IOException or FormatException)
        {
            throw new MailCryptoException("NO_MATCHING_KEY", "None of the S/MIME keys of this mailbox can decrypt the message.", ex);
        }
    }

    public static IReadOnlyList<MailSignatureResult> Verify(MultipartSigned signed, MailCryptoUnwrapOptions options)
    {
        List<X509Certificate> extra = CertificatesInSignature(signed);
        using EvribexSmimeContext ctx = new(extraCertificates: extra);
        DigitalSignatureCollection sigs;
        try
        {
            sigs = signed.Verify(ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return [new MailSignatureResult { Method = "smime", Status = "invalid", Reason = "signatureUnreadable" }];
        }
        return Describe(sigs, extra, options);
    }

    public static (MimeEntity, IReadOnlyList<MailSignatureResult>) VerifyOpaque(ApplicationPkcs7Mime signedData, MailCryptoUnwrapOptions options)
    {
        // Certificates come from the decoded CMS blob itself. If the blob cannot be parsed,
        // CertificatesInCms returns an empty list and verification still runs.
        List<X509Certificate> extra = CertificatesInCms(Decode(signedData));
        using EvribexSmimeContext ctx = new(extraCertificates: extra);
        try
        {
            DigitalSignatureCollection sigs = signedData.Verify(ctx, out MimeEntity content);
            return (content, Describe(sigs, extra, options));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The content is null in this path. Callers must check the result before using it.
            return (null!, [new MailSignatureResult { Method = "smime", Status = "invalid", Reason = "signatureUnreadable" }]);
        }
    }

    /// <summary>
    /// The content type (an OID) of a CMS blob, or null when <paramref name="raw"/> does not
    /// parse as a ContentInfo.
    /// </summary>
    public static string? CmsContentType(byte[] raw)
    {
        try
        {
            return ContentInfo.GetInstance(Asn1Object.FromByteArray(raw)).ContentType.Id;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidCastException)
        {
            return null;
        }
    }

    public static byte[] Decode(MimePart part)
    {
        using MemoryStream ms = new();
        part.Content?.DecodeTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The certificates carried in the CMS part (the second part) of a multipart/signed
    /// message, so that signers whose chain is not in any store can still be chained.
    /// </summary>
    private static List<X509Certificate> CertificatesInSignature(MultipartSigned signed)
    {
        // Anything other than a MimePart in the second position yields no extra certificates.
        if (signed.Count >= 2 && signed[1] is MimePart cms)
            return CertificatesInCms(Decode(cms));
        return [];
    }

    private static List<X509Certificate> CertificatesInCms(byte[] raw)
    {
        try
        {
            // EnumerateMatches(null) returns every certificate in the store, not only the
            // signer's.
            return new Org.BouncyCastle.Cms.CmsSignedData(raw).GetCertificates().EnumerateMatches(null).ToList();
        }
        catch (Exception ex) when (ex is Org.BouncyCastle.Cms.CmsException or IOException or ArgumentException or InvalidCastException)
        {
            return [];
        }
    }

    /// <summary>
    /// One result per signature. Structural failure (missing signer certificate →
    /// "unknownKey", broken signature → "invalid") is kept apart from policy outcomes
    /// (wrong address, expiry, untrusted chain, revocation).
    /// </summary>
    private static List<MailSignatureResult> Describe(DigitalSignatureCollection sigs, IReadOnlyList<X509Certificate> extra, MailCryptoUnwrapOptions options)
    {
        List<MailSignatureResult> results = [];
        foreach (IDigitalSignature sig in sigs)
        {
            MailSignatureResult r = new() { Method = "smime", ExtraCertificates = extra };
            // CreationDate of default means the signature carries no signing time, so it becomes
            // null. Constructing the DateTimeOffset can throw ArgumentException at the extreme
            // ends of the range, and then the signing time is left unset.
            try { r.SignedAtUtc = sig.CreationDate == default ? null : new DateTimeOffset(DateTime.SpecifyKind(sig.CreationDate, DateTimeKind.Utc)); }
            catch (ArgumentException) { }
            r.Algorithm = sig.DigestAlgorithm.ToString().ToUpperInvariant();

            // Only MimeKit S/MIME certificates carry a BouncyCastle certificate. Any other kind,
            // or none at all, is reported as an unknown key before the cryptographic check.
            X509Certificate? cert = (sig.SignerCertificate as SecureMimeDigitalCertificate)?.Certificate;
            if (cert is null)
            {
                r.Status = "unknownKey";
                r.Reason = "certificateMissing";
                results.Add(r);
                continue;
            }
            Fill(r, cert);

            bool cryptoOk;
            // Verify(true) checks only the signature bytes. Chain trust is decided separately
            // below with ValidateChain, as of the signing time.
            try { cryptoOk = sig.Verify(true); }
            catch (DigitalSignatureVerifyException) { cryptoOk = false; }
            if (!cryptoOk)
            {
                r.Status = "invalid";
                r.Reason = "contentModified";
                results.Add(r);
                continue;
            }

            // path validation time: a certificate that expired after signing must not
            // invalidate the signature, so the chain is checked against the signing date,
            // not against "now". Missing signing dates, or ones more than ten minutes in
            // the future, fall back to now.
            DateTime at = r.SignedAtUtc?.UtcDateTime <= DateTime.UtcNow.AddMinutes(10)
                ? r.SignedAtUtc!.Value.UtcDateTime
                : DateTime.UtcNow;
            // A pinned source can stand in for a trusted chain, but it does not bypass the
            // revocation and expiry results, which are checked first.
            string? pinned = options.PinnedCertificateSource(cert);
            ChainResult chain = ValidateChain(cert, extra, options.TrustedRootsDer, at, options.UseSystemTrustStore);
            if (chain.Revoked)
            {
                r.Status = "invalid";
                r.Reason = "revoked";
            }
            else if (chain.Expired)
            {
                r.Status = "expired";
                r.Reason = "certificateExpired";
            }
            else if (!chain.Trusted && pinned is null)
            {
                r.Status = "untrusted";
                r.Reason = chain.Reason ?? "chainUntrusted";
            }
            else if (!string.IsNullOrEmpty(options.FromAddress) &&
                     !r.Emails.Contains(options.FromAddress.Trim().ToLowerInvariant()))
            {
                r.Status = "mismatch";
                r.Reason = "addressMismatch";
            }
            else
            {
                r.Status = "valid";
                // TrustSource is the pinned source only when the chain itself did not build to a
                // root.
                r.TrustSource = chain.Trusted ? "certificateChain" : pinned;
            }
            results.Add(r);
        }
        return results;
    }

    public static void Fill(MailSignatureResult r, X509Certificate cert)
    {
        r.Certificate = cert;
        r.Emails = GetEmails(cert).ToList();
        r.SignerEmail = r.Emails.FirstOrDefault();
        r.SignerName = GetCommonName(cert) ?? r.SignerEmail;
        r.Fingerprint = Sha256Fingerprint(cert);
        r.Issuer = cert.IssuerDN.ToString();
        r.NotBefore = new DateTimeOffset(DateTime.SpecifyKind(cert.NotBefore, DateTimeKind.Utc));
        r.NotAfter = new DateTimeOffset(DateTime.SpecifyKind(cert.NotAfter, DateTimeKind.Utc));
    }

    // --- X.509 chaining (local path building, no network) ---------------------------------------

    /// <summary>
    /// Trusted says the chain builds to a trust anchor. Expired and Revoked are strict
    /// sub-categories of trust failure so the unwrapper can report them precisely. Reason
    /// names the failure and is null when the chain is trusted.
    /// </summary>
    public sealed record ChainResult(bool Trusted, bool Expired, bool Revoked, string? Reason);

    /// <summary>
    /// Validates <paramref name="cert"/> as of <paramref name="atUtc"/>: first against the
    /// system trust store (when <paramref name="useSystemStore"/> is set), then against the
    /// custom roots. The certificate is not checked against the present time, so a signature
    /// remains good after the certificate later expires.
    /// </summary>
    public static ChainResult ValidateChain(X509Certificate cert, IEnumerable<X509Certificate> extra, IReadOnlyList<byte[]> customRootsDer, DateTime atUtc, bool useSystemStore = true)
    {
        using System.Security.Cryptography.X509Certificates.X509Certificate2 leaf = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(cert.GetEncoded());
        List<System.Security.Cryptography.X509Certificates.X509Certificate2> extras = [];
        List<System.Security.Cryptography.X509Certificates.X509Certificate2> customRoots = [];
        try
        {
            foreach (X509Certificate e in extra)
            {
                // Extra and custom-root certificates that cannot be loaded are skipped one at a
                // time, so one bad certificate does not fail the whole validation.
                try { extras.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(e.GetEncoded())); }
                catch (CryptographicException) { }
            }
            foreach (byte[] der in customRootsDer)
            {
                try { customRoots.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(der)); }
                catch (CryptographicException) { }
            }
            // The leaf's own validity window is checked against the signing time before any chain
            // build, so a leaf that was outside its window when it signed reports
            // "certificateExpired" without a path search. Example: NotAfter on the 1st and a
            // signature made on the 2nd gives Expired.
            if (atUtc < cert.NotBefore || atUtc > cert.NotAfter)
                return new ChainResult(false, Expired: true, false, "certificateExpired");

            // 1 — the system trust store.
            System.Security.Cryptography.X509Certificates.X509ChainStatusFlags notTrusted = System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError;
            if (useSystemStore && TryBuild(leaf, extras, null, atUtc, out notTrusted))
                return new ChainResult(true, false, false, null);
            // 2 — with our custom roots.
            if (customRoots.Count > 0 && TryBuild(leaf, extras, customRoots, atUtc, out System.Security.Cryptography.X509Certificates.X509ChainStatusFlags trusted))
                return new ChainResult(true, false, false, null);
            // 3 — without the system store the failure flags come from the custom-roots build.
            if (customRoots.Count > 0 && !useSystemStore)
                TryBuild(leaf, extras, customRoots, atUtc, out notTrusted);
            // The checks run in a fixed order, so a chain that is both revoked and out of time
            // reports only "revoked". With revocation mode NoCheck in TryBuild, the Revoked flag
            // is not expected from these builds.
            if ((notTrusted & System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.Revoked) != 0)
                return new ChainResult(false, false, true, "revoked");
            if ((notTrusted & System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NotTimeValid) != 0)
                return new ChainResult(false, Expired: true, false, "certificateExpired");
            if ((notTrusted & System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NotValidForUsage) != 0)
                return new ChainResult(false, false, false, "notValidForEmail");
            if ((notTrusted & System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NotSignatureValid) != 0)
                return new ChainResult(false, false, false, "chainSignatureInvalid");
            return new ChainResult(false, false, false, "chainUntrusted");
        }
        finally
        {
            // All loaded certificates are disposed on every return path, including the early
            // returns above.
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 d in extras)
                d.Dispose();
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 d in customRoots)
                d.Dispose();
        }
    }

    /// <summary>
    /// Builds the chain with revocation checking off and no certificate downloads, requiring
    /// the id-kp-emailProtection application policy. With custom roots given, only those
    /// are trusted. <paramref name="flags"/> collects the status flags of the chain.
    /// </summary>
    private static bool TryBuild(System.Security.Cryptography.X509Certificates.X509Certificate2 leaf,
                                 List<System.Security.Cryptography.X509Certificates.X509Certificate2> extras,
                                 List<System.Security.Cryptography.X509Certificates.X509Certificate2>? customRoots,
                                 DateTime atUtc,
                                 out System.Security.Cryptography.X509Certificates.X509ChainStatusFlags flags)
    {
        using System.Security.Cryptography.X509Certificates.X509Chain chain = new();
        // Revocation is off and downloads are disabled, so the chain is built only from the extra
        // store, the custom roots and the local stores, with no network access.
        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        // X509Chain reads a DateTime of unspecified or local kind as local time, so the UTC
        // signing time is converted first; passing it unconverted would move the validation time
        // by the host's UTC offset.
        chain.ChainPolicy.VerificationTime = atUtc.ToLocalTime();
        // Requiring id-kp-emailProtection as an application policy makes a chain whose
        // certificates restrict EKU to other purposes fail with NotValidForUsage. The code maps
        // that flag to "notValidForEmail".
        chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid(EmailProtectionOid));
        chain.ChainPolicy.ExtraStore.AddRange(extras.ToArray());
        if (customRoots is not null)
        {
            chain.ChainPolicy.TrustMode = System.Security.Cryptography.X509Certificates.X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(customRoots.ToArray());
        }
        bool ok = chain.Build(leaf);
        // All per-element status flags are OR-ed together, so one flag anywhere in the chain is
        // enough to change the reported reason.
        flags = System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError;
        foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
            flags |= status.Status;
        return ok;
    }
}
