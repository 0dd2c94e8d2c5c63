using Evribex.Protocols.Calendar;

namespace Evribex.Server.Services;

/// The iTIP mail plan for a calendar change: attendees to invite, attendees to
/// cancel, whether it is an update, the focused component and the occurrence's
/// RECURRENCE-ID.
public sealed record MeetingMailPlan(
    List<CalendarAttendee> Requests,
    List<CalendarAttendee> Cancels,
    bool IsUpdate,
    ICalComponent? Focus,
    DateTimeOffset? Rid);
