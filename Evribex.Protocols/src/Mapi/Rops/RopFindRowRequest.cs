using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopFindRow (0x4F) — searches the table for the first row matching a restriction (and
/// optional starting bookmark). Per MS-OXCTABL.
/// </summary>
public sealed record RopFindRowRequest : RopRequest
{
    /// <summary>The find-row flags bitfield.</summary>
    public byte Flags { get; init; }

    /// <summary>Matching predicate.</summary>
    public Restriction Restriction { get; init; }

    /// <summary>Search origin.</summary>
    public byte Origin { get; init; }

    /// <summary>
    /// Names the starting bookmark when the origin is a bookmark; empty otherwise.
    /// </summary>
    public byte[] Bookmark { get; init; } = Array.Empty<byte>();
}
