/*
 * Init-only request record pairing a byte-array identifier and a data chunk with an offset, a
 * 16-bit size limit and a completion flag.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/ae61c9fd-3c08-43f5-9ad0-88eb7fef2ed3
/// ( Section 2.2.2.6 )
/// </summary>
public sealed record RopPerUserInformationRequest : RopRequest
{
	public byte[] FolderLongTermId { get; init; } = [];
	public uint DataOffset { get; init; }
	public ushort MaxDataSize { get; init; }
	public bool HasFinished { get; init; }
	public byte[] Data { get; init; } = [];
}
