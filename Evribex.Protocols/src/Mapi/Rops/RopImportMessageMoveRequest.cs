/*
 * Init-only request record made of five raw byte arrays, each empty by default.
 */
namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// https://learn.microsoft.com/en-us/openspecs/exchange_server_protocols/ms-oxcrpc/37ebb97d-b3a9-4057-86f3-fe0f8a18ed16
/// ( Section 2.2.3.22 )
/// </summary>
public sealed record RopImportMessageMoveRequest : RopRequest
{
	/// <summary>
	/// Nothing here checks lengths, and record equality compares these arrays by reference.
	/// </summary>
	public byte[] SourceFolderId { get; init; } = [];
	public byte[] SourceMessageId { get; init; } = [];
	public byte[] PredecessorChangeList { get; init; } = [];
	public byte[] DestinationMessageId { get; init; } = [];
	public byte[] ChangeNumber { get; init; } = [];
}
