namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Request that carries a list of folder or message IDs to operate on.
/// </summary>
public sealed record RopMessageIdsRequest : RopRequest
{
    /// <summary>
    /// Gets a value indicating whether Indicates whether or not the response is returned synchronously or asynchronously.
    /// This field enables a client to execute the ROP in asynchronous mode, allowing the client to do other work while waiting for the ROP to complete.
    /// </summary>
    public bool WantAsynchronous { get; init; }

    /// <summary>
    /// Gets 1 byte field, it MUST be set to 0x01.
    /// </summary>
    public byte Flag { get; init; }

    /// <summary>
    /// Gets an array of ID values of type FID or MID ([MS-OXCDATA] section 2.2.1.2 or section 2.2.1.4) that specifies identifiers for both folders or messages.
    /// </summary>
    public ulong[] MessageIds { get; init; } = [];
}
