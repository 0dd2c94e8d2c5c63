using Evribex.Core.Domain;

namespace Evribex.Core.Events;

/// <summary>
/// Published after a queue item's status or detail field changes.
/// </summary>
public sealed record QueueChangedEvent(
    Guid QueueItemId,
    QueueItemStatus Status,
    string? Detail) : ServerEvent;
