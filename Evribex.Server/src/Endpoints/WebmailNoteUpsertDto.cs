namespace Evribex.Server.Endpoints;

/// <summary>Body dell'endpoint di scrittura note.</summary>
public sealed record WebmailNoteUpsertDto(
    string Uid, string Title, string Body = "", string? Category = null,
    string? HrefName = null, string? IfMatch = null);
