namespace Evribex.Core.Events;

/// <summary>
/// Published after a message is expunged from a mailbox.
/// </summary>
/// <param name="ModSeq">
/// Modseq assigned to this expunge, so subscribers can resume from any
/// point without missing an expunge.
/// </param>
public sealed record MessageExpungedEvent(
    Guid PrincipalId,
    Guid MailboxId,
    long Uid,
    long ModSeq) : ServerEvent;
