/*
 * Immutable record for one queued message that refers to its content by a SHA-256 hex string and
 * tracks priority, status, attempts, next attempt time, lock expiry and the last error, with its
 * recipients held as a read-only list.
 */
using System.Diagnostics.CodeAnalysis;

namespace Evribex.Core.Domain;

public sealed record SmtpQueueItem
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public Guid? TenantId { get; init; }
    public int Priority { get; init; }
    public QueueItemStatus Status { get; init; }
    public required string SenderAddress { get; init; }
    public required string BlobSha256Hex { get; init; }
    public long SizeBytes { get; init; }
    public int Attempts { get; init; }
    public DateTimeOffset NextAttemptAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LockedUntilUtc { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// An empty array by default, so an unset list is not null.
    /// </summary>
    public IReadOnlyList<SmtpQueueRecipient> Recipients { get; init; } = Array.Empty<SmtpQueueRecipient>();
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
