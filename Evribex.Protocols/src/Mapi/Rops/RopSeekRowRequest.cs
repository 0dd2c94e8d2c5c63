namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopSeekRow (0x18) — moves the table cursor by a signed offset relative to a known origin.
/// Per MS-OXCTABL.
/// </summary>
public sealed record RopSeekRowRequest : RopRequest
{
    /// <summary>Where the move is measured from: beginning (0), current (1), or end (2).</summary>
    public byte Origin { get; init; }

    /// <summary>Signed offset. Negative values move backwards.</summary>
    public int RowCount { get; init; }

    /// <summary>
    /// <c>true</c> asks the server to report the actual move distance (which can be shorter
    /// than <see cref="RowCount"/> when the cursor hits a boundary).
    /// </summary>
    public bool WantRowMovedCount { get; init; }
}
