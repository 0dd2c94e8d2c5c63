/*
 * Declares two immutable data records: one holds a bookable event type's settings and one holds a
 * single booking request. They carry no logic or validation of their own.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>
/// Only Title is required; every other setting has a default, so omitted values give a 30-minute
/// event with 240 minutes (4 hours) of minimum notice, a 60-day horizon and a 1440-minute (24-hour)
/// reminder.
/// </summary>
public sealed record BookingEventTypeDto(
    string Title,
    string? Slug = null,
    string? Description = null,
    int DurationMinutes = 30,
    string? LocationKind = null,
    string? LocationValue = null,
    int BufferBeforeMinutes = 0,
    int BufferAfterMinutes = 0,
    int MinNoticeMinutes = 240,
    int HorizonDays = 60,
    int SlotIntervalMinutes = 0,
    int MaxPerDay = 0,
    int ReminderMinutes = 1440,
    List<BookingQuestion>? Questions = null,
    bool Enabled = true,
    bool Hidden = false,
    bool ShowOnDomainPage = true,
    string? TeamMode = null,
    List<Guid>? TeamMembers = null);

/// <summary>
/// StartUtc, Name and Email are required; the rest default to null, or to false for
/// PrivacyAccepted, so a request that leaves it out reads as not accepted.
/// </summary>
public sealed record BookingRequestDto(
    DateTimeOffset StartUtc,
    string Name,
    string Email,
    string? Phone = null,
    string? Notes = null,
    Dictionary<string, string>? Answers = null,
    string? TimeZone = null,
    string? Language = null,
    string? Staff = null,
    bool PrivacyAccepted = false,
    string? FormToken = null,
    string? Website = null);
