/*
 * Init-only request record naming a message and a folder by 64-bit identifiers, both zero when
 * unset.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/52401c34-f1ff-46f1-99ab-d1aef3d2efac
/// ( Section 2.2.11.3 )
/// </summary>
public sealed record RopSpoolerMessageRequest : RopRequest
{
	public ulong MessageId { get; init; }
	public ulong FolderId { get; init; }
}
