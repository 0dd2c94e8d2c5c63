using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evribex.Server.Services.ConfigBackup;

public sealed record DataRestoreHookResult(bool Ok, bool Started, string? Error = null, string? ErrorCode = null, string? JobId = null, string? Message = null);
/// <summary>
/// OnFinished receives the final job status once the restore ends; unsigned backups are refused
/// unless AllowUnsigned is set.
/// </summary>
public sealed record DataRestoreHookOptions(bool AllowUnsigned = false, Func<DataRestoreJobStatus, Task>? OnFinished = null);
public sealed record DataBackupDocumentationInfo(IReadOnlyList<string> Schedules, IReadOnlyList<string> Targets, string Retention, string Encryption, string Verification, DateTimeOffset? LastBackupUtc = null, DateTimeOffset? LastVerificationUtc = null);

/// <summary>
/// Mutable so a running restore can update progress in place; Status starts as "running" and Phase
/// as "open" before any work.
/// </summary>
public sealed class DataRestoreJobStatus
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = "running";
    public string Phase { get; set; } = "open";
    public string? VersionId { get; set; }
    public string Location { get; set; } = string.Empty;
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public int BlobsTotal { get; set; }
    public int BlobsDone { get; set; }
    /// <summary>
    /// BlobsRestored and BlobsPresent split BlobsDone into blobs written and blobs already there.
    /// </summary>
    public int BlobsRestored { get; set; }
    public int BlobsPresent { get; set; }
    public List<string> UnitsDone { get; set; } = [];
    public List<string> Summary { get; set; } = [];
    /// <summary>
    /// Null until a signature check has run, so unchecked differs from invalid.
    /// </summary>
    public bool? SignatureValid { get; set; }
    public string? SigningKeyId { get; set; }
    public bool RestartRequired { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Default seam until the data backup backend package is installed on a host: the CORE ships no
/// data-backup adapter, so restore reports NOT_AVAILABLE and documentation sections stay empty.
/// </summary>
public sealed class NotAvailableDataBackupRestoreHook : IDataBackupRestoreHook
{
    /// <summary>
    /// Always false, so callers can hide restore actions without attempting one.
    /// </summary>
    public bool IsAvailable => false;
    public DataRestoreJobStatus? CurrentJob => null;
    public Task<DataRestoreHookResult> RestoreFromAsync(string location, string? passphrase, Evribex.Core.Domain.Principal actor, CancellationToken ct, DataRestoreHookOptions? options = null)
        => Task.FromResult(new DataRestoreHookResult(false, false, "The data backup is not installed on this server yet; restore the data with the data backup tools once available.", "DATA_BACKUP_NOT_AVAILABLE"));
    public Task<DataBackupDocumentationInfo?> DescribeForDocumentationAsync(Guid? tenantScope, bool english, CancellationToken ct)
        => Task.FromResult<DataBackupDocumentationInfo?>(null);
}

/// <summary>Restartable first-run setup-transaction state. Phases: fresh → uploaded | restoring →
/// restored; restore failure returns uploaded (autonomy-safe downgrade, logged). The token is
/// stored as sha256 only - never the raw token (the setup URL carries it as a fragment).</summary>
public sealed class FirstRunSetupState
{
    public string Phase { get; set; } = "fresh";
    /// <summary>
    /// Empty until a token is issued; holds only the hash, never the raw token.
    /// </summary>
    public string TokenSha256 { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; }
    public string? UploadedBackupId { get; set; }
    public string? RestoredBackupId { get; set; }
    public DateTimeOffset? RestoredUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public string? CompletedReason { get; set; }
    public bool ClosedByDataStep { get; set; }
    public string? RestartMode { get; set; }
}
