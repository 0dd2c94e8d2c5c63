/*
 * Init-only request record carrying one byte buffer, empty by default; record equality compares
 * that array by reference, not by contents.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/41a75782-19bd-415e-8a0b-c084e2640510
/// ( Section 2.2.3.9 )
/// </summary>
public sealed record RopFastTransferDestinationPutBufferRequest : RopRequest
{
	public byte[] Data { get; init; } = [];
}
