/*
 * Records for meeting-poll vote submissions, with choices as string-to-string pairs plus an
 * optional name, comment and time zone.
 */
using System.Text.Json.Serialization;

namespace Evribex.Server.Services;

public sealed record MeetingPollVoteSubmitDto(
    Dictionary<string, string>? Choices = null,
    string? Name = null,
    string? Comment = null,
    string? TimeZone = null);

/// <summary>
/// This is the public variant, which adds email, verification token and code, and website; since
/// every parameter defaults to null, a caller may omit any of them.
/// </summary>
public sealed record PublicMeetingPollVoteDto(
    Dictionary<string, string>? Choices = null,
    string? Name = null,
    string? Email = null,
    string? Comment = null,
    string? TimeZone = null,
    string? VerificationToken = null,
    string? VerificationCode = null,
    string? Website = null);
