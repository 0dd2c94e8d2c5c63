/*
 * An immutable value record carrying two required timestamps and seven optional fields that
 * default to null or false.
 */
using System;

namespace Evribex.Server.Services;

/// <summary>
/// Callers may omit any argument after EndUtc, and instances with equal fields compare as equal.
/// </summary>
public sealed record CalendarMoveDto(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string? Scope = null,
    DateTimeOffset? RecurrenceId = null,
    bool Notify = false,
    string? Language = null,
    string? TimeZone = null,
    string? CalendarId = null,
    string? IfMatch = null);
