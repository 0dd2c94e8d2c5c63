namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopSeekRowBookmark (0x19) — moves the table cursor to a previously issued bookmark by a
/// signed offset. Per MS-OXCTABL.
/// </summary>
public sealed record RopSeekRowBookmarkRequest : RopRequest
{
    /// <summary>The bookmark image returned by RopCreateBookmark.</summary>
    public byte[] Bookmark { get; init; } = Array.Empty<byte>();

    /// <summary>Signed offset from the bookmark position. Negative values move backwards.</summary>
    public int RowCount { get; init; }

    /// <summary>
    /// <c>true</c> asks the server to report the actual move distance.
    /// </summary>
    public bool WantRowMovedCount { get; init; }
}
