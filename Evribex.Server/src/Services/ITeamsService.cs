/*
 * Holds six meeting details as strings in a value-equal record, plus a message-only exception.
 */
namespace Evribex.Server.Services;

public sealed record TeamsMeeting(
    string Id,
    string JoinUrl,
    string MeetingCode,
    string Passcode,
    string DialInNumber,
    string ConferenceId);

public sealed class TeamsException(string message) : Exception(message);
