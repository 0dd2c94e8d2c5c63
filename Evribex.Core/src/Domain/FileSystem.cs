using Evribex.Core.Abstractions;

namespace Evribex.Core.Domain;

/// <summary>
/// File Station domain value types. Plain data only.
/// </summary>
public sealed record FileSpace
{
    public required Guid Id { get; init; }

    public required Guid TenantId { get; init; }

    public required FileSpaceKind Kind { get; init; }

    public Guid? OwnerPrincipalId { get; init; }

    public required string Name { get; init; }

    public long QuotaBytes { get; init; }

    /// <summary>Change counter of the space.</summary>
    public long StateSeq { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// One node in a <see cref="FileSpace"/> tree — a folder (<see cref="IsFolder"/>)
/// or a versioned file.
/// </summary>
public sealed record FileNode
{
    public required Guid Id { get; init; }

    public required Guid SpaceId { get; init; }

    public required Guid ParentId { get; init; }

    public required string Name { get; init; }

    public bool IsFolder { get; init; }

    public long Size { get; init; }

    /// <summary>Lower-hex SHA-256 of the head version's blob.</summary>
    public string? BlobSha256 { get; init; }

    /// <summary>
    /// The default applies only when an initializer omits ContentType; an explicit null stays null.
    /// </summary>
    public string? ContentType { get; init; } = "application/octet-stream";

    /// <summary>
    /// This default is taken when the record is built, so a node loaded from storage must set it or
    /// it gets the current time; a with-copy keeps the source value.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset ModifiedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public Guid? CreatedBy { get; init; }

    public Guid? ModifiedBy { get; init; }

    /// <summary>Non-null while the node sits in the trash.</summary>
    public DateTimeOffset? DeletedAtUtc { get; init; }

    public Guid? TrashId { get; init; }

    public string? TrashOriginalPath { get; init; }

    public long CreatedSeq { get; init; }

    /// <summary>
    /// Drives the ETag for folders and for files without a hash of at least 32 chars, so ChangeSeq
    /// 255 gives "dff" for a folder and "eff" for such a file.
    /// </summary>
    public long ChangeSeq { get; init; }

    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// WebDAV validator: for a file the first 32 hex chars of its content hash,
    /// falling back to "e" + hex ChangeSeq when there is no such hash; for a folder,
    /// <c>&quot;d&quot;</c> + hex ChangeSeq, so a folder's validator stays disjoint from
    /// a file's. Quoted. Computed on each fetch, never persisted.
    /// </summary>
    public string ETag => IsFolder
        ? $"\"d{ChangeSeq:x}\""
        : $"\"{(BlobSha256 is { Length: >= 32 } h ? h[..32] : "e" + ChangeSeq.ToString("x"))}\"";
}

/// <summary>
/// A blob version of a <see cref="FileNode"/>.
/// </summary>
public sealed record FileVersion
{
    public required Guid Id { get; init; }

    public required Guid NodeId { get; init; }

    public required int VersionNo { get; init; }

    public long Size { get; init; }

    public required string BlobSha256 { get; init; }

    public string? ContentType { get; init; } = "application/octet-stream";

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public Guid? CreatedBy { get; init; }
}
