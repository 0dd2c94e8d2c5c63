namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Move the seek pointer for a Stream object.
/// </summary>
public sealed record RopSeekStreamRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;Origin&amp;apos; (1 byte). Flags for positioning the seek pointer.
    /// </summary>
    public byte Origin { get; init; }

    /// <summary>
    /// Gets &amp;apos;Offset&amp;apos; (8 bytes). The position in the stream from Origin as the new reading or writing position.
    /// </summary>
    public long Offset { get; init; }
}
