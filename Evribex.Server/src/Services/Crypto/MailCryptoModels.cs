using Evribex.Security.MailCrypto;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// One mailbox's crypto material and settings: its S/MIME identities and OpenPGP keys (private
/// parts sealed under the mailbox's data key, which is itself wrapped by the server keyring), and
/// the public keys collected from correspondents.
/// </summary>
public sealed class MailCryptoUserState
{
    public Guid PrincipalId { get; set; }
    /// <summary>The mailbox's data key, sealed by the server keyring.</summary>
    public string? WrappedDataKey { get; set; }
    public List<StoredSmimeIdentity> Smime { get; set; } = [];
    public List<StoredPgpKey> Pgp { get; set; } = [];
    public List<CollectedPublicKey> Collected { get; set; } = [];
    public MailCryptoUserSettings Settings { get; set; } = new();
    public DateTimeOffset UpdatedUtc { get; set; }
}

/// <summary>The user's crypto defaults for composing and key publication.</summary>
public sealed class MailCryptoUserSettings
{
    public bool AlwaysSign { get; set; }
    public bool AlwaysEncrypt { get; set; }
    /// <summary>"smime" or "pgp".</summary>
    public string DefaultMethod { get; set; } = "smime";
    /// <summary>Send the own OpenPGP key in an Autocrypt header.</summary>
    public bool Autocrypt { get; set; }
    /// <summary>Publish the own OpenPGP key in the Web Key Directory.</summary>
    public bool PublishWkd { get; set; }
}

/// <summary>An S/MIME identity: certificate data for display, the chain, and the sealed private key.</summary>
public sealed class StoredSmimeIdentity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Sha256 { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string SerialHex { get; set; } = string.Empty;
    public string CommonName { get; set; } = string.Empty;
    public List<string> Emails { get; set; } = [];
    public string KeyAlgorithm { get; set; } = string.Empty;
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    /// <summary>The certificate first, then its chain, each DER as Base64.</summary>
    public List<string> ChainDer { get; set; } = [];
    public string PrivateBlob { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>An OpenPGP key: public key data for display and export, and the sealed secret key.</summary>
public sealed class StoredPgpKey
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Fingerprint { get; set; } = string.Empty;
    public string KeyIdHex { get; set; } = string.Empty;
    public List<string> UserIds { get; set; } = [];
    public List<string> Emails { get; set; } = [];
    public string Algorithm { get; set; } = string.Empty;
    public int Bits { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    /// <summary>The public key ring, binary as Base64.</summary>
    public string PublicKey { get; set; } = string.Empty;
    public string PrivateBlob { get; set; } = string.Empty;
    /// <summary>Generated on this server rather than imported.</summary>
    public bool Generated { get; set; }
    public bool IsDefault { get; set; }
    public DateTimeOffset AddedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A correspondent's public key or certificate, collected from mail, a lookup or a manual import.</summary>
public sealed class CollectedPublicKey
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Address { get; set; } = string.Empty;
    /// <summary>"pgp" or "smime".</summary>
    public string Kind { get; set; } = "pgp";
    public string Fingerprint { get; set; } = string.Empty;
    /// <summary>Key ring or certificate, binary as Base64.</summary>
    public string Data { get; set; } = string.Empty;
    /// <summary>Where it came from: "manual", "autocrypt", "signature", "wkd", "vcard", ...</summary>
    public string Source { get; set; } = string.Empty;
    public string? Label { get; set; }
    public DateTimeOffset? NotAfter { get; set; }
    public bool PreferEncrypt { get; set; }
    public DateTimeOffset FirstSeenUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>How one outgoing message is to be protected.</summary>
public sealed class MailCryptoSendPlan
{
    public string Method { get; set; } = "smime";
    public bool Sign { get; set; }
    public bool Encrypt { get; set; }
    /// <summary>The Autocrypt header to add, if the sender publishes one.</summary>
    public string? AutocryptHeader { get; set; }
    public SmimeIdentity? SmimeSigner { get; set; }
    public List<X509Certificate> SmimeRecipients { get; set; } = [];
    public PgpSecretKeyRing? PgpSigner { get; set; }
    public List<PgpPublicKeyRing> PgpRecipients { get; set; } = [];
}

/// <summary>One key published in the Web Key Directory, by domain and local-part hash.</summary>
public sealed class MailCryptoWkdEntry
{
    public Guid PrincipalId { get; set; }
    public string Address { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
}

/// <summary>The crypto overview of one mailbox for the admin.</summary>
public sealed class MailCryptoUserSummary
{
    public int SmimeCount { get; set; }
    public string? SmimeSubject { get; set; }
    public string? SmimeIssuer { get; set; }
    public DateTimeOffset? SmimeNotAfter { get; set; }
    public string? SmimeThumbprint { get; set; }
    public int PgpCount { get; set; }
    public string? PgpFingerprint { get; set; }
    public DateTimeOffset? PgpExpiresUtc { get; set; }
    public bool AlwaysSign { get; set; }
    public bool AlwaysEncrypt { get; set; }
    public string DefaultMethod { get; set; } = "smime";
    public int CollectedCount { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}
