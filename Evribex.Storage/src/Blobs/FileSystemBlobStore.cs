/*
 * Stores raw message blobs on the local disk under their lowercase SHA-256 hex name, optionally
 * compressed with Zstandard, and keeps retention and legal-hold state in a JSON sidecar beside
 * each blob. PutAsync streams input to a temp file while hashing it, then moves or compresses that
 * file into a two-level directory tree derived from the hash, skipping the write when a blob with
 * the same name already exists. Every lookup goes through FindExistingBlobPath, so blobs written
 * under either compression setting stay readable after the setting changes. Lock changes rewrite
 * the sidecar and toggle the file's ReadOnly attribute, and DeleteAsync checks the sidecar before
 * removing both files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Microsoft.Extensions.Options;

namespace Evribex.Storage.Blobs;

public sealed class FileSystemBlobStore : IBlobStore
{
    /// <summary>
    /// Absolute root of the content tree; every blob and sidecar path is built beneath it.
    /// </summary>
    private readonly string _emlRoot;
    /// <summary>
    /// Staging area for uploads in progress; it sits under the same data directory as the content
    /// tree.
    /// </summary>
    private readonly string _tmpRoot;
    /// <summary>
    /// Applies to new writes only; reads detect compression from the file extension instead.
    /// </summary>
    private readonly BlobCompressionMode _compressionMode;

    public BlobBackendType BackendType => BlobBackendType.Filesystem;

    /// <summary>
    /// Both directories are created up front so PutAsync can open its temp file without checking
    /// first.
    /// </summary>
    public FileSystemBlobStore(IOptions<StorageOptions> options)
    {
        var config = options.Value;
        _emlRoot = Path.GetFullPath(Path.Combine(config.DataDirectory, "eml"));
        _tmpRoot = Path.GetFullPath(Path.Combine(config.DataDirectory, "tmp"));
        _compressionMode = config.Compression;

        Directory.CreateDirectory(_emlRoot);
        Directory.CreateDirectory(_tmpRoot);
    }

    public async Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest request = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(emlStream);
        request ??= new BlobWriteRequest();

        // A fresh GUID name keeps concurrent uploads from sharing a staging file.
        var tempPath = Path.Combine(_tmpRoot, $"{Guid.NewGuid():N}.tmp");
        string resultSha256;
        long sizeRawBytes;
        string resultMd5Base64;

        // Stream data to physical local temporal staging file & hashing pass
        using (var tempFs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536, useAsync: true))
        using (var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
        {
            var buffer = new byte[65536];
            int bytesRead;
            sizeRawBytes = 0;

            // One pass feeds each chunk to the temp file and both hashes, so the input stream is
            // read once and need not be seekable.
            while ((bytesRead = await emlStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                await tempFs.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                sha256.AppendData(buffer, 0, bytesRead);
                md5.AppendData(buffer, 0, bytesRead);
                sizeRawBytes += bytesRead;
            }

            // Lowercase hex matches the names that ResolveBlobPath builds for later lookups.
            resultSha256 = Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant();
            resultMd5Base64 = Convert.ToBase64String(md5.GetHashAndReset());
        }

        // The name comes from the hash of the uncompressed bytes, so identical content always maps
        // to the same path, whatever the compression.
        var finalPath = ResolveBlobPath(resultSha256, _compressionMode);
        var finalDir = Path.GetDirectoryName(finalPath);
        Directory.CreateDirectory(finalDir);

        // Only the path for the current compression mode is checked here, while
        // FindExistingBlobPath looks for both.
        var wasDeduplicated = File.Exists(finalPath);

        // If not deduplicated, process to content directory
        if (!wasDeduplicated)
        {
            if (_compressionMode == BlobCompressionMode.ZstdLevel3)
            {
                // The zstd stream is the innermost using, so it is disposed and flushes its final
                // frame before the output file closes; leaveOpen keeps it from closing the output
                // itself.
                using (var input = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true))
                using (var output = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536, useAsync: true))
                await using (var zstd = new ZstandardStream(output, CompressionMode.Compress, leaveOpen: true))
                {
                    await input.CopyToAsync(zstd, cancellationToken).ConfigureAwait(false);
                }
                // The temp file is removed only after the compressed copy has been fully written
                // and closed.
                File.Delete(tempPath);
            }
            else
            {
                // Without compression, a move avoids a second copy of the data.
                File.Move(tempPath, finalPath, overwrite: false);
            }
        }
        else
        {
            // The temp copy is redundant because the content already exists under its hash name.
            File.Delete(tempPath);
        }

        // Retention is applied after the blob is in place because ExtendRetentionAsync throws
        // FileNotFoundException when no blob file exists.
        if (request.LockMode != BlobLockMode.None)
        {
            await ExtendRetentionAsync(resultSha256, request.LockMode, request.RetainUntilUtc!.Value, cancellationToken).ConfigureAwait(false);
        }

        // For a deduplicated put this is the size of the file that was already stored, which can
        // differ from SizeRawBytes when compression is on.
        var diskSize = new FileInfo(finalPath).Length;

        return new BlobDescriptor
        {
            Sha256Hex = resultSha256,
            SizeRawBytes = sizeRawBytes,
            SizeStoredBytes = diskSize,
            Md5Base64 = resultMd5Base64,
            Backend = BackendType,
            Compression = _compressionMode,
            LockMode = request.LockMode,
            RetainUntilUtc = request.RetainUntilUtc,
            LegalHold = false,
        };
    }

    /// <summary>
    /// Returns null rather than throwing when the blob is absent; the caller owns the returned
    /// stream and must dispose it.
    /// </summary>
    public Task<Stream> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        ValidateSha256Hex(sha256Hex);
        var path = FindExistingBlobPath(sha256Hex);
        if (path is null) return Task.FromResult<Stream>(null);

        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
        // A ".eml.zst" file is wrapped in a decompressing stream, so callers always read the
        // original bytes.
        if (path.EndsWith(".zst", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<Stream>(new ZstandardStream(stream, CompressionMode.Decompress, leaveOpen: false));
        }
        return Task.FromResult<Stream>(stream);
    }

    public Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        ValidateSha256Hex(sha256Hex);
        return Task.FromResult(FindExistingBlobPath(sha256Hex) is not null);
    }

    /// <summary>
    /// Creates the sidecar if none exists and marks the blob ReadOnly, and it does this even when
    /// the resulting mode is None.
    /// </summary>
    public async Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default)
    {
        ValidateSha256Hex(sha256Hex);
        var blobPath = FindExistingBlobPath(sha256Hex) ?? throw new FileNotFoundException($"Blob {sha256Hex} does not exist.");
        var existingMeta = await LoadLockMetaAsync(sha256Hex, cancellationToken).ConfigureAwait(false);

        if (existingMeta != null)
        {
            // Compliance can never be lowered; requesting Compliance again is allowed, as long as
            // the date does not move back.
            if (existingMeta.Mode == BlobLockMode.Compliance && mode != BlobLockMode.Compliance)
                throw new ObjectRetentionViolationException("Cannot downgrade a COMPLIANCE locked object to a weaker lock mode.");

            // The new date may equal the old one, which allows repeated calls with the same value.
            if (existingMeta.RetainUntilUtc.HasValue && retainUntilUtc < existingMeta.RetainUntilUtc.Value)
                throw new ObjectRetentionViolationException("Object retention period can only be extended forward, never shortened.");
        }

        // Mode resolution: an existing Compliance lock always wins; a request of None keeps the
        // existing mode (an existing Governance lock stays Governance); otherwise the requested
        // mode replaces it.
        var updatedMeta = new LocalLockMeta(
            Mode: existingMeta?.Mode == BlobLockMode.Compliance ? BlobLockMode.Compliance
                : mode == BlobLockMode.None ? existingMeta?.Mode ?? BlobLockMode.None : mode,
            RetainUntilUtc: retainUntilUtc,
            LegalHold: existingMeta?.LegalHold ?? false,
            Md5Base64: existingMeta?.Md5Base64 ?? string.Empty,
            SizeRawBytes: existingMeta?.SizeRawBytes ?? 0);

        await SaveLockMetaAsync(sha256Hex, updatedMeta, cancellationToken).ConfigureAwait(false);
        // The ReadOnly attribute is a local guard that mirrors the sidecar; the sidecar is what
        // DeleteAsync actually checks.
        SetReadOnlyAttribute(blobPath, true);
    }

    /// <summary>
    /// Changes only the hold flag and keeps mode and date; unlike ExtendRetentionAsync, it performs
    /// no downgrade checks.
    /// </summary>
    public async Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default)
    {
        ValidateSha256Hex(sha256Hex);
        var blobPath = FindExistingBlobPath(sha256Hex) ?? throw new FileNotFoundException($"Blob {sha256Hex} does not exist.");
        var existingMeta = await LoadLockMetaAsync(sha256Hex, cancellationToken).ConfigureAwait(false);

        var updated = new LocalLockMeta(
            Mode: existingMeta?.Mode ?? BlobLockMode.None,
            RetainUntilUtc: existingMeta?.RetainUntilUtc,
            LegalHold: enabled,
            Md5Base64: existingMeta?.Md5Base64 ?? string.Empty,
            SizeRawBytes: existingMeta?.SizeRawBytes ?? 0);

        await SaveLockMetaAsync(sha256Hex, updated, cancellationToken).ConfigureAwait(false);

        // A null RetainUntilUtc makes the comparison false, so with the hold released and no date
        // the file becomes writable again.
        var isFileStillLocked = enabled || (updated.Mode != BlobLockMode.None && updated.RetainUntilUtc > DateTimeOffset.UtcNow);
        SetReadOnlyAttribute(blobPath, isFileStillLocked);
    }

    /// <summary>
    /// Returns false when nothing exists to delete, and throws ObjectRetentionViolationException
    /// when a lock blocks the deletion.
    /// </summary>
    public async Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default)
    {
        ValidateSha256Hex(sha256Hex);
        var blobPath = FindExistingBlobPath(sha256Hex);
        if (blobPath is null) return false;

        var existingMeta = await LoadLockMetaAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
        // With no sidecar the blob is treated as unlocked and removed.
        if (existingMeta is not null)
        {
            // A legal hold blocks deletion whatever the mode, the date or the bypass flag.
            if (existingMeta.LegalHold)
                throw new ObjectRetentionViolationException($"Blob {sha256Hex} is under active Legal Hold and cannot be deleted.");

            // Once the date has passed, neither mode blocks deletion, so an expired Compliance
            // lock allows removal.
            if (existingMeta.RetainUntilUtc.HasValue && existingMeta.RetainUntilUtc.Value > DateTimeOffset.UtcNow)
            {
                if (existingMeta.Mode == BlobLockMode.Compliance)
                    throw new ObjectRetentionViolationException($"Blob {sha256Hex} is locked in COMPLIANCE (WORM) mode until {existingMeta.RetainUntilUtc:O} and cannot be deleted.");

                // Governance yields only to an explicit bypass, while Compliance has already
                // thrown above.
                if (existingMeta.Mode == BlobLockMode.Governance && !bypassGovernanceRetention)
                    throw new ObjectRetentionViolationException($"Blob {sha256Hex} is locked in GOVERNANCE mode until {existingMeta.RetainUntilUtc:O}. Explicit bypass required.");
            }
        }

        // Strip ReadOnly attribute before deleting
        SetReadOnlyAttribute(blobPath, false);
        // File.Delete fails on a ReadOnly file on Windows, which is why the attribute was cleared
        // first.
        File.Delete(blobPath);

        // The sidecar is removed after the blob so that a failed blob deletion leaves the lock
        // record intact.
        var lockPath = ResolveLockPath(sha256Hex);
        if (File.Exists(lockPath)) File.Delete(lockPath);

        return true;
    }

    /// <summary>
    /// The uncompressed name is checked first, so if both variants exist, the ".eml" file is the
    /// one returned.
    /// </summary>
    private string FindExistingBlobPath(string sha256Hex)
    {
        var uncompressedPath = ResolveBlobPath(sha256Hex, BlobCompressionMode.None);
        if (File.Exists(uncompressedPath)) return uncompressedPath;

        var compressedPath = ResolveBlobPath(sha256Hex, BlobCompressionMode.ZstdLevel3);
        return File.Exists(compressedPath) ? compressedPath : null;
    }

    /// <summary>
    /// Example: a hash starting "3f9c" maps to eml/3f/9c/3f9c….eml, which spreads blobs across up
    /// to 65,536 subdirectories; callers must pass at least four characters.
    /// </summary>
    private string ResolveBlobPath(string sha256Hex, BlobCompressionMode mode)
    {
        var extension = mode == BlobCompressionMode.ZstdLevel3 ? ".eml.zst" : ".eml";
        var p1 = sha256Hex.Substring(0, 2);
        var p2 = sha256Hex.Substring(2, 2);
        return Path.Combine(_emlRoot, p1, p2, sha256Hex + extension);
    }

    /// <summary>
    /// The sidecar shares the blob's directory and uses one name for both compression variants.
    /// </summary>
    private string ResolveLockPath(string sha256Hex)
    {
        var p1 = sha256Hex.Substring(0, 2);
        var p2 = sha256Hex.Substring(2, 2);
        return Path.Combine(_emlRoot, p1, p2, sha256Hex + ".lock.json");
    }

    /// <summary>
    /// The shape stored in each sidecar; ExtendRetentionAsync and SetLegalHoldAsync carry its
    /// fields forward when rewriting it.
    /// </summary>
    private sealed record LocalLockMeta(
        BlobLockMode Mode,
        DateTimeOffset? RetainUntilUtc,
        bool LegalHold,
        string Md5Base64,
        long SizeRawBytes);

    private async Task<LocalLockMeta> LoadLockMetaAsync(string sha256Hex, CancellationToken ct)
    {
        var path = ResolveLockPath(sha256Hex);
        // Null means "no lock recorded", and every caller treats it that way.
        if (!File.Exists(path)) return null;

        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);
        return await JsonSerializer.DeserializeAsync<LocalLockMeta>(fs, cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task SaveLockMetaAsync(string sha256Hex, LocalLockMeta meta, CancellationToken ct)
    {
        var path = ResolveLockPath(sha256Hex);
        // The directory normally exists already, but creating it keeps a standalone call safe
        // against a missing parent.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // FileMode.Create truncates an existing sidecar, so each save replaces the whole record.
        await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(fs, meta, cancellationToken: ct).ConfigureAwait(false);
    }

    private static void SetReadOnlyAttribute(string path, bool isReadOnly)
    {
        // A missing file is ignored rather than raising an error.
        if (!File.Exists(path)) return;
        var attributes = File.GetAttributes(path);
        // Only the ReadOnly bit changes; other attributes are preserved.
        var newAttributes = isReadOnly
            ? attributes | FileAttributes.ReadOnly
            : attributes & ~FileAttributes.ReadOnly;

        File.SetAttributes(path, newAttributes);
    }

    private static void ValidateSha256Hex(string sha256Hex)
    {
        // Rejects null, blank and wrong-length keys before any path is built from them.
        if (string.IsNullOrWhiteSpace(sha256Hex) || sha256Hex.Length != 64)
            throw new ArgumentException("SHA-256 hex key must be exactly 64 hex characters.", nameof(sha256Hex));
        // Both letter cases are accepted, so this confines path segments to hex characters without
        // normalising the key.
        foreach (var c in sha256Hex)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                throw new ArgumentException("Invalid character in SHA-256 hex key.", nameof(sha256Hex));
        }
    }
}
