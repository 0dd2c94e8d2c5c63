using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Core.Crypto;

/// <summary>
/// Sender Rewriting Scheme (SRS) for SPF alignment in forwarded mail — see
/// <see href="https://en.wikipedia.org/wiki/Sender_Rewriting_Scheme">Wikipedia: SRS</see>.
///
/// The forwarder rewrites the envelope sender to:
///   SRS0=HASH=TIMESTAMP=OriginalDomain=OriginalLocalPart@ForwarderDomain
/// so that SPF is checked against the forwarding domain, while the original address stays embedded
/// for reverse rewriting of bounces.
///
/// Hash: HMAC-SHA256 of the lowercased "timestamp + domain + localpart" keyed with the SRS secret,
/// hex-encoded and truncated to the configured length (8 chars by default).
/// </summary>
public sealed class SenderRewriteScheme
{
    private const string TimestampAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private readonly byte[] _secretBytes;
    private readonly int _maxAgeDays;
    private readonly int _hashLength;

    /// <summary>
    /// Clamps maxAgeDays to 1–365 and hashLength to 4–16 hex characters, since 16 characters cover
    /// only 64 of the HMAC's 256 bits.
    /// </summary>
    public SenderRewriteScheme(string secret, int maxAgeDays = 21, int hashLength = 8)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ArgumentException("SRS secret must not be empty.", nameof(secret));
        }
        _secretBytes = Encoding.UTF8.GetBytes(secret);
        _maxAgeDays = Math.Clamp(maxAgeDays, 1, 365);
        _hashLength = Math.Clamp(hashLength, 4, 16);
    }

    /// <summary>
    /// Rewrite an outgoing envelope sender into an SRS0 address at the forwarding domain, with the
    /// original domain and local part embedded for receiver-side reverse rewriting (bounces).
    /// Senders already at the forwarding domain are returned unchanged.
    /// </summary>
    public string RewriteForward(string originalSender, string forwarderDomain, DateTimeOffset? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(originalSender))
        {
            return originalSender;
        }

        // Original sender is a bare address (no display name) per RFC 5321 MAIL FROM semantics.
        int atIdx = originalSender.LastIndexOf('@');
        // Splits at the last '@'. Input with no '@', or with '@' first or last, is returned
        // unchanged.
        if (atIdx <= 0 || atIdx == originalSender.Length - 1)
        {
            return originalSender;
        }

        string originalLocal = originalSender[..atIdx];
        string originalDomain = originalSender[(atIdx + 1)..];

        // Already a forwarder's own sender — don't rewrite again.
        if (originalDomain.Equals(forwarderDomain, StringComparison.OrdinalIgnoreCase))
        {
            return originalSender;
        }

        string timestamp = EncodeTimestamp(nowUtc ?? DateTimeOffset.UtcNow);
        // Fields are concatenated without separators, and ComputeHash lowercases the input. Case
        // changes to the address in transit therefore do not break verification.
        string hash = ComputeHash(timestamp + originalDomain + originalLocal);
        // SRS0=HASH=TIMESTAMP=SRC-DOMAIN=SRC-LOCAL@FORWARD_DOMAIN
        return $"SRS0={hash}={timestamp}={originalDomain}={originalLocal}@{forwarderDomain}";
    }

    /// <summary>
    /// Reverse an SRS0 recipient back to the original sender after checking the timestamp's
    /// freshness and the embedded hash.
    /// </summary>
    public bool TryReverseBounce(string srsRecipient, out string originalSender, DateTimeOffset? nowUtc = null)
    {
        originalSender = string.Empty;

        // Local part is everything before the last '@'.
        int atIdx = srsRecipient.LastIndexOf('@');
        if (atIdx <= 0)
        {
            return false;
        }

        string localPart = srsRecipient[..atIdx];
        if (!localPart.StartsWith("SRS0=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Split with a limit of 4, so any '=' in the original local part stays in the last field.
        // For example, "SRS0=h=BQ=example.org=a=b" yields the local part "a=b".
        string[] parts = localPart[5..].Split('=', 4);
        if (parts.Length != 4)
        {
            return false;
        }

        string hash = parts[0];
        string timestamp = parts[1];
        string srcDomain = parts[2];
        string srcLocal = parts[3];

        // Freshness check.
        if (!IsTimestampValid(timestamp, nowUtc ?? DateTimeOffset.UtcNow))
        {
            return false;
        }

        // HMAC verify.
        string expectedHash = ComputeHash(timestamp + srcDomain + srcLocal);
        // Both sides are lowercased, and hashes of differing length always fail.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash.ToLowerInvariant()), Encoding.ASCII.GetBytes(expectedHash.ToLowerInvariant())))
        {
            return false;
        }

        originalSender = srcLocal + "@" + srcDomain;
        return true;
    }

    private string ComputeHash(string payload)
    {
        Span<byte> hmac = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(_secretBytes, Encoding.UTF8.GetBytes(payload.ToLowerInvariant()), hmac);
        string fullHash = Convert.ToHexStringLower(hmac);
        // With the default 8, the hash is the first 32 bits of the HMAC in hex.
        return fullHash[.._hashLength];
    }

    private static string EncodeTimestamp(DateTimeOffset time)
    {
        // Day count since the Unix epoch mod 1024, base32-encoded as 2 chars.
        long dayCount = (time.ToUnixTimeSeconds() / 86400) & 0x3FF;
        // 2 chars = 10 bits; alphabet has 32 symbols = 5 bits each.
        char first = TimestampAlphabet[(int)((dayCount >> 5) & 0x1F)];
        char second = TimestampAlphabet[(int)(dayCount & 0x1F)];
        return new string([first, second]);
    }

    private bool IsTimestampValid(string ts, DateTimeOffset nowUtc)
    {
        if (ts.Length != 2)
        {
            return false;
        }
        int idx0 = TimestampAlphabet.IndexOf(char.ToUpperInvariant(ts[0]));
        int idx1 = TimestampAlphabet.IndexOf(char.ToUpperInvariant(ts[1]));
        if (idx0 < 0 || idx1 < 0)
        {
            return false;
        }
        int packedDays = (idx0 << 5) | idx1;
        long currentDayCount = (nowUtc.ToUnixTimeSeconds() / 86400) & 0x3FF;
        // Adding 1024 and masking handles wraparound. For example, today 2 and stamp 1020 give
        // diff 6. A stamp from a later day gives a diff near 1024, which fails because maxAgeDays
        // is at most 365.
        int diff = (int)((currentDayCount - packedDays + 1024) & 0x3FF);
        return diff <= _maxAgeDays;
    }
}
