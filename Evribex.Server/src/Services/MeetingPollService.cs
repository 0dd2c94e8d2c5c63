/*
 * Defines the data shapes for meeting polls, from a global policy and its per-tenant and
 * per-domain overrides down to each poll with its candidate time slots, participants and votes.
 * MeetingPollState is the root object: it holds the global policy, both override maps and every
 * poll keyed by a string, so one instance carries the whole poll data set. The types here carry
 * values and defaults only; the only behaviour is MeetingPollPolicy.Clone and the IsEmpty check on
 * overrides.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Result of producing a video-meeting link: Ok reports success, and every other field defaults to
/// null, so a caller passes only the fields it has.
/// </summary>
public sealed record MeetingPollVideoLinkResult(
    bool Ok,
    string? JoinUrl = null,
    string? MeetingId = null,
    string? ProviderLabel = null,
    string? Error = null);

/// <summary>
/// Global poll settings with their defaults, for example at most 20 slots and 50 participants per
/// poll and a 30-day expiry.
/// </summary>
public sealed class MeetingPollPolicy
{
    public bool Enabled { get; set; } = true;
    public bool AllowExternalOpenLinks { get; set; } = true;
    public bool RequireEmailVerificationForOpenLinks { get; set; } = true;
    public bool DefaultHoldTentative { get; set; } = true;
    public int MaxSlotsPerPoll { get; set; } = 20;
    public int MaxParticipantsPerPoll { get; set; } = 50;
    public int PollExpiryDays { get; set; } = 30;

    /// <summary>
    /// Copies all seven properties into a new instance; since each is a bool or an int, changing
    /// the copy never alters the source.
    /// </summary>
    public MeetingPollPolicy Clone() => new()
    {
        Enabled = Enabled,
        AllowExternalOpenLinks = AllowExternalOpenLinks,
        RequireEmailVerificationForOpenLinks = RequireEmailVerificationForOpenLinks,
        DefaultHoldTentative = DefaultHoldTentative,
        MaxSlotsPerPoll = MaxSlotsPerPoll,
        MaxParticipantsPerPoll = MaxParticipantsPerPoll,
        PollExpiryDays = PollExpiryDays
    };
}

/// <summary>
/// Holds the same seven settings as MeetingPollPolicy, but nullable, so null marks a setting this
/// override leaves unset.
/// </summary>
public sealed class MeetingPollPolicyOverride
{
    public bool? Enabled { get; set; }
    public bool? AllowExternalOpenLinks { get; set; }
    public bool? RequireEmailVerificationForOpenLinks { get; set; }
    public bool? DefaultHoldTentative { get; set; }
    public int? MaxSlotsPerPoll { get; set; }
    public int? MaxParticipantsPerPoll { get; set; }
    public int? PollExpiryDays { get; set; }

    /// <summary>
    /// True only when all seven settings are null; JsonIgnore keeps this computed value out of
    /// serialized JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty =>
        Enabled is null
        && AllowExternalOpenLinks is null
        && RequireEmailVerificationForOpenLinks is null
        && DefaultHoldTentative is null
        && MaxSlotsPerPoll is null
        && MaxParticipantsPerPoll is null
        && PollExpiryDays is null;
}

public sealed class MeetingPollSlot
{
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public string? TentativeHoldUid { get; set; }
    public string? TentativeHoldHref { get; set; }
}

public sealed class MeetingPollParticipant
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Required { get; set; } = true;
    public bool IsOrganizer { get; set; }
    public bool IsInternal { get; set; }
    public bool JoinedViaOpenLink { get; set; }
}

public sealed class MeetingPollVoteRecord
{
    public string VoterEmail { get; set; } = string.Empty;
    public string VoterName { get; set; } = string.Empty;
    public string TimeZone { get; set; } = "UTC";
    public string Comment { get; set; } = string.Empty;
    /// <summary>
    /// As initialized, these keys are compared case-sensitively, unlike the voter keys of
    /// MeetingPoll.Votes.
    /// </summary>
    public Dictionary<string, MeetingPollVoteChoice> Choices { get; set; }
        = new Dictionary<string, MeetingPollVoteChoice>(StringComparer.Ordinal);
    public bool EmailVerified { get; set; }
    public DateTimeOffset VotedAtUtc { get; set; }
    public string Via { get; set; } = "personal-link";
}

public sealed class MeetingPoll
{
    public string Id { get; set; } = string.Empty;
    public Guid TenantId { get; set; }
    public string DomainName { get; set; } = string.Empty;
    public Guid OrganizerId { get; set; }
    public string OrganizerEmail { get; set; } = string.Empty;
    public string OrganizerName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// New polls start with no meeting provider ("none"), 30 minutes, the Europe/Berlin time zone
    /// and German ("de") unless a caller sets other values.
    /// </summary>
    public string MeetingProviderKind { get; set; } = "none";
    public string CustomMeetingUrl { get; set; } = string.Empty;
    public int DurationMinutes { get; set; } = 30;
    public string TimeZone { get; set; } = "Europe/Berlin";
    public string Language { get; set; } = "de";
    public bool HoldTentative { get; set; } = true;
    public bool AllowOpenLink { get; set; } = true;
    public bool RequireEmailVerification { get; set; } = true;
    public MeetingPollAutoScheduleMode AutoScheduleMode { get; set; }
    public MeetingPollStatus Status { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public DateTimeOffset? DeadlineUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// These nullable fields stay null until a caller sets them; nothing in this type fills them.
    /// </summary>
    public DateTimeOffset? FinalizedAtUtc { get; set; }
    public string? FinalizedBy { get; set; }
    public string? ChosenSlotId { get; set; }
    public string? FinalEventUid { get; set; }
    public string? FinalEventHref { get; set; }
    public string? MeetingJoinUrl { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public List<MeetingPollSlot> Slots { get; set; } = new();
    public List<MeetingPollParticipant> Participants { get; set; } = new();
    /// <summary>
    /// As initialized, voter keys ignore letter case, so two keys that differ only by case address
    /// one vote record.
    /// </summary>
    public Dictionary<string, MeetingPollVoteRecord> Votes { get; set; }
        = new Dictionary<string, MeetingPollVoteRecord>(StringComparer.OrdinalIgnoreCase);
}

public sealed class MeetingPollState
{
    /// <summary>
    /// Starts at 1 for a newly constructed state.
    /// </summary>
    public int Version { get; set; } = 1;
    public MeetingPollPolicy GlobalSettings { get; set; } = new();
    /// <summary>
    /// As initialized, both override maps match keys case-insensitively, while Polls below matches
    /// keys case-sensitively.
    /// </summary>
    public Dictionary<string, MeetingPollPolicyOverride> TenantOverrides { get; set; }
        = new Dictionary<string, MeetingPollPolicyOverride>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MeetingPollPolicyOverride> DomainOverrides { get; set; }
        = new Dictionary<string, MeetingPollPolicyOverride>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MeetingPoll> Polls { get; set; } = new(StringComparer.Ordinal);
}
