namespace Evribex.Protocols.Ews;

/// <summary>Per-item context for normalising EWS calendar items.</summary>
/// <param name="ItemId">Current <c>ItemId/@Id</c>.</param>
/// <param name="ChangeKey">Current <c>ItemId/@ChangeKey</c>.</param>
/// <param name="ParentFolderId">Owning <c>ParentFolderId/@Id</c>.</param>
/// <param name="MyAddresses">The mailbox's own SMTP addresses.</param>
/// <param name="DisplayZone">The zone used to show timestamps as wall-clock values.</param>
/// <param name="OccurrenceItemId">Maps an occurrence's <see cref="DateTimeOffset" /> to its occurrence <c>ItemId</c> string.</param>
/// <param name="LastModifiedUtc">Item last-modified time.</param>
/// <param name="SizeBytes">The item's reported size, or 0 when unknown.</param>
public sealed record EwsCalendarContext(
    string ItemId,
    string ChangeKey,
    string ParentFolderId,
    IReadOnlySet<string> MyAddresses,
    TimeZoneInfo DisplayZone,
    Func<DateTimeOffset, string> OccurrenceItemId,
    DateTimeOffset LastModifiedUtc,
    long SizeBytes = 0);
