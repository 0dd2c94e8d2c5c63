namespace Evribex.Server.Services;

/// <summary>All mail polls of the server, by poll id; one cluster JSON document.</summary>
public sealed class MailVotingState
{
    public Dictionary<string, MailPoll> Polls { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>A poll sent as a mail with voting buttons: its options, the allowed voters and their answers.</summary>
public sealed class MailPoll
{
    public string Id { get; set; } = string.Empty;
    public Guid OwnerId { get; set; }
    public string OwnerAddress { get; set; } = string.Empty;
    public string OwnerName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public List<string> Options { get; set; } = [];
    /// <summary>Lower-case recipient addresses; only these may vote.</summary>
    public List<string> Recipients { get; set; } = [];
    public string Language { get; set; } = "de";
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>The latest answer per recipient address.</summary>
    public Dictionary<string, MailPollResponse>? Responses { get; set; }
}

/// <summary>One recipient's answer: option index, time, and the way it came in (link or webmail).</summary>
public sealed class MailPollResponse
{
    public int Option { get; set; }
    public DateTimeOffset AtUtc { get; set; }
    public string Via { get; set; } = string.Empty;
}

/// <summary>What a signed voting link carries: the poll and the recipient it was made for.</summary>
public sealed record MailVoteToken(string PollId, string Recipient);
