namespace Evribex.Server.Services.Files;

/// <summary>
///     One mount entry stored in <c>files.external_storage_mounts</c>.
///     Immutable rows ensure provider changes are auditable and deterministic.
/// </summary>
public sealed record ExternalStorageMount
{
    /// <summary>
    ///     Identifier of the Evribex Drive space replacing files.spaces.
    /// </summary>
    public required Guid SpaceId { get; init; }

    /// <summary>
    ///     Tenant owner for the mounted drive. Tenant A cannot resolve Tenant B mounts.
    /// </summary>
    public required Guid TenantId { get; init; }

    /// <summary>
    ///     Human-readable name shown in tenant UI.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    ///     Vendor or protocol profile.
    /// </summary>
    public ExternalStorageProviderKind Provider { get; init; } = ExternalStorageProviderKind.Synology;

    /// <summary>
    ///     Low-level transport used by the provider adapter.
    /// </summary>
    public ExternalStorageTransport Transport { get; init; } = ExternalStorageTransport.FileSystem;

    /// <summary>
    ///     Disabled mounts stay in the database for audit but are excluded from routing and reads.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    ///     Read-only mounts allow list/search/download but reject create/rename/move/delete.
    /// </summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    ///     Create the root folder if missing when capabilities allow it.
    /// </summary>
    public bool AutoCreateRoot { get; init; } = true;

    /// <summary>
    ///     Absolute path for file-system transports (SMB UNC, NFS mount, WebDAV cache).
    /// </summary>
    public string? LocalRootPath { get; init; }

    /// <summary>
    ///     Base URL for HTTP transports (Synology DS, Nextcloud, S3 endpoint, Google API base).
    /// </summary>
    public string? EndpointUrl { get; init; }

    /// <summary>
    ///     Sub-path inside the remote share when the whole share is not the drive root.
    /// </summary>
    public string? RemoteSubPath { get; init; }

    /// <summary>
    ///     Login username for vendor APIs; empty for SMB when the OS session is already attached.
    /// </summary>
    public string? Username { get; init; }

    /// <summary>
    ///     <c>ProtectedData</c>-encrypted secret material. Never read back through the HTTP API.
    /// </summary>
    public string? SecretProtected { get; init; }

    /// <summary>
    ///     S3 bucket, OneDrive drive id, or Google Drive shared-drive id when applicable.
    /// </summary>
    public string? BucketOrDriveId { get; init; }

    /// <summary>
    ///     S3 region; ignored by non-S3 providers.
    /// </summary>
    public string? Region { get; init; } = "eu-central-1";

    /// <summary>
    ///     S3 path-style addressing for MinIO and some appliances.
    /// </summary>
    public bool S3ForcePathStyle { get; init; } = true;

    /// <summary>
    ///     Nextcloud-only: true uses OCS Share API (recommended by Nextcloud);
    ///     false uses WebDAV LOCK on the same resource.
    /// </summary>
    public bool UseOcsShareApi { get; init; }

    /// <summary>
    ///     When true, TLS validation is relaxed for LAN devices with self-signed certificates.
    ///     Leave false for internet-facing nodes.
    /// </summary>
    public bool AllowInsecureTls { get; init; }

    /// <summary>
    ///     Reject RFC1918, loopback, and link-local endpoints.
    /// </summary>
    public bool PublicNetworkOnly { get; init; }

    /// <summary>
    ///     UTC timestamp when the mount row version was persisted.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
