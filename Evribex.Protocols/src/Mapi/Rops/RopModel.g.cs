using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopCreateMessage request body. [MS-OXCROPS] §2.2.6.1.1.
/// </summary>
public sealed record RopCreateMessageRequest : RopCreatingRequest
{
    public required ushort CodePageId { get; init; }
    public required ulong FolderId { get; init; }
    public required bool Associated { get; init; }
}

/// <summary>
/// RopGetPropertiesSpecific request body. [MS-OXCROPS] §2.2.8.3.1.
/// </summary>
public sealed record RopGetPropertiesSpecificRequest : RopRequest
{
    public required ushort PropertySizeLimit { get; init; }
    public required bool WantUnicode { get; init; }
    /// <summary>Property tags to fetch.</summary>
    public required uint[] Tags { get; init; } = Array.Empty<uint>();
}

/// <summary>
/// RopGetPropertiesAll request body. [MS-OXCROPS] §2.2.8.4.1.
/// </summary>
public sealed record RopGetPropertiesAllRequest : RopRequest
{
    public required ushort PropertySizeLimit { get; init; }
    public required bool WantUnicode { get; init; }
}

/// <summary>
/// RopSetProperties request body. [MS-OXCROPS] §2.2.8.5.1.
/// </summary>
public sealed record RopSetPropertiesRequest : RopRequest
{
    /// <summary>Tagged property values to set.</summary>
    public required IReadOnlyList<PropValue> Values { get; init; } = Array.Empty<PropValue>();
}

/// <summary>
/// Request body that carries a list of property tags.
/// </summary>
public sealed record RopTagsRequest : RopRequest
{
    public required uint[] Tags { get; init; } = Array.Empty<uint>();
}

/// <summary>
/// RopSaveChangesMessage request body. [MS-OXCROPS] §2.2.6.3.1.
/// </summary>
public sealed record RopSaveChangesMessageRequest : RopRequest
{
    public required byte ResponseHandleIndex { get; init; }
    /// <summary>SaveFlags byte. Bit 1 (0x02) of this byte = KeepOpenReadWrite per [MS-OXCROPS] §2.2.6.3.1.</summary>
    public required byte SaveFlags { get; init; }
    public override byte ResponseIndex => ResponseHandleIndex;
}

/// <summary>
/// RopModifyRecipients request body. [MS-OXCROPS] §2.2.10.1.1.
/// </summary>
public sealed record RopModifyRecipientsRequest : RopRequest
{
    /// <summary>Property tags for the row columns.</summary>
    public required uint[] Columns { get; init; } = Array.Empty<uint>();
    /// <summary>Each row: (RowId, RecipientType, encoded PropertyRow bytes).</summary>
    public required IReadOnlyList<(uint RowId, byte RecipientType, byte[] NestedEncodedProperties)> Rows { get; init; }
        = Array.Empty<(uint, byte, byte[])>();
}

/// <summary>
/// RopReadRecipients request body. [MS-OXCROPS] §2.2.10.2.1.
/// </summary>
public sealed record RopReadRecipientsRequest : RopRequest
{
    public required uint RowId { get; init; }
}

/// <summary>
/// RopSetMessageReadFlag request body. [MS-OXCROPS] §2.2.9.23.1.
/// </summary>
public sealed record RopSetMessageReadFlagRequest : RopRequest
{
    public required byte ResponseHandleIndex { get; init; }
    /// <summary>ReadFlags bitmask.</summary>
    public required byte ReadFlags { get; init; }
    public override byte ResponseIndex => ResponseHandleIndex;
}

/// <summary>
/// RopSetColumns request body. [MS-OXCROPS] §2.2.2.8.1.
/// </summary>
public sealed record RopSetColumnsRequest : RopRequest
{
    /// <summary>SetColumnsFlags.</summary>
    public required byte Flags { get; init; }
    public required uint[] Tags { get; init; } = Array.Empty<uint>();
}

/// <summary>
/// SortOrder entry for RopSortTable. [MS-OXCROPS] §2.2.2.7.3. Each entry is 5 bytes (4-byte PropTag + 1-byte Order).
/// </summary>
public sealed record SortOrder(uint Tag, byte Order);
