using System;
using System.IO;
using System.Linq;

using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.X509;

namespace Evribex.Security.MailCrypto;

/// <summary>A public key used for at-rest envelope encryption.</summary>
public sealed class AtRestPublicKey
{
    /// <summary><c>smime</c> or <c>pgp</c>.</summary>
    public required string Method { get; init; }

    /// <summary>
    /// Set only when Method is smime; the factory methods fill exactly one of Certificate and
    /// PgpKey.
    /// </summary>
    public X509Certificate? Certificate { get; init; }

    public PgpPublicKeyRing? PgpKey { get; init; }

    /// <summary>
    /// Recorded in the marker header of each message encrypted with this key, so stored copies can
    /// be matched to it.
    /// </summary>
    public required string Fingerprint { get; init; }

    public static AtRestPublicKey FromCertificate(X509Certificate cert) => new()
    {
        Method = "smime",
        Certificate = cert,
        Fingerprint = SmimeEngine.Sha256Fingerprint(cert),
    };

    public static AtRestPublicKey FromPgp(PgpPublicKeyRing ring) => new()
    {
        Method = "pgp",
        PgpKey = ring,
        Fingerprint = PgpEngine.Fingerprint(ring.GetPublicKey()),
    };
}

/// <summary>
/// Encrypts a raw RFC 5322 message for storage, so the stored copy is envelope-encrypted
/// for a single key. Messages that already carry encryption are left as they are.
/// </summary>
public static class MailboxAtRestEncryptor
{
    /// <summary>
    /// Marks a message as already encrypted so callers can skip re-encrypting it.
    /// </summary>
    public const string MarkerHeader = "X-Evribex-Encrypted-At-Rest";

    /// <summary>The subject used once the real one is protected and hidden.</summary>
    public const string HiddenSubject = "[...]";

    /// <summary>
    /// Whether <paramref name="message"/> already carries any encryption
    /// (including ours). Lets callers that only encrypt <i>new</i> mail skip
    /// messages that must not be encrypted twice.
    ///
    /// Deliberately *not* based on the marker header alone: that header is just a
    /// convenience copy, and a genuine S/MIME or PGP message written by another
    /// client has a different envelope. Re-encrypting one of those would corrupt
    /// it, so detection has to look at the encoding that says "this is ciphertext".
    /// </summary>
    public static bool IsAlreadyEncrypted(MimeMessage message)
    {
        var body = message.Body;
        switch (body)
        {
            case null:
                return false;
            // Both PGP/MIME and S/MIME enveloped bodies count; a signed-only pkcs7-mime falls
            // through to false below.
            case MultipartEncrypted:
            case ApplicationPkcs7Mime { SecureMimeType: SecureMimeType.EnvelopedData or SecureMimeType.AuthEnvelopedData }:
                return true;
            // A part whose S/MIME type MimeKit could not determine is judged by its content.
            case ApplicationPkcs7Mime p7 when p7.SecureMimeType == SecureMimeType.Unknown:
                // Unknown smime-type is common from older clients, so the CMS content type decides
                // before the file name does.
                return LooksEnveloped(p7);
            case ApplicationPkcs7Mime:
                return false;
            default:
                // A plain-text body holding an ASCII-armoured PGP message is already encrypted.
                if (body is TextPart tp && !tp.IsAttachment)
                {
                    // Ordinal match on the armour line; reading Text can throw for an unknown
                    // charset, which is treated as not encrypted.
                    try { return (tp.Text ?? string.Empty).Contains("-----BEGIN PGP MESSAGE-----", StringComparison.Ordinal); }
                    catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
                }
                // Catches a multipart/encrypted that MimeKit did not parse into a
                // MultipartEncrypted.
                return body.ContentType.IsMimeType("multipart", "encrypted");
        }
    }

    static bool LooksEnveloped(ApplicationPkcs7Mime p7)
    {
        try
        {
            // A recognised OID settles the answer; only an unreadable blob reaches the .p7m name
            // fallback.
            var id = SmimeEngine.CmsContentType(SmimeEngine.Decode(p7));
            // id-envelopedData or id-ct-authEnvelopedData.
            if (id != null) return id == "1.2.840.113549.1.7.3" || id == "1.2.840.113549.1.9.16.1.23";
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or InvalidOperationException) { }

        // Fallback for content that could not be decoded: a .p7m name is taken as enveloped data.
        var name = p7.ContentType.Name ?? p7.FileName;
        return name is not null && name.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Envelope-encrypts a whole message for storage. Returns null when the
    /// message is already encrypted (caller stores it as-is).
    /// </summary>
    public static MimeMessage? Encrypt(MimeMessage source, AtRestPublicKey key, bool hideSubject)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(key);
        // Null means "store as-is", both for an empty body and for mail that already carries
        // encryption.
        if (source.Body == null || IsAlreadyEncrypted(source)) return null;

        // Works on a serialized round-trip copy so setting the parameter, headers and subject
        // never touches the caller's message.
        var clone = Clone(source);
        var body = clone.Body;

        if (hideSubject)
        {
            // Marks the encrypted part as carrying protected headers; the outer Subject
            // is replaced by a placeholder below.
            body.ContentType.Parameters["protected-headers"] = "v1";
            // These headers are copied into the part that gets encrypted.
            foreach (var name in ProtectedHeaderNames)
                foreach (var h in clone.Headers.Where((MimeKit.Header h) => h.Field.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList())
                    body.Headers.Add(new MimeKit.Header(h.Field, h.Value));
        }

        // Method must match exactly ("pgp" or "smime"); unlike the composer, case is not ignored
        // here.
        MimeEntity encrypted = key.Method switch
        {
            "pgp" => PgpEngine.Encrypt(body, [key.PgpKey ?? throw new MailCryptoException("NO_RECIPIENT_KEYS", "No OpenPGP key for encryption at rest.")]),
            "smime" => SmimeEngine.Encrypt(body, [key.Certificate ?? throw new MailCryptoException("NO_RECIPIENT_CERTIFICATES", "No S/MIME certificate for encryption at rest.")]),
            _ => throw new MailCryptoException("UNKNOWN_METHOD", "Unknown encryption method."),
        };
        // Swapping the body keeps the outer headers, which remain readable in storage.
        clone.Body = encrypted;
        // Set only after the headers were copied inside, so the encrypted part still holds the
        // real Subject.
        if (hideSubject) clone.Subject = HiddenSubject;
        // Idempotence hint only; detection deliberately goes through
        // [IsAlreadyEncrypted] looking at the encryption envelope, which is
        // the part that can never lie about the part's actual encoding.
        clone.Headers.RemoveAll(MarkerHeader);
        clone.Headers.Add(MarkerHeader, key.Method + "; fingerprint=" + key.Fingerprint);
        return clone;
    }

    /// <summary>
    /// The bytes to hand to a maildir/mbox writer or the object store: the
    /// (encrypted) message serialized the same way it will be stored.
    /// </summary>
    public static byte[] ToBytes(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, stream);
        return stream.ToArray();
    }

    static MimeMessage Clone(MimeMessage source)
    {
        using var copy = new MemoryStream();
        source.WriteTo(FormatOptions.Default, copy);
        copy.Position = 0;
        // Load reads the copy fully, so the stream can be disposed when this returns.
        return MimeMessage.Load(copy);
    }

    /// <summary>
    /// Matched case-insensitively; every occurrence of each header is copied, so repeated headers
    /// stay repeated.
    /// </summary>
    static readonly string[] ProtectedHeaderNames = ["Subject", "From", "To", "Cc", "Reply-To", "Date", "Message-ID", "In-Reply-To", "References"];
}
