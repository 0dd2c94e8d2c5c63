namespace Evribex.Server.Services;

/// <summary>Message metadata for conversation PDF rendering.</summary>
public sealed record ConversationPdfMessage(
    string From,
    string To,
    string Cc,
    string Subject,
    DateTimeOffset DateUtc,
    string BodyText,
    IReadOnlyList<(string FileName, long SizeBytes)> Attachments);
