using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Compliance;
using Evribex.Core.Domain;
using Evribex.Server.Services.Crypto;
using Evribex.Security;
using Evribex.Security.MailCrypto;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Streaming payload for a message, decrypted when requested and possible.
/// The content is held in a stream rather than a <c>string</c>, so a
/// large message does not have to be buffered as text.
/// </summary>
public sealed class EvidencePayload : IAsyncDisposable
{
    public required Stream Content { get; init; }
    /// <summary>Hash of the bytes handed to callers.</summary>
    public required string Sha256Hex { get; init; }
    public long Length { get; init; }
    /// <summary>Hash/length of the bytes as they sit in the blob store.
    /// For a decrypted payload these differ from
    /// <c>Sha256Hex</c>/<c>Length</c>, which describe the plaintext.</summary>
    public required string StoredSha256Hex { get; init; }
    public long StoredLength { get; init; }
    /// <summary>Whether the stored bytes hash to the digest that was
    /// recorded for the message. A mismatch may indicate tampering.</summary>
    public bool IntegrityOk { get; init; }
    public bool EncryptedAtRest { get; init; }
    /// <summary>Whether <see cref="Content"/> is plaintext after an
    /// envelope was unwrapped.</summary>
    public bool Decrypted { get; init; }
    /// <summary>Headers parsed from the stored bytes; null when they
    /// could not be parsed.</summary>
    public HeaderList? Headers { get; init; }

    public ValueTask DisposeAsync() => Content.DisposeAsync();
}

/// <summary>
/// Assembles a delivered message's payload for the compliance exporter.
/// </summary>
public static class EvidencePayloadReader
{
    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes, held in memory per copy before spooling to disk.
    /// </summary>
    private const int MemoryLimit = 16 * 1024 * 1024;

    /// <summary>
    /// Stored bytes are copied while they are hashed, and again if they
    /// have to be decrypted; copies beyond <see cref="MemoryLimit"/> are
    /// spooled to a temporary file.
    /// </summary>
    public static async Task<EvidencePayload?> LoadAsync(
        MailMessageMeta meta,
        IServiceProvider services,
        string tempDir,
        CancellationToken ct,
        bool decrypt = false)
    {
        var blobs = services.GetRequiredService<IBlobStore>();
        await using var source = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct)
            .ConfigureAwait(false);
        // A missing blob yields null rather than an empty payload.
        if (source is null) return null;

        var (stored, storedSha, storedLen) = await CopyHashedAsync(source, tempDir, ct)
            .ConfigureAwait(false);
        // The computed hex is lowercase. The recorded digest may differ in case, so the comparison
        // ignores it.
        var integrityOk = string.Equals(storedSha, meta.BlobSha256Hex,
            StringComparison.OrdinalIgnoreCase);
        HeaderList? headers = null;
        try { headers = await MimeKit.HeaderList.LoadAsync(stored, ct).ConfigureAwait(false); }
        catch (FormatException) { }
        // Parsing the headers advanced the stream. Without this rewind, decryption and the
        // returned content would start partway through the message.
        stored.Position = 0;
        var encrypted = headers?.Contains("X-Evribex-Encrypted-At-Rest") == true;

        // Decrypt only when asked: otherwise an export is a faithful
        // record of what was stored, ciphertext and all.
        if (encrypted && decrypt
            && await TryDecryptAsync(meta, stored, services, tempDir, ct)
                .ConfigureAwait(false) is var plain && plain is not null)
        {
            // The plaintext copy replaces the stored copy. Disposing it here releases its memory
            // or spool file, since the payload owns only the plaintext stream.
            await stored.DisposeAsync().ConfigureAwait(false);
            return new EvidencePayload
            {
                Content = plain.Value.Stream,
                Sha256Hex = plain.Value.Sha256,
                Length = plain.Value.Length,
                StoredSha256Hex = meta.BlobSha256Hex,
                StoredLength = storedLen,
                IntegrityOk = integrityOk, EncryptedAtRest = true,
                Decrypted = true, Headers = headers,
            };
        }

        // TryDecryptAsync may have read the stream before returning null, so the stored copy is
        // rewound again before it is handed out.
        stored.Position = 0;
        return new EvidencePayload
        {
            Content = stored, Sha256Hex = storedSha, Length = storedLen,
            StoredSha256Hex = meta.BlobSha256Hex, StoredLength = storedLen,
            IntegrityOk = integrityOk, EncryptedAtRest = encrypted,
            Decrypted = false, Headers = headers,
        };
    }

    private static async Task<(Stream Stream, string Sha256, long Length)?> TryDecryptAsync(
        MailMessageMeta meta, Stream stored, IServiceProvider services,
        string tempDir, CancellationToken ct)
    {
        var crypto = services.GetService<MailCryptoService>();
        var store = services.GetRequiredService<IMailStore>();
        // Without a registered MailCryptoService, decryption is skipped and the stored bytes are
        // exported.
        if (crypto is null) return null;
        try
        {
            stored.Position = 0;
            var mime = await MimeMessage.LoadAsync(stored, ct).ConfigureAwait(false);
            // A message without the at-rest envelope has nothing to unwrap, despite the header
            // check in the caller.
            if (!MailboxAtRestEncryptor.IsAlreadyEncrypted(mime)) return null;
            var principal = await store.GetPrincipalByIdAsync(meta.PrincipalId, ct)
                .ConfigureAwait(false);
            if (principal is null) return null;
            var view = await crypto.UnwrapForReadingAsync(
                principal, meta, mime, harvest: false, ct)
                .ConfigureAwait(false);
            // Anything short of a decrypted view with a body is treated as "cannot decrypt", and
            // the caller exports the stored bytes instead.
            if (view is null || !view.Decrypted || view.Body is null) return null;
            // Serialise the message and copy it while hashing.
            await using var ms = new MemoryStream();
            // The plaintext hash is taken over this serialisation of the unwrapped message, so it
            // describes these bytes and not anything in the blob store.
            await mime.WriteToAsync(FormatOptions.Default, ms, ct).ConfigureAwait(false);
            ms.Position = 0;
            var (plain, sha, len) = await CopyHashedAsync(ms, tempDir, ct)
                .ConfigureAwait(false);
            return (plain, sha, len);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException
            or CryptographicException)
        {
            // Corrupt envelope, missing key, and the like: fall back to
            // exporting the stored bytes.
            return null;
        }
    }

    /// <summary>Copies into memory while hashing, switching to a temporary
    /// file once the copy would exceed <see cref="MemoryLimit"/>.</summary>
    internal static async Task<(Stream Stream, string Sha256, long Length)>
        CopyHashedAsync(
            Stream source, string tempDir, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        const int BufferSize = 80 * 1024;
        Stream target = new MemoryStream();
        var buffer = new byte[BufferSize];
        long length = 0;
        try
        {
            while (await source.ReadAsync(buffer, ct).ConfigureAwait(false) is var read
                   && read > 0)
            {
                // The hash covers every byte read, whether it lands in memory or in the file, so
                // the digest does not depend on where the spill happened.
                sha.AppendData(buffer, 0, read);
                // The check runs before the write, so a MemoryStream never grows past MemoryLimit.
                // With 80 KiB reads, a buffer holding 16 MiB minus 40 KiB that receives another 80
                // KiB read is spilled to the file first, and that read is then written there.
                if (target is MemoryStream mem
                    && mem.Length + read > MemoryLimit)
                {
                    Directory.CreateDirectory(tempDir);
                    var file = new FileStream(
                        Path.Combine(tempDir, $"{Guid.NewGuid():N}.tmp"),
                        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, BufferSize,
                        FileOptions.Asynchronous | FileOptions.DeleteOnClose);
                    mem.Position = 0;
                    await mem.CopyToAsync(file, ct).ConfigureAwait(false);
                    await mem.DisposeAsync().ConfigureAwait(false);
                    target = file;
                }
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                length += read;
            }
            // Rewound so callers read from the first byte, not the end of the copy.
            target.Position = 0;
            return (target, Convert.ToHexStringLower(sha.GetHashAndReset()), length);
        }
        catch
        {
            // On failure or cancellation the partial copy is disposed, which also deletes any
            // spool file, and the caller receives nothing to clean up.
            await target.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Base64 form of a hex-encoded SHA-256 digest.</summary>
    public static string DigestBase64(string sha256Hex) =>
        Convert.ToBase64String(Convert.FromHexString(sha256Hex));
}

/// <summary>
/// Server-managed Ed25519 key used to sign evidence export manifests.
/// The seed is derived from the server keyring and cached for the
/// lifetime of the service; the public key is published so packages can
/// be verified independently.
/// </summary>
public sealed class EvidenceSigningKeyService
{
    /// <summary>
    /// The seed is derived from this purpose string. Changing it yields a different key pair, and
    /// packages signed earlier would no longer verify against the published key.
    /// </summary>
    private const string Purpose = "evidence-export-ed25519-v1";

    private readonly ServerSecretKeyring _keyring;
    private byte[]? _seed;

    public EvidenceSigningKeyService(ServerSecretKeyring keyring) => _keyring = keyring;

    /// <summary>Derives the signing seed from the keyring once and caches
    /// it together with its public key.</summary>
    public async Task<byte[]> SeedAsync(CancellationToken ct)
    {
        // Only the first call derives from the keyring. Later calls return the cached seed.
        if (_seed is not null) return _seed;
        var seed = await _keyring.DeriveKeyAsync(Purpose, ct).ConfigureAwait(false);
        // _public is assigned before the seed is returned, so PublicKeyAsync can rely on it being
        // set once SeedAsync completes.
        _public = EvidenceExportPackage.DerivePublicKey(seed);
        return _seed = seed;
    }

    private byte[]? _public;
    public async Task<byte[]> PublicKeyAsync(CancellationToken ct)
    {
        if (_public is not null) return _public;
        await SeedAsync(ct).ConfigureAwait(false);
        // SeedAsync always sets _public on success, so it is non-null here.
        return _public!;
    }

    /// <summary>Everything a verifier needs to trust this server's
    /// exported packages, in one place the UI can fetch.</summary>
    public async Task<object> DescribeAsync(CancellationToken ct)
    {
        // The key id, Base64, hex and PEM forms all come from the same public key bytes, so they
        // always describe one key.
        var pub = await PublicKeyAsync(ct).ConfigureAwait(false);
        var b64 = Convert.ToBase64String(pub);
        return new
        {
            algorithm = "Ed25519",
            keyId = EvidenceExportPackage.KeyIdOf(pub),
            publicKeyBase64 = b64,
            publicKeyHex = Convert.ToHexStringLower(pub),
            publicKeyPem = "-----BEGIN PUBLIC KEY-----\n"
                + Convert.ToBase64String(new byte[]
                {
                    0x30, 0x2A, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x03, 0x21, 0x00,
                }.Concat(pub).ToArray())
                + "\n-----END PUBLIC KEY-----\n",
            verifyCommand = $"evribex-cli export verify <file.zip> --public-key {b64}",
        };
    }
}
