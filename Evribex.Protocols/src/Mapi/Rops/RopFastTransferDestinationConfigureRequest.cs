/*
 * Init-only request record that adds two single-byte settings to what RopCreatingRequest carries;
 * both are zero when not set.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/3dc93e97-5c9f-4071-bdc1-5611f11716c7
/// ( Section 2.2.3.8 )
/// </summary>
public sealed record RopFastTransferDestinationConfigureRequest : RopCreatingRequest
{
	public byte SourceOperation { get; init; }
	public byte CopyFlags { get; init; }
}
