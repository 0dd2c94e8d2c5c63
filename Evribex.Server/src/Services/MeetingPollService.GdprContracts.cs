/*
 * Defines the request and result records for the meeting poll service, including a generic result
 * that holds either a value or a status code with an error code and message.
 */
namespace Evribex.Server.Services;

public sealed record PublicPollRequestCodeDto(string? Email = null, string? Language = null);

public sealed record FinalizeMeetingPollDto(string? SlotId = null);

public sealed record MeetingPollSnippetRequestDto(string? Language = null, string? TimeZone = null);

public sealed record MeetingPollSnippetResultDto(
    string PollId,
    string Html,
    string Text,
    string OpenUrl,
    IReadOnlyList<MeetingPollPersonalLinkDto> PersonalLinks);

public sealed record MeetingPollPersonalLinkDto(
    string Email,
    string Name,
    bool Required,
    string Url);

public sealed record MeetingPollPublicTokenResolution(
    MeetingPoll Poll,
    bool IsOpenLink,
    string ParticipantEmail);

public sealed record MeetingPollServiceResult<T>(
    bool Ok,
    int StatusCode = 200,
    string? ErrorCode = null,
    string? Message = null,
    T? Value = default)
{
    /// <summary>
    /// The status defaults to 200, but a caller may pass another success code such as 201.
    /// </summary>
    public static MeetingPollServiceResult<T> Success(T value, int statusCode = 200) => new(true, statusCode, null, null, value);
    /// <summary>
    /// Fail leaves Value at its default (null for reference types), so callers check Ok before
    /// reading Value.
    /// </summary>
    public static MeetingPollServiceResult<T> Fail(int statusCode, string errorCode, string message) => new(false, statusCode, errorCode, message);
}
