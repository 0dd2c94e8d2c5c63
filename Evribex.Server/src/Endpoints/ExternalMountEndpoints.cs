/*
 * Declares two immutable request payloads for external storage mounts: one carries a full mount
 * definition with tenant id, enabled flag and member list, the other the same connection settings
 * with an optional space id instead of the tenant and no enabled flag or members.
 */
using Microsoft.Extensions.Options;
using Npgsql;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Only TenantId, Name and Provider have no default; unset booleans mean enabled, writable, root
/// auto-created, path-style S3 and insecure TLS off.
/// </summary>
public sealed record ExternalMountAdminRequestDto(
    Guid? TenantId,
    string Name,
    string Provider,
    string? Transport = null,
    bool Enabled = true,
    bool ReadOnly = false,
    bool AutoCreateRoot = true,
    string? LocalRootPath = null,
    string? EndpointUrl = null,
    string? RemoteSubPath = null,
    string? Username = null,
    string? Secret = null,
    string? BucketOrDriveId = null,
    string? Region = null,
    bool S3ForcePathStyle = true,
    bool UseOcsShareApi = false,
    bool AllowInsecureTls = false,
    List<TeamFolderMemberDto>? Members = null);

/// <summary>
/// Defaults for the fields it shares with the admin record are the same, including AllowInsecureTls
/// staying false.
/// </summary>
public sealed record ExternalMountTestRequestDto(
    Guid? SpaceId,
    string Name,
    string Provider,
    string? Transport = null,
    bool ReadOnly = false,
    bool AutoCreateRoot = true,
    string? LocalRootPath = null,
    string? EndpointUrl = null,
    string? RemoteSubPath = null,
    string? Username = null,
    string? Secret = null,
    string? BucketOrDriveId = null,
    string? Region = null,
    bool S3ForcePathStyle = true,
    bool UseOcsShareApi = false,
    bool AllowInsecureTls = false);
