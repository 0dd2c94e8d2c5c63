using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Encryption at rest of the Backup-MX outage spool: each held message is one file, sealed with
/// AES-256-GCM under a key derived from the server keyring, so a copied spool directory reveals
/// no mail. File layout: "EVXS1" magic, 12-byte nonce, 16-byte tag, ciphertext.
/// </summary>
public sealed class BackupMxSpoolCrypto
{
    private const string KeyPurpose = "backupmx:spool";
    private static readonly byte[] Magic = "EVXS1"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly ServerSecretKeyring _keyring;
    private readonly string _spoolRoot;
    private readonly ILogger<BackupMxSpoolCrypto> _logger;

    public BackupMxSpoolCrypto(ServerSecretKeyring keyring, IOptions<StorageOptions> storage, ILogger<BackupMxSpoolCrypto> logger)
    {
        _keyring = keyring;
        _spoolRoot = Path.Combine(storage.Value.DataDirectory, "backupmx-spool");
        _logger = logger;
    }

    /// <summary>One spool directory per protected domain.</summary>
    private string DomainSpoolDirectory(Guid domainId) => Path.Combine(_spoolRoot, domainId.ToString("N"));

    /// <summary>Removes every held message of a domain (when the domain is deleted).</summary>
    public void DeleteDomainSpoolDirectory(Guid domainId)
    {
        var dir = DomainSpoolDirectory(domainId);
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Backup-MX spool directory {Path} could not be deleted: {Error}", dir, ex.Message);
        }
    }

    /// <summary>Seals a message into a new spool file of the domain; returns its path.</summary>
    public async Task<string> WriteEncryptedAsync(Guid domainId, ReadOnlyMemory<byte> plain, CancellationToken ct = default)
    {
        var directory = DomainSpoolDirectory(domainId);
        Directory.CreateDirectory(directory);
        var key = await _keyring.DeriveKeyAsync(KeyPurpose, ct).ConfigureAwait(false);
        var output = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(output, 0);
        var nonce = output.AsSpan(Magic.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, plain.Span, output.AsSpan(Magic.Length + NonceSize + TagSize),
                output.AsSpan(Magic.Length + NonceSize, TagSize));
        }
        var path = Path.Combine(directory, Guid.CreateVersion7().ToString("N") + ".evxs");
        await File.WriteAllBytesAsync(path, output, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Decrypts a spool file into memory. Throws CryptographicException when the file was altered,
    /// is not a spool file, or its plaintext does not match the hash recorded at intake.
    /// </summary>
    public async Task<Stream> OpenDecryptedAsync(string encryptedBlobPath, string plainSha256Hex, CancellationToken ct = default)
    {
        var data = await File.ReadAllBytesAsync(encryptedBlobPath, ct).ConfigureAwait(false);
        var header = Magic.Length + NonceSize + TagSize;
        if (data.Length < header || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("Not a Backup-MX spool file.");
        var key = await _keyring.DeriveKeyAsync(KeyPurpose, ct).ConfigureAwait(false);
        var plain = new byte[data.Length - header];
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Decrypt(data.AsSpan(Magic.Length, NonceSize), data.AsSpan(header),
                data.AsSpan(Magic.Length + NonceSize, TagSize), plain);
        }
        if (!string.IsNullOrEmpty(plainSha256Hex)
            && !string.Equals(Convert.ToHexStringLower(SHA256.HashData(plain)), plainSha256Hex, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Backup-MX spool file does not match its recorded hash.");
        return new MemoryStream(plain, writable: false);
    }

    /// <summary>Removes a spool file; a missing file is fine, other failures are only logged.</summary>
    public void DeleteSpoolBlob(string? encryptedBlobPath)
    {
        if (string.IsNullOrWhiteSpace(encryptedBlobPath)) return;
        try
        {
            File.Delete(encryptedBlobPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Backup-MX spool file {Path} could not be deleted: {Error}", encryptedBlobPath, ex.Message);
        }
    }
}
