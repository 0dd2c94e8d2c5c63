/*
 * Handles calendar CANCEL and REQUEST messages sent to a room or resource principal, and answers
 * REQUESTs with a reply mail. HandleAsync first checks three things: the event's organiser must
 * appear among the message's From or Sender addresses, must be a known account and must belong to
 * the room's tenant. It then works against the room's default calendar collection. A CANCEL from
 * the stored organiser either adds EXDATEs for the cancelled occurrences or deletes the stored
 * item. A REQUEST is merged with any stored copy and judged by DecideAsync, which checks room
 * settings, directory permission, booking window, duration and overlaps; the result is stored or
 * removed, then mailed back.
 */
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// <summary>
/// Auto-accepts invitations for a room that allows that. Anyone is
/// free to try to book a room; the decision is made here, against the
/// policy in <see cref="RoomSettings"/> and against what is already in
/// the room's calendar. Whatever the decision, the organiser gets a
/// reply – a decline explains itself instead of leaving the meeting
/// hanging.
/// </summary>
public sealed class RoomBookingService : IResourceBookingHandler
{
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly RoomService _rooms;
    private readonly DirectoryService _directory;
    private readonly CalendarInvitationMailer _mailer;
    private readonly ILogger<RoomBookingService> _logger;

    public RoomBookingService(IMailStore store, IMailEventBus eventBus, RoomService rooms, DirectoryService directory, CalendarInvitationMailer mailer, ILogger<RoomBookingService> logger)
    {
        _store = store;
        _eventBus = eventBus;
        _rooms = rooms;
        _directory = directory;
        _mailer = mailer;
        _logger = logger;
    }

    public async Task HandleAsync(Principal room, MimeMessage mime, string method, CalendarObject incoming, CancellationToken ct)
    {
        // First() throws when the incoming object has no events; the first event serves as the
        // organiser source and as the reply fallback when the merged object has no master.
        var master = incoming.Events.First();
        var organizer = CalendarEventFields.GetOrganizer(master);
        if (organizer is null)
        {
            return;
        }

        IEnumerable<MailboxAddress> sender = mime.Sender is not null ? [mime.Sender] : [];
        // Only the From and Sender addresses are lowercased here; the organiser's address is
        // compared exactly as GetOrganizer returns it.
        var senders = mime.From.Mailboxes.Concat(sender).Select(m => m.Address.ToLowerInvariant()).ToHashSet();
        if (!senders.Contains(organizer.Value.Email))
        {
            return;
        }

        var organizerAccount = await _store.GetPrincipalByAddressAsync(organizer.Value.Email, ct).ConfigureAwait(false);
        // An unknown organiser or one from another tenant is dropped silently, with no reply.
        if (organizerAccount is null || organizerAccount.TenantId != room.TenantId)
        {
            return;
        }

        // The default collections are created first so that the "default" calendar lookup can
        // succeed for a room that has never had one.
        await _store.EnsureDefaultDavCollectionsAsync(room.Id, ct).ConfigureAwait(false);
        var col = await _store.GetDavCollectionBySlugAsync(room.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null)
        {
            return;
        }

        var existing = await CalendarStore.FindByUidAsync(_store, col.Id, incoming.Uid, ct).ConfigureAwait(false);

        if (method == "CANCEL")
        {
            if (existing is not null)
            {
                // Only the organiser of the stored copy may cancel it; unparsable stored data or a
                // missing organiser makes the CANCEL a no-op.
                var current = CalendarObject.Parse(existing.RawData);
                var keep = current?.Master is { } currentMaster ? CalendarEventFields.GetOrganizer(currentMaster) : null;
                if (keep is null || keep.Value.Email != organizer.Value.Email)
                {
                    return;
                }

                var recids = incoming.Events.Select(e => ICalDateTime.FromProperty(e.Get("RECURRENCE-ID"))).Where(r => r is not null).ToList();
                // RECURRENCE-IDs on a recurring stored event cancel just those occurrences,
                // converted to UTC via the incoming zones. For example, two RECURRENCE-IDs on a
                // weekly series add two EXDATEs and keep the series; anything else deletes the
                // whole item.
                if (recids.Count > 0 && current!.IsRecurring)
                {
                    foreach (var r in recids)
                    {
                        current.AddExDate(r!.Value.ToUtc(incoming.Zones));
                    }

                    await CalendarStore.SaveAsync(_store, _eventBus, col, room.Id, existing, existing.HrefName, current, ct).ConfigureAwait(false);
                }
                else if (await _store.DeleteDavItemAsync(col.Id, existing.HrefName, null, ct).ConfigureAwait(false))
                {
                    // The change event is published only when the delete reports success.
                    _eventBus.Publish(new GroupwareChangedEvent(room.Id, DavCollectionKind.Calendar, col.Slug));
                }
            }

            return;
        }

        if (method != "REQUEST")
        {
            return;
        }

        // The room's own attendee entry is the first attendee email matching one of the room's
        // addresses or its lowercased name; if none matches, the lowercased name is used.
        var envelope = (await _store.ListAddressesAsync(room.Id, ct).ConfigureAwait(false)).Select(a => a.Address.ToLowerInvariant()).Append(room.Name.ToLowerInvariant()).ToHashSet();
        var self = incoming.Events.SelectMany(e => CalendarEventFields.GetAttendees(e)).Select(a => a.Email).FirstOrDefault(envelope.Contains);
        if (self is null)
        {
            self = room.Name.ToLowerInvariant();
        }

        var current2 = existing is null ? null : CalendarObject.Parse(existing.RawData);
        // A REQUEST whose organiser differs from the stored copy's is dropped without a reply.
        if (!CalendarStore.SameOrganizer(current2, incoming))
        {
            return;
        }

        // The decision is made on the merged object, so previously stored overrides take part in
        // expansion.
        var merged = CalendarStore.MergeRequest(current2, incoming);
        var decision = await DecideAsync(room, col, merged, organizer.Value.Email, ct).ConfigureAwait(false);
        var accepted = decision.Accepted;
        var reason = decision.Reason;
        var partstat = accepted ? "ACCEPTED" : "DECLINED";

        foreach (var e in merged.Events)
        {
            // If no attendee matches self, the room is appended as a required participant with
            // CUTYPE ROOM or RESOURCE.
            if (!CalendarEventFields.SetPartStat(e, self, partstat, null))
            {
                CalendarEventFields.SetAttendees(e, CalendarEventFields.GetAttendees(e).Append(new CalendarAttendee(self, room.DisplayName, partstat, "REQ-PARTICIPANT", false, room.Type == PrincipalType.Room ? "ROOM" : "RESOURCE")));
            }

            // Accepted events show the room as busy; declined ones, which only go out in the
            // reply, show it as free.
            CalendarEventFields.SetShowAs(e, accepted ? EventShowAs.Busy : EventShowAs.Free);
        }

        if (accepted)
        {
            // New items get a version-7 GUID file name; existing items keep their href.
            await CalendarStore.SaveAsync(_store, _eventBus, col, room.Id, existing, existing?.HrefName ?? $"{Guid.CreateVersion7():N}.ics", merged, ct).ConfigureAwait(false);
        }
        else if (existing is not null && await _store.DeleteDavItemAsync(col.Id, existing.HrefName, null, ct).ConfigureAwait(false))
        {
            _eventBus.Publish(new GroupwareChangedEvent(room.Id, DavCollectionKind.Calendar, col.Slug));
        }

        // The reply is rendered in German, in the master's TZID or in Europe/Berlin.
        var context = new CalendarMailContext(string.Empty, "de", merged.Master is { } m ? merged.GetTzId(m) ?? "Europe/Berlin" : "Europe/Berlin");
        try
        {
            await _mailer.SendReplyAsync(room, self, merged, merged.Master ?? master, partstat, reason, context, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Room {Room} could not answer {Organizer}.", room.Name, organizer.Value.Email);
        }
    }

    /// <summary>
    /// The reason is German text placed in the reply, and is null when the request is accepted.
    /// </summary>
    private async Task<(bool Accepted, string? Reason)> DecideAsync(Principal room, DavCollection col, CalendarObject request, string organizerEmail, CancellationToken ct)
    {
        var s = _rooms.Get(room.Id);
        if (!s.AutoAccept)
        {
            return (false, "Dieser Raum wird nicht automatisch gebucht. Bitte an die Raumverwaltung wenden.");
        }

        // Rooms are meeting places for our own people. A booking from
        // Gmail or anywhere else is never carried through, whatever the
        // room's policy says: the organiser has to be an account in this
        // organisation, and the room has to be bookable by them.
        var booker = await _store.GetPrincipalByAddressAsync(organizerEmail, ct).ConfigureAwait(false);
        if (booker is null || booker.TenantId != room.TenantId)
        {
            return (false, "Dieser Raum kann nur von Mitarbeitern der Organisation gebucht werden.");
        }

        // A legacy result gets the same message as the tenant check above.
        var booking = await _directory.EvaluateResourceAsync(booker, room, ct).ConfigureAwait(false);
        if (!booking.CanBook)
        {
            return (false, booking.IsLegacy ? "Dieser Raum kann nur von Mitarbeitern der Organisation gebucht werden." : "Sie dürfen diese Ressource nicht buchen. Bitte an die Raumverwaltung wenden.");
        }

        var now = DateTimeOffset.UtcNow;
        // The window is clamped to 1..3650 days, so a BookingWindowDays of 0 still expands one day
        // ahead.
        var horizon = now.AddDays(Math.Clamp(s.BookingWindowDays, 1, 3650));
        // Expansion starts an hour back, so an occurrence already under way still counts; it
        // yields at most 1000 occurrences.
        var occurrences = request.Expand(now.AddHours(-1), horizon, 1000);
        // Only the master's start is tested against the horizon; later occurrences past it are
        // simply not expanded.
        if (request.Master is { } requestMaster && request.GetTimes(requestMaster) is (var start, _, _) && start > horizon)
        {
            return (false, $"Buchungen sind höchstens {s.BookingWindowDays} Tage im Voraus möglich.");
        }

        // For example, with MaxDurationMinutes 120, a 09:00–11:30 occurrence lasts 150 minutes and
        // is declined.
        if (occurrences.Any(o => (o.EndUtc - o.StartUtc).TotalMinutes > s.MaxDurationMinutes))
        {
            return (false, $"Dieser Raum kann höchstens {s.MaxDurationMinutes} Minuten am Stück gebucht werden.");
        }

        // With no occurrences in the window, nothing can clash.
        if (s.AllowConflicts || occurrences.Count == 0)
        {
            return (true, null);
        }

        // Anyone busy in the room wins unless conflicts are allowed.
        var others = await _store.ListDavItemsAsync(col.Id, false, ct).ConfigureAwait(false);
        foreach (var other in others)
        {
            // The request's own stored copy (UID compared case-insensitively) and items that ended
            // before now are skipped; items without EndUtc are still checked.
            if (other.Uid.Equals(request.Uid, StringComparison.OrdinalIgnoreCase) || other.EndUtc is { } end && end < now)
            {
                continue;
            }

            var theirs = CalendarObject.Parse(other.RawData);
            if (theirs?.Master is null)
            {
                continue;
            }

            foreach (var o in theirs.Expand(now.AddHours(-1), horizon, 2000))
            {
                // Occurrences shown as free or marked CANCELLED do not block the room.
                if (CalendarEventFields.GetShowAs(o.Component) == EventShowAs.Free || o.Component.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The overlap test uses strict comparisons, so 10:00–11:00 and 11:00–12:00 do not
                // clash.
                var hit = occurrences.FirstOrDefault(x => x.StartUtc < o.EndUtc && x.EndUtc > o.StartUtc);
                if (hit is not null)
                {
                    var zone = ICalTimeZones.Resolve("Europe/Berlin");
                    // The first clashing start of the request is reported in Berlin local time.
                    return (false, $"Der Raum ist am {ICalTimeZones.UtcToLocal(hit.StartUtc, zone):dd.MM.yyyy HH:mm} bereits belegt.");
                }
            }
        }

        return (true, null);
    }
}
