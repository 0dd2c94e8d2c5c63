/*
 * Object-creating request that names a message by 64-bit folder and message IDs, and also holds a
 * code page and an open-mode flags byte.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopOpenMessageRequest : RopCreatingRequest
{
    public ushort CodePageId { get; init; }
    public ulong FolderId { get; init; }
    public byte OpenModeFlags { get; init; }
    public ulong MessageId { get; init; }
}
