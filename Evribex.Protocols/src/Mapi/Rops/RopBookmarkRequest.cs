namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// A request whose body is a bookmark image previously issued via RopCreateBookmark,
/// such as RopFreeBookmark (0x89).
/// </summary>
public sealed record RopBookmarkRequest : RopRequest
{
    /// <summary>Bookmark image issued by RopCreateBookmark.</summary>
    public byte[] Bookmark { get; init; } = Array.Empty<byte>();
}
