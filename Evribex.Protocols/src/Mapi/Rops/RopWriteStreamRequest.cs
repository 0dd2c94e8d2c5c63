namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Write data to a Stream object.
/// </summary>
public sealed record RopWriteStreamRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;Data&amp;apos; (variable).
    /// </summary>
    public byte[] Data { get; init; } = [];
}
