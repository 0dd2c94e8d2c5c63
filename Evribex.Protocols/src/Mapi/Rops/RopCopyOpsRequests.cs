using System.Diagnostics.CodeAnalysis;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// One row for RopModifyRows.
/// </summary>
/// <param name="Flags">Row operation flags (add, modify, or remove).</param>
/// <param name="Values">The row's PropertyValue array.</param>
public sealed record RopRowData(
    byte Flags,
    IReadOnlyList<PropValue> Values);

/// <summary>
/// Request for RopModifyRows: add, modify, or remove rows in a table.
/// </summary>
public sealed record RopModifyRowsRequest : RopRequest
{
    /// <summary>
    /// Modify flags.
    /// </summary>
    public required byte ModifyFlags { get; init; }

    /// <summary>
    /// Rows to apply.
    /// </summary>
    public IReadOnlyList<RopRowData> Rows { get; init; } = [];

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopModifyRowsRequest(RopModifyRowsRequest original) : base(original)
    {
        // A `with` copy keeps the same row list, and each RopRowData is an immutable record, so
        // rows may be shared safely unless a row's Values list is mutated in place.
        ModifyFlags = original.ModifyFlags;
        // An empty Rows list is allowed, because the default is an empty collection rather than
        // null.
        Rows = original.Rows;
    }

    /// <summary>
    /// Allocate an empty RopModifyRows request.
    /// </summary>
    public RopModifyRowsRequest() { }
}

/// <summary>
/// Request for RopCopyToStream: copy <c>ByteCount</c> bytes from the current offset in the
/// source stream to the current offset in the destination stream.
/// </summary>
public sealed record RopCopyToStreamRequest : RopRequest
{
    /// <summary>
    /// The number of bytes to copy from the current position in the source stream to the
    /// current position in the destination stream.
    /// </summary>
    public required ulong ByteCount { get; init; }

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopCopyToStreamRequest(RopCopyToStreamRequest original) : base(original)
    {
        // ByteCount is unsigned 64-bit, so zero is the smallest count it can hold and no negative
        // length can be represented.
        ByteCount = original.ByteCount;
    }

    /// <summary>
    /// Allocate an empty RopCopyToStream request.
    /// </summary>
    public RopCopyToStreamRequest() { }
}

/// <summary>
/// Request for RopRegionStream: a byte range of a stream to lock or unlock.
/// </summary>
public sealed record RopRegionStreamRequest : RopRequest
{
    /// <summary>
    /// The zero-based offset, in bytes, where the region begins (inclusive).
    /// </summary>
    public required ulong RegionOffset { get; init; }

    /// <summary>
    /// The number of bytes in the region.
    /// </summary>
    public required ulong RegionSize { get; init; }

    /// <summary>
    /// Lock flags.
    /// </summary>
    public required uint LockFlags { get; init; }

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopRegionStreamRequest(RopRegionStreamRequest original) : base(original)
    {
        // Offset and size are separate unsigned values; offset plus size can exceed
        // ulong.MaxValue, and this record does not check for that.
        RegionOffset = original.RegionOffset;
        RegionSize = original.RegionSize;
        // The lock flags are carried through unchanged, so a copy made to change only the range
        // keeps the same lock mode.
        LockFlags = original.LockFlags;
    }

    /// <summary>
    /// Allocate an empty RopRegionStream request.
    /// </summary>
    public RopRegionStreamRequest() { }
}
