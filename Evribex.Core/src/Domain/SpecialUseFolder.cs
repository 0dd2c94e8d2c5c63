namespace Evribex.Core.Domain;

/// <summary>
/// RFC 6154 special use of a mailbox folder. Persisted as its integer value; the stores list the
/// special folders in the order 1, 2, 3, 6, 5, 4 (Inbox, Sent, Drafts, Archive, Junk, Trash).
/// </summary>
public enum SpecialUseFolder
{
    /// <summary>An ordinary (user-created) folder.</summary>
    None = 0,
    Inbox = 1,
    Sent = 2,
    Drafts = 3,
    Trash = 4,
    Junk = 5,
    Archive = 6,

    // Other names the callers use for the same folders.
    Custom = None,
    SentMail = Sent,
    Deleted = Trash,
}
