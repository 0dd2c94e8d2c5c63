/*
 * Adapts an S3-compatible blob store to the backup target interface by placing every backup key
 * under a normalized key prefix. The constructor checks for an endpoint and bucket, builds store
 * options from the target settings, and keeps one store instance. Single-key operations pass the
 * key through BackupTargetStores.CheckKey and prepend the prefix. Bucket creation, writes and
 * retention extension use object lock only when the target has a lock mode set, and listing strips
 * the prefix back off so callers see relative keys.
 */
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Storage;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Services.DataBackup;

/// <summary>An S3 (MinIO) backup target — the existing blob store under a key prefix. Bucket-native Object Lock
/// retention gives an immutable, ransomware-resistant copy.</summary>
public sealed class S3BackupTargetStore : IBackupTargetStore
{
    private readonly S3BlobStore _s3;
    private readonly string _prefix; // trailing '/' or empty
    private readonly DataBackupTarget _target;

    public S3BackupTargetStore(DataBackupTarget target, string secretKey, HttpClient http, string tmpDir)
    {
        if (string.IsNullOrWhiteSpace(target.S3Endpoint) || string.IsNullOrWhiteSpace(target.S3Bucket))
            throw new ArgumentException("S3 endpoint and bucket are required.");
        _target = target;
        // Only outer slashes and whitespace are removed, so " /backups/ " becomes "backups/" and a
        // blank or "/" prefix becomes empty, which avoids a leading or doubled slash in keys.
        var p = (target.S3Prefix ?? string.Empty).Trim().Trim('/');
        _prefix = p.Length == 0 ? string.Empty : p + "/";
        // KeyPrefix stays empty because this class applies _prefix itself; a blank region falls
        // back to us-east-1.
        var opts = Options.Create(new StorageOptions
        {
            DataDirectory = tmpDir,
            S3 = new S3StorageOptions
            {
                EndpointUrl = target.S3Endpoint.Trim(),
                Region = string.IsNullOrWhiteSpace(target.S3Region) ? "us-east-1" : target.S3Region.Trim(),
                BucketName = target.S3Bucket.Trim(),
                AccessKey = target.S3AccessKey.Trim(),
                SecretKey = secretKey,
                ForcePathStyle = target.S3ForcePathStyle,
                KeyPrefix = string.Empty,
            },
        });
        _s3 = new S3BlobStore(http, opts);
    }

    public string Describe => $"s3://{_target.S3Bucket}/{_prefix}";
    public Task EnsureBucketAsync(CancellationToken ct) => _s3.EnsureBucketExistsAsync(objectLockEnabled: _target.ObjectLockMode != BlobLockMode.None, ct);
    public async Task<long?> SizeAsync(string key, CancellationToken ct)
    { var (f, s) = await _s3.HeadObjectAsync(_prefix + BackupTargetStores.CheckKey(key), ct).ConfigureAwait(false); return f ? s : null; }
    public Task PutFileAsync(string key, string localPath, bool immutable, CancellationToken ct)
    {
        // A lock is applied only when the caller asks for immutability and the target has both a
        // lock mode and a positive day count. With 30 days, retention runs until 30 days after the
        // current UTC time.
        var lockOn = immutable && _target.ObjectLockMode != BlobLockMode.None && _target.ObjectLockDays > 0;
        return _s3.PutObjectFileAsync(_prefix + BackupTargetStores.CheckKey(key), localPath, "application/octet-stream",
            lockOn ? _target.ObjectLockMode : BlobLockMode.None, lockOn ? DateTimeOffset.UtcNow.AddDays(_target.ObjectLockDays) : null, ct);
    }
    // 0 when object lock is off on this target (nothing immutable → prune may delete). Otherwise the object-lock
    // period applied at write time.
    public int ObjectLockDays => _target.ObjectLockMode == BlobLockMode.None || _target.ObjectLockDays <= 0 ? 0 : _target.ObjectLockDays;
    /// <summary>
    /// When ObjectLockDays is 0, this returns a completed task without calling the store.
    /// </summary>
    public Task ExtendRetentionAsync(string key, DateTimeOffset retainUntilUtc, CancellationToken ct)
        => ObjectLockDays > 0 ? _s3.PutObjectRetentionAsync(_prefix + BackupTargetStores.CheckKey(key), _target.ObjectLockMode, retainUntilUtc, ct) : Task.CompletedTask;
    public Task<DateTimeOffset?> GetRetainUntilAsync(string key, CancellationToken ct)
        => _s3.GetObjectRetainUntilAsync(_prefix + BackupTargetStores.CheckKey(key), ct);
    public Task<Stream?> OpenReadAsync(string key, CancellationToken ct) => _s3.GetObjectAsync(_prefix + BackupTargetStores.CheckKey(key), ct);
    public Task<bool> DeleteAsync(string key, CancellationToken ct) => _s3.DeleteObjectAsync(_prefix + BackupTargetStores.CheckKey(key), ct);

    public async Task<IReadOnlyList<(string Key, long Size)>> ListAsync(string prefix, CancellationToken ct)
    {
        // List against _prefix + prefix, then strip only OUR backup prefix off the returned keys (ListObjects prepends the request prefix).
        var (objects, _) = await _s3.ListObjectsAsync(_prefix + prefix, null, ct).ConfigureAwait(false);
        // Keys outside _prefix are dropped, and the rest are made relative. For example, with
        // _prefix "backups/", the key "backups/db/a.bin" becomes "db/a.bin".
        return objects.Where(o => o.Key.StartsWith(_prefix, StringComparison.Ordinal))
                      .Select(o => (o.Key[_prefix.Length..], o.Size)).ToList();
    }

    public async Task<IReadOnlyList<string>> ListChildrenAsync(string prefix, CancellationToken ct)
    {
        // A slash is appended so that "db" lists the children of "db/" and not sibling keys such
        // as "db2". An empty prefix lists the top level under _prefix.
        var full = _prefix + (prefix.Length == 0 || prefix.EndsWith('/') ? prefix : prefix + "/");
        var (_, common) = await _s3.ListObjectsAsync(full, "/", ct).ConfigureAwait(false);
        // A common prefix "backups/db/x/" with full "backups/db/" becomes "x". Empty names are
        // discarded.
        return common.Where(p => p.StartsWith(full, StringComparison.Ordinal)).Select(p => p[full.Length..].TrimEnd('/')).Where(n => n.Length > 0).ToList();
    }
}
