/*
 * Holds the input for creating or updating an external storage mount and the result of a
 * connection test. Both are immutable records with no behavior, and the mount record groups
 * optional settings by provider.
 */
using Evribex.Server.Endpoints;

namespace Evribex.Server.Services.Files;

/// <summary>
/// Only TenantId, Name, Provider and Transport must be given; every other member has a default, so
/// callers can leave out settings for providers they don't use.
/// </summary>
public sealed record ExternalStorageMountUpsertDto(
    Guid?  TenantId,
    string Name,
    string Provider,
    string Transport,
    bool   Enabled           = true,
    bool   ReadOnly          = false,
    bool   AutoCreateRoot    = true,

    // Local
    string? LocalRootPath    = null,

    // SFTP/FTPS/S3
    string? EndpointUrl      = null,
    string? RemoteSubPath    = null,

    // SFTP/FTPS/Nextcloud
    string? Username         = null,
    string? Secret           = null,

    // S3
    string?  BucketOrDriveId = null,
    string?  Region          = null,
    bool     S3ForcePathStyle = true,

    // Nextcloud
    bool   UseOcsShareApi    = false,
    bool   AllowInsecureTls  = false,

    List<TeamFolderMemberDto>? Members = null);

/// <summary>
/// ItemCount defaults to null, so a result can be built without a count.
/// </summary>
public sealed record ExternalStorageTestResultDto(
    bool    Ok,
    string  ProviderLabel,
    string  TransportLabel,
    long    LatencyMs,
    string  Message,
    int?    ItemCount = null);
