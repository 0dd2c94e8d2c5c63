/*
 * Holds the stored shapes for mail archiving: a per-tenant source with its retention, lock and
 * schedule settings, mailboxes tied to a source by SourceId, sync runs, and archived items tied to
 * a mailbox and source. The sync-state record carries the same six sync fields as a mailbox, so
 * they can be read or written as one unit.
 */
using Evribex.Core.Domain;

namespace Evribex.Storage.Archive;

public sealed class ArchiveSourceRecord
{
    /// <summary>
    /// Version 7 GUIDs begin with a Unix millisecond timestamp, so ids made later sort after
    /// earlier ones; mailbox and run records use the same default.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid TenantId { get; init; }
    public string Kind { get; init; } = "Journal";
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>
    /// A new source starts in Compliance lock mode, with a null RetentionDays and no legal hold
    /// until these are set.
    /// </summary>
    public BlobLockMode LockMode { get; set; } = BlobLockMode.Compliance;
    public int? RetentionDays { get; set; }
    public bool LegalHold { get; set; }
    public bool AutoDiscover { get; set; }
    public string? JournalAddress { get; set; }
    public string SettingsJson { get; set; } = "{}";
    /// <summary>
    /// Defaults to an hourly run interval.
    /// </summary>
    public int ScheduleMinutes { get; set; } = 60;
    public DateTimeOffset? LastRunUtc { get; set; }
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }
    public int ConsecutiveFailures { get; set; }
    /// <summary>
    /// Both timestamps take the creation time, but only UpdatedAtUtc can change after construction.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ArchivedMailboxRecord
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid SourceId { get; init; }
    public Guid TenantId { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool Enabled { get; set; }
    public bool IsSystem { get; init; }
    public Guid? PrincipalId { get; set; }
    public string? Cursor { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public DateTimeOffset? NextSyncUtc { get; set; }
    public string? LastStatus { get; set; }
    public string? LastError { get; set; }
    public int ConsecutiveFailures { get; set; }
    public long StoredCount { get; set; }
    public long DuplicateCount { get; set; }
    public long RejectedCount { get; set; }
    public long StoredBytes { get; set; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Mirrors Cursor through ConsecutiveFailures on ArchivedMailboxRecord, in the same order.
/// </summary>
public sealed record ArchivedMailboxSyncState(string? Cursor, DateTimeOffset? LastSyncUtc, DateTimeOffset? NextSyncUtc, string? LastStatus, string? LastError, int ConsecutiveFailures);

public sealed class ArchiveSyncRunRecord
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid SourceId { get; init; }
    public Guid? MailboxId { get; init; }
    public Guid TenantId { get; init; }
    public string Trigger { get; init; } = "schedule";
    /// <summary>
    /// A run starts as "running" with a null FinishedUtc, and Node is fixed once the record is
    /// built.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedUtc { get; set; }
    public string Status { get; set; } = "running";
    public int Stored { get; set; }
    public int Duplicates { get; set; }
    public int Rejected { get; set; }
    public string? Warning { get; set; }
    public string? Error { get; set; }
    public string Node { get; init; } = string.Empty;
}

public sealed class ArchiveItemRecord
{
    public Guid MailboxId { get; init; }
    public string MessageIdHash { get; init; }
    public Guid? MessageRowId { get; set; }
    public Guid SourceId { get; init; }
    public Guid TenantId { get; init; }
    /// <summary>
    /// Defaults to empty, while MessageRowId and ExternalMessageId may stay null.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public string? ExternalMessageId { get; init; }
    public string? EnvelopeJson { get; init; }
    public DateTimeOffset ArchivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
