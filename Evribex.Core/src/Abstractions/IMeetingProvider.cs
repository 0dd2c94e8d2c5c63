/*
 * Defines immutable value records for meeting providers: a booked room's links, dial-in data and
 * German and English join text, plus the request and result for a short-lived participant join
 * token. The records compare by value, and optional fields default to null or false.
 */
using System;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Resultat einer Meeting-Raum-Buchung: oeffentlicher Link, Gast-Embed-URL
/// (falls der Anbieter embedding kann) plus Modalitaeten.
/// </summary>
public sealed record MeetingRoomResult(
    MeetingProviderKind Provider,
    string ProviderId,
    string ProviderDisplayName,
    string RoomId,
    string RoomName,
    string JoinUrl,
    string? ModeratorJoinUrl = null,
    string? EmbedUrl = null,
    string? ServerUrl = null,
    string? MeetingCode = null,
    string? Passcode = null,
    string? DialInNumber = null,
    string? ConferenceId = null,
    string? AccessToken = null,
    bool SupportsEmbed = false,
    DateTimeOffset? ExpiresAtUtc = null,
    string? JoinBlockDe = null,
    string? JoinBlockEn = null,
    DateTimeOffset CreatedAtUtc = default);

/// <summary>
/// Anfrage fuer ein kurzlebiges Meeting-Join-Token.
/// </summary>
public sealed record MeetingJoinTokenRequest(
    MeetingProviderKind Provider,
    Guid PrincipalId,
    Guid TenantId,
    string ParticipantIdentity,
    string? ParticipantName,
    string RoomName,
    bool IsModerator = false,
    int? TtlSeconds = null);

/// <summary>
/// Answers a MeetingJoinTokenRequest with the token and room. ExpiresAtUtc is not nullable, so an
/// unset expiry reads as DateTimeOffset.MinValue rather than null.
/// </summary>
public sealed record MeetingJoinTokenResult(
    MeetingProviderKind Provider,
    string RoomName,
    string Token,
    string? ServerUrl = null,
    string? JoinUrl = null,
    bool IsModerator = false,
    DateTimeOffset ExpiresAtUtc = default);
