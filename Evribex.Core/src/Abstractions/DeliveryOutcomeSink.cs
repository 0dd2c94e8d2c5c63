using Evribex.Core.Domain;
using Evribex.Core.Protocol.Smtp;

namespace Evribex.Core.Abstractions;

/// <summary>Per-recipient classification result, written into a <see cref="DeliveryRecipientOutcome"/>.</summary>
public enum DeliveryAttemptStatus
{
    /// <summary>The remote accepted the message.</summary>
    Delivered = 0,

    /// <summary>Transient failure – the message stays queued and will be retried.</summary>
    Deferred,

    /// <summary>Permanent failure – terminal for this recipient.</summary>
    Permanent,
}

/// <summary>
/// Per-attempt summary the <see cref="IDeliveryOutcomeSink"/> needs
/// to update a persisted queue row. Exposed as an immutable record so
/// sink implementations can copy it around safely without
/// reaching back into our internal queue item type.
/// </summary>
public sealed record DeliveryAttemptReport(
    Guid QueueItemId,
    int Attempt,
    QueueItemStatus FinalStatus,
    DateTimeOffset? NextAttemptAtUtc,
    bool Expired,
    IReadOnlyList<DeliveryRecipientOutcome> Outcomes);

/// <summary>
/// Optional callback the outbound queue fires after
/// every single delivery attempt. Implementations typically translate
/// the <see cref="DeliveryAttemptReport"/> into durable store
/// updates.
/// </summary>
public interface IDeliveryOutcomeSink
{
    /// <summary>
    /// Records one attempt's outcome. Should be idempotent on the
    /// <see cref="Guid"/> queue id + attempt count so a transient
    /// network error between sink call and persistence does not
    /// double-write an attempt counter.
    /// </summary>
    Task RecordAttemptAsync(DeliveryAttemptReport report, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads any recipients the host has durably marked as
    /// stopped for <paramref name="queueItemId"/>, so the outbound
    /// queue can skip those recipients without scanning the durable
    /// store directly.
    ///
    /// <para>
    /// Returns an empty collection (the default) when the host
    /// does not support per-recipient stops; every recipient then
    /// remains eligible for delivery.
    /// </para>
    /// </summary>
    Task<IReadOnlyCollection<string>> GetStoppedRecipientsAsync(
        Guid queueItemId,
        CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());
}
