using MimeKit;
using Evribex.Protocols.Calendar;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class CalendarService
{
    /// <summary>
    /// Describes a message-attached iTIP invitation for the reading pane: method, the meeting's
    /// fields, the caller's own answer and whether the meeting already stands in their calendar.
    /// Returns null when the message carries no calendar part.
    /// </summary>
    public async Task<object?> DescribeMessageInviteAsync(Principal user, MimeMessage mime, CancellationToken ct)
    {
        string? part = CalendarStore.FindCalendarPart(mime);
        if (part == null || ITipMessages.Parse(part) is not { } parsed)
        {
            return null;
        }
        var inc = parsed.cal;
        var master = inc.Master;
        if (master == null)
        {
            return null;
        }
        var me = await MyAddressesAsync(user, ct).ConfigureAwait(false);
        var col = await CalendarAsync(user, ct).ConfigureAwait(false);
        var existing = await CalendarStore.FindByUidAsync(store, col.Id, inc.Uid, ct).ConfigureAwait(false);
        var attendees = master.GetAttendees();
        var mine = attendees.FirstOrDefault(a => me.Contains(a.Email.ToLowerInvariant()));
        var organizer = master.GetOrganizer();
        return new
        {
            method = parsed.method,
            uid = inc.Uid,
            summary = master.GetText("SUMMARY"),
            location = master.GetText("LOCATION"),
            start = master.GetText("DTSTART"),
            end = master.GetText("DTEND"),
            isRecurring = inc.IsRecurring,
            sequence = master.GetSequence(),
            organizer = organizer is { } o ? new { email = o.Email, name = o.Name } : null,
            attendees = attendees.Select(a => new { email = a.Email, name = a.Name, partStat = a.PartStat, role = a.Role }).ToList(),
            myPartStat = mine?.PartStat,
            inCalendar = existing != null,
        };
    }
}
