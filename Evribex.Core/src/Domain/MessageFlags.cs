namespace Evribex.Core.Domain;

/// <summary>
/// System flags of a stored message (IMAP form). Persisted as its integer value; SQL filters test
/// the bits directly (<c>flags &amp; 1</c> = Seen, <c>flags &amp; 4</c> = Flagged).
/// </summary>
[Flags]
public enum MessageFlags
{
    None = 0,
    Seen = 1,
    Answered = 2,
    Flagged = 4,
    Deleted = 8,
    Draft = 16,
    Recent = 32,
    /// <summary>$Forwarded.</summary>
    Forwarded = 64,
    /// <summary>$Junk.</summary>
    Junk = 128,
    /// <summary>Archived (hidden from the normal folder view).</summary>
    Archived = 256,
}
