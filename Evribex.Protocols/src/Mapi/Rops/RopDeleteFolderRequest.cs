namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Delete a folder.
/// </summary>
public sealed record RopDeleteFolderRequest : RopRequest
{
    /// <summary>
    /// Gets &amp;apos;DeleteFolderFlags&amp;apos; (1 byte). Flags to control behaviour of RopDeleteFolder.
    /// </summary>
    public byte Flags { get; init; }

    /// <summary>
    /// Gets &amp;apos;FolderId&amp;apos; (8 bytes). The ID of the child folder of the logon folder which is to be deleted.
    /// </summary>
    public ulong FolderId { get; init; }
}
