using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Describes a message being registered in the durable delivery
/// queue: its recipients, initial status, first scheduled attempt
/// and optional blob, sender, tenant and priority details.
/// </summary>
public sealed record DeliveryQueueRegistration(
    Guid QueueItemId,
    IReadOnlyList<string> Recipients,
    QueueItemStatus Status,
    DateTimeOffset NextAttemptAtUtc,
    string Note,
    string? BlobSha256Hex = null,
    long SizeBytes = 0L,
    string? EnvelopeSender = null,
    Guid? TenantId = null,
    int Priority = 0);
