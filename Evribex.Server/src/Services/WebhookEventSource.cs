/*
 * Reports calendar and booking changes as webhook events through two concurrent paths started in
 * ExecuteAsync. A background loop compares every booking with its remembered state every three
 * seconds. A subscription on the event bus reparses a whole calendar collection on each change and
 * diffs it against the previous snapshot. Each detected change is published through WebhookService
 * as a WebhookEvent, with its id built by WebhookService.EventId from a string of the change type
 * and identifying values. Bookings are baselined before the loop starts, and a collection's
 * snapshot is dropped while its tenant has no calendar listeners.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// <summary>
/// Turns internal events into outbound webhook deliveries.
///
/// Calendar changes arrive as <see cref="GroupwareChangedEvent"/>s and are diffed per collection.
/// Booking lifecycle changes are detected by sweeping the booking store on a timer rather than
/// through a typed event.
/// </summary>
public sealed class WebhookEventSource : BackgroundService
{
    readonly IMailStore _store;
    readonly IMailEventBus _eventBus;
    readonly WebhookService _webhooks;
    readonly BookingService _booking;
    readonly ILogger<WebhookEventSource> _logger;

    // Per-collection snapshot of the last diffed state, keyed by collection id; the items are keyed
    // by their href name. Lives only in this process — a restart stamps the baseline afresh.
    readonly ConcurrentDictionary<Guid, Dictionary<string, ItemState>> _collections = new();
    /// <summary>
    /// Last seen state per booking id. The sweep reads and writes it only while holding
    /// _bookingLock, and ExecuteAsync fills it once before the loop starts.
    /// </summary>
    readonly Dictionary<string, BookingState> _bookings = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches principal id to tenant id. Entries are never removed, and principals that are not
    /// found are not cached, so they are looked up again next time.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Guid> _tenantOf = new();
    /// <summary>
    /// One-slot gate that keeps sweeps from overlapping; a sweep that finds it taken returns at
    /// once instead of waiting.
    /// </summary>
    readonly SemaphoreSlim _bookingLock = new(1, 1);

    public WebhookEventSource(IMailStore store, IMailEventBus eventBus, WebhookService webhooks,
        BookingService booking, ILogger<WebhookEventSource> logger)
    {
        _store = store;
        _eventBus = eventBus;
        _webhooks = webhooks;
        _booking = booking;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Baseline the bookings first: a server restart must not re-announce everything as "created".
        foreach (var b in _booking.AllBookings)
            _bookings[b.Id] = new BookingState(b.Status, b.StartUtc, b.RescheduleCount);

        // Task.Run gets CancellationToken.None, so the loop always starts; stopping comes only
        // from stoppingToken ending the timer wait.
        var bookingLoop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            try { while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false)) await SweepBookingsAsync(stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        }, CancellationToken.None);

        try
        {
            // The filter lets through only calendar-kind GroupwareChangedEvents, which is what
            // makes the cast in the loop body hold.
            await foreach (var e in _eventBus.SubscribeAsync(
                e => e is GroupwareChangedEvent { Kind: DavCollectionKind.Calendar }, stoppingToken).ConfigureAwait(false))
            {
                // A failed diff is logged and the subscription keeps running, while cancellation
                // escapes to the outer catch and ends it.
                try { await OnCalendarChangedAsync((GroupwareChangedEvent)e, stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Webhook calendar diff failed.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }

        // ExecuteAsync completes only after the booking loop has also stopped.
        await bookingLoop.ConfigureAwait(false);
    }

    async Task<Guid?> TenantOfAsync(Guid principalId, CancellationToken ct)
    {
        if (_tenantOf.TryGetValue(principalId, out var t)) return t;
        var p = await _store.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false);
        if (p is null) return null;
        _tenantOf[principalId] = p.TenantId;
        return p.TenantId;
    }

    /// <summary>
    /// Handles one change notice by rereading and reparsing every item of the collection, not just
    /// the changed one, then diffing the whole set.
    /// </summary>
    async Task OnCalendarChangedAsync(GroupwareChangedEvent e, CancellationToken ct)
    {
        var col = await _store.GetDavCollectionBySlugAsync(
            e.PrincipalId, DavCollectionKind.Calendar, e.Slug, ct).ConfigureAwait(false);
        if (col is null) return;
        var owner = await _store.GetPrincipalByIdAsync(e.PrincipalId, ct).ConfigureAwait(false);
        if (owner is null) return;

        if (!_webhooks.HasListeners(owner.TenantId, "calendar."))
        {
            // No listener: forget the baseline so the first event after someone subscribes
            // diffs against that moment rather than a stale cache.
            _collections.TryRemove(col.Id, out _);
            return;
        }

        var addrs = await _store.ListAddressesAsync(owner.Id, ct).ConfigureAwait(false);
        // Lowercased set of the owner's addresses plus the owner's name, used to decide whether
        // the owner is the organizer.
        var me = addrs.Select(a => a.Address.ToLowerInvariant()).Append(owner.Name.ToLowerInvariant()).ToHashSet();

        // Snapshot the CURRENT state of the collection (parsed only for what the diff needs).
        var current = new Dictionary<string, ItemState>(StringComparer.Ordinal);
        // Store update time plus parsed CREATED per href. Only the first-event branch below reads
        // it.
        var updatedAt = new Dictionary<string, (DateTimeOffset Item, DateTimeOffset? Created)>(StringComparer.Ordinal);
        var items = await _store.ListDavItemsAsync(col.Id, false, ct).ConfigureAwait(false);
        foreach (var i in items)
        {
            var obj = CalendarObject.Parse(i.RawData);
            var master = obj?.Master;
            // Items that fail to parse or lack a master component stay out of the snapshot, so a
            // previously seen item that stops parsing is reported as deleted.
            if (obj is null || master is null) continue;
            var org = CalendarEventFields.GetOrganizer(master);
            var atts = new Dictionary<string, (string Name, string PartStat)>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in CalendarEventFields.GetAttendees(master))
                atts[a.Email.ToLowerInvariant()] = (a.Name, a.PartStat.ToUpperInvariant());
            var times = obj.GetTimes(master);
            // Parsed times win over the stored start and end. The owner counts as organizer when
            // there is no ORGANIZER or its email is in me.
            current[i.HrefName] = new ItemState(i.ETag, i.Uid, master.GetText("SUMMARY"),
                times?.Start ?? i.StartUtc, times?.End ?? i.EndUtc,
                org == null || me.Contains(org.Value.Email.ToLowerInvariant()), atts);
            DateTimeOffset? ca = null;
            // A missing or unparsable CREATED leaves ca null; any parse exception is swallowed.
            try { ca = ICalDateTime.FromProperty(master.Get("CREATED"))?.ToUtc(obj.Zones); }
            catch { }
            updatedAt[i.HrefName] = (i.UpdatedAtUtc, ca);
        }

        var changes = new List<(string Type, string Href, ItemState State, string? Attendee)>();
        if (!_collections.TryGetValue(col.Id, out var prev))
        {
            // First event in this process for this collection: there is no baseline, so the diff
            // is timestamp-driven. Items stored or created since the tenant started listening
            // (with a small slack) are reported; a CREATED before that point makes it an update.
            var since = _webhooks.ListeningSince(owner.TenantId);
            var cutoff = since.AddSeconds(-2);
            foreach (var (href, st) in current)
            {
                var (item, created) = updatedAt[href];
                // Example: listening since 10:00:00 gives a cutoff of 09:59:58. Updated 09:00 with
                // no CREATED is skipped. Updated 10:05 with CREATED 09:00 is an update. Updated
                // 10:05 with CREATED 10:04 is a create.
                if (item < cutoff && !(created is { } c && c >= cutoff)) continue;
                changes.Add(((created is { } c2) && c2 < cutoff ? _T_Updated : _T_Created, href, st, null));
            }
        }
        else
        {
            foreach (var (href, st) in current)
            {
                // A new href is only "created"; attendee answers already in it produce no reply
                // events.
                if (!prev.TryGetValue(href, out var old)) { changes.Add((_T_Created, href, st, null)); continue; }
                // An equal ETag means no change, so attendee replies are noticed only when the
                // ETag changes.
                if (old.ETag == st.ETag) continue;
                changes.Add((_T_Updated, href, st, null));
                // Newly learned attendee replies (owner is the organizer only).
                if (st.OwnerIsOrganizer)
                    foreach (var (email, (_, ps)) in st.Attendees)
                        if (Answers.Contains(ps) && (!old.Attendees.TryGetValue(email, out var op) || op.PartStat != ps))
                            changes.Add((_T_Reply, href, st, email));
            }
            // Deleted items use their last known state, so the payload still carries their title
            // and times.
            foreach (var (href, old) in prev)
                if (!current.ContainsKey(href)) changes.Add((_T_Deleted, href, old, null));
        }
        // The snapshot is stored before publishing, so the next event diffs against this state
        // whatever the publishes below do.
        _collections[col.Id] = current;

        var calendarId = CalendarService.CalendarIdOf(owner.Id, col.Slug);
        foreach (var (type, href, st, att) in changes)
        {
            // Calendar events go to the collection owner alone.
            var recipients = new List<Guid> { owner.Id };
            var data = new Dictionary<string, object?>
            {
                ["calendarId"] = calendarId,
                ["owner"] = new { id = owner.Id, username = owner.Name.ToLowerInvariant(), displayName = owner.DisplayName, type = owner.Type.ToString().ToLowerInvariant() },
                ["hrefName"] = href, ["uid"] = st.Uid,
                ["etag"] = type == _T_Deleted ? null : st.ETag,
                ["title"] = st.Title, ["startUtc"] = st.StartUtc, ["endUtc"] = st.EndUtc,
                ["isOrganizer"] = st.OwnerIsOrganizer,
                ["attendees"] = st.Attendees.Select(a => new { email = a.Key, name = a.Value.Name, partStat = a.Value.PartStat }).ToList(),
            };
            if (att != null)
            {
                // Reply entries take their attendee key from st.Attendees, so this lookup finds
                // it.
                var (name, ps) = st.Attendees[att];
                data["attendee"] = new { email = att, name, partStat = ps };
            }
            // Identical changes give identical strings. The collection id is formatted as 32 hex
            // digits without hyphens.
            var n = $"{type}|{col.Id:N}|{href}|{st.ETag}|{att}";
            await _webhooks.PublishAsync(new WebhookEvent(WebhookService.EventId(n), type, DateTimeOffset.UtcNow,
                owner.TenantId, recipients, data), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Detect booking lifecycle changes by comparing the booking store against what we
    /// last saw: new confirmed bookings, cancellations and reschedules.</summary>
    async Task SweepBookingsAsync(CancellationToken ct)
    {
        // A zero timeout makes this a try-acquire: if a sweep is still running, this tick does
        // nothing.
        if (!await _bookingLock.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            foreach (var b in _booking.AllBookings)
            {
                var cur = new BookingState(b.Status, b.StartUtc, b.RescheduleCount);
                _bookings.TryGetValue(b.Id, out var prev);
                // State is recorded before the listener check, so changes seen while nobody
                // listens are absorbed and never replayed later.
                _bookings[b.Id] = cur;
                // An unseen booking is "created" only if confirmed. A status change to not
                // confirmed is "cancelled". Otherwise a higher reschedule count or a moved start
                // is "rescheduled". A status change that stays confirmed at the same start gives
                // nothing.
                string? type = prev == null
                    ? (b.IsConfirmed ? _T_BCreated : null)
                    : prev.Status != cur.Status && !b.IsConfirmed
                        ? _T_BCancelled
                        : (cur.RescheduleCount > prev.RescheduleCount || cur.StartUtc != prev.StartUtc
                            ? _T_BResched : null);
                if (type is null) continue;
                var tid = await TenantOfAsync(b.OwnerId, ct).ConfigureAwait(false);
                // Bookings whose owner is unknown, or whose tenant has no "booking." listener, are
                // skipped.
                if (tid is null || !_webhooks.HasListeners(tid.Value, "booking.")) continue;
                // Owner, host and team members receive it; duplicates are removed when the event
                // is built.
                var recipients = new List<Guid> { b.OwnerId, b.HostId };
                recipients.AddRange(b.MemberIds);
                // Status, reschedule count and start in Unix seconds make each lifecycle step a
                // distinct string.
                var n = $"{type}|{b.Id}|{b.Status}|{b.RescheduleCount}|{b.StartUtc.ToUnixTimeSeconds()}";
                await _webhooks.PublishAsync(new WebhookEvent(WebhookService.EventId(n), type, DateTimeOffset.UtcNow,
                    tid.Value, recipients.Distinct().ToList(), BookingData(b)), ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure ends the sweep for the remaining bookings; states already written to
            // _bookings stay.
            _logger.LogWarning(ex, "Webhook booking sweep failed.");
        }
        finally { _bookingLock.Release(); }
    }

    /// <summary>Payload shape for booking webhooks.</summary>
    public static object BookingData(BookingRecord b) => new
    {
        id = b.Id, eventTypeId = b.EventTypeId, title = b.EventTitle, status = b.Status,
        startUtc = b.StartUtc, endUtc = b.EndUtc,
        host = new { id = b.HostId, username = b.HostName, email = b.HostEmail },
        ownerId = b.OwnerId, isTeam = b.MemberIds.Count > 0,
        guest = new { name = b.GuestName, email = b.GuestEmail, phone = b.GuestPhone, timeZone = b.GuestTimeZone, language = b.Language },
        notes = b.Notes,
        answers = b.Answers.Select(a => new { label = a.Label, value = a.Value }),
        locationKind = b.LocationKind, location = b.Location, joinUrl = b.JoinUrl,
        uid = b.Uid, createdAtUtc = b.CreatedAtUtc, cancelledAtUtc = b.CancelledAtUtc,
        cancelledBy = b.CancelledBy, cancelReason = b.CancelReason, rescheduleCount = b.RescheduleCount,
    };

    /// <summary>
    /// The calendar types share the "calendar." prefix and the booking types the "booking." prefix
    /// that HasListeners is queried with.
    /// </summary>
    const string _T_Created = "calendar.event.created", _T_Updated = "calendar.event.updated",
        _T_Deleted = "calendar.event.deleted", _T_Reply = "calendar.invitation.replied",
        _T_BCreated = "booking.created", _T_BCancelled = "booking.cancelled", _T_BResched = "booking.rescheduled";
    /// <summary>
    /// Only these PARTSTAT values count as replies; any other value, such as NEEDS-ACTION, produces
    /// no reply event.
    /// </summary>
    static readonly string[] Answers = { "ACCEPTED", "TENTATIVE", "DECLINED" };

    /// <summary>
    /// Per-item state kept between diffs. Attendees maps lowercased email to name and uppercased
    /// PARTSTAT.
    /// </summary>
    sealed record ItemState(string ETag, string Uid, string Title, DateTimeOffset? StartUtc,
        DateTimeOffset? EndUtc, bool OwnerIsOrganizer, Dictionary<string, (string Name, string PartStat)> Attendees);

    /// <summary>
    /// The three booking values the sweep compares to detect cancellations and reschedules.
    /// </summary>
    sealed record BookingState(string Status, DateTimeOffset StartUtc, int RescheduleCount);
}
