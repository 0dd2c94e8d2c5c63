using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Evribex.Core.Compliance;

/// <summary>
/// Format helpers of the signed evidence export (and the signed backup catalog): the JSON
/// settings of the manifest and job documents, and the Ed25519 signature over their bytes.
/// </summary>
public static class EvidenceExportPackage
{
    /// <summary>JSON settings of manifests and job documents.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The 32-byte Ed25519 public key of a 32-byte seed.</summary>
    public static byte[] DerivePublicKey(byte[] seed)
        => new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();

    /// <summary>Short id of a public key: the first 16 hex digits of its SHA-256.</summary>
    public static string KeyIdOf(byte[] publicKey)
        => Convert.ToHexStringLower(SHA256.HashData(publicKey))[..16];

    /// <summary>Detached 64-byte Ed25519 signature of <paramref name="data"/>.</summary>
    public static byte[] Sign(byte[] data, byte[] seed)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>True when <paramref name="signature"/> is a valid Ed25519 signature of <paramref name="data"/>.</summary>
    public static bool VerifySignature(byte[] publicKey, byte[] data, byte[] signature)
    {
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64)
        {
            return false;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }
}

/// <summary>One message in an evidence export manifest.</summary>
public sealed class EvidenceManifestItem
{
    /// <summary>Path of the message file inside the package.</summary>
    public string File { get; set; } = string.Empty;
    /// <summary>SHA-256 of the exported file (the plaintext when it was decrypted).</summary>
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public Guid ArchiveId { get; set; }
    public string? StoredSha256 { get; set; }
    public long StoredSize { get; set; }
    /// <summary>"ok" or "mismatch".</summary>
    public string Integrity { get; set; } = "ok";
    public bool EncryptedAtRest { get; set; }
    public bool Decrypted { get; set; }
    public string? MessageId { get; set; }
    public string? Date { get; set; }
    public DateTimeOffset InternalDateUtc { get; set; }
    public string? From { get; set; }
    public List<string> To { get; set; } = [];
    public List<string>? Cc { get; set; }
    public string? Subject { get; set; }
    public string? Owner { get; set; }
    public string? Mailbox { get; set; }
    public long Uid { get; set; }
    public string? LockMode { get; set; }
    public DateTimeOffset? RetainUntilUtc { get; set; }
    public bool LegalHold { get; set; }
    public DateTimeOffset? SoftDeletedUtc { get; set; }
    public string? IntegrityChainHash { get; set; }
}
