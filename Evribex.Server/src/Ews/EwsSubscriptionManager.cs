/*
 * Tracks EWS event subscriptions per principal and feeds each one from the mail event bus. Create
 * makes room under the caps, registers the subscription and starts a background pump. The pump
 * reads that principal's bus events, maps them to EWS events stamped from one shared increasing
 * sequence, filters them and writes them to the subscription's bounded queue. Get looks a
 * subscription up for its owner and refreshes its last-use time. Every ending path (Remove, the
 * idle sweep, the pump's own idle check or a pump failure) cancels the token and completes the
 * queue.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

// Subscription lifecycle + per-subscription pump. Mapping:
// ServerEvent → EWS event (NewMail/Created+Modified, Modified),
// filtered to the folder-id set + EventTypes, buffered per subscription
// (500, drop-oldest), watermark = global sequence. Liveness:
// 2 min cleanup sweep / per-subscription timeout / 20 per mailbox.
public sealed class EwsSubscriptionManager : IDisposable
{
    public const int MaxPerUser = 20;
    public const int MaxTotalSubscriptions = 10_000;
    private const int MaxQueued = 500;

    public sealed class Subscription
    {
        public required string Id { get; init; }
        public required Guid PrincipalId { get; init; }
        public required HashSet<string> Folders { get; init; } // EWS folder ids
        public required HashSet<string> EventTypes { get; init; } // EWS event names
        public required bool Streaming { get; init; }
        public required TimeSpan Timeout { get; init; }
        /// <summary>
        /// Plain field rather than a property so it can be passed by ref to Volatile.Read; any
        /// nonzero value keeps the subscription out of idle removal.
        /// </summary>
        public int Connections;
        public long LastWatermark { get; set; } // global seq high-water
        /// <summary>
        /// With DropOldest, a write to a full queue discards the oldest queued event instead of
        /// failing.
        /// </summary>
        public Channel<EwsEvent> Queue { get; } = Channel.CreateBounded<EwsEvent>(
            new BoundedChannelOptions(MaxQueued) { FullMode = BoundedChannelFullMode.DropOldest });
        public CancellationTokenSource Cts { get; } = new();
        public DateTimeOffset LastUsedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    private readonly IMailEventBus _bus;
    private readonly ConcurrentDictionary<string, Subscription> _subs = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter shared by all subscriptions, advanced only through NextSeq.
    /// </summary>
    private long _sequence;
    private static readonly TimeSpan PeriodicCleanupInterval = TimeSpan.FromMinutes(2);
    private readonly Timer _cleanupTimer;

    public EwsSubscriptionManager(IMailEventBus bus)
    {
        _bus = bus;
        // Static lambda with the manager passed as state; the first sweep runs one interval after
        // construction.
        _cleanupTimer = new Timer(static state =>
        {
            var mgr = (EwsSubscriptionManager)state!;
            try { mgr.Cleanup(); }
            catch { /* cleanup failures must not kill the timer */ }
        }, this, PeriodicCleanupInterval, PeriodicCleanupInterval);
    }

    public int ActiveCount => _subs.Count;

    /// <summary>
    /// For sequence 42 this is the base64 of the ASCII text "wm:42"; invariant culture keeps the
    /// digits plain.
    /// </summary>
    public static string Watermark(long sequence) => Convert.ToBase64String(
        System.Text.Encoding.ASCII.GetBytes("wm:" + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public Subscription Create(Guid principalId, HashSet<string> folders,
        HashSet<string> eventTypes, bool streaming, TimeSpan timeout)
    {
        // Sweeping first keeps expired entries from counting toward the caps. The per-principal
        // pass sorts most-recent-first and skips 19, so with 20 existing entries the least
        // recently used one is removed and the new one makes 20 again.
        Cleanup();
        // per-mailbox cap: evict least recently used for this principal.
        foreach (var s in _subs.Values.Where(s => s.PrincipalId == principalId)
                                      .OrderByDescending(s => s.LastUsedUtc).Skip(MaxPerUser - 1).ToList())
            Remove(s.Id);
        // Global cap (resource exhaustion mitigation): evict idle-first then oldest.
        if (_subs.Count >= MaxTotalSubscriptions)
        {
            // Normally 1, but larger if concurrent creates pushed the count past the cap. Entries
            // with no connection go first, then the oldest last use.
            var totalExcess = _subs.Count - MaxTotalSubscriptions + 1;
            var candidates = _subs.Values
                .OrderBy(s => Volatile.Read(ref s.Connections) > 0 ? 1 : 0)
                .ThenBy(s => s.LastUsedUtc)
                .Take(totalExcess).ToList();
            foreach (var s in candidates) Remove(s.Id);
        }
        // 24 random bytes give 32 base64 characters, with + and / swapped for URL-safe characters.
        var sub = new Subscription
        {
            Id = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            PrincipalId = principalId,
            Folders = folders,
            EventTypes = eventTypes,
            Streaming = streaming,
            Timeout = timeout,
            LastWatermark = Interlocked.Read(ref _sequence)
        };
        // Registered before the pump starts so the pump's Remove and TryRemove find it.
        _subs[sub.Id] = sub;
        // Not awaited; the pump catches its own exceptions.
        _ = PumpAsync(sub);
        return sub;
    }

    public Subscription? Get(string id, Guid principalId)
    {
        // An unknown id and another principal's id both give null.
        if (!_subs.TryGetValue(id, out var s) || s.PrincipalId != principalId) return null;
        s.LastUsedUtc = DateTimeOffset.UtcNow; // keep-alive GetEvents touches it
        return s;
    }

    public bool Remove(string id)
    {
        // TryRemove lets only the first caller cancel and complete, so repeated removal just
        // returns false.
        if (!_subs.TryRemove(id, out var s)) return false;
        // The pump's finally may already have disposed the token source.
        try { s.Cts.Cancel(); }
        catch (ObjectDisposedException) { /* already cancelled */ }
        s.Queue.Writer.TryComplete();
        return true;
    }

    private void Cleanup()
    {
        var now = DateTimeOffset.UtcNow;
        // Removing while enumerating a ConcurrentDictionary is allowed.
        foreach (var s in _subs.Values)
            if (Volatile.Read(ref s.Connections) == 0 && now - s.LastUsedUtc > s.Timeout)
                Remove(s.Id);
    }

    private async Task PumpAsync(Subscription sub)
    {
        try
        {
            // Concerns filters at the bus; cancelling Cts ends the stream, and await using
            // disposes the enumerator.
            await using var enumerator = _bus.SubscribeAsync(e => Concerns(sub, e), sub.Cts.Token).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                // An event is queued when its type is subscribed and its parent folder, or for
                // folder events the folder itself, is subscribed. Sequence numbers are consumed
                // even for events filtered out. The idle check below runs only when an event
                // arrives; the timer sweep covers quiet subscriptions.
                foreach (var ev in Map(enumerator.Current))
                    if (sub.EventTypes.Contains(ev.Type)
                        && (sub.Folders is null || sub.Folders.Contains(ev.ParentFolderId)
                            || (ev.FolderId is not null && sub.Folders.Contains(ev.FolderId))))
                        sub.Queue.Writer.TryWrite(ev);
                // idle cancel: no connection for the timeout
                if (DateTimeOffset.UtcNow - sub.LastUsedUtc > sub.Timeout
                    && Volatile.Read(ref sub.Connections) == 0)
                {
                    Remove(sub.Id);
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // a failing pump must never abort the process — drop the subscription.
            Remove(sub.Id);
        }
        finally
        {
            // Runs on every exit, including a normal end of stream where Remove was never called.
            _subs.TryRemove(sub.Id, out _);
            sub.Queue.Writer.TryComplete();
            try { sub.Cts.Dispose(); } catch { }
        }
    }

    // Bus-level filter per subscription; the per-folder cut for mail happens
    // in the pump's map+filter.
    private static bool Concerns(EwsSubscriptionManager.Subscription sub, ServerEvent e) => e switch
    {
        MessageArrivedEvent ev => ev.PrincipalId == sub.PrincipalId,
        MessageFlagsChangedEvent ev => ev.PrincipalId == sub.PrincipalId,
        MessageExpungedEvent ev => ev.PrincipalId == sub.PrincipalId,
        GroupwareChangedEvent gw => gw.PrincipalId == sub.PrincipalId
            && (sub.Folders is null || sub.Folders.Contains(
                EwsIds.FolderId(EwsFolderKey.ForDav(gw.PrincipalId, gw.Kind, gw.Slug)))),
        _ => false
    };

    /// <summary>
    /// Lazy iterator: NextSeq runs as each event is enumerated. With the sequence at 10, a new
    /// message yields NewMail 11, Created 12 and a folder Modified 13.
    /// </summary>
    private IEnumerable<EwsEvent> Map(ServerEvent e)
    {
        var now = DateTimeOffset.UtcNow;
        string root = EwsIds.FolderId(EwsFolderKey.MsgRoot);
        switch (e)
        {
            case MessageArrivedEvent a:
            {
                string folder = EwsIds.FolderId(EwsFolderKey.ForMailbox(a.MailboxId));
                string item = EwsIds.ItemId(EwsItemKey.ForMessage(a.MessageId));
                yield return new EwsEvent("NewMailEvent", item, null, folder, now, NextSeq());
                yield return new EwsEvent("CreatedEvent", item, null, folder, now, NextSeq());
                // Folder-level event: the mailbox folder is the changed folder and the message
                // root is its parent.
                yield return new EwsEvent("ModifiedEvent", null, folder, root, now, NextSeq());
                break;
            }
            case MessageFlagsChangedEvent f:
                yield return new EwsEvent("ModifiedEvent",
                    EwsIds.ItemId(EwsItemKey.ForMessage(f.MessageId)), null,
                    EwsIds.FolderId(EwsFolderKey.ForMailbox(f.MailboxId)), now, NextSeq());
                break;
            case MessageExpungedEvent x:
                yield return new EwsEvent("ModifiedEvent", null,
                    EwsIds.FolderId(EwsFolderKey.ForMailbox(x.MailboxId)), root, now, NextSeq());
                break;
            // Events matching no case yield nothing.
            case GroupwareChangedEvent gw when gw.Kind != DavCollectionKind.Inbox: // inbox already via MessageArrivedEvent
                yield return new EwsEvent("ModifiedEvent", null,
                    EwsIds.FolderId(EwsFolderKey.ForDav(gw.PrincipalId, gw.Kind, gw.Slug)), root, now, NextSeq());
                break;
        }
    }

    public void Dispose()
    {
        // The timer goes first so a sweep cannot run during shutdown; ToList snapshots the keys
        // before Remove changes them.
        _cleanupTimer.Dispose();
        foreach (var id in _subs.Keys.ToList()) Remove(id);
    }

    private long NextSeq() => Interlocked.Increment(ref _sequence);
}
