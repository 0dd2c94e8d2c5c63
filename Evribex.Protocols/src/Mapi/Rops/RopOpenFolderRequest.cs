/*
 * Object-creating request that holds a 64-bit folder ID and an open-mode flags byte.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopOpenFolderRequest : RopCreatingRequest
{
    public ulong FolderId { get; init; }
    public byte OpenModeFlags { get; init; }
}
