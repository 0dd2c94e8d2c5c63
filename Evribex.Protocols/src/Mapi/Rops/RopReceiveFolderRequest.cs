namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Obtain the ID of and E-mail address associated with a folder that was specified to receive certain kinds of messages.
/// </summary>
public sealed record RopReceiveFolderRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;FID&amp;apos; or &amp;apos;eFID&amp;apos; (8 bytes). The ID of the receive folder whose data is to be returned by this ROP. If MessageClass is an Empty String, the
    ///  client MUST set this field to 0x0000000000000000.
    /// </summary>
    public ulong FolderId { get; init; }

    /// <summary>
    /// Gets &amp;apos;MessageClass&amp;apos; (variable).
    /// </summary>
    public string MessageClass { get; init; } = string.Empty;
}
