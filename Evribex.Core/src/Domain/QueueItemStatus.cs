namespace Evribex.Core.Domain;

/// <summary>
/// State of an outbound SMTP queue item or one of its recipients. Persisted as its integer value:
/// the stores claim items in <see cref="Queued"/> or <see cref="Deferred"/> (and in
/// <see cref="Processing"/> once the lease has run out), list 0–2 as active and purge 3–5 as terminal.
/// </summary>
public enum QueueItemStatus
{
    /// <summary>Waiting for its first (or a released) attempt.</summary>
    Queued = 0,

    /// <summary>Claimed by a delivery worker.</summary>
    Processing = 1,

    /// <summary>A transient failure; retried at the next attempt time.</summary>
    Deferred = 2,

    /// <summary>Terminal: delivered.</summary>
    Delivered = 3,

    /// <summary>Terminal: permanently failed.</summary>
    Failed = 4,

    /// <summary>Terminal: removed from the queue.</summary>
    Cancelled = 5,

    // Other names the callers use for the same states.
    Pending = Queued,
    InProgress = Processing,
    Scheduled = Deferred,
    Bounced = Cancelled,
}
