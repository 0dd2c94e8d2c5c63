using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>
/// The body a webmail UI posts when creating or updating a calendar event.
/// </summary>
public sealed record WebmailCalendarEventUpsertDto(
    string Uid,
    string Title,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string? Location = null,
    string? Description = null,
    bool AllDay = false,
    string? HrefName = null,
    string? TimeZone = null,
    string? Url = null,
    int? TravelMinutes = null,
    string? ShowAs = null,
    bool? IsPrivate = null,
    List<string>? Categories = null,
    int? ReminderMinutes = null,
    CalendarRecurrenceDto? Recurrence = null,
    List<CalendarAttendeeDto>? Attendees = null,
    bool SendInvitations = false,
    bool? TeamsMeeting = null,
    List<bool>? KeepAttachments = null,
    List<CalendarFileDto>? AddAttachments = null,
    string? Scope = null,
    DateTimeOffset? RecurrenceId = null,
    string? Language = null,
    string? CalendarId = null,
    string? IfMatch = null,
    string? MeetingProvider = null);
