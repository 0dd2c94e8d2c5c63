namespace Evribex.Core.Domain;

using System;

/// <summary>
/// One mailbox of a principal.  Per-mailbox counters are
/// maintained by the storage layer so a SELECT can answer EXISTS / UIDNEXT /
/// UIDVALIDITY without a COUNT scan.
/// </summary>
public sealed record Mailbox
{
    /// <summary>
    /// Version 7 GUIDs begin with a timestamp, so ids of new mailboxes sort roughly in creation
    /// order. A `with` copy keeps the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid PrincipalId { get; init; }

    /// <summary>Parent mailbox for hierarchy support; null for top-level.</summary>
    public Guid? ParentId { get; init; }

    /// <summary>
    /// Hierarchy separator + name.  We use "/" as the canonical separator on
    /// the wire; the underlying storage may use any character.
    /// </summary>
    public required string Name { get; init; }

    public SpecialUseFolder SpecialUse { get; init; } = SpecialUseFolder.None;
    /// <summary>
    /// A mailbox built without this set starts subscribed.
    /// </summary>
    public bool IsSubscribed { get; init; } = true;

    // ---------- Counters ----------

    /// <summary>IMAP UIDVALIDITY: a unique-per-mailbox epoch.  Clients reindex
    /// when this bumps.  Defaults to the unix time in seconds at creation.</summary>
    public long UidValidity { get; init; } =
        DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The next UID to allocate.  "UIDNEXT" in IMAP.  Starts at 1.</summary>
    public long UidNext { get; init; } = 1;

    /// <summary>The maximum ModSeq observed in this mailbox.  Used for CONDSTORE.</summary>
    public long HighestModSeq { get; init; } = 1;

    /// <summary>Number of messages currently in the live state.</summary>
    public int MessageCount { get; init; }

    /// <summary>Number of messages whose Seen flag is off (the IMAP "UNSEEN" count).</summary>
    public int UnseenCount { get; init; }

    /// <summary>Sum of message size across the live state, for quota accounting.</summary>
    public long TotalBytes { get; init; }

    // ---------- Per-mailbox policy ----------

    /// <summary>JSON-serialized ACL.</summary>
    public string AclJson { get; init; } = "{}";

    public string MetadataJson { get; init; } = "{}";

    /// <summary>
    /// Like UidValidity, this default is read from the clock once per construction; `with` copies
    /// carry the original value instead of re-reading it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
