/*
 * Immutable record describing a stored blob through its two content hashes, raw and stored sizes,
 * storage settings and retention flags; both hash strings must be set in the object initializer.
 */
using System.Diagnostics.CodeAnalysis;

namespace Evribex.Core.Domain;

public sealed record BlobDescriptor
{
    public required string Sha256Hex { get; init; }
    public required string Md5Base64 { get; init; }
    public long SizeRawBytes { get; init; }
    public long SizeStoredBytes { get; init; }
    public BlobCompressionMode Compression { get; init; }
    public BlobBackendType Backend { get; init; }
    public BlobLockMode LockMode { get; init; }
    public bool LegalHold { get; init; }
    public DateTimeOffset? RetainUntilUtc { get; init; }
    /// <summary>
    /// Starts at 1 unless the initializer sets another value.
    /// </summary>
    public int RefCount { get; init; } = 1;
    /// <summary>
    /// Taken once per instance when it is constructed, unless set explicitly.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
