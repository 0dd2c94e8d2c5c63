namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Delete an attachment from an open message object.
/// </summary>
public sealed record RopAttachmentIdRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;AttachmentID&amp;apos; (4 bytes). The ID of the attachment object to be deleted.
    /// </summary>
    public uint AttachmentId { get; init; }
}
