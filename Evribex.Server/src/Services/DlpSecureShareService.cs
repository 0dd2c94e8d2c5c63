/*
 * Provides two implementations of the DLP secret protector, plus records for Secure Share
 * conversion results, outbound attachments and DLP statistics. One protector forwards each call to
 * the server keyring. The other encrypts locally with AES-GCM, using a key derived for each
 * purpose from a random key made for each instance. A value can only be unprotected with the same
 * purpose string that protected it, and for the local protector only by the same instance.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Pure pass-through: the purpose, value and cancellation token reach the keyring unchanged, so the
/// keyring's format and failure behaviour apply.
/// </summary>
internal sealed class KeyringDlpSecretProtector : IDlpSecretProtector
{
    private readonly ServerSecretKeyring _keyring;
    public KeyringDlpSecretProtector(ServerSecretKeyring keyring) => _keyring = keyring;

    public Task<string> ProtectAsync(string purpose, string plaintext, CancellationToken ct = default)
        => _keyring.ProtectAsync(purpose, plaintext, ct);

    public Task<string> UnprotectAsync(string purpose, string protectedValue, CancellationToken ct = default)
        => _keyring.UnprotectAsync(purpose, protectedValue, ct);
}

/// <summary>
/// Local fallback secret protector. Uses a random in-process key generated per
/// instance - secrets will not survive process restart.
/// </summary>
internal sealed class LocalFallbackDlpSecretProtector : IDlpSecretProtector
{
    /// <summary>
    /// The key is 32 random bytes, and the HMAC-SHA256 output derived from it is also 32 bytes,
    /// which selects AES-256.
    /// </summary>
    private readonly byte[] _key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    public Task<string> ProtectAsync(string purpose, string plaintext, CancellationToken ct = default)
    {
        // Each purpose gets its own derived key, so a value protected under one purpose fails
        // authentication when unprotected under another.
        var derived = System.Security.Cryptography.HMACSHA256.HashData(_key, System.Text.Encoding.UTF8.GetBytes("evribex:dlp:" + purpose));
        var pt = System.Text.Encoding.UTF8.GetBytes(plaintext);
        // A fresh 12-byte nonce on each call keeps repeated encryptions of the same plaintext
        // distinct under the same derived key.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var ct2 = new byte[pt.Length];
        var tag = new byte[16];
        using (var aes = new System.Security.Cryptography.AesGcm(derived, 16))
            aes.Encrypt(nonce, pt, ct2, tag);
        // The blob is laid out as nonce, ciphertext, tag. For example, a 3-byte plaintext gives
        // 12+3+16=31 bytes, which is 44 base64 characters, or 47 with the prefix.
        var blob = new byte[12 + ct2.Length + 16];
        Buffer.BlockCopy(nonce, 0, blob, 0, 12);
        Buffer.BlockCopy(ct2, 0, blob, 12, ct2.Length);
        Buffer.BlockCopy(tag, 0, blob, 12 + ct2.Length, 16);
        return Task.FromResult("v1." + Convert.ToBase64String(blob));
    }

    public Task<string?> UnprotectAsync(string purpose, string protectedValue, CancellationToken ct = default)
    {
        // Null, blank or unprefixed input returns null rather than throwing.
        if (string.IsNullOrWhiteSpace(protectedValue) || !protectedValue.StartsWith("v1.", StringComparison.Ordinal))
            return Task.FromResult<string?>(null);
        try
        {
            var blob = Convert.FromBase64String(protectedValue[3..]);
            // A blob shorter than 28 bytes cannot hold the nonce and tag. A blob of exactly 28
            // bytes decodes to an empty string.
            if (blob.Length < 12 + 16) return Task.FromResult<string?>(null);
            var derived = System.Security.Cryptography.HMACSHA256.HashData(_key, System.Text.Encoding.UTF8.GetBytes("evribex:dlp:" + purpose));
            var nonce = blob.AsSpan(0, 12);
            // For a 31-byte blob, ctEnd is 15, so the ciphertext is bytes 12 to 14.
            var ctEnd = blob.Length - 16;
            var ct2 = blob.AsSpan(12, ctEnd - 12);
            var tag = blob.AsSpan(ctEnd, 16);
            var pt = new byte[ct2.Length];
            using var aes = new System.Security.Cryptography.AesGcm(derived, 16);
            // Decrypt throws when the tag does not match, such as with the wrong purpose, another
            // instance or altered data. The catch below turns that, and invalid base64, into null.
            aes.Decrypt(nonce, ct2, tag, pt);
            return Task.FromResult<string?>(System.Text.Encoding.UTF8.GetString(pt));
        }
        catch { return Task.FromResult<string?>(null); }
    }
}

/// <summary>Outcome of orchestrating DLP policy action to platform Secure Share.</summary>
public sealed record DlpSecureShareConversionResult(
    bool Succeeded,
    string? TransferId,
    string? PrimaryShareUrl,
    IReadOnlyDictionary<string, string>? RecipientShareUrls,
    string? PlainPassword,
    bool PasswordSentSeparately,
    string? NotificationSubject,
    string? NotificationHtml,
    string? NotificationText,
    string? ErrorCode = null,
    string? ErrorMessage = null);

/// <summary>Payload for one or more platform-wrapped outbound attachments.</summary>
public sealed record DlpSecureShareAttachmentPayload(
    string FileName,
    string ContentType,
    byte[] Bytes);

public sealed record DlpStatsDto(
    bool PolicyEnabled,
    int TotalRules,
    int EnabledRules,
    int BuiltInRules,
    int CustomRules,
    int PendingApprovals,
    int TotalAuditEvents,
    int BlockedCount,
    int AutoSecureShareCount,
    int QuarantinedCount,
    int WarnedCount);
