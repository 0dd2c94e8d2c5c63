namespace Evribex.Core.Events;

/// <summary>
/// In-process publish/subscribe for <see cref="ServerEvent"/>s (message arrivals, flag changes,
/// queue changes, groupware changes, cluster invalidations, ...).
/// </summary>
public interface IMailEventBus
{
    /// <summary>Hands the event to every current subscriber. Never blocks the publisher.</summary>
    void Publish(ServerEvent evt);

    /// <summary>
    /// Streams every event published after enumeration starts, optionally only those matching
    /// <paramref name="filter"/>, until <paramref name="ct"/> is cancelled.
    /// </summary>
    IAsyncEnumerable<ServerEvent> SubscribeAsync(Func<ServerEvent, bool>? filter = null, CancellationToken ct = default);
}
