using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

public sealed partial class CalendarService
{
    /// <summary>An attendee gets invitation, update or cancellation mail only when the save asked for it and the address is a plain one.</summary>
    private static bool MayMail(WebmailCalendarEventUpsertDto req, CalendarAttendee a) =>
        req.SendInvitations && IsPlainAddress(a.Email);
}
