using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evribex.Core.Compliance;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Services.DataBackup;

/// <summary>Reads backup versions from the backup store (decrypting them as necessary).</summary>
public sealed partial class DataBackupReader
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Maximum accepted size of a catalog.json in bytes (guards memory during unpacking).</summary>
    private const long MaxCatalogBytes = 64L * 1024 * 1024;

    private IBackupTargetStore store;

    public DataBackupReader(IBackupTargetStore store)
        => this.store = store;

    public IBackupTargetStore Store => store;

    /// <summary>
    /// A valid version ID: yyyyMMddTHHmmssZ-XXXXXX (UTC timestamp followed by a 24-bit random hex suffix).
    /// </summary>
    [GeneratedRegex(@"^[0-9]{8}T[0-9]{6}Z-[0-9a-f]{6}$")]
    private static partial Regex VersionIdRegex();

    public static bool IsValidVersionId(string id)
        => id != null && VersionIdRegex().IsMatch(id);

    /// <summary>
    /// Version IDs with a catalog.json, oldest first (IDs sort chronologically). Only descends a
    /// single directory level.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListVersionIdsAsync(CancellationToken ct)
    {
        // Ordinal order matches time order because every valid ID begins with a fixed-width UTC
        // timestamp, for example 20240102T030405Z sorts before 20240102T030406Z.
        var ids = (await store.ListChildrenAsync("versions/", ct).ConfigureAwait(false))
            .Where(IsValidVersionId).OrderBy(x => x, StringComparer.Ordinal).ToList();
        // The catalog is written last as the commit marker; cheap existence checks.
        var complete = new List<string>();
        // Each version costs one size query; a null size means catalog.json is absent and the
        // version counts as uncommitted.
        foreach (var id in ids)
            if (await store.SizeAsync(DataBackupFormat.VersionPrefix(id) + "catalog.json", ct)
                    .ConfigureAwait(false) != null)
                complete.Add(id);
        return complete;
    }

    /// <summary>
    /// Version directories without a catalog.json: canceled or failed backups (leftovers).
    /// </summary>
    public async Task<IReadOnlyList<string>> ListIncompleteVersionIdsAsync(CancellationToken ct)
    {
        var all = (await store.ListChildrenAsync("versions/", ct).ConfigureAwait(false))
            .Where(IsValidVersionId).ToList();
        // The directory is listed twice, once here and once inside ListVersionIdsAsync; a version
        // committed between the two listings is not reported as incomplete.
        var complete = (await ListVersionIdsAsync(ct).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
        return all.Where(id => !complete.Contains(id)).ToList();
    }

    /// <summary>Raw catalog.json bytes; <c>null</c> if the version has not been committed.</summary>
    public async Task<byte[]?> ReadCatalogBytesAsync(string versionId, CancellationToken ct)
    {
        if (!IsValidVersionId(versionId))
            throw new ArgumentException("Invalid version id.");
        return await store
            .ReadAllBytesAsync(
                DataBackupFormat.VersionPrefix(versionId) + "catalog.json",
                MaxCatalogBytes,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>Parsed catalog; <c>null</c> if the version has not been committed.</summary>
    public async Task<DataBackupCatalog?> ReadCatalogAsync(string versionId, CancellationToken ct)
    {
        var bytes = await ReadCatalogBytesAsync(versionId, ct).ConfigureAwait(false);
        return bytes == null ? null : ParseCatalog(bytes, versionId);
    }

    /// <summary>Parses and validates catalog.json bytes.</summary>
    public static DataBackupCatalog ParseCatalog(byte[] bytes, string? expectedId = null)
    {
        DataBackupCatalog? catalog;
        try
        {
            catalog = JsonSerializer.Deserialize<DataBackupCatalog>(bytes, Json);
        }
        catch (JsonException e)
        {
            // JsonException becomes InvalidDataException, so callers deal with a single exception
            // type for a bad catalog.
            throw new InvalidDataException("catalog.json is not valid JSON: " + e.Message);
        }
        // The Format check rejects JSON that parses but is not a catalog of this backup type.
        if (catalog == null || catalog.Format != "evribex-data-backup")
            throw new InvalidDataException("Not a evribex data backup catalog.");
        // Only versions above 1 are rejected; a catalog with version 0 or lower passes this check.
        if (catalog.FormatVersion > 1)
            throw new InvalidDataException(
                $"Backup format {catalog.FormatVersion} is newer than this server understands.");
        // Passing the expected ID catches a catalog copied into another version's directory.
        if (expectedId != null && catalog.Id != expectedId)
            throw new InvalidDataException("The catalog belongs to another version.");
        return catalog;
    }

    /// <summary>
    /// Checks an existing Ed25519 signature on the committed catalog. The signature provides tamper
    /// evidence against an offline copy of the content (the key is local). When
    /// <paramref name="trustedPublicKey" /> is given (raw 32-byte key) it is used, and the label
    /// embedded in the catalog (attacker-controllable) is NOT trusted. Without an explicit key the
    /// label is only used when the caller decides to trust the local copy.
    /// Returns <c>null</c> if the signature file is missing.
    /// </summary>
    public async Task<bool?> VerifyCatalogSignatureAsync(string versionId, byte[]? trustedPublicKey, CancellationToken ct)
    {
        var prefix = DataBackupFormat.VersionPrefix(versionId);
        var catalog = await ReadCatalogBytesAsync(versionId, ct).ConfigureAwait(false);
        var sigBytes = await store
            .ReadAllBytesAsync(prefix + "catalog.json.sig", 4096, ct)
            .ConfigureAwait(false);
        // Both reads run before this check, so a missing catalog and a missing signature both give
        // null, not false.
        if (catalog == null || sigBytes == null)
            return null;
        try
        {
            // The signature file holds Base64 text; Trim drops the surrounding whitespace that
            // FromBase64String would reject.
            var signature = Convert.FromBase64String(Encoding.ASCII.GetString(sigBytes).Trim());
            byte[]? publicKey = trustedPublicKey;
            if (publicKey == null)
            {
                // ParseCatalog runs without an expected ID here and can throw
                // InvalidDataException, which the FormatException handler does not catch.
                var catalogParsed = ParseCatalog(catalog);
                var label = catalogParsed.Signature?.PublicKey;
                if (label == null || label.Length == 0)
                    return false; // inconsistent: a signature is present, but there is no label
                // Only trusted when no explicit trusted key exists (caller restriction, see method summary).
                publicKey = Convert.FromBase64String(label);
            }
            // A wrong length returns false instead of reaching the verifier; 32 and 64 bytes are
            // the Ed25519 key and signature sizes.
            if (publicKey.Length != 32
                || signature.Length != 64)
                return false;
            return EvidenceExportPackage.VerifySignature(publicKey, catalog, signature);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>All entries of the blob index, in index order.</summary>
    public async Task<List<DataBackupBlobEntry>> ReadBlobIndexAsync(DataBackupCatalog catalog, CancellationToken ct)
    {
        var list = new List<DataBackupBlobEntry>();
        await foreach (var entry in ReadBlobIndexEntriesAsync(catalog, ct).ConfigureAwait(false))
            list.Add(entry);
        return list;
    }

    /// <summary>
    /// Streams the blob index entry by entry (resume check, verification). The index is
    /// gzip-compressed. The hash of the index must match the one recorded in the catalog.
    /// </summary>
    public async IAsyncEnumerable<DataBackupBlobEntry> ReadBlobIndexEntriesAsync(DataBackupCatalog catalog,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var key = DataBackupFormat.VersionPrefix(catalog.Id) + catalog.Blobs.Index;
        await using var inner = await store.OpenReadAsync(key, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Blob index missing: " + key);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var hashing = new HashingReadStream(inner, hasher);
        // The hasher sits below the decompressor, so the hash is taken over the compressed bytes
        // as stored, not over the decompressed lines.
        await using var gzip = new System.IO.Compression.GZipStream(hashing, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Blank lines are skipped so that a trailing newline does not fail deserialization.
            if (line.Length == 0) continue;
            var entry = JsonSerializer.Deserialize<DataBackupBlobEntry>(line, DataBackupReader.Json)
                ?? throw new InvalidDataException("Invalid blob index line.");
            if (!DataBackupFormat.IsSha256(entry.Hash) || !DataBackupFormat.IsKeyId(entry.DataKeyId))
                throw new InvalidDataException("Invalid blob index entry.");
            // The hash is only checked after the last entry, so entries already yielded come from
            // an unverified index; a caller that stops enumerating early never runs the check.
            yield return entry;
        }
        // Drain the gzip member trailer (pulls the remaining compressed bytes through the hasher),
        // then compare the hash of what was read with the one recorded in the catalog.
        var drain = new byte[8192];
        // Reading the raw hashing stream, not the gzip stream, pulls any bytes the decompressor
        // left unread through the hasher, so the hash covers the whole stored object.
        while (await hashing.ReadAsync(drain, ct).ConfigureAwait(false) > 0)
        {
        }
        // An empty recorded hash skips the comparison, so a catalog without an index hash accepts
        // any index contents.
        if (catalog.Blobs.IndexSha256.Length > 0
            && Convert.ToHexStringLower(hasher.GetHashAndReset()) != catalog.Blobs.IndexSha256)
            throw new InvalidDataException("The blob index does not match its hash in the catalog.");
    }

    /// <summary>Loads the backup key file.</summary>
    public async Task<DataBackupKeyFile?> ReadBackupKeyFileAsync(string keyId, CancellationToken ct)
    {
        // An invalid ID gives null before any store access, so the ID never goes into a storage
        // key.
        if (!DataBackupFormat.IsKeyId(keyId))
            return null;
        var raw = await store
            .ReadAllBytesAsync(DataBackupFormat.BackupKeyKey(keyId), 1024 * 1024, ct)
            .ConfigureAwait(false);
        // Unlike ParseCatalog, a malformed key file throws JsonException here.
        return raw == null ? null : JsonSerializer.Deserialize<DataBackupKeyFile>(raw, Json);
    }

    /// <summary>Loads one data key.</summary>
    public async Task<DataBackupDataKeyFile?> ReadDataKeyFileAsync(string dataKeyId, CancellationToken ct)
    {
        if (!DataBackupFormat.IsKeyId(dataKeyId))
            return null;
        var raw = await store
            .ReadAllBytesAsync(DataBackupFormat.DataKeyKey(dataKeyId), 1024 * 1024, ct)
            .ConfigureAwait(false);
        return raw == null ? null : JsonSerializer.Deserialize<DataBackupDataKeyFile>(raw, Json);
    }

    /// <summary>
    /// Unlocks the keyring of a backup (needs the operator passphrase).
    /// Returns <c>null</c> on a wrong passphrase/corrupt key.
    /// </summary>
    public async Task<DataBackupKeyring?> UnlockAsync(DataBackupCatalog catalog, string passphrase, CancellationToken ct)
    {
        var keyFile = await ReadBackupKeyFileAsync(catalog.Encryption.BackupKeyId, ct).ConfigureAwait(false);
        // A missing key file and a key file without a sealed private key both end as null, the
        // same as a wrong passphrase.
        if (keyFile?.SealedPrivateKey == null)
            return null;
        var privateKey = ConfigBackupCrypto.OpenWithPassphrase(passphrase, keyFile.SealedPrivateKey);
        return privateKey == null ? null : new DataBackupKeyring(this, privateKey);
    }

    /// <summary>
    /// Opens a blob as a decrypting stream. The data key is loaded on demand; the stream verifies the
    /// SHA-256 of the plaintext (matching the blob index hash) when it is fully consumed.
    /// Returns <c>null</c> if the blob is not present.
    /// </summary>
    public async Task<Stream?> OpenBlobAsync(string sha256, DataBackupKeyring keyring, CancellationToken ct)
    {
        if (!DataBackupFormat.IsSha256(sha256))
            throw new ArgumentException("Invalid SHA-256.");
        var key = DataBackupFormat.BlobKey(sha256);
        var decrypting = await OpenDecryptedAsync(key, keyring, ct).ConfigureAwait(false);
        if (decrypting == null)
            return null;
        // The verifying wrapper compares the plaintext hash with the requested SHA-256, the same
        // value that chose the storage key.
        return new VerifyingReadStream(decrypting, sha256);
    }

    /// <summary>
    /// Decrypts an object of the backup as a stream (data-key lookup from the header). Gzip-level
    /// blobs still need an additional <c>GZipStream</c>.
    /// </summary>
    public async Task<DataBackupEnvelope.DecryptingStream?> OpenDecryptedAsync(string key,
        DataBackupKeyring keyring, CancellationToken ct)
    {
        var raw = await store.OpenReadAsync(key, ct).ConfigureAwait(false);
        if (raw == null)
            return null;
        try
        {
            // One buffered stream serves both the header read and the decryptor, so the bytes the
            // header read buffered ahead stay in place for the body.
            var buffered = new BufferedStream(raw, 80 * 1024);
            var header = DataBackupEnvelope.ReadHeader(buffered);
            // The data key is loaded by the ID named in the header, so only the key this object
            // needs is fetched.
            await keyring.LoadAsync([header.DataKeyId], ct).ConfigureAwait(false);
            var dataKey = keyring.Resolve(header.DataKeyId)
                          ?? throw new CryptographicException("Data key " + header.DataKeyId + " is not available.");
            // decryptGzip is false, so a gzip-level payload comes back still compressed;
            // OpenVersionFileAsync adds the decompression.
            return DataBackupEnvelope.CreateDecryptor(buffered, header, dataKey, key, decryptGzip: false);
        }
        catch
        {
            await raw.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Opens a file of the version, with gzip decompression where the envelope calls for it.
    /// </summary>
    public async Task<Stream?> OpenVersionFileAsync(string versionId, string relativeFile,
        DataBackupKeyring keyring, CancellationToken ct)
    {
        // CheckKey validates the relative path before it is joined to the version prefix.
        var key = DataBackupFormat.VersionPrefix(versionId) + BackupTargetStores.CheckKey(relativeFile);
        var decrypting = await OpenDecryptedAsync(key, keyring, ct).ConfigureAwait(false);
        if (decrypting == null)
            return null;
        // The decompressor is added only when the envelope header marks the payload as gzip.
        Stream result = decrypting.EnvelopeHeader.Gzip
            ? new System.IO.Compression.GZipStream(decrypting, System.IO.Compression.CompressionMode.Decompress)
            : decrypting;
        return result;
    }

    /// <summary>
    /// Streams the rows of a catalog table one at a time (row-by-row JSON Lines) without loading
    /// the whole table into memory.
    /// </summary>
    public async IAsyncEnumerable<JsonElement> ReadTableAsync(DataBackupCatalog catalog, string table,
        DataBackupKeyring keyring, [EnumeratorCancellation] CancellationToken ct)
    {
        var tableInfo = catalog.Database.Tables.FirstOrDefault(x => x.Name == table)
                        ?? throw new InvalidDataException("Table " + table + " is not in this version.");
        await using var stream = await OpenVersionFileAsync(catalog.Id, tableInfo.File, keyring, ct).ConfigureAwait(false)
                     ?? throw new InvalidDataException("Table file missing: " + tableInfo.File);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Blank lines are skipped so that a trailing newline does not reach JsonDocument.Parse
            // as an empty document.
            if (line.Length == 0) continue;
            using var document = JsonDocument.Parse(line);
            // Clone copies the row out of the JsonDocument's pooled buffers, which the using
            // statement returns before the next line is read.
            yield return document.RootElement.Clone();
        }
    }

    /// <summary>The per-version manifest (<c>manifest.json</c>), if the archive is enabled.</summary>
    public async Task<DataBackupArchiveManifest?> ReadArchiveManifestAsync(DataBackupCatalog catalog,
        DataBackupKeyring keyring, CancellationToken ct)
    {
        if (catalog.Archive == null)
            return null;
        var stream = await OpenVersionFileAsync(catalog.Id, catalog.Archive.File, keyring, ct).ConfigureAwait(false);
        if (stream == null)
            return null;
        // Disposing with ConfigureAwait(false) keeps the disposal, like the other awaits in this
        // class, off the caller's synchronization context.
        await using (stream.ConfigureAwait(false))
            return await JsonSerializer.DeserializeAsync<DataBackupArchiveManifest>(stream, Json, ct)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// SHA-256 (lowercase hex) and size of any stored plaintext (staging directory or backup store).
    /// </summary>
    public async Task<(string Hash, long Size)?> HashStoredAsync(string key, CancellationToken ct)
    {
        await using var stream = await store.OpenReadAsync(key, ct).ConfigureAwait(false);
        if (stream == null)
            return null;
        // This 80 KiB buffer size matches the BufferedStream in OpenDecryptedAsync; the resulting
        // hash is lowercase hex, as the blob index uses.
        var buffer = new byte[80 * 1024];
        long total = 0;
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            incremental.AppendData(buffer, 0, read);
            total += read;
        }
        return (Convert.ToHexStringLower(incremental.GetHashAndReset()), total);
    }
}
