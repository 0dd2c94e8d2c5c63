using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Security.Webmail;

/// <summary>Everything the server needs to push to one device, in the browser's own names.</summary>
/// <param name="Endpoint">The push service URL to POST to.</param>
/// <param name="P256dh">The subscriber's ECDH public key, base64url, uncompressed P-256.</param>
/// <param name="Auth">The subscriber's 16 byte auth secret, base64url.</param>
public sealed record WebPushSubscriptionDto(string Endpoint, string P256dh, string Auth);

/// <summary>One of an account's registered devices.</summary>
public sealed record RegisteredPushSubscription(
    Guid PrincipalId,
    string Endpoint,
    string P256dh,
    string Auth,
    DateTimeOffset SubscribedAtUtc);

/// <summary>
/// Encrypts a message for one subscriber, per RFC 8291 ("aes128gcm" content encoding).
/// </summary>
/// <remarks>
/// A push carries no plaintext in transit: what arrives is opaque to the push service —
/// Mozilla Autopush, FCM — so the sender line and subject are encrypted here. The browser
/// hands out the subscriber's <c>p256dh</c> key and <c>auth</c> secret; each message is
/// derived against them with a fresh sender key.
/// </remarks>
public static class WebPushPayloadEncryptor
{
    /// <summary>
    /// The RFC 8291 limit: a 4096 byte push body minus the 86 byte header, the 16 byte tag
    /// and the one byte delimiter.
    /// </summary>
    public const int MaxPlaintextBytes = 4096 - 86 - 16 - 1;

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> for the subscriber holding the private half of
    /// <paramref name="uaPublicKey"/>.
    /// </summary>
    /// <param name="uaPublicKey">The <c>p256dh</c> it gave us: 65 bytes, leading 0x04.</param>
    /// <param name="authSecret">The <c>auth</c> it gave us: 16 bytes.</param>
    /// <param name="plaintext">The payload, at most <see cref="MaxPlaintextBytes"/>.</param>
    /// <param name="salt">16 random bytes; generated when omitted. Exposed for tests.</param>
    /// <param name="senderKey">The sender's key pair; generated when omitted. Exposed for tests.</param>
    public static byte[] Encrypt(
        byte[] uaPublicKey, byte[] authSecret, byte[] plaintext,
        byte[]? salt = null, ECDiffieHellman? senderKey = null)
    {
        if (uaPublicKey.Length != 65 || uaPublicKey[0] != 0x04)
            throw new ArgumentException("p256dh must be an uncompressed P-256 point (65 bytes).", nameof(uaPublicKey));
        // Only the shortest length is checked, and HKDF uses the whole array as its salt, so a
        // longer secret yields different keys than its first 16 bytes would.
        if (authSecret.Length < 16)
            throw new ArgumentException("auth secret must have 16 bytes.", nameof(authSecret));
        if (plaintext.Length > MaxPlaintextBytes)
            throw new ArgumentException("Push payload too large.", nameof(plaintext));

        // A reused salt with the same keys would repeat the GCM nonce, so each message draws a
        // fresh one.
        salt ??= RandomNumberGenerator.GetBytes(16);
        // The key is disposed only when it is created here; a caller-supplied sender key remains
        // owned by the caller.
        using var ephemeral = senderKey is null ? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256) : null;
        var sender = senderKey ?? ephemeral!;
        var asPublic = ExportUncompressed(sender);

        using var remote = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = uaPublicKey[1..33], Y = uaPublicKey[33..65] },
        });
        // An invalid subscriber point makes key import or agreement throw before any key material
        // is derived.
        var secret = sender.DeriveRawSecretAgreement(remote.PublicKey);

        // The context is "WebPush: info\0", then the subscriber's key, then the sender's.
        byte[] info = [.. Encoding.ASCII.GetBytes("WebPush: info\0"), .. uaPublicKey, .. asPublic];
        // The IKM binds the ECDH secret to the auth secret and to both public keys, in the order
        // subscriber then sender; Decrypt has to rebuild the same order.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, authSecret, info);
        var cek = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // One delimiter, no padding: the last record. 0x02 marks it final.
        byte[] record = [.. plaintext, 0x02];
        // GCM output has the same length as its input: plaintext length + 1 for the delimiter.
        var ciphertext = new byte[record.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(cek, 16))
            gcm.Encrypt(nonce, record, ciphertext, tag);

        var recordSize = new byte[4];
        // The advertised record size is fixed at 4096, which matches the limit that
        // MaxPlaintextBytes enforces.
        BinaryPrimitives.WriteUInt32BigEndian(recordSize, 4096);
        var output = new List<byte>();
        output.AddRange(salt);
        output.AddRange(recordSize);
        // The header is 16 salt + 4 size + 1 length + 65 key = 86 bytes, the same 86 subtracted in
        // MaxPlaintextBytes.
        output.Add((byte)asPublic.Length);
        output.AddRange(asPublic);
        output.AddRange(ciphertext);
        output.AddRange(tag);
        return [.. output];
    }

    /// <summary>
    /// Opens a message encrypted with <see cref="Encrypt"/>, as the subscriber does.
    /// </summary>
    public static byte[] Decrypt(ECDiffieHellman uaPrivateKey, byte[] authSecret, byte[] body)
    {
        // Bytes 16 to 19 hold the record size, which is skipped here because the body is read as a
        // single record.
        var salt = body[..16];
        var keyLength = body[20];
        var asPublic = body[21..(21 + keyLength)];
        var ciphertext = body[(21 + keyLength)..];
        var uaPublic = ExportUncompressed(uaPrivateKey);

        using var remote = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = asPublic[1..33], Y = asPublic[33..65] },
        });
        // The agreement is computed from the subscriber's side; ECDH yields the same secret the
        // sender derived.
        var secret = uaPrivateKey.DeriveRawSecretAgreement(remote.PublicKey);
        byte[] info = [.. Encoding.ASCII.GetBytes("WebPush: info\0"), .. uaPublic, .. asPublic];
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, authSecret, info);
        var cek = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // The final 16 bytes are the GCM tag. A wrong key or altered body makes Decrypt throw
        // before any plaintext is returned.
        var record = new byte[ciphertext.Length - 16];
        using (var gcm = new AesGcm(cek, 16))
            gcm.Decrypt(nonce, ciphertext[..^16], ciphertext[^16..], record);

        // Searching from the end finds the delimiter after the payload, so a 0x02 byte inside the
        // plaintext itself is kept.
        var delimiter = Array.LastIndexOf(record, (byte)0x02);
        if (delimiter < 0) throw new CryptographicException("Missing record delimiter.");
        return record[..delimiter];
    }

    /// <summary>Exports a P-256 key as an uncompressed X9.62 point: 0x04, then X, then Y.</summary>
    public static byte[] ExportUncompressed(ECDiffieHellman key)
    {
        var parameters = key.ExportParameters(includePrivateParameters: false);
        return [0x04, .. parameters.Q.X!, .. parameters.Q.Y!];
    }

    /// <summary>Decodes browser base64url, which strips padding and uses - and _.</summary>
    public static byte[] Base64UrlDecode(string input)
    {
        // Both standard and URL-safe alphabets are accepted, because '+' and '/' pass through
        // unchanged.
        var s = input.Trim().Replace('-', '+').Replace('_', '/');
        // A remainder of 1 gets no padding, and Convert then throws FormatException.
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    /// <summary>Encodes to base64url, unpadded.</summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
