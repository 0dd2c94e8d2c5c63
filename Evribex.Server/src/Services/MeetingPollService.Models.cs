/*
 * Immutable records that carry a poll vote's outcome and the result of sending a verification
 * code.
 */
namespace Evribex.Server.Services;

public sealed record MeetingPollVoteOutcome(
    MeetingPoll Poll, bool AutoFinalized, string ChosenSlotId, string MeetingJoinUrl);

public sealed record MeetingPollCodeChallengeResult(
    bool Sent, string VerificationToken, int ExpiresInSeconds);
