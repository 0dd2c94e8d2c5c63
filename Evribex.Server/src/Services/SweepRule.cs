namespace Evribex.Server.Services;

/// <summary>
/// A Sweep rule: always Move (never delete — soft-delete semantics) a sender's mail
/// into Trash or Archive. Days=0 = every new message from them; Days &gt; 0 = also
/// existing mail from before that cutoff (a one-time sweep).
/// MailboxId is the owning mailbox: server-mail is per-mailbox, so rules keep separate
/// trees.
/// </summary>
public sealed record SweepRule(Guid Id, string Sender, string Mode, int Days, Guid? MailboxId, DateTimeOffset CreatedAtUtc);
