using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;
using Evribex.Security.MailCrypto;

namespace Evribex.Server.Services.Crypto;

/// <summary>The per-user key document kept by <see cref="MailCryptoKeyStore"/>.</summary>
public sealed class MailCryptoUserState
{
    public Guid PrincipalId { get; set; }

    /// <summary>The user's data key, sealed by the server keyring.</summary>
    public string WrappedDataKey { get; set; } = string.Empty;

    public MailCryptoUserSettings Settings { get; set; } = new();

    public List<StoredSmimeIdentity> Smime { get; set; } = [];

    public List<StoredPgpKey> Pgp { get; set; } = [];

    /// <summary>Public keys of correspondents (imported, attached, Autocrypt, looked up).</summary>
    public List<CollectedPublicKey> Collected { get; set; } = [];

    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>The user's own signing and encryption preferences.</summary>
public sealed class MailCryptoUserSettings
{
    public bool AlwaysSign { get; set; }

    public bool AlwaysEncrypt { get; set; }

    /// <summary>"smime" or "pgp".</summary>
    public string DefaultMethod { get; set; } = "smime";

    public bool Autocrypt { get; set; } = true;

    public bool PublishWkd { get; set; }
}

/// <summary>An S/MIME certificate with its private key sealed under the user's data key.</summary>
public sealed class StoredSmimeIdentity
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Sha256 { get; init; } = string.Empty;
    public string Thumbprint { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Issuer { get; init; } = string.Empty;
    public string SerialHex { get; init; } = string.Empty;
    public string CommonName { get; init; } = string.Empty;
    public List<string> Emails { get; init; } = [];
    public string KeyAlgorithm { get; init; } = string.Empty;
    public DateTimeOffset NotBefore { get; init; }
    public DateTimeOffset NotAfter { get; init; }
    /// <summary>Base64 DER of the certificate and its chain, leaf first.</summary>
    public List<string> ChainDer { get; init; } = [];
    public string PrivateBlob { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public DateTimeOffset AddedUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>An OpenPGP key with its secret ring sealed under the user's data key.</summary>
public sealed class StoredPgpKey
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Fingerprint { get; init; } = string.Empty;
    public string KeyIdHex { get; init; } = string.Empty;
    public List<string> UserIds { get; init; } = [];
    public List<string> Emails { get; init; } = [];
    public string Algorithm { get; init; } = string.Empty;
    public int Bits { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
    /// <summary>Base64 of the binary public ring.</summary>
    public string PublicKey { get; init; } = string.Empty;
    public bool Generated { get; init; }
    public string PrivateBlob { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public DateTimeOffset AddedUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A correspondent's public key.</summary>
public sealed class CollectedPublicKey
{
    public string Address { get; init; } = string.Empty;
    /// <summary>"pgp" or "smime".</summary>
    public string Kind { get; init; } = "pgp";
    public string Fingerprint { get; init; } = string.Empty;
    /// <summary>Base64 of the binary public ring or the DER certificate.</summary>
    public string Data { get; init; } = string.Empty;
    /// <summary>"manual", "attached", "smime-signature", "autocrypt", "wkd" or "keyserver".</summary>
    public string Source { get; set; } = "manual";
    public string Label { get; init; } = string.Empty;
    public DateTimeOffset? NotAfter { get; init; }
    public bool PreferEncrypt { get; set; }
    public DateTimeOffset FirstSeenUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>What to do to an outgoing message: method, signer and recipient keys.</summary>
public sealed class MailCryptoSendPlan
{
    /// <summary>"smime" or "pgp".</summary>
    public required string Method { get; init; }
    public bool Sign { get; init; }
    public bool Encrypt { get; init; }
    public SmimeIdentity? SmimeSigner { get; set; }
    public List<X509Certificate> SmimeRecipients { get; } = [];
    public PgpSecretKeyRing? PgpSigner { get; set; }
    public List<PgpPublicKeyRing> PgpRecipients { get; } = [];
    public string? AutocryptHeader { get; set; }
}

/// <summary>The crypto switches in force for one domain (global settings with the domain's overrides).</summary>
public sealed class EffectiveMailCryptoPolicy
{
    public bool AllowSmime { get; set; } = true;
    public bool AllowPgp { get; set; } = true;
    public bool RequireSignature { get; set; }
    public bool PublishWkd { get; set; } = true;
    public bool AllowKeyLookup { get; set; } = true;
    public bool AllowPrivateKeyExport { get; set; } = true;
    public string KeyserverUrl { get; set; } = "https://keys.openpgp.org";
}

/// <summary>Per-domain overrides; null falls back to the global setting.</summary>
public sealed class MailCryptoDomainPolicy
{
    public bool? AllowSmime { get; set; }
    public bool? AllowPgp { get; set; }
    public bool? RequireSignature { get; set; }
    public bool? PublishWkd { get; set; }
}

/// <summary>A CA certificate the admin added to the S/MIME trust anchors.</summary>
public sealed class MailCryptoTrustedRoot
{
    public string Sha256 { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public DateTimeOffset NotAfter { get; set; }
    /// <summary>Base64 DER.</summary>
    public string Der { get; set; } = string.Empty;
    public string AddedBy { get; set; } = string.Empty;
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>The admin crypto policy document.</summary>
public sealed class MailCryptoPolicyState
{
    public EffectiveMailCryptoPolicy Global { get; set; } = new();
    public Dictionary<string, MailCryptoDomainPolicy> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<MailCryptoTrustedRoot> TrustedRoots { get; set; } = [];
}

/// <summary>A published WKD key: "domain|hash" maps to the owning account and key.</summary>
public sealed class MailCryptoWkdEntry
{
    public Guid PrincipalId { get; init; }
    public string Address { get; init; } = string.Empty;
    public string Fingerprint { get; init; } = string.Empty;
}

/// <summary>Key metadata of one account for the admin overview (no key material).</summary>
public sealed class MailCryptoUserSummary
{
    public int SmimeCount { get; init; }
    public string? SmimeSubject { get; init; }
    public string? SmimeIssuer { get; init; }
    public DateTimeOffset? SmimeNotAfter { get; init; }
    public string? SmimeThumbprint { get; init; }
    public int PgpCount { get; init; }
    public string? PgpFingerprint { get; init; }
    public DateTimeOffset? PgpExpiresUtc { get; init; }
    public bool AlwaysSign { get; init; }
    public bool AlwaysEncrypt { get; init; }
    public string? DefaultMethod { get; init; }
    public int CollectedCount { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
}

/// <summary>Server-wide WKD index and account summaries.</summary>
public sealed class MailCryptoDirectory
{
    public Dictionary<string, MailCryptoWkdEntry> Wkd { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, MailCryptoUserSummary> Users { get; set; } = [];
}
