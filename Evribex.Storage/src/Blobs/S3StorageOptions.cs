namespace Evribex.Storage.Blobs;

/// <summary>
/// The <c>Storage:S3</c> section: an S3-compatible object store (AWS, MinIO, Ceph ...) used by
/// <see cref="S3BlobStore"/>.
/// </summary>
public sealed class S3StorageOptions
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string Region { get; set; } = "us-east-1";
    public string BucketName { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;

    /// <summary>Address the bucket as a path segment (endpoint/bucket/key) rather than a host name.</summary>
    public bool ForcePathStyle { get; set; } = true;

    /// <summary>Prepended to every object key, e.g. "evribex/".</summary>
    public string KeyPrefix { get; set; } = string.Empty;

    /// <summary>Create the bucket with Object Lock so WORM retention can be applied.</summary>
    public bool ObjectLockEnabled { get; set; }
}
