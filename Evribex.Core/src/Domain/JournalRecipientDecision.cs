namespace Evribex.Core.Abstractions;

/// <summary>Outcome of inbound journal-recipient routing.</summary>
public enum JournalRecipientDecision
{
    /// <summary>Not the journalling inbox — normal mailbox resolution applies.</summary>
    NotJournal = 0,

    /// <summary>Journalling accepted.</summary>
    Accept = 1,

    /// <summary>Journalling refused — reject the recipient.</summary>
    Reject = 2,
}
