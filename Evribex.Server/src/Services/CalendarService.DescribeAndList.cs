using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

public sealed partial class CalendarService
{
    // ---- iMIP ---------------------------------------------------------------------------------
    /// <summary>
    /// Reads the structured calendar part off an inbound message and describes it for the invitation prompt. Pure —
    /// it doesn't store anything and doesn't touch SMTP. Returns <c>null</c> when the message carries no parsable
    /// calendar part.
    /// </summary>
    public async Task<object?> DescribeInvitationAsync(MimeKit.MimeMessage mime, Principal user, CancellationToken ct)
    {
        // Returns null when there is no calendar part or it fails to parse, so the caller can
        // treat any non-calendar mail as nothing to describe.
        var text = CalendarStore.FindCalendarPart(mime);
        if (text == null) return null;
        var parsed = ITipMessages.Parse(text);
        if (parsed == null) return null;
        var (method, obj) = parsed.Value;
        var master = obj.Master;
        var times = obj.GetTimes(master);
        var known = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var calendar = await CalendarAsync(user, ct).ConfigureAwait(false);
        // The stored copy is looked up by UID in the user's own calendar only. A matching event in
        // a shared calendar does not count as existing.
        var existing = await CalendarStore.FindByUidAsync(store, calendar.Id, obj.Uid, ct).ConfigureAwait(false);
        var existingObj = existing == null ? null : CalendarObject.Parse(existing.RawData);
        //  My own participation status: taken from the stored copy first, else from the inbound part.
        var mine = existingObj?.Master?.GetAttendees().FirstOrDefault(a => known.Contains(a.Email));
        var mineInInbound = master.GetAttendees().FirstOrDefault(a => known.Contains(a.Email));
        var organizer = master.GetOrganizer();
        //  A REPLY carries the answering attendee as its first attendee.
        var replying = method == "REPLY" ? master.GetAttendees().FirstOrDefault() : null;
        // Times are taken from the master component. When RECURRENCE-ID is present, that
        // occurrence's instant is converted to UTC with the message's own time zones.
        return new
        {
            Method = method,
            Uid = obj.Uid,
            Summary = master.GetText("SUMMARY"),
            Start = times?.Start,
            End = times?.End,
            AllDay = times?.AllDay == true,
            RecurrenceId = ICalDateTime.FromProperty(master.Get("RECURRENCE-ID"))?.ToUtc(obj.Zones),
            RecurrenceDe = CalendarInvitationMailer.DescribeRecurrence(RecurrenceRule.Parse(master.Get("RRULE")?.Value), "de"),
            RecurrenceEn = CalendarInvitationMailer.DescribeRecurrence(RecurrenceRule.Parse(master.Get("RRULE")?.Value), "en"),
            Location = master.GetText("LOCATION"),
            TeamsUrl = master.GetTeamsUrl(),
            Organizer = organizer == null ? null : new { Email = organizer.Value.Email, Name = organizer.Value.Name },
            OrganizerIsMe = organizer != null && known.Contains(organizer.Value.Email),
            Attendees = master.GetAttendees().Select(a => new { a.Email, a.Name, a.PartStat, Role = a.IsOptional ? "optional" : "required" }),
            Exists = existing != null,
            Href = existing?.HrefName,
            MyPartStat = mine?.PartStat ?? mineInInbound?.PartStat,
            Outdated = existingObj?.Master is { } em && em.GetSequence() > master.GetSequence(),
            Reply = replying == null ? null : new { replying.Email, replying.Name, replying.PartStat },
        };
    }

    // ---- visible calendars --------------------------------------------------------------------

    /// <summary>
    /// Everything the caller can see, in dropdown order: their own <c>default</c> calendar, each calendar that has
    /// been shared with them, and each of their read-only subscriptions. The permission flags let the UI grey out
    /// the "add event" button on read-only entries.
    /// </summary>
    public async Task<List<object>> ListForAsync(Principal actor, CancellationToken ct)
    {
        // The own default calendar always comes first and always has full rights, whatever shares
        // exist.
        var result = new List<object>
        {
            new { Id = CalendarIdOf(actor.Id, "default"), Name = actor.DisplayName, Address = actor.Name, Kind = "own", CanRead = true, CanWrite = true, CanManage = true },
        };
        var grants = await sharing.ListSharedWithAsync(actor, ShareResourceKind.Calendar, ct).ConfigureAwait(false);
        foreach (var g in grants)
        {
            var owner = await store.GetPrincipalByIdAsync(g.OwnerPrincipalId, ct).ConfigureAwait(false);
            // A grant whose owner no longer resolves is skipped instead of failing the whole list.
            if (owner == null) continue;
            // A wildcard grant covers all of the owner's calendars, but it is listed once, as
            // their default calendar.
            var resourceId = g.ResourceId == "*" ? "default" : g.ResourceId;
            var kind = owner.Type switch
            {
                PrincipalType.Room => "resource",
                PrincipalType.SharedMailbox => "global",
                _ => "user",
            };
            // CanManage requires a FullControl grant; write access alone does not enable manage
            // actions.
            result.Add(new
            {
                Id = CalendarIdOf(owner.Id, resourceId),
                Name = string.IsNullOrWhiteSpace(owner.DisplayName) ? owner.Name : owner.DisplayName,
                Address = g.OwnerAddress,
                Kind = kind,
                CanRead = g.Permissions.HasFlag(SharePermissions.Read),
                CanWrite = g.Permissions.HasFlag(SharePermissions.ReadWrite),
                CanManage = g.Permissions.HasFlag(SharePermissions.FullControl),
            });
        }

        //  Read-only subscriptions carry the full subscription record alongside.
        foreach (var sub in subscriptions.ListFor(actor.Id))
            result.Add(new { Id = CalendarIdOf(actor.Id, sub.Slug), Name = sub.Name, Address = actor.Name, Kind = "subscription", CanRead = true, CanWrite = false, CanManage = false, Subscription = CalendarSubscriptionService.ToDto(sub) });
        return result;
    }
}
