/*
 * Immutable positional records that carry the request bodies for running, verifying and
 * configuring backups and for describing backup targets; most members are nullable, so they may be
 * left null.
 */
using Evribex.Core.Domain;
using Evribex.Server.Services.DataBackup;

namespace Evribex.Server.Endpoints;

// Request bodies for the data-backup admin endpoints.
public sealed record DataBackupRunRequest(
    Guid TargetId,
    string? Type = null,
    DataBackupScope? Scope = null);

/// <summary>
/// Only TargetId is required; VersionId, Passphrase and SampleSize default to null when not passed.
/// </summary>
public sealed record DataBackupVerifyRequest(
    Guid TargetId,
    string? VersionId = null,
    string? Passphrase = null,
    int? SampleSize = null);

/// <summary>
/// Every setting is nullable with a null default, so a body may carry any subset of them.
/// </summary>
public sealed record DataBackupGeneralRequest(
    int? VerifyEveryHours = null,
    int? VerifySampleSize = null,
    bool? AlertOnFailure = null,
    int? UploadParallelism = null);

/// <summary>
/// No parameter has a default, so each must be passed, even as null; only Name, Kind and Retention
/// are non-nullable.
/// </summary>
public sealed record DataBackupTargetRequest(
    Guid? Id,
    string Name,
    string Kind,
    string? Path,
    string? S3Endpoint,
    string? S3Region,
    string? S3Bucket,
    string? S3Prefix,
    string? S3AccessKey,
    string? S3SecretKey,
    bool? S3ForcePathStyle,
    BlobLockMode? ObjectLockMode,
    int? ObjectLockDays,
    DataBackupRetention Retention);
