namespace Evribex.Protocols.Mapi.Rops;

/// <summary>Base record for the ROPs that create a server object: the common fields plus a response handle.</summary>
public record RopCreatingRequest : RopRequest
{
    /// <inheritdoc />
    public override byte ResponseIndex => OutputHandleIndex;
}
