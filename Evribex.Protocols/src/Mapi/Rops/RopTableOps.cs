/*
 * Declares immutable request records that derive from RopRequest, each carrying only the
 * parameters of one operation and no behavior. Init-only properties mean each value is fixed when
 * the record is created.
 */
namespace Evribex.Protocols.Mapi.Rops;

public sealed record RopGuidRequest : RopRequest
{
    public Guid Guid { get; init; }
}
/// <summary>
/// Positional record; Name may be null, and value equality compares all four members.
/// </summary>
public sealed record PropertyName(byte Kind, Guid Guid, uint Lid, string? Name);

public sealed record RopGetPropertyIdsFromNamesRequest : RopRequest
{
    public byte Flags { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset Names can be iterated without a null check.
    /// </summary>
    public IReadOnlyList<PropertyName> Names { get; init; } = System.Array.Empty<PropertyName>();
}
public sealed record RopGetNamesFromPropertyIdsRequest : RopRequest
{
    public ushort[] Ids { get; init; } = System.Array.Empty<ushort>();
}
public sealed record RopQueryNamedPropertiesRequest : RopRequest
{
    public byte QueryFlags { get; init; }
    /// <summary>
    /// Nullable, so an unset Guid is told apart from any supplied value.
    /// </summary>
    public Guid? Guid    { get; init; }
}

public sealed record RopEmptyFolderRequest : RopRequest
{
    public bool WantAsynchronous     { get; init; }
    public bool WantDeleteAssociated { get; init; }
}
public sealed record RopOptionsDataRequest : RopRequest
{
    public string AddressType  { get; init; } = string.Empty;
    public bool   WantWin32    { get; init; }
}
public sealed record RopGetLocalReplicaIdsRequest : RopRequest
{
    public uint IdCount { get; init; }
}
/// <summary>
/// Adds no members of its own, so its equality rests on the members inherited from RopRequest.
/// </summary>
public sealed record RopSimpleRequest : RopRequest;
public sealed record RopCopyToRequest : RopRequest
{
    public bool      WantAsynchronous { get; init; }
    public bool      WantSubObjects   { get; init; }
    public byte      CopyFlags        { get; init; }
    /// <summary>
    /// Record equality compares arrays by reference, so two requests with equal tag contents in
    /// separate arrays are not equal.
    /// </summary>
    public uint[]    ExcludedTags     { get; init; } = System.Array.Empty<uint>();
}
public sealed record RopCopyPropertiesRequest : RopRequest
{
    public bool   WantAsynchronous { get; init; }
    public byte   CopyFlags        { get; init; }
    public uint[] Tags             { get; init; } = System.Array.Empty<uint>();
}
