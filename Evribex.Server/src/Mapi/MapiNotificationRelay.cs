using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Notes;
using Evribex.Server.Mapi.Emsmdb;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi;

/// <summary>
/// Turns the mail server's domain events into MAPI push notifications. One
/// event reaches every connection of the affected mailbox — rows a subscriber
/// is not licensed to see are withheld per notification, before the queue.
/// The bus callback only enqueues, so a slow subscriber never backs up the
/// mail path; one task drains the channel.
/// </summary>
public sealed class MapiNotificationRelay : BackgroundService
{
    /// <summary>
    /// Table key meaning the owner's whole hierarchy. It is sent to QueueTableChange as a null key.
    /// </summary>
    private const string HierarchyChanged = "*";

    private const byte NewMailType = 0x02;
    private const byte ObjectCreatedType = 0x04;
    private const byte ObjectModifiedType = 0x10;

    private readonly IMailEventBus _bus;
    private readonly MapiSessionRegistry _registry;
    private readonly IMailStore _mail;
    private readonly IMapiStore _mapi;
    private readonly System.IServiceProvider _services;
    private readonly ILogger<MapiNotificationRelay> _log;
    private readonly Channel<(ServerEvent Event, Guid Owner)> _work;
    private readonly ConcurrentDictionary<(Guid Owner, string Key), ulong> _ids = new();

    /// <summary>One notification derived from one event.</summary>
    private sealed record Pending(
        byte Type,
        ulong FolderId,
        ulong MessageId,
        string? Key,
        Guid? MailboxId,
        Func<uint, byte, byte[]> Build,
        string? TableKey = null,
        (DavCollectionKind Kind, string Slug)? Groupware = null,
        bool IsHierarchy = false)
    {
        /// <summary>
        /// Folder rows carry message id 0.
        /// </summary>
        public bool IsFolderEvent => MessageId == 0;
    }

    public MapiNotificationRelay(
        IMailEventBus bus,
        MapiSessionRegistry registry,
        IMailStore mail,
        IMapiStore mapi,
        System.IServiceProvider services,
        ILogger<MapiNotificationRelay> log)
    {
        _bus = bus;
        _registry = registry;
        _mail = mail;
        _mapi = mapi;
        _services = services;
        _log = log;
        // Bounded at 4096 events with DropOldest, so when the worker falls behind the oldest
        // backlog is lost rather than the bus callback waiting. A lost event is only made up for
        // by a later change to the same store. SingleReader matches the single WorkAsync loop.
        _work = Channel.CreateBounded<(ServerEvent, Guid)>(new BoundedChannelOptions(4096)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(ReadEventsAsync(stoppingToken), WorkAsync(stoppingToken));

    private static bool IsRelayed(ServerEvent e) =>
        e is MessageArrivedEvent or MessageFlagsChangedEvent or MessageExpungedEvent
            or GroupwareChangedEvent or MailboxHierarchyChangedEvent;

    private async Task ReadEventsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var e in _bus.SubscribeAsync(IsRelayed, ct))
            {
                Guid? owner = e switch
                {
                    MessageArrivedEvent a => a.PrincipalId,
                    MessageFlagsChangedEvent f => f.PrincipalId,
                    MessageExpungedEvent x => x.PrincipalId,
                    GroupwareChangedEvent g => g.PrincipalId,
                    MailboxHierarchyChangedEvent h => h.PrincipalId,
                    _ => null,
                };
                // An event type without a principal case yields null here and is skipped.
                if (owner is not { } o) continue;
                // No subscriber → nothing to derive, no backlog to grow;
                // the user is only signalled.
                if (!HasSubscribers(o))
                {
                    // The user is signalled, but nothing is queued for them.
                    _registry.SignalUser(o);
                    continue;
                }
                _work.Writer.TryWrite((e, o));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Completing the writer in finally lets WorkAsync's ReadAllAsync end once the backlog
            // drains, including when the bus subscription ends by cancellation or by error.
            _work.Writer.TryComplete();
        }
    }

    private async Task WorkAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (e, owner) in _work.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await QueueAsync(e, owner, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A store hiccup on one event must not silence the pump;
                    // the next change re-derives the truth.
                    _log.LogInformation("MAPI notification for {Event} not queued: {Message}", e.GetType().Name, ex.Message);
                }

                // Wake the readers of the affected connections so they return
                // to the client right away.
                foreach (var s in _registry.SessionsOf(owner))
                {
                    // Owner sessions are always woken, and so are sessions that do not watch this
                    // store. A delegate that watches the store is woken only when something is
                    // queued for it, so a row withheld by DelegateVisibleAsync causes no empty
                    // wake.
                    if (s.Principal.Id == owner || s.HasPendingWork || !s.Watches(owner))
                        s.EventPending = true;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>Any connection watching the store, so an event must reach it.</summary>
    private bool HasSubscribers(Guid owner)
    {
        foreach (var s in _registry.SessionsOf(owner))
        {
            if (s.Watches(owner)) return true;
        }
        return false;
    }

    private async Task<bool> QueueAsync(ServerEvent e, Guid owner, CancellationToken ct)
    {
        var sessions = _registry.SessionsOf(owner).Where(s => s.Watches(owner)).ToList();
        if (sessions.Count == 0) return false;

        var pending = await BuildAsync(e, owner, ct).ConfigureAwait(false);
        if (pending.Count == 0) return false;

        var queued = false;
        foreach (var session in sessions)
        {
            // The mailbox owner's own sessions see directory-wide changes
            // unfiltered; another principal's — a sharing-grant delegate — is
            // checked per folder below.
            var visible = session.Principal.Id != owner
                ? await DelegateVisibleAsync(session.Principal, owner, pending, ct).ConfigureAwait(false)
                : null;
            // With no registered notifications only the table-change wakes below can apply.
            foreach (var n in session.Notifications.Values)
            {
                foreach (var p in pending)
                {
                    if (visible is not null && !visible.Contains(p)) continue;
                    if (!MapiNotifications.Wants(n, owner, p.Type, p.FolderId, p.MessageId)) continue;

                    // A previous wake of the same row is superseded rather
                    // than queued behind, so a slow drain never balloons.
                    queued |= session.QueueNotification(
                        n.Handle,
                        p.Key is null ? null : $"{n.Handle}/{p.Key}",
                        p.IsFolderEvent,
                        p.Build(n.Handle, n.LogonId));
                }
            }

            // Table-change wakes for the hierarchy and search tables, scoped
            // to the directory whose folders changed.
            if (!session.HierarchyTables.Values.Any(t => t.StoreOwner == owner)
                && !session.SearchTables.Values.Any(t => t.StoreOwner == owner)) continue;
            // Origin is compared only when set, so an event with no origin is never marked as the
            // session's own.
            var own = e.Origin is not null && e.Origin == session.OriginId;
            foreach (var p in pending)
            {
                if (p.TableKey is null) continue;
                if (visible is not null && !visible.Contains(p)) continue;
                session.QueueTableChange(owner, p.TableKey == HierarchyChanged ? null : p.TableKey, own);
                queued = true;
            }
        }
        return queued;
    }

    /// <summary>
    /// The pending rows a delegate may still be told about, checked against
    /// the owning directory's read share for each folder — a mail folder, or
    /// a groupware collection. Entries the delegate can read are kept; the
    /// rest are withheld.
    /// </summary>
    private async Task<HashSet<Pending>> DelegateVisibleAsync(
        Principal delegateUser, Guid owner, List<Pending> pending, CancellationToken ct)
    {
        var visible = new HashSet<Pending>();
        // Without a share resolver nothing a delegate may see is known to be
        // visible.
        var sharing = _services.GetService(typeof(SharingService)) as SharingService;
        var resolver = _services.GetService(typeof(IShareAccessResolver)) as IShareAccessResolver ?? sharing;
        if (resolver is null)
        {
            // With no resolver the empty set withholds every row from this delegate. The owner's
            // own sessions are unaffected.
            return visible;
        }

        // Results are cached per event and per delegate, denials included, so each (kind,
        // resource) pair costs at most one resolver call.
        var readable = new Dictionary<(ShareResourceKind, string), bool>();
        bool? anyRead = null;
        async Task<bool> CanReadAsync(ShareResourceKind kind, string resourceId)
        {
            if (readable.TryGetValue((kind, resourceId), out var cached)) return cached;
            var perms = await resolver.GetEffectivePermissionsAsync(delegateUser, owner, kind, resourceId, ct).ConfigureAwait(false);
            var ok = perms.HasFlag(SharePermissions.Read);
            readable[(kind, resourceId)] = ok;
            return ok;
        }
        // A delegate who can read anything of the owner's at all hears
        // hierarchy changes too.
        async Task<bool> CanReadAnythingAsync()
        {
            if (anyRead is { } cached) return cached;
            // A "*" mailbox grant covers every folder of the owner's, so it settles the question
            // without listing grants.
            if (await CanReadAsync(ShareResourceKind.Mailbox, "*").ConfigureAwait(false))
            {
                anyRead = true;
                return true;
            }
            // The fallback counts only if the owner exists, is not deleted, and shares the
            // delegate's tenant. Any sharing grant from that owner that includes Read is then
            // enough.
            if (sharing is not null
                && await _mail.GetPrincipalByIdAsync(owner, ct).ConfigureAwait(false) is { DeletedAtUtc: null } ownerPrincipal
                && ownerPrincipal.TenantId == delegateUser.TenantId
                && sharing.ListGrantsForGrantee(delegateUser, null)
                    .Any(g => g.OwnerPrincipalId == owner && g.Permissions.HasFlag(SharePermissions.Read)))
            {
                anyRead = true;
                return true;
            }
            anyRead = false;
            return false;
        }

        foreach (var p in pending)
        {
            // New-mail notifications are never relayed to a delegate.
            if (p.Type == NewMailType) continue;
            // Hierarchy rows need read on anything of the owner's. Mail rows need read on their
            // mailbox, named by its "D"-format id. Groupware rows pass with a whole-mailbox ("*")
            // grant or a grant on the calendar or address book slug. A row with none of these is
            // withheld.
            var ok = p.IsHierarchy ? await CanReadAnythingAsync().ConfigureAwait(false)
                : p.MailboxId is { } mailboxId ? await CanReadAsync(ShareResourceKind.Mailbox, mailboxId.ToString("D")).ConfigureAwait(false)
                : p.Groupware is { } gw && (await CanReadAsync(ShareResourceKind.Mailbox, "*").ConfigureAwait(false)
                    || gw.Kind switch
                    {
                        DavCollectionKind.Calendar => await CanReadAsync(ShareResourceKind.Calendar, gw.Slug).ConfigureAwait(false),
                        DavCollectionKind.Addressbook => await CanReadAsync(ShareResourceKind.AddressBook, gw.Slug).ConfigureAwait(false),
                        _ => false,
                    });
            if (ok) visible.Add(p);
        }
        return visible;
    }

    private async Task<List<Pending>> BuildAsync(ServerEvent e, Guid owner, CancellationToken ct)
    {
        var list = new List<Pending>();
        switch (e)
        {
            case MessageArrivedEvent a:
            {
                // The folder's table re-reads; the message's own headers only
                // for a delivery the new-mail wake announces.
                var box = await VisibleMailboxAsync(a.MailboxId, owner, ct).ConfigureAwait(false);
                if (box is null) break;
                var fid = await IdOfAsync(owner, MapiMailbox.MailboxKey(box.Id), ct).ConfigureAwait(false);
                var mid = await IdOfAsync(owner, MapiMailbox.MessageKey(a.MessageId), ct).ConfigureAwait(false);
                list.Add(FolderModified(fid, box));
                list.Add(new(ObjectCreatedType, fid, mid, null, box.Id,
                    (h, l) => MapiNotifications.MessageEvent(h, l, ObjectCreatedType, fid, mid)));
                // Only deliveries into the Inbox announce new mail. Appends, and arrivals in other
                // folders, only create the message row.
                if (a.Delivered && box.SpecialUse == SpecialUseFolder.Inbox)
                {
                    var meta = await _mail.GetMessageByIdAsync(a.MessageId, ct).ConfigureAwait(false);
                    // A message that arrives already marked Seen gets no new-mail row.
                    if (meta is not null && (meta.Flags & MessageFlags.Seen) == 0)
                    {
                        // mfHasAttach
                        var flags = meta.HasAttachments ? 0x10u : 0u;
                        list.Add(new(NewMailType, fid, mid, null, box.Id,
                            (h, l) => MapiNotifications.NewMailArrived(h, l, fid, mid, flags, "IPM.Note")));
                    }
                }
                break;
            }
            case MessageFlagsChangedEvent f:
            {
                var box = await VisibleMailboxAsync(f.MailboxId, owner, ct).ConfigureAwait(false);
                if (box is null) break;
                var fid = await IdOfAsync(owner, MapiMailbox.MailboxKey(box.Id), ct).ConfigureAwait(false);
                var mid = await IdOfAsync(owner, MapiMailbox.MessageKey(f.MessageId), ct).ConfigureAwait(false);
                list.Add(FolderModified(fid, box));
                // Repeated flag changes on one message supersede each other. For example, mid
                // 0x1A2B gives the key "m/1A2B".
                list.Add(new(ObjectModifiedType, fid, mid, $"m/{mid:X}", box.Id,
                    (h, l) => MapiNotifications.MessageEvent(h, l, ObjectModifiedType, fid, mid)));
                break;
            }
            case MessageExpungedEvent x:
            {
                var box = await VisibleMailboxAsync(x.MailboxId, owner, ct).ConfigureAwait(false);
                if (box is null) break;
                // Per-message ids of expunged rows are not persisted, so the
                // announcement is the folder's own contents changing.
                list.Add(FolderModified(await IdOfAsync(owner, MapiMailbox.MailboxKey(box.Id), ct).ConfigureAwait(false), box));
                break;
            }
            case GroupwareChangedEvent g:
            {
                var cols = await _mail.ListDavCollectionsAsync(owner, g.Kind, ct).ConfigureAwait(false);
                // A slug missing from the owner's collections is treated as a deleted collection.
                var col = cols.FirstOrDefault(c => c.Slug == g.Slug);
                if (col is null)
                {
                    // Deleted collection: the IPM subtree's table changes.
                    var subFid = await IdOfAsync(owner, MapiFolderNames.SpecialKey(MapiSpecialFolder.IpmSubtree), ct).ConfigureAwait(false);
                    // IsHierarchy is tested before Groupware in DelegateVisibleAsync, so any
                    // delegate with read on anything of the owner's hears that a collection was
                    // deleted.
                    list.Add(new(ObjectModifiedType, subFid, 0, $"f/{subFid:X}", null,
                        (h, l) => MapiNotifications.FolderModified(h, l, subFid), HierarchyChanged,
                        (g.Kind, g.Slug), true));
                    break;
                }
                var fid = await IdOfAsync(owner, MapiMailbox.DavKey(col.Id), ct).ConfigureAwait(false);
                list.Add(new(ObjectModifiedType, fid, 0, $"f/{fid:X}", null,
                    (h, l) => MapiNotifications.FolderModified(h, l, fid), MapiMailbox.DavKey(col.Id), (g.Kind, g.Slug)));
                break;
            }
            case MailboxHierarchyChangedEvent:
            {
                // The IPM subtree root's table changes.
                var fid = await IdOfAsync(owner, MapiFolderNames.SpecialKey(MapiSpecialFolder.IpmSubtree), ct).ConfigureAwait(false);
                list.Add(new(ObjectModifiedType, fid, 0, $"f/{fid:X}", null,
                    (h, l) => MapiNotifications.FolderModified(h, l, fid), HierarchyChanged,
                    null, IsHierarchy: true));
                break;
            }
        }
        return list;
    }

    /// <summary>
    /// The row carries the folder's message and unseen counts as read for this event. The "f/" key
    /// lets a newer count row replace an older one still queued.
    /// </summary>
    private static Pending FolderModified(ulong fid, Mailbox box) =>
        new(ObjectModifiedType, fid, 0, $"f/{fid:X}", box.Id,
            (h, l) => MapiNotifications.FolderModified(h, l, fid, box.MessageCount, box.UnseenCount),
            MapiMailbox.MailboxKey(box.Id));

    /// <summary>The mailbox if the event is for one of this directory's own,
    /// live mailboxes — an event can lag a folder the client has already
    /// deleted.</summary>
    private async Task<Mailbox?> VisibleMailboxAsync(Guid mailboxId, Guid owner, CancellationToken ct)
    {
        var box = await _mail.GetMailboxByIdAsync(mailboxId, ct).ConfigureAwait(false);
        // Mailboxes of another principal, names with the "__deleted_" prefix in any case, and the
        // internal notes mirror all yield null, so no row is built for them.
        return box is null || box.PrincipalId != owner
            || box.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase)
            || AppleImapNotesBridge.IsInternalNotesMirrorMailbox(box)
            ? null : box;
    }

    /// <summary>The folder or message id a push row names, cached per owner
    /// and key.</summary>
    private async Task<ulong> IdOfAsync(Guid owner, string key, CancellationToken ct)
    {
        if (_ids.TryGetValue((owner, key), out var cached)) return cached;
        // The store is asked once per uncached key. After that the cached id is reused for this
        // owner and key.
        var map = await _mapi.GetOrAssignGlobCntsAsync(owner, [key], ct).ConfigureAwait(false);
        var id = MapiIds.MakeId(map[key], 1);
        // The whole cache is dropped once it passes 100,000 entries, which bounds memory. Keys
        // looked up afterwards go back to the store once each.
        if (_ids.Count > 100_000) _ids.Clear();
        _ids[(owner, key)] = id;
        return id;
    }
}
