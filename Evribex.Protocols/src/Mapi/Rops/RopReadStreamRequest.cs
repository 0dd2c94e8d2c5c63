namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Read data from a Stream object.
/// </summary>
public sealed record RopReadStreamRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;ByteCount&amp;apos; (2 bytes). An indication of how much data is to be read from the stream, starting at its current seek pointer position.
    /// </summary>
    public ushort ByteCount { get; init; }

    /// <summary>
    /// Gets &amp;apos;MaximumByteCount&amp;apos; (4 bytes). An indication of how much data is to be read from the stream, starting at its current seek pointer position. A value of 0xBABE in this field
    ///  indicates that the server can ignore the ByteCount value and instead read and return the maximum amount of data.
    /// </summary>
    public uint MaximumByteCount { get; init; }
}
