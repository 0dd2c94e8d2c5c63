/*
 * Adds one flags byte to an object-creating request, whose response index is its output handle
 * index.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopGetTableRequest : RopCreatingRequest
{
    public byte TableFlags { get; init; }
}
