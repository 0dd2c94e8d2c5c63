/*
 * Request with only the shared header fields; its response index stays the input handle index.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopReleaseRequest : RopRequest
{
}
