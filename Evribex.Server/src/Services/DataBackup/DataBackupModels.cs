using Evribex.Core.Domain;

namespace Evribex.Server.Services.DataBackup;

/// <summary>Data-backup configuration (targets, schedules, verification), shared through the cluster.</summary>
public sealed record DataBackupSettings
{
    /// <summary>True once the default schedules were seeded (an emptied list stays empty).</summary>
    public bool Seeded { get; set; }

    public List<DataBackupTarget> Targets { get; set; } = [];

    public List<DataBackupSchedule> Schedules { get; set; } = [];

    /// <summary>Hours between automatic verifications; 0 turns them off.</summary>
    public int VerifyEveryHours { get; set; } = 24;

    public int VerifySampleSize { get; set; } = 50;

    public bool AlertOnFailure { get; set; } = true;

    public int UploadParallelism { get; set; } = 4;
}

/// <summary>A place backups are written to: a directory (local or UNC) or an S3 bucket.</summary>
public sealed class DataBackupTarget
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    /// <summary>"directory" or "s3".</summary>
    public string Kind { get; set; } = "directory";

    public bool Enabled { get; set; } = true;

    public string Path { get; set; } = string.Empty;

    public string S3Endpoint { get; set; } = string.Empty;

    public string S3Region { get; set; } = string.Empty;

    public string S3Bucket { get; set; } = string.Empty;

    public string S3Prefix { get; set; } = string.Empty;

    public string S3AccessKey { get; set; } = string.Empty;

    /// <summary>S3 secret key sealed under <see cref="DataBackupService.SecretPurpose"/>.</summary>
    public string S3SecretProtected { get; set; } = string.Empty;

    public bool S3ForcePathStyle { get; set; } = true;

    public BlobLockMode ObjectLockMode { get; set; } = BlobLockMode.None;

    public int ObjectLockDays { get; set; } = 30;

    public DataBackupRetention Retention { get; set; } = new();
}

/// <summary>How many versions the retention keeps per bucket.</summary>
public sealed class DataBackupRetention
{
    public int KeepLast { get; set; } = 3;

    public int KeepHourly { get; set; } = 24;

    public int KeepDaily { get; set; } = 14;

    public int KeepWeekly { get; set; } = 8;

    public int KeepMonthly { get; set; } = 12;
}

/// <summary>What a backup run covers: the whole server, some domains or some mailboxes.</summary>
public sealed class DataBackupScope
{
    /// <summary>"server", "domains" or "mailboxes".</summary>
    public string Kind { get; set; } = "server";

    public List<string> Domains { get; set; } = [];

    public List<string> Mailboxes { get; set; } = [];
}

/// <summary>A recurring backup slot.</summary>
public sealed class DataBackupSchedule
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>"hourly", "daily" or "weekly".</summary>
    public string Frequency { get; set; } = "daily";

    /// <summary>"incremental" or "full".</summary>
    public string Type { get; set; } = "incremental";

    public int Minute { get; set; }

    public int Hour { get; set; }

    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Sunday;

    public Guid? TargetId { get; set; }

    public DataBackupScope Scope { get; set; } = new();
}

/// <summary>History entry of one backup run.</summary>
public sealed class DataBackupRunRecord
{
    public Guid Id { get; init; }
    public Guid TargetId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public string? ScheduleId { get; init; }
    public string Trigger { get; init; } = "manual";
    public string Type { get; init; } = "incremental";
    public string ScopeKind { get; init; } = "server";
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public string NodeId { get; init; } = string.Empty;
    public string CreatedBy { get; init; } = string.Empty;
    /// <summary>"running", "ok", "warning" or "failed".</summary>
    public string Status { get; set; } = "running";
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public string? VersionId { get; set; }
    public int Tables { get; set; }
    public int BlobCount { get; set; }
    public int NewBlobCount { get; set; }
    public long NewBlobBytes { get; set; }
    public int LockExtended { get; set; }
    public int PrunedVersions { get; set; }
    public int PrunedBlobs { get; set; }
    public long TotalBytes { get; set; }
    public List<string> Warnings { get; set; } = [];
}

/// <summary>Result of one verification of a stored version.</summary>
public sealed class DataBackupVerifyRecord
{
    public Guid TargetId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public DateTimeOffset AtUtc { get; init; }
    public bool Automatic { get; init; }
    /// <summary>True when the blobs were decrypted, not only hashed as stored.</summary>
    public bool Deep { get; init; }
    public string? VersionId { get; set; }
    public int BlobsChecked { get; set; }
    public int TablesChecked { get; set; }
    public bool Ok { get; set; }
    public List<string> Problems { get; set; } = [];
}

/// <summary>Run history and bookkeeping of the backup worker, shared through the cluster.</summary>
public sealed class DataBackupStatusDocument
{
    public List<DataBackupRunRecord> Runs { get; set; } = [];

    public List<DataBackupVerifyRecord> Verifications { get; set; } = [];

    public DateTimeOffset? LastAutoVerifyUtc { get; set; }

    /// <summary>Latest slot handled per schedule id.</summary>
    public Dictionary<string, DateTimeOffset> LastRunKeyUtc { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Blob hashes found damaged on a target, re-uploaded by its next run.</summary>
    public Dictionary<Guid, List<string>> DamagedBlobs { get; set; } = [];
}

/// <summary>The scope as recorded in a version's catalog.</summary>
public sealed class DataBackupCatalogScope
{
    public string Kind { get; set; } = "server";
    public List<string> Domains { get; set; } = [];
    public List<string> Mailboxes { get; set; } = [];
    public List<Guid> PrincipalIds { get; set; } = [];
    public List<Guid> TenantIds { get; set; } = [];
}

/// <summary>Names the key that signed the catalog (catalog.json.sig).</summary>
public sealed class DataBackupCatalogSignature
{
    public string Algorithm { get; set; } = "Ed25519";
    public string KeyId { get; set; } = string.Empty;
    /// <summary>Base64 of the 32-byte public key.</summary>
    public string PublicKey { get; set; } = string.Empty;
}

/// <summary>One exported database table of a version.</summary>
public sealed class DataBackupCatalogTable
{
    public string Name { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public int Rows { get; set; }
    public long Bytes { get; set; }
    public long StoredBytes { get; set; }
    public string StoredSha256 { get; set; } = string.Empty;
    public string PlainSha256 { get; set; } = string.Empty;
}

/// <summary>One file of the data directory copied into a version.</summary>
public sealed class DataBackupCatalogFile
{
    /// <summary>Path relative to the data directory.</summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>Key of the encrypted copy relative to the version folder.</summary>
    public string File { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public long StoredBytes { get; set; }
    public string StoredSha256 { get; set; } = string.Empty;
    public string PlainSha256 { get; set; } = string.Empty;
}

/// <summary>A message listed in the archive manifest of a version.</summary>
public sealed class DataBackupArchiveMessage
{
    public Guid Id { get; set; }
    public Guid PrincipalId { get; set; }
    public string? Mailbox { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public DateTimeOffset InternalDateUtc { get; set; }
    public DateTimeOffset? RetainUntilUtc { get; set; }
    public bool LegalHold { get; set; }
}
