/*
 * Immutable records for calendar attendees, whose name and role default to null, and for attached
 * files.
 */
namespace Evribex.Server.Services;

public sealed record CalendarAttendeeDto(string Email, string? Name = null, string? Role = null);
public sealed record CalendarFileDto(string FileName, string ContentType, string ContentBase64);
