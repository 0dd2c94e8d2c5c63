namespace Evribex.Server.Endpoints;

/// <summary>
/// Body for inserting a staff note into a mailbox thread. <paramref name="MailboxId"/> names
/// the mailbox the note joins; <paramref name="FromAddress"/> is the sender address of the note.
/// </summary>
public sealed record TeamInboxNoteCreateRequestDto(
    Guid? MailboxId = null,
    string? Body = null,
    string? Subject = null,
    string? FromAddress = null);

/// <summary>
/// Body for recording a staff member's presence on a mailbox. <paramref name="Mode"/> is the
/// kind of presence being recorded.
/// </summary>
public sealed record TeamInboxPresenceRequestDto(
    Guid? MailboxId = null,
    string? Mode = null);
