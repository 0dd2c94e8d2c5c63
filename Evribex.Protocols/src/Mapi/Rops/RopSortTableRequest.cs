namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopSortTable (0x13) — sets the sort order of a table object and resets its cursor to the
/// beginning. Per MS-OXCTABL.
/// </summary>
public sealed record RopSortTableRequest : RopRequest
{
    /// <summary>The sort-table flags bitfield.</summary>
    public byte Flags { get; init; }

    /// <summary>The number of categories to sort on.</summary>
    public ushort CategorizedCount { get; init; }

    /// <summary>The number of expanded categories.</summary>
    public ushort ExpandedCount { get; init; }

    /// <summary>Primary sort key first, secondary key second, and so on.</summary>
    public IReadOnlyList<SortOrder> Sorts { get; init; } = Array.Empty<SortOrder>();
}
