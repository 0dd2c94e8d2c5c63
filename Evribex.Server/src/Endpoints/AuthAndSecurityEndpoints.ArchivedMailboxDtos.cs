/*
 * Request bodies for toggling mailbox archiving and starting an archive run.
 */
namespace Evribex.Server.Endpoints;

public sealed record ArchivedMailboxUpdateDto(bool Enabled);
public sealed record class ArchiveRunNowDto(Guid? MailboxId);
