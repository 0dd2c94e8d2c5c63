/*
 * Init-only request record listing 64-bit message identifiers plus two single-byte options; the
 * identifier array defaults to empty rather than null.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/200d3bf8-0eae-4cbc-ae73-3237f31943bd
/// ( Section 2.2.3.5 )
/// </summary>
public sealed record RopFastTransferSourceListRequest : RopCreatingRequest
{
	public ulong[] MessageIds { get; init; } = [];
	public byte CopyFlags { get; init; }
	public byte SendOptions { get; init; }
}
