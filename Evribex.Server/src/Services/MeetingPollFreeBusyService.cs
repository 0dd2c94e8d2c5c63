/*
 * Records that carry meeting-poll free/busy results: per-slot tallies of free, tentative, busy and
 * unknown participants, each with person-level statuses, wrapped in a result that also holds the
 * queried range, time zone, duration and people.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// One candidate time window, with participant counts for each status and each participant's own
/// status for that window.
/// </summary>
public sealed record MeetingPollSlotAvailabilityDto(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    int FreeCount,
    int TentativeCount,
    int BusyCount,
    int UnknownCount,
    bool AllAvailable,
    IReadOnlyList<MeetingPollSlotPersonStatusDto> Participants);

/// <summary>
/// SuggestedSlots uses the same slot shape as SlotAvailability, but it is held as its own list.
/// </summary>
public sealed record MeetingPollFreeBusyResultDto(
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string TimeZone,
    int DurationMinutes,
    IReadOnlyList<MeetingPollPersonFreeBusyDto> People,
    IReadOnlyList<MeetingPollSlotAvailabilityDto> SlotAvailability,
    IReadOnlyList<MeetingPollSlotAvailabilityDto> SuggestedSlots);
