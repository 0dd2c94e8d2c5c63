/*
 * Positional records that carry a meeting-poll free/busy request, each person's busy intervals,
 * and each participant's availability status for a slot.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Every parameter can be omitted: a duration of 30 minutes and SuggestSlots set to true are the
/// defaults, and all the others default to null.
/// </summary>
public sealed record MeetingPollFreeBusyRequestDto(
    IReadOnlyList<string>? ParticipantEmails = null,
    DateTimeOffset? FromUtc = null,
    DateTimeOffset? ToUtc = null,
    IReadOnlyList<MeetingPollSlotInputDto>? ProposedSlots = null,
    int DurationMinutes = 30,
    string? TimeZone = null,
    bool SuggestSlots = true);

public sealed record MeetingPollBusyIntervalDto(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    bool AllDay,
    string ShowAs);

public sealed record MeetingPollPersonFreeBusyDto(
    string Email,
    string? Name,
    string Status,
    string? Source,
    IReadOnlyList<MeetingPollBusyIntervalDto> Busy);

public sealed record MeetingPollSlotPersonStatusDto(
    string Email,
    string? Name,
    string Availability);
