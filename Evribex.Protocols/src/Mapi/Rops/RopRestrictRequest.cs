using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopRestrict (0x14) — applies a filter to a table object. Per MS-OXCTABL.
/// </summary>
public sealed record RopRestrictRequest : RopRequest
{
    /// <summary>The restrict flags bitfield.</summary>
    public byte Flags { get; init; }

    /// <summary>The recursive restriction tree to apply.</summary>
    public Restriction Restriction { get; init; }
}
