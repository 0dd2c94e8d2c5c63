using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// A PBKDF2-SHA256 passphrase container: base64 salt and base64 AES-256-GCM sealed data.
/// </summary>
public sealed class PassphraseSealed
{
#pragma warning disable CA1819
    public string Kdf { get; set; } = "PBKDF2-SHA256";
    public int Iterations { get; set; }
    public string Salt { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
#pragma warning restore CA1819
}

/// <summary>
/// A data key wrapped to one ECDH P-256 public key through an ephemeral key pair and AES-256-GCM.
/// </summary>
public sealed class KeyWrap
{
#pragma warning disable CA1819
    public string Type { get; set; } = "server-key";
    public string? KeyId { get; set; }
    public string? EphemeralPublicKey { get; set; }
    public string? Data { get; set; }

    /// <summary>An independent PBKDF2 container holding the same symmetric data key.
    /// null = no passphrase container.</summary>
    public PassphraseSealed? Passphrase { get; set; }
#pragma warning restore CA1819
}

/// <summary>
/// Cryptographic primitives for configuration backups — sealed data =
/// nonce(12) || ciphertext || tag(16) under AES-256-GCM, PBKDF2-SHA256 passphrase
/// containers, ECDH P-256 key wraps and a 52-character base32 recovery key.
/// </summary>
public static class ConfigBackupCrypto
{
    /// <summary>
    /// Used when encrypting; OpenWithPassphrase accepts any count from 100,000 to 10,000,000, so
    /// containers sealed with another count still open.
    /// </summary>
    public const int Pbkdf2Iterations = 600_000;
    public const int MinPassphraseLength = 12;

    /// <summary>
    /// 32 symbols, so each character carries 5 bits.
    /// </summary>
    private const string Base32Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Fed into every ECDH key derivation; wrap and unwrap must use the same bytes or the wrap will
    /// not open.
    /// </summary>
    private static readonly byte[] EcdhLabel = Encoding.ASCII.GetBytes("evribex-config-backup-v1");

    /// <summary>AES-256-GCM seal under <paramref name="key"/>; returns nonce||ciphertext||tag.</summary>
    public static byte[] Seal(byte[] key, byte[] plain, byte[]? aad = null)
    {
        // A fresh random 96-bit nonce on each call, because reusing a nonce under the same GCM key
        // breaks confidentiality and authenticity.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using (var gcm = new AesGcm(key, tagSizeInBytes: 16))
        {
            gcm.Encrypt(nonce, plain, cipher, tag, aad);
        }
        // Layout is nonce(12) || ciphertext || tag(16), so a 10-byte input seals to 38 bytes. Open
        // splits at these fixed offsets.
        var output = new byte[nonce.Length + cipher.Length + tag.Length];
        int at = 0;
        foreach (ReadOnlySpan<byte> part in new[] { nonce, cipher, tag })
        {
            part.CopyTo(output.AsSpan(at));
            at += part.Length;
        }
        return output;
    }

    /// <summary>Throws <see cref="CryptographicException"/> when the tag or AAD does not match.</summary>
    public static byte[] Open(byte[] key, byte[] sealedData, byte[]? aad = null)
    {
        // 28 = 12-byte nonce + 16-byte tag; an empty plaintext seals to exactly 28 bytes and opens
        // to an empty array.
        if (sealedData.Length < 28)
            throw new CryptographicException("Sealed data too short.");
        int cipherLen = sealedData.Length - 28;
        var plain = new byte[cipherLen];
        using var gcm = new AesGcm(key, tagSizeInBytes: 16);
        gcm.Decrypt(
            sealedData.AsSpan(0, 12),
            sealedData.AsSpan(12, cipherLen),
            sealedData.AsSpan(12 + cipherLen, 16),
            plain,
            aad);
        return plain;
    }

    /// <summary>
    /// Trim a user-entered secret; a recovery key (52 base32 chars) also loses its separators
    /// and is uppercased, anything else is returned trimmed.
    /// </summary>
    public static string NormalizeSecret(string secret)
    {
        // Normalizing here and inside DeriveKey means "abcd-efgh..." and "ABCD EFGH..." derive the
        // same key. Ordinary passphrases keep their case and inner spaces.
        string trimmed = secret.Trim();
        if (LooksLikeRecoveryKey(trimmed))
            return trimmed.Replace("-", "", StringComparison.Ordinal)
                          .Replace(" ", "", StringComparison.Ordinal)
                          .ToUpperInvariant();
        return trimmed;
    }

    private static bool LooksLikeRecoveryKey(string s)
    {
        string stripped = s.Replace("-", "", StringComparison.Ordinal)
                           .Replace(" ", "", StringComparison.Ordinal);
        // Only exactly 52 characters after stripping qualify, so a 51- or 53-character passphrase
        // built from base32 letters stays case-sensitive.
        if (stripped.Length != 52) return false;
        string upper = stripped.ToUpperInvariant();
        return upper.All(c => Base32Alphabet.Contains(c));
    }

    /// <summary>
    /// Always produces 32 bytes, the AES-256 key length that Seal and Open need.
    /// </summary>
    private static byte[] DeriveKey(string secret, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(NormalizeSecret(secret)),
            salt, iterations, HashAlgorithmName.SHA256, 32);

    public static PassphraseSealed SealWithPassphrase(string secret, byte[] plain, int iterations = Pbkdf2Iterations)
    {
        // A new salt for each container, so the same secret gives a different key every time.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] aesKey = DeriveKey(secret, salt, iterations);
        try
        {
            return new PassphraseSealed
            {
                Iterations = iterations,
                Salt = Convert.ToBase64String(salt),
                Data = Convert.ToBase64String(Seal(aesKey, plain)),
            };
        }
        finally
        {
            // Runs even when Seal throws, so the derived key does not stay in memory.
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    /// <summary>null when the secret is wrong or the container is malformed.</summary>
    public static byte[]? OpenWithPassphrase(string secret, PassphraseSealed sealedBlob)
    {
        // The bounds keep a crafted container from forcing a very long or a weak derivation.
        // Anything outside them is treated like a wrong secret.
        if (sealedBlob.Kdf != "PBKDF2-SHA256" || sealedBlob.Iterations is < 100_000 or > 10_000_000)
            return null;
        // FormatException from malformed base64 is not caught here and reaches the caller, unlike
        // a tag mismatch, which returns null.
        var salt = Convert.FromBase64String(sealedBlob.Salt);
        byte[] aesKey = DeriveKey(secret, salt, sealedBlob.Iterations);
        try
        {
            return Open(aesKey, Convert.FromBase64String(sealedBlob.Data));
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }

    /// <summary>A new recovery key: 52 base32 chars in 13 dash-separated groups of four.</summary>
    public static string NewRecoveryKey()
    {
        // 33 bytes = 264 bits. The loop stops after 52 symbols (260 bits), so the last 4 bits are
        // discarded.
        byte[] bytes = RandomNumberGenerator.GetBytes(33); // 264 bits; we use 260 → 52 chars
        var sb = new StringBuilder();
        int buffer = 0, bits = 0, emitted = 0;
        foreach (byte b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            // After each byte at most one or two symbols are taken and the leftover bits stay in
            // buffer. Older bits past the low ones are masked off by the & 31.
            while (bits >= 5 && emitted < 52)
            {
                sb.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
                emitted++;
            }
        }
        // 13 groups × 4 = 52 characters, for example "ABCD-EFGH-...". NormalizeSecret strips the
        // dashes again.
        return string.Join("-", Enumerable.Range(0, 13).Select(i => sb.ToString(i * 4, 4)));
    }

    /// <summary>Generate an ECDH P-256 pair: the SPKI public key in base64, the PKCS#8 private key
    /// sealed under <paramref name="secret"/>, and a 16-hex-char fingerprint of the public key.</summary>
    public static (string PublicKeySpki, PassphraseSealed SealedPrivate, string Fingerprint) NewKeyPair(string secret)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] spki = ecdh.ExportSubjectPublicKeyInfo();
        byte[] pkcs8 = ecdh.ExportPkcs8PrivateKey();
        try
        {
            var fpBytes = SHA256.HashData(spki);
            // The first 16 hex chars, 64 bits of the SPKI hash. This serves as an identifier, not
            // a full digest.
            string fingerprint = Convert.ToHexStringLower(fpBytes)[..16];
            return (Convert.ToBase64String(spki), SealWithPassphrase(secret, pkcs8), fingerprint);
        }
        finally
        {
            // Only the sealed copy of the private key survives this method.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>Wrap a data key to a P-256 public key (SPKI, base64) through an ephemeral key pair.</summary>
    public static KeyWrap WrapForServerKey(byte[] dataKey, string publicKeySpki, string keyId)
    {
        // The curve comes from the imported SPKI. The ephemeral key below is P-256, so a key on
        // another curve fails when deriving.
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The KEK is SHA-256 over the label and the shared secret, so both sides get 32 bytes for
        // AES-256 without storing them.
        byte[] kek = ephemeral.DeriveKeyFromHash(recipient.PublicKey, HashAlgorithmName.SHA256, EcdhLabel, null);
        try
        {
            return new KeyWrap
            {
                Type = "server-key",
                KeyId = keyId,
                EphemeralPublicKey = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()),
                Data = Convert.ToBase64String(Seal(kek, dataKey)),
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kek);
        }
    }

    /// <summary>Unwrap a key wrap with the recipient's PKCS#8 private key; null when it does not open.</summary>
    public static byte[]? UnwrapWithPrivateKey(KeyWrap wrap, byte[] pkcs8PrivateKey)
    {
        if (wrap.EphemeralPublicKey is null || wrap.Data is null)
            return null;
        try
        {
            using var recipient = ECDiffieHellman.Create();
            recipient.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
            // The ephemeral public key travels in the wrap, so the recipient can repeat the
            // derivation with only its private key.
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(wrap.EphemeralPublicKey), out _);
            byte[] kek = recipient.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256, EcdhLabel, null);
            try
            {
                return Open(kek, Convert.FromBase64String(wrap.Data));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(kek);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>24 hex chars of SHA-256 — for manifests and key indexes, so secrets never appear.</summary>
    public static string Digest(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24];
}
