namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// A ROP that isn't modelled. The relationship is carried by the header (RopId, LogonId and both handle
/// indexes) and the body is never read.
/// </summary>
public sealed record RopUnknown : RopRequest
{
}

/// <summary>
/// Logon creates an object, so its response handle comes from OutputHandleIndex. Essdn defaults to
/// empty rather than null when not set.
/// </summary>
public sealed record RopLogonRequest : RopCreatingRequest
{
    public byte LogonFlags { get; init; }
    public uint OpenFlags { get; init; }
    public uint StoreState { get; init; }
    public string Essdn { get; init; } = string.Empty;
}
