
/*
 * Holds the data shapes for chat polls. ChatPollState stores the question, the options with their
 * voter lists, and the open or closed flags. The two request classes carry create and vote input,
 * and their fields are nullable. The view records carry vote counts and the caller's own vote
 * flags for display.
 */
namespace Evribex.Server.Services;

public sealed class ChatPollOptionState
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    /// <summary>Principal IDs of users who voted for this option.</summary>
    public List<Guid> VoterPrincipalIds { get; set; } = new();
}

public sealed class ChatPollState
{
    public string Question { get; set; } = string.Empty;
    /// <summary>
    /// Each option keeps its own voter list, so the same principal ID can appear under several
    /// options; nothing in these types limits that when AllowMultiple is false.
    /// </summary>
    public List<ChatPollOptionState> Options { get; set; } = new();
    public bool AllowMultiple { get; set; }
    public bool IsAnonymous { get; set; }
    public bool IsClosed { get; set; }
    /// <summary>
    /// This stays null until it is set, and these types do not tie it to IsClosed.
    /// </summary>
    public DateTimeOffset? ClosedAtUtc { get; set; }
}

public sealed class CreateChatPollRequest
{
    public string? Question { get; set; }
    public List<string>? Options { get; set; }
    public bool AllowMultiple { get; set; }
    public bool IsAnonymous { get; set; }
}

public sealed class VoteChatPollRequest
{
    /// <summary>
    /// Each entry is meant to match a ChatPollOptionState.Id; the list itself may be null.
    /// </summary>
    public List<string>? OptionIds { get; set; }
}

/// <param name="VoterPrincipalIds">Null if the poll is anonymous.</param>
public sealed record ChatPollOptionViewDto(
    string Id,
    string Text,
    int VoteCount,
    bool VotedByMe,
    IReadOnlyList<Guid>? VoterPrincipalIds);

public sealed record ChatPollViewDto(
    string Question,
    IReadOnlyList<ChatPollOptionViewDto> Options,
    bool AllowMultiple,
    bool IsAnonymous,
    bool IsClosed,
    DateTimeOffset? ClosedAtUtc,
    int TotalVotes,
    int TotalVoters);
