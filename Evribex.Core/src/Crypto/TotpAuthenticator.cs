/*
 * Generates and checks six-digit, 30-second time-based one-time codes from a Base32 shared secret.
 * A random secret is Base32-encoded and embedded in an otpauth URI whose algorithm, digits and
 * period match what ComputeHotp and the 30-second counters here compute. Verification decodes the
 * secret, tries the current step and its neighbours, and compares in fixed time. ToBase32 and
 * FromBase32 form the unpadded codec both paths share.
 */
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Core.Crypto;

/// <summary>
/// RFC 6238 Time-based One-Time Password (TOTP) for mailbox two-factor authentication:
/// Base32 secret generation, otpauth:// URI construction and 6-digit code verification.
/// </summary>
public static class TotpAuthenticator
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The default 20 random bytes are 160 bits, which encode to 32 Base32 characters with no
    /// padding.
    /// </summary>
    public static string GenerateSecretBase32(int byteLength = 20)
    {
        Span<byte> raw = stackalloc byte[byteLength];
        RandomNumberGenerator.Fill(raw);
        return ToBase32(raw);
    }

    public static string BuildOtpAuthUri(string accountAddress, string secretBase32, string issuer = "evribex")
    {
        string issuerEnc = Uri.EscapeDataString(issuer);
        string labelEnc = Uri.EscapeDataString(accountAddress);
        // The secret is inserted as given; ToBase32 output only contains A–Z and 2–7, which need
        // no escaping.
        return $"otpauth://totp/{issuerEnc}:{labelEnc}?secret={secretBase32}&issuer={issuerEnc}&algorithm=SHA1&digits=6&period=30";
    }

    public static string ComputeCode(string secretBase32, DateTimeOffset timestampUtc)
    {
        byte[] key = FromBase32(secretBase32);
        // The counter is the number of whole 30-second steps since the Unix epoch, so second 59
        // gives 1. A FormatException from FromBase32 propagates here, whereas TryVerifyCode turns
        // it into false.
        long counter = timestampUtc.ToUnixTimeSeconds() / 30L;
        return ComputeHotp(key, counter, digits: 6);
    }

    public static bool VerifyCode(string secretBase32, string code, DateTimeOffset? nowUtc = null, int allowedDriftSteps = 1)
    {
        return TryVerifyCode(secretBase32, code, out _, nowUtc, allowedDriftSteps);
    }

    /// <summary>
    /// Verify a TOTP code and return the matched time step counter on success. Callers should persist
    /// the returned counter and reject any future code whose counter is less-than-or-equal to it,
    /// preventing replay of an observed code within the same 30-second window.
    /// </summary>
    public static bool TryVerifyCode(string secretBase32, string code, out long matchedStep, DateTimeOffset? nowUtc = null, int allowedDriftSteps = 1)
    {
        matchedStep = 0L;
        if (string.IsNullOrWhiteSpace(secretBase32) || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        // Only surrounding whitespace is removed. Any six characters pass this length check, and
        // non-digits simply never match.
        string trimmed = code.Trim();
        if (trimmed.Length != 6)
        {
            return false;
        }
        byte[] key;
        try
        {
            key = FromBase32(secretBase32);
        }
        catch (FormatException)
        {
            return false;
        }
        long baseCounter = (nowUtc ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / 30L;
        byte[] codeBytes = Encoding.ASCII.GetBytes(trimmed);
        // With the default drift of 1 and base counter N, the loop tries N − 1, N and N + 1 in
        // that order and reports the first match. A negative drift tries nothing and returns
        // false.
        for (int drift = -allowedDriftSteps; drift <= allowedDriftSteps; drift++)
        {
            string candidate = ComputeHotp(key, baseCounter + drift, digits: 6);
            // Both sides are six ASCII bytes, so the comparison time does not reveal how many
            // leading digits matched.
            if (CryptographicOperations.FixedTimeEquals(codeBytes, Encoding.ASCII.GetBytes(candidate)))
            {
                matchedStep = baseCounter + drift;
                return true;
            }
        }
        return false;
    }

    private static string ComputeHotp(byte[] key, long counter, int digits)
    {
        Span<byte> counterBytes = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counterBytes, counter);
        Span<byte> hash = stackalloc byte[20];
        HMACSHA1.HashData(key, counterBytes, hash);

        // The low nibble of the last byte picks an offset from 0 to 15, so offset + 3 is at most
        // 18 and stays inside the 20-byte digest. Masking the top bit keeps the value a
        // non-negative 31-bit number.
        int offset = hash[^1] & 0x0F;
        int code = ((hash[offset] & 0x7F) << 24)
            | ((hash[offset + 1] & 0xFF) << 16)
            | ((hash[offset + 2] & 0xFF) << 8)
            | (hash[offset + 3] & 0xFF);
        int modulus = digits == 8 ? 100_000_000 : 1_000_000;
        // For example, 1234567890 gives 567890, and small values are zero-padded, so 42 becomes
        // "000042". Any digits value other than 8 uses six.
        int truncated = code % modulus;
        return truncated.ToString(digits == 8 ? "D8" : "D6");
    }

    /// <summary>
    /// Every 5 bits become one character, and a final partial group is padded on the right with
    /// zero bits, with no '=' added. For example, byte 0xFF gives "74": the first five 1-bits are
    /// index 31 ('7'), and the remaining 111 become 11100, index 28 ('4').
    /// </summary>
    public static string ToBase32(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return string.Empty;
        }
        StringBuilder sb = new((data.Length * 8 + 4) / 5);
        int buffer = data[0];
        int next = 1;
        int bitsLeft = 8;
        while (bitsLeft > 0 || next < data.Length)
        {
            if (bitsLeft < 5)
            {
                if (next < data.Length)
                {
                    buffer <<= 8;
                    buffer |= data[next++] & 0xFF;
                    bitsLeft += 8;
                }
                else
                {
                    int drops = 5 - bitsLeft;
                    buffer <<= drops;
                    bitsLeft += drops;
                }
            }
            int idx = 0x1F & (buffer >> (bitsLeft - 5));
            bitsLeft -= 5;
            sb.Append(Base32Alphabet[idx]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Surrounding whitespace and trailing '=' are ignored and case is folded. The output has
    /// floor(len × 5 / 8) bytes and leftover bits are dropped, so "74" decodes back to 0xFF. Any
    /// character outside the alphabet throws FormatException.
    /// </summary>
    public static byte[] FromBase32(string base32)
    {
        string str = base32.Trim().TrimEnd('=').ToUpperInvariant();
        if (str.Length == 0)
        {
            return [];
        }
        byte[] output = new byte[(str.Length * 5) / 8];
        int buffer = 0;
        int bitsLeft = 0;
        int written = 0;
        foreach (char c in str)
        {
            int idx = Base32Alphabet.IndexOf(c);
            if (idx < 0)
            {
                throw new FormatException($"Invalid Base32 character '{c}'.");
            }
            buffer = (buffer << 5) | idx;
            bitsLeft += 5;
            if (bitsLeft >= 8)
            {
                output[written++] = (byte)((buffer >> (bitsLeft - 8)) & 0xFF);
                bitsLeft -= 8;
            }
        }
        return output;
    }
}
