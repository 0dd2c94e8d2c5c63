/*
 * Defines two immutable records for a backup mail exchanger: a per-domain recipient entry and a
 * queued envelope awaiting replay, whose initializers fill in source, status and timestamps that
 * callers omit.
 */
namespace Evribex.Storage.BackupMx;

using System;

/// <summary>A recipient's per-domain record.</summary>
public sealed record BackupMxRecipient
{
    public required Guid DomainId { get; init; }
    public required string Address { get; init; }
    public string Source { get; init; } = "manual_allow";
    public string? ExternalObjectId { get; init; }
    public string? DisplayName { get; init; }
    public bool IsVip { get; init; }
    /// <summary>
    /// Each UtcNow initializer runs separately at construction, so FirstSeenAtUtc and LastSeenAtUtc
    /// can differ by a few ticks unless both are set.
    /// </summary>
    public DateTimeOffset FirstSeenAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SoftDeletedUntilUtc { get; init; }
}

/// <summary>An envelope queued for replay. Its encrypted blob is stored at
/// <see cref="EncryptedBlobPath"/>.</summary>
public sealed record BackupMxQueueItem
{
    public required Guid QueueId { get; init; }
    public required Guid DomainId { get; init; }
    public required Guid TenantId { get; init; }
    public required string DomainName { get; init; }
    public required string EnvelopeFrom { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two items listing the same recipients
    /// in separate arrays are unequal.
    /// </summary>
    public required string[] Recipients { get; init; }
    public bool IsVip { get; init; }
    public bool HeaderFromAuthenticated { get; init; }
    public string? HeaderFromAddress { get; init; }
    public string? Subject { get; init; }
    public string? MessageIdHeader { get; init; }
    public long SizeBytes { get; init; }
    public required string EncryptedBlobPath { get; init; }
    public required string PlainSha256Hex { get; init; }
    public string Status { get; init; } = "queued";
    public int Attempts { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaulting to construction time makes a new item due at once.
    /// </summary>
    public DateTimeOffset NextAttemptAtUtc { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// This takes its own UtcNow reading, not CreatedAtUtc, giving five days from construction
    /// unless set.
    /// </summary>
    public DateTimeOffset HoldUntilUtc { get; init; } = DateTimeOffset.UtcNow.AddDays(5);
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public int? LastSmtpCode { get; init; }
    public string? LastSmtpResponse { get; init; }
    public string? TargetHostUsed { get; init; }
    public bool TlsVerified { get; init; }
}
