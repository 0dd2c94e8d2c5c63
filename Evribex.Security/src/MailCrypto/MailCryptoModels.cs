using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using MimeKit;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace Evribex.Security.MailCrypto;

/// <summary>A recoverable failure with a stable machine-readable code.</summary>
public sealed class MailCryptoException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Stable value such as NO_SIGNING_KEY or UNKNOWN_METHOD, meant for callers to branch on
    /// instead of the message text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// An S/MIME signing identity: the certificate chain (leaf first) and its private key.
/// </summary>
public sealed class SmimeIdentity
{
    public required IReadOnlyList<X509Certificate> Chain { get; init; }

    public required AsymmetricKeyParameter PrivateKey { get; init; }

    /// <summary>
    /// Throws when Chain is empty; the leaf must come first.
    /// </summary>
    public X509Certificate Certificate => Chain[0];
}

/// <summary>
/// The outcome of verifying one signature.
/// </summary>
public sealed class MailSignatureResult
{
    /// <summary><c>smime</c>, <c>pgp-inline</c>, or <c>pgp-mime</c>.</summary>
    public string Method { get; set; } = "smime";

    /// <summary>The verification status; <c>invalid</c> until set otherwise.</summary>
    public string Status { get; set; } = "invalid";

    /// <summary>Why the signature is in this state, for display and debugging.</summary>
    public string? Reason { get; set; }

    public string? SignerName { get; set; }

    public string? SignerEmail { get; set; }

    /// <summary>
    /// The addresses the signing certificate / key vouches for.
    /// </summary>
    public List<string> Emails { get; set; } = [];

    /// <summary>SHA-256 fingerprint of the signing certificate or key.</summary>
    public string? Fingerprint { get; set; }

    /// <summary>OpenPGP key id or S/MIME serial number (hex).</summary>
    public string? KeyId { get; set; }

    public string? Issuer { get; set; }

    /// <summary>Certificate validity window / OpenPGP key expiry.</summary>
    public DateTimeOffset? NotBefore { get; set; }

    /// <summary>
    /// For OpenPGP this is the key expiry; null when the key or certificate has none.
    /// </summary>
    public DateTimeOffset? NotAfter { get; set; }

    /// <summary>Signing time from the CMS / OpenPGP signed attributes, when present.</summary>
    public DateTimeOffset? SignedAtUtc { get; set; }

    public string? Algorithm { get; set; }

    /// <summary>Whether the signature was an inline PGP signature.</summary>
    public bool Inline { get; set; }

    /// <summary>
    /// Whether the signature covers the whole message rather than only a sub-part.
    /// </summary>
    public bool CoversWholeMessage { get; set; } = true;

    /// <summary>Where the trusted certificate or signing key came from, when valid.</summary>
    public string? TrustSource { get; set; }

    /// <summary>Signing certificate, excluded from JSON.</summary>
    [JsonIgnore]
    public X509Certificate? Certificate { get; set; }

    [JsonIgnore]
    public PgpPublicKeyRing? PgpRing { get; set; }

    /// <summary>
    /// Key id taken from the signature packet, kept even when no matching ring was found.
    /// </summary>
    [JsonIgnore]
    public long PgpKeyId { get; set; }

    /// <summary>Other certificates found in the signature's CMS envelope.</summary>
    [JsonIgnore]
    public IReadOnlyList<X509Certificate> ExtraCertificates { get; set; } = [];
}

/// <summary>
/// Everything the verify/decrypt pipeline learned about one message: the
/// rewritten entity, what the decryption did, and one result per signature.
/// </summary>
public sealed class MailCryptoReadResult
{
    public bool IsEncrypted { get; set; }

    public string? EncryptionMethod { get; set; }

    public bool Decrypted { get; set; }

    /// <summary>Set when ciphertext was present but decryption failed.</summary>
    public string? DecryptError { get; set; }

    /// <summary>
    /// Derived from Signatures, so adding a result is enough to mark the message signed.
    /// </summary>
    public bool IsSigned => Signatures.Count > 0;

    /// <summary>
    /// The real Subject when a hidden-subject placeholder was replaced.
    /// </summary>
    public string? ProtectedSubject { get; set; }

    /// <summary>
    /// True when the body was transformed — caller must re-serialize instead
    /// of returning the raw input.
    /// </summary>
    public bool Changed { get; set; }

    /// <summary>Decompressed bytes observed.</summary>
    [JsonIgnore]
    public long DecompressedBytes { get; set; }

    /// <summary>The post-transform entity.</summary>
    [JsonIgnore]
    public MimeEntity? Body { get; set; }

    public List<MailSignatureResult> Signatures { get; set; } = [];

    /// <summary>OpenPGP public keys attached to the message.</summary>
    [JsonIgnore]
    public List<PgpPublicKeyRing> AttachedPgpKeys { get; } = [];
}

/// <summary>Policy and key context for processing one incoming message.</summary>
public sealed class MailCryptoUnwrapOptions
{
    /// <summary>
    /// The message's sender address.
    /// </summary>
    public string? FromAddress { get; init; }

    public IReadOnlyList<SmimeIdentity> SmimeIdentities { get; init; } = [];

    public IReadOnlyList<PgpSecretKeyRing> PgpSecretRings { get; init; } = [];

    /// <summary>
    /// Cached OpenPGP public key lookup by key id. Returns the ring and where the key came from
    /// (e.g. "attached"). Null when the key is unknown.
    /// </summary>
    public Func<long, (PgpPublicKeyRing ring, string source)?> PgpPublicKeyLookup { get; init; } = _ => null;

    /// <summary>Configured S/MIME trust anchors (DER certificates).</summary>
    public IReadOnlyList<byte[]> TrustedRootsDer { get; init; } = [];

    /// <summary>
    /// Returns a human-readable provenance label when <paramref name="cert"/> is a pinned S/MIME contact,
    /// otherwise <c>null</c>.
    /// </summary>
    public Func<X509Certificate, string?> PinnedCertificateSource { get; init; } = _ => null;

    /// <summary>
    /// Whether the host machine's trust store is used in addition to the configured roots. Defaults to true.
    /// </summary>
    public bool UseSystemTrustStore { get; init; } = true;

    /// <summary>
    /// Permit decryption. Default true.
    /// </summary>
    public bool AllowDecrypt { get; init; } = true;
}
