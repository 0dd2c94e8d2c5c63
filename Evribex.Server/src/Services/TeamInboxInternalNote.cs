namespace Evribex.Server.Services;

/// <summary>An internal note on a team-inbox conversation, visible to the team only.</summary>
public sealed record TeamInboxInternalNote(
    Guid Id,
    string AuthorEmail,
    string Body,
    DateTimeOffset CreatedUtc);
