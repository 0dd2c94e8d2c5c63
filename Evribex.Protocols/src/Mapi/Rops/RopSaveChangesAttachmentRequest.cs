namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Save changes made to one or more attachments.
/// </summary>
public sealed record RopSaveChangesAttachmentRequest : RopRequest
{
    /// <summary>
    /// Gets the ROP response is to be associated with.
    ///  This field is required, since the client might have sent chained ROPs.
    /// </summary>
    public byte ResponseHandleIndex { get; init; }

    /// <summary>
    /// Gets &amp;apos;Flags&amp;apos; (1 byte). Flags to control how this ROP functions.
    /// </summary>
    public byte SaveFlags { get; init; }

    /// <summary>
    /// Gets the index the response is associated with, taken from <see cref="ResponseHandleIndex"/>.
    /// </summary>
    public override byte ResponseIndex => ResponseHandleIndex;
}
