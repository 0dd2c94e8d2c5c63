using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Evribex.Core.Events;

/// <summary>
/// The node's <see cref="IMailEventBus"/>. Each subscriber gets its own bounded channel, so a slow
/// subscriber loses its own oldest events rather than holding up the publisher or the others.
/// Events published on this node are also raised through <see cref="LocalEventPublished"/>, which
/// cluster transports listen to; events received from a peer enter through
/// <see cref="PublishFromClusterPeer"/> and are not raised there again, so they never echo back.
/// </summary>
public sealed class MailEventBus : IMailEventBus
{
    /// <summary>Events a subscriber may fall behind by before its oldest are dropped.</summary>
    private const int SubscriberCapacity = 4096;

    private readonly object _gate = new();
    private Subscription[] _subscriptions = [];

    /// <summary>Raised synchronously for every event published on this node.</summary>
    public event Action<ServerEvent>? LocalEventPublished;

    public void Publish(ServerEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // Events published inside an EventOrigin scope carry that origin, so the session that
        // caused a change can recognise (and skip) its own echo.
        if (evt.Origin is null && EventOrigin.Current is { } origin)
        {
            evt = evt with { Origin = origin };
        }
        Dispatch(evt);
        LocalEventPublished?.Invoke(evt);
    }

    /// <summary>Delivers an event received from a cluster peer to this node's subscribers only.</summary>
    public void PublishFromClusterPeer(ServerEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        Dispatch(evt);
    }

    public async IAsyncEnumerable<ServerEvent> SubscribeAsync(
        Func<ServerEvent, bool>? filter = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var subscription = new Subscription(filter, Channel.CreateBounded<ServerEvent>(new BoundedChannelOptions(SubscriberCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        }));
        lock (_gate)
        {
            _subscriptions = [.. _subscriptions, subscription];
        }
        try
        {
            while (await subscription.Channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (subscription.Channel.Reader.TryRead(out var evt))
                {
                    yield return evt;
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                _subscriptions = _subscriptions.Where(s => !ReferenceEquals(s, subscription)).ToArray();
            }
            subscription.Channel.Writer.TryComplete();
        }
    }

    private void Dispatch(ServerEvent evt)
    {
        // The array is replaced, never changed in place, so this snapshot needs no lock.
        foreach (var subscription in Volatile.Read(ref _subscriptions))
        {
            bool wanted;
            try
            {
                wanted = subscription.Filter is null || subscription.Filter(evt);
            }
            catch (Exception)
            {
                // A faulty filter costs only its own subscriber the event, never the publisher.
                wanted = false;
            }
            if (wanted)
            {
                subscription.Channel.Writer.TryWrite(evt);
            }
        }
    }

    private sealed record Subscription(Func<ServerEvent, bool>? Filter, Channel<ServerEvent> Channel);
}
