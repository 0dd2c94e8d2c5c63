/*
 * Immutable records hold the fields of several remote operation requests, each inheriting shared
 * members from RopRequest or RopCreatingRequest. Members marked required must be set in an object
 * initializer, and the rest default to zero.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopOpenEmbeddedMessageRequest : RopCreatingRequest
{
    public required ushort CodePageId { get; init; }

    public required byte OpenModeFlags { get; init; }
}

public sealed record RopSetMessageStatusRequest : RopRequest
{
    public required ulong MessageId { get; init; }

    /// <summary>
    /// Not required, so Status and Mask stay zero when a caller omits them.
    /// </summary>
    public uint Status { get; init; }

    public uint Mask { get; init; }
}

public sealed record RopExpandRowRequest : RopRequest
{
    /// <summary>
    /// Defaults to zero when omitted, unlike CategoryId.
    /// </summary>
    public ushort MaxRowCount { get; init; }

    public required ulong CategoryId { get; init; }
}

public sealed record RopGetCollapseStateRequest : RopRequest
{
    public required ulong RowId { get; init; }

    public required uint RowInstanceNumber { get; init; }
}

public sealed record RopSynchronizationConfigureRequest : RopCreatingRequest
{
    public required byte SynchronizationType { get; init; }

    public required byte SendOptions { get; init; }

    public required ushort SynchronizationFlags { get; init; }

    public required Wire.Restriction Restriction { get; init; }

    public required uint ExtraFlags { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, so two requests with equal tag contents
    /// are unequal unless they share the array.
    /// </summary>
    public required uint[] Tags { get; init; } = [];
}

public sealed record RopFastTransferSourceCopyRequest : RopCreatingRequest
{
    public required byte Level { get; init; }

    public required uint CopyFlags { get; init; }

    public required byte SendOptions { get; init; }

    public required uint[] Tags { get; init; } = [];

    /// <summary>
    /// Computed from the inherited RopId on each read rather than stored, so a copy made with a
    /// different RopId reports its own value.
    /// </summary>
    public bool TagsAreIncluded => 0x69 == RopId;
}

public sealed record RopFastTransferSourceGetBufferRequest : RopRequest
{
    public required ushort BufferSize { get; init; }

    public required ushort MaximumBufferSize { get; init; }
}

public sealed record RopUploadStateStreamBeginRequest : RopRequest
{
    public required uint StateProperty { get; init; }

    public required uint TransferBufferSize { get; init; }
}

public sealed record RopUploadStateStreamContinueRequest : RopRequest
{
    public required byte[] Data { get; init; } = [];
}
