/*
 * Immutable record for one recipient of a queued message, linked to it by a required item id and
 * keeping the recipient and original addresses, its own status and the remote response.
 */
using System.Diagnostics.CodeAnalysis;

namespace Evribex.Core.Domain;

public sealed record SmtpQueueRecipient
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid QueueItemId { get; init; }
    public required string RecipientAddress { get; init; }
    public required string OriginalAddress { get; init; }
    public QueueItemStatus Status { get; init; }
    public string? RemoteResponse { get; init; }
}
