/*
 * Immutable request records for creating a meeting poll, where the create request nests lists of
 * candidate time slots and invitees next to its scheduling and access settings.
 */
namespace Evribex.Server.Services;

public sealed record MeetingPollSlotInputDto(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc);

/// <summary>
/// An invitee given only an email address gets no name and counts as required.
/// </summary>
public sealed record MeetingPollParticipantInputDto(
    string Email,
    string? Name = null,
    bool Required = true);

/// <summary>
/// The nullable flags stay null when omitted, which is distinct from false; invitation emails
/// default to off and scheduling defaults to manual.
/// </summary>
public sealed record CreateMeetingPollDto(
    string Title,
    string? Description = null,
    string? Location = null,
    string? MeetingProviderKind = "none",
    string? CustomMeetingUrl = null,
    int? DurationMinutes = null,
    string? TimeZone = null,
    string? Language = null,
    MeetingPollAutoScheduleMode AutoScheduleMode = MeetingPollAutoScheduleMode.Manual,
    bool? HoldTentative = null,
    bool? AllowOpenLink = null,
    bool? RequireEmailVerification = null,
    bool SendInvitationEmails = false,
    DateTimeOffset? DeadlineUtc = null,
    IReadOnlyList<MeetingPollSlotInputDto>? Slots = null,
    IReadOnlyList<MeetingPollParticipantInputDto>? Participants = null);
