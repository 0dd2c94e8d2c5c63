namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopQueryRows (0x15) — returns a window of rows from a table. Per MS-OXCTABL.
/// </summary>
public sealed record RopQueryRowsRequest : RopRequest
{
    /// <summary>The query-rows flags bitfield.</summary>
    public byte Flags { get; init; }

    /// <summary>
    /// <c>true</c> to read forward from the current cursor, <c>false</c> to read backwards.
    /// </summary>
    public bool Forward { get; init; }

    /// <summary>The number of rows requested. The server may return fewer.</summary>
    public ushort RowCount { get; init; }
}
