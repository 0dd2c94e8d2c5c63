namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Open a Stream object on a property value in a Message object.
/// </summary>
public sealed record RopOpenStreamRequest : RopCreatingRequest
{
    /// <summary>
    /// Gets &amp;apos;PropertyTag&amp;apos; (4 bytes). A PropertyTag structure that specifies both the
    ///  name and type of the property associated with the Stream object (with the type being 0x0003, 0x001E, 0x001F, 0x0010, or 0x0102).
    /// </summary>
    public uint Tag { get; init; }

    /// <summary>
    /// Gets &amp;apos;OpenModeFlags&amp;apos; (1 byte). The access request for this Stream object.
    /// </summary>
    public byte OpenModeFlags { get; init; }
}
