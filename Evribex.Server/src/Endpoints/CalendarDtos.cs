/*
 * Immutable positional records that carry calendar request data: invitation responses, free/busy
 * queries over a time window, message answers, and admin access and settings. They only hold
 * values and do no validation.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Only PartStat is required, and SendReply defaults to true.
/// </summary>
public sealed record CalendarRespondDto(
    string PartStat,
    string? Comment = null,
    DateTimeOffset? RecurrenceId = null,
    bool SendReply = true,
    string? Language = null,
    string? TimeZone = null);

public sealed record CalendarFreeBusyDto(
    List<string> Emails,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);

public sealed record CalendarMessageAnswerDto(
    string PartStat,
    string? Comment = null,
    bool SendReply = true,
    string? Language = null,
    string? TimeZone = null);

public sealed record AdminCalendarAccessDto(
    string GranteeType,
    string Grantee,
    string Access);

/// <summary>
/// ClearMicrosoftSecret is a flag kept apart from the nullable secret field.
/// </summary>
public sealed record AdminCalendarSettingsDto(
    string? FreeBusyScope = null,
    string? MicrosoftTenantId = null,
    string? MicrosoftClientId = null,
    string? MicrosoftClientSecret = null,
    bool ClearMicrosoftSecret = false);
