namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Open an attachment associated with an open message for editing or read-only access.
/// </summary>
public sealed record RopOpenAttachmentRequest : RopCreatingRequest
{
    /// <summary>
    /// Gets &amp;apos;OpenAttachmentFlags&amp;apos; (1 byte). Flags to control how the attachment is to be opened.
    /// </summary>
    public byte Flags { get; init; }

    /// <summary>
    /// Gets &amp;apos;AttachmentID&amp;apos; (4 bytes). The ID of the attachment object to be opened.
    /// </summary>
    public uint AttachmentId { get; init; }
}
