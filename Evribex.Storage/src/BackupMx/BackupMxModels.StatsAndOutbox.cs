/*
 * Immutable records carry per-domain hourly counters, a point-in-time queue summary and a
 * continuity outbox item whose optional members have defaults, so only its required identity,
 * sender, message-id and blob-hash members must be set.
 */
using System;

namespace Evribex.Storage.BackupMx;

public sealed record BackupMxHourlyStat(
    Guid DomainId,
    DateTimeOffset BucketHourUtc,
    long AcceptedCount,
    long RejectedUnknownRcpt,
    long RejectedSpamAv,
    long DeliveredToEop,
    long DeferredEopDown,
    int MaxQueueAgeSeconds);

public sealed record BackupMxQueueSummary(
    int PendingCount,
    int VipPendingCount,
    int DeferredCount,
    int DeliveredLast24hCount,
    int RejectedEopLast24hCount,
    long PendingBytes,
    int OldestPendingAgeSeconds);

public sealed record BackupMxContinuityOutboxItem
{
    public required Guid OutboxId { get; init; }
    public required Guid DomainId { get; init; }
    public required Guid TenantId { get; init; }
    public required Guid PrincipalId { get; init; }
    public required string SenderAddress { get; init; }
    public required string InternetMessageId { get; init; }
    public string Subject { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array rather than null when no recipients are given.
    /// </summary>
    public string[] Recipients { get; init; } = Array.Empty<string>();
    public required string BlobSha256Hex { get; init; }
    public long SizeBytes { get; init; }
    public string Status { get; init; } = "pending";
    public int Attempts { get; init; }
    public string? LastError { get; init; }
    public string? ExternalGraphId { get; init; }
    /// <summary>
    /// Each of these two defaults reads the clock separately during construction, so an item built
    /// without them gets nearly, but not necessarily exactly, equal times.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset NextAttemptAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SyncedAtUtc { get; init; }
}
