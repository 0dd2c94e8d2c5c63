using MimeKit;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Evribex.Security.MailCrypto;

namespace Evribex.Server.Services;

/// <summary>
/// Opens PGP/MIME (RFC 3156) messages while they are read, with the OpenPGP secret key rings kept
/// beside the server's key file (*.asc, *.gpg, *.pgp), unlocked with the user master key.
/// </summary>
public sealed class OpenPgpLiveDecrypter
{
    private static readonly string[] KeyRingExtensions = [".asc", ".gpg", ".pgp"];

    private readonly string _keyFilePath;
    private readonly string? _passphrase;

    /// <param name="keyFilePath">A file in the key directory; the key rings are read from its directory.</param>
    /// <param name="passphrase">The unlocked user master key (hex) that protects the secret key rings.</param>
    public OpenPgpLiveDecrypter(string keyFilePath, string? passphrase)
    {
        _keyFilePath = keyFilePath;
        _passphrase = passphrase;
    }

    /// <summary>
    /// The message with its encrypted body replaced by the clear text. Throws a
    /// <see cref="MailCryptoException"/> when the body stays encrypted.
    /// </summary>
    public MimeMessage Decrypt(MimeMessage message)
    {
        var result = MailCryptoUnwrapper.Unwrap(message.Body, new MailCryptoUnwrapOptions
        {
            FromAddress = message.From.Mailboxes.FirstOrDefault()?.Address,
            PgpSecretRings = LoadSecretRings(),
        });
        if (!result.Decrypted || result.Body is null)
            throw new MailCryptoException(result.DecryptError ?? "DECRYPT_FAILED", "The PGP/MIME message could not be decrypted.");
        message.Body = result.Body;
        if (!string.IsNullOrEmpty(result.ProtectedSubject)) message.Subject = result.ProtectedSubject;
        return message;
    }

    private List<PgpSecretKeyRing> LoadSecretRings()
    {
        var rings = new List<PgpSecretKeyRing>();
        var directory = Path.GetDirectoryName(Path.GetFullPath(_keyFilePath));
        if (directory is null || !Directory.Exists(directory)) return rings;
        foreach (var file in Directory.EnumerateFiles(directory)
                     .Where(f => KeyRingExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                     .OrderBy(f => f, StringComparer.Ordinal))
        {
            var (_, secrets) = PgpEngine.ParseKeys(File.ReadAllBytes(file));
            foreach (var ring in secrets) rings.Add(PgpEngine.Unlock(ring, _passphrase));
        }
        return rings;
    }
}
