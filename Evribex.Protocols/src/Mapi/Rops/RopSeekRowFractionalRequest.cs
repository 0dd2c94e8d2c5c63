namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopSeekRowFractional (0x1A) — moves the table cursor to a fractional position
/// <c>Numerator/Denominator</c> along the table length. Per MS-OXCTABL.
/// </summary>
public sealed record RopSeekRowFractionalRequest : RopRequest
{
    /// <summary>The numerator of the fractional position.</summary>
    public uint Numerator { get; init; }

    /// <summary>The denominator of the fractional position.</summary>
    public uint Denominator { get; init; }
}
