using System.Security.Cryptography;
using System.Text;

namespace Evribex.Core.Crypto;

/// <summary>
/// Credential tokenizer: generates random SMTP app passwords and API keys and exposes one-way
/// SHA-256 hashing so that only the digest needs to be persisted.
/// </summary>
public static class SecretTokenHasher
{
    /// <summary>
    /// Generate a cryptographically random SMTP app-password token (returns raw plaintext for one-time
    /// display to the tenant AND its SHA-256 hash for persistence; the plaintext MUST NOT be persisted).
    /// </summary>
    public static (string PlainToken, string HashedToken) GenerateAppPassword()
    {
        return GenerateToken("sm_app_");
    }

    /// <summary>
    /// Generate an opaque API key (returns the plaintext for one-time display AND its SHA-256 hash for persistence).
    /// </summary>
    public static (string PlainToken, string HashedToken) GenerateApiKey()
    {
        return GenerateToken("sm_live_");
    }

    private static (string PlainToken, string HashedToken) GenerateToken(string prefix)
    {
        // 24 bytes is 192 bits, which gives exactly 32 base64 characters with no padding. The
        // URL-safe swap keeps tokens free of '+' and '/'.
        Span<byte> buffer = stackalloc byte[24];
        RandomNumberGenerator.Fill(buffer);
        string plainToken = prefix + Convert.ToBase64String(buffer).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return (plainToken, HashToken(plainToken));
    }

    public static string HashToken(string plainToken)
    {
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(Encoding.UTF8.GetBytes(plainToken), hash);
        // Produces 64 lowercase hex characters. VerifyToken relies on this casing.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Constant-time comparison between an incoming plaintext token and a stored SHA-256 hex digest.
    /// Defends against timing-oracle enumeration of valid tokens.
    /// </summary>
    public static bool VerifyToken(string plainToken, string expectedSha256Hex)
    {
        if (string.IsNullOrEmpty(plainToken) || string.IsNullOrEmpty(expectedSha256Hex))
        {
            return false;
        }
        string computed = HashToken(plainToken);
        // The stored digest is lowercased so uppercase hex still matches. A digest of a different
        // length never matches.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(expectedSha256Hex.ToLowerInvariant()));
    }
}
