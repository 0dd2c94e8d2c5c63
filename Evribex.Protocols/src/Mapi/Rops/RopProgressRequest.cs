/*
 * Init-only request record with a single flag, which is false when not initialized.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/c214f156-f75e-4bca-929f-5e5f843ad240
/// ( Section 2.2.5.8 )
/// </summary>
public sealed record RopProgressRequest : RopRequest
{
	public bool WantCancel { get; init; }
}
