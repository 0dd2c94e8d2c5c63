using Evribex.Protocols.Calendar;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>What the client needs to render (or cancel) the calendar card.</summary>
public sealed record CalendarInviteView(
    string Title,
    DateTimeOffset Start,
    DateTimeOffset End,
    bool AllDay,
    string TimeZone,
    string Location,
    string Description,
    string OrganizerName,
    string OrganizerEmail,
    string TeamsUrl,
    string Recurrence,
    IReadOnlyList<CalendarAttendee> Attendees,
    string AttendeeEmail,
    string MyPartStat,
    IReadOnlyList<(int Id, string FileName, long SizeBytes)> Files,
    bool Cancelled);
