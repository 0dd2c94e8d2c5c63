// Stand-in for the outside Kerberos.NET library (not served by NuGet here): keys, encryption
// types and the crypto factory. Plain stand-in: this build carries no Kerberos cryptography,
// so CryptoService.CreateTransform returns no transform for any encryption type.
using Kerberos.NET.Entities;

namespace Kerberos.NET.Crypto;

/// <summary>Kerberos encryption types (RFC 3961/3962/8009 numbers).</summary>
public enum EncryptionType
{
    AES128_CTS_HMAC_SHA1_96 = 17,
    AES256_CTS_HMAC_SHA1_96 = 18,
    AES128_CTS_HMAC_SHA256_128 = 19,
    AES256_CTS_HMAC_SHA384_192 = 20,
}

/// <summary>Checksum types (RFC 3961; KRB5_GSS is the GSS-API authenticator checksum of RFC 4121).</summary>
public enum ChecksumType
{
    KRB5_GSS = 0x8003,
}

/// <summary>Key usage numbers (RFC 4120/4121); callers cast them from their numbers.</summary>
public enum KeyUsage
{
}

public enum KeyDerivationMode
{
    Kc,
}

public enum SaltType
{
    ActiveDirectoryService,
}

/// <summary>A key of a principal, with its encryption type and key version.</summary>
public class KerberosKey
{
    private readonly byte[] _key;

    public KerberosKey(byte[]? key, string? password, PrincipalName? principal, string? host, string? salt,
        byte[]? saltBytes, EncryptionType etype, SaltType saltType, byte[]? iterationParameters, int? kvno)
    {
        _key = key ?? [];
        Principal = principal;
        EncryptionType = etype;
        Version = kvno;
    }

    public PrincipalName? Principal { get; }
    public EncryptionType EncryptionType { get; }
    public int? Version { get; }

    /// <summary>The key bytes. Keytab keys are stored ready, so no transform is needed to derive them.</summary>
    public ReadOnlyMemory<byte> GetKey(KerberosCryptoTransform? transform = null) => _key;
}

/// <summary>Encryption and checksum of one encryption type.</summary>
public abstract class KerberosCryptoTransform
{
    public abstract int ChecksumSize { get; }

    public abstract ReadOnlyMemory<byte> MakeChecksum(ReadOnlyMemory<byte> data, KerberosKey key, KeyUsage usage,
        KeyDerivationMode kdf, int hashSize);

    public abstract ReadOnlyMemory<byte> Decrypt(ReadOnlyMemory<byte> cipher, KerberosKey key, KeyUsage usage);
}

public static class CryptoService
{
    /// <summary>No transform exists in this build; callers treat null as an unsupported encryption type.</summary>
    public static KerberosCryptoTransform? CreateTransform(EncryptionType etype) => null;
}
