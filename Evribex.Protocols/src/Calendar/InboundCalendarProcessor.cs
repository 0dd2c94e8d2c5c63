using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// Processes text/calendar invite parts that arrived by ordinary SMTP delivery. A REQUEST updates the
/// recipient's copy. A correlated REPLY records the answers of the sending attendees on the matching
/// organizer event. A correlated CANCEL marks the event canceled or excludes the canceled occurrences.
/// Room and equipment principals hand the message to the resource booking handler.
/// Loop protection: the REPLY must target an event whose ORGANIZER is one of the recipient's addresses
/// (mailbox or alias), and only attendees among the message's senders count. The CANCEL requires the
/// message's sender to be the organizer.
/// </summary>
public sealed class InboundCalendarProcessor : IInboundCalendarHandler
{
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly IServiceProvider? _services;
    private const string CanceledPrefix = "Abgesagt: ";

    public InboundCalendarProcessor(IMailStore store, IMailEventBus eventBus, IServiceProvider? services = null)
    {
        _store = store;
        _eventBus = eventBus;
        _services = services;
    }

    public async Task HandleDeliveredAsync(Principal recipient, MimeMessage mime, CancellationToken ct)
    {
        var part = CalendarStore.FindCalendarPart(mime);
        if (part is null) return;
        var parsed = ITipMessages.Parse(part);
        if (parsed is null) return;
        var (method, incoming) = parsed.Value;
        // A room or equipment principal is handed to the booking handler for every method. When no
        // handler is registered, the message is silently ignored.
        if (recipient.Type is PrincipalType.Room or PrincipalType.Equipment)
        {
            if (_services?.GetService(typeof(IResourceBookingHandler)) is IResourceBookingHandler booking)
                await booking.HandleAsync(recipient, mime, method, incoming, ct).ConfigureAwait(false);
        }
        else if (method == "REQUEST")
            await ApplyRequestAsync(recipient, mime, incoming, ct).ConfigureAwait(false);
        else if (method == "CANCEL")
            await ApplyCancelAsync(recipient, mime, incoming, ct).ConfigureAwait(false);
        else if (method == "REPLY")
        {
            var col = await _store.GetDavCollectionBySlugAsync(recipient.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
            if (col is null) return;
            var item = await CalendarStore.FindByUidAsync(_store, col.Id, incoming.Uid, ct).ConfigureAwait(false);
            var target = item is null ? null : CalendarObject.Parse(item.RawData);
            if (target is null || target.Master is null) return;
            var master = target.Master;

            // Loop protection: accept a REPLY only for an event organized by one of this principal's
            // addresses. Our REPLY recipients are the organizer, so a replied event is never a
            // processing result of ours - applying it cannot feed back.
            var addresses = await _store.ListAddressesAsync(recipient.Id, ct).ConfigureAwait(false);
            // The principal's name is added next to its addresses, and all are lower-cased so the
            // set lookups are case-insensitive. Addresses from the calendar data are compared as
            // they are returned.
            var ownAddresses = addresses.Select(a => a.Address.ToLowerInvariant())
                .Append(recipient.Name.ToLowerInvariant()).ToHashSet();
            var organizer = CalendarEventFields.GetOrganizer(master);
            if (organizer is null || !ownAddresses.Contains(organizer.Value.Email)) return;

            // Only answers of attendees who actually sent the message are applied.
            var senderAddresses = Enumerable.Concat(mime.From.Mailboxes, mime.Sender is null ? [] : new[] { mime.Sender })
                .Select(m => m.Address.ToLowerInvariant()).ToHashSet();
            var changed = false;
            foreach (var ev in incoming.Events)
            {
                var recurrenceId = ICalDateTime.FromProperty(ev.Get("RECURRENCE-ID"));
                foreach (var attendee in CalendarEventFields.GetAttendees(ev))
                {
                    // Only real answers are applied. A NEEDS-ACTION or other non-answer from a
                    // sender changes nothing.
                    if (!senderAddresses.Contains(attendee.Email) || !CalendarHelpers.IsAnswer(attendee.PartStat)) continue;
                    if (recurrenceId is { } rid)
                    {
                        // Occurrence answer: create an override only for a known attendee of the series.
                        var occurrence = target.FindOverride(rid.ToUtc(target.Zones));
                        // An override is created only for an attendee already listed on the series
                        // master. This way a reply for an unknown occurrence cannot add a new
                        // attendee.
                        if (occurrence is null && CalendarEventFields.GetAttendees(master).Any(x => x.Email == attendee.Email))
                            occurrence = target.GetOrCreateOverride(rid.ToUtc(target.Zones));
                        changed |= occurrence is not null && CalendarEventFields.SetPartStat(occurrence, attendee.Email, attendee.PartStat, attendee.Name);
                    }
                    else
                    {
                        changed |= CalendarEventFields.SetPartStat(master, attendee.Email, attendee.PartStat, attendee.Name);
                        // A series-level answer is copied onto every existing override so the
                        // occurrences agree with the master. The override's display name is left
                        // as it was, and the result does not count toward saving.
                        foreach (var ov in target.Overrides)
                            CalendarEventFields.SetPartStat(ov, attendee.Email, attendee.PartStat, null);
                    }
                }
            }
            if (changed)
                await CalendarStore.SaveAsync(_store, _eventBus, col, recipient.Id, item!, item!.HrefName, target, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Applies a <c>CANCEL</c>: a series-level cancel marks the calendar object canceled, an occurrence-level
    /// cancel records an EXDATE on the series master. Section 5.8.1: accepted only when the message came
    /// from the organizer and the target carries that organizer.
    /// </summary>
    private async Task ApplyCancelAsync(Principal recipient, MimeMessage mime, CalendarObject incoming, CancellationToken ct)
    {
        var organizer = incoming.Events.FirstOrDefault() is { } first ? CalendarEventFields.GetOrganizer(first) : null;
        if (organizer is null) return;
        // Sender check: the organizer must be among the message's From or Sender addresses.
        if (!Enumerable.Concat(mime.From.Mailboxes, mime.Sender is null ? [] : new[] { mime.Sender })
            .Select(m => m.Address.ToLowerInvariant()).ToHashSet().Contains(organizer.Value.Email)) return;
        var col = await _store.GetDavCollectionBySlugAsync(recipient.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null) return;
        var item = await CalendarStore.FindByUidAsync(_store, col.Id, incoming.Uid, ct).ConfigureAwait(false);
        var target = item is null ? null : CalendarObject.Parse(item.RawData);
        var master = target?.Master;
        if (master is null || !CalendarStore.SameOrganizer(target, incoming)) return;
        // A cancel whose highest SEQUENCE is lower than the stored master's is older than the
        // stored event and is ignored. An equal sequence is still applied.
        if (CalendarEventFields.GetSequence(master) > incoming.Events.Max(e => CalendarEventFields.GetSequence(e))) return; // stale cancel
        var recurrenceIds = incoming.Events.Select(e => ICalDateTime.FromProperty(e.Get("RECURRENCE-ID")))
            .Where(r => r is not null).ToList();
        // Occurrence ids on a non-recurring target fall through to the series cancel below.
        if (recurrenceIds.Count > 0 && target!.IsRecurring)
        {
            // Occurrence cancel: exclude the occurrences from the recurrence set.
            foreach (var rid in recurrenceIds)
                target.AddExDate(rid!.Value.ToUtc(incoming.Zones));
            await CalendarStore.SaveAsync(_store, _eventBus, col, recipient.Id, item!, item!.HrefName, target, ct).ConfigureAwait(false);
            return;
        }
        // Series cancel: keep the object but mark it canceled, show it as free and prefix the summary.
        foreach (var ev in target!.Events)
        {
            // The object is kept and flagged rather than deleted, so the event stays visible as
            // canceled.
            ev.Set("X-EVRIBEX-CANCELED", "TRUE");
            CalendarEventFields.SetShowAs(ev, EventShowAs.Free);
            var orig = ev.GetText("SUMMARY");
            // The prefix is added only once, so repeated cancels leave the summary unchanged.
            if (!orig.StartsWith(CanceledPrefix, StringComparison.Ordinal))
                ev.SetText("SUMMARY", CanceledPrefix + orig);
        }
        await CalendarStore.SaveAsync(_store, _eventBus, col, recipient.Id, item!, item!.HrefName, target, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a <c>REQUEST</c> to the recipient's copy by UID. It is accepted only when the message came
    /// from the organizer, the organizer is not the recipient, and a new event comes from an organizer of
    /// the recipient's tenant. The recipient's earlier answer is kept while the master time is unchanged.
    /// </summary>
    private async Task ApplyRequestAsync(Principal recipient, MimeMessage mime, CalendarObject incoming, CancellationToken ct)
    {
        var organizer = CalendarEventFields.GetOrganizer(incoming.Events.First());
        if (organizer is null) return;
        if (!Enumerable.Concat(mime.From.Mailboxes, mime.Sender is null ? [] : new[] { mime.Sender })
            .Select(m => m.Address.ToLowerInvariant()).ToHashSet().Contains(organizer.Value.Email)) return;
        var ownAddresses = (await _store.ListAddressesAsync(recipient.Id, ct).ConfigureAwait(false)).Select(a => a.Address.ToLowerInvariant())
            .Append(recipient.Name.ToLowerInvariant()).ToHashSet();
        // A request organized by one of the recipient's own addresses is ignored. The recipient's
        // own calendar is the organizer copy and must not be overwritten by its echo.
        if (ownAddresses.Contains(organizer.Value.Email)) return;
        // The first own address found among the attendees decides which attendee entry is treated
        // as the recipient. Without one, the message is not for this principal and is dropped.
        string? myEmail = incoming.Events.SelectMany(e => CalendarEventFields.GetAttendees(e)).Select(a => a.Email)
            .FirstOrDefault(ownAddresses.Contains);
        if (myEmail is null) return;

        // Default collections are created only for a request. Reply and cancel need an existing
        // event, so they just return when the calendar is missing.
        await _store.EnsureDefaultDavCollectionsAsync(recipient.Id, ct).ConfigureAwait(false);
        var col = await _store.GetDavCollectionBySlugAsync(recipient.Id, DavCollectionKind.Calendar, "default", ct).ConfigureAwait(false);
        if (col is null) return;
        var item = await CalendarStore.FindByUidAsync(_store, col.Id, incoming.Uid, ct).ConfigureAwait(false);
        var existing = item is null ? null : CalendarObject.Parse(item.RawData);
        // An existing event with a different organizer is never replaced by this request.
        if (!CalendarStore.SameOrganizer(existing, incoming)) return;
        // Only a new event is checked for the tenant. Updates to a stored event from the same
        // organizer are accepted regardless.
        if (existing is null)
        {
            var organizerPrincipal = await _store.GetPrincipalByAddressAsync(organizer.Value.Email, ct).ConfigureAwait(false);
            if (organizerPrincipal is null || organizerPrincipal.TenantId != recipient.TenantId) return;
        }
        // The earlier answer is read before the merge, because the merged object may already hold
        // the organizer's copy of the attendee list.
        var existingMyEmail = existing?.Master is { } existingMaster ? CalendarEventFields.GetAttendees(existingMaster).FirstOrDefault(a => a.Email == myEmail)?.PartStat : null;

        // Times are taken from the old master before merging. They are compared only for the
        // master event, never for an override.
        var oldMasterTimes = existing?.Master is { } masterTarget ? existing.GetTimes(masterTarget) : null;
        var merged = CalendarStore.MergeRequest(existing, incoming);
        // MergeRequest returning the existing object unchanged means nothing newer arrived. The
        // early return applies only when a series-level event is present, so a request that
        // carries only occurrences still rewrites the recipient's answer on those overrides.
        if (ReferenceEquals(merged, existing) && incoming.Events.Any(e => e.Get("RECURRENCE-ID") is null))
            return;
        foreach (var ev in merged.Events)
        {
            var mine = CalendarEventFields.GetAttendees(ev).FirstOrDefault(a => a.Email == myEmail);
            if (mine is null) continue;
            var newMasterTimes = oldMasterTimes.HasValue && ReferenceEquals(ev, merged.Master) ? merged.GetTimes(ev) : null;
            var unchangedMasterTime = oldMasterTimes.HasValue && newMasterTimes.HasValue &&
                                      oldMasterTimes.Value.Start == newMasterTimes.Value.Start &&
                                      oldMasterTimes.Value.End == newMasterTimes.Value.End &&
                                      oldMasterTimes.Value.AllDay == newMasterTimes.Value.AllDay;
            // A new incoming answer wins. If the new copy says NEEDS-ACTION, an earlier real
            // answer is kept only when the master start, end and all-day form match the old ones. Any
            // time change, or an override event, therefore asks again.
            var state = mine.PartStat != "NEEDS-ACTION" ? mine.PartStat
                : unchangedMasterTime && existingMyEmail is not null && existingMyEmail != "NEEDS-ACTION" ? existingMyEmail
                : "NEEDS-ACTION";
            CalendarEventFields.SetPartStat(ev, myEmail, state, null);
            if (state == "NEEDS-ACTION")
                CalendarEventFields.SetAttendees(ev, CalendarEventFields.GetAttendees(ev)
                    .Select(a => a.Email == myEmail ? a with { Rsvp = true } : a));
            CalendarEventFields.SetShowAs(ev, state switch { "ACCEPTED" => EventShowAs.Busy, "DECLINED" => EventShowAs.Free, _ => EventShowAs.Tentative });
        }
        // A new event gets a fresh version-7 GUID file name, written without dashes, such as
        // "0190….ics".
        await CalendarStore.SaveAsync(_store, _eventBus, col, recipient.Id, item, item?.HrefName ?? $"{Guid.CreateVersion7():N}.ics", merged, ct).ConfigureAwait(false);
    }
}
