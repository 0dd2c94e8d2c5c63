namespace Evribex.Protocols.Mapi.Wire;

public abstract partial record Restriction : IEquatable<Restriction>
{
    public sealed record And(IReadOnlyList<Restriction> Items) : Restriction;
    public sealed record Or(IReadOnlyList<Restriction> Items) : Restriction;
    public sealed record Not(Restriction Inner) : Restriction;
    /// <summary>CONTENT: a string/binary column fuzzy-matching a value (full string, substring or prefix, optionally
    /// ignoring case).</summary>
    public sealed record Content(ushort FuzzyLow, ushort FuzzyHigh, uint Tag, PropValue Value) : Restriction;
    /// <summary>
    /// RelOp holds the Rel* constants; RelRe, RelMemberOfDl and unknown codes never match in
    /// CompareResult.
    /// </summary>
    public sealed record Property(byte RelOp, uint Tag, PropValue Value) : Restriction;
    public sealed record CompareProps(byte RelOp, uint Tag1, uint Tag2) : Restriction;
    /// <summary>BITMASK: a bitwise relation between a property and a mask.</summary>
    public sealed record Bitmask(byte BitmapRelOp, uint Tag, uint Mask) : Restriction;
    public sealed record Size(byte RelOp, uint Tag, uint Bytes) : Restriction;
    public sealed record Exist(uint Tag) : Restriction;
    /// <summary>
    /// SubTag names the sub-object table that Inner is applied to.
    /// </summary>
    public sealed record SubObject(uint SubTag, Restriction Inner) : Restriction;
    /// <summary>
    /// Values are carried only as annotation. Inner may be null when the wire flag byte was zero.
    /// </summary>
    public sealed record Comment(IReadOnlyList<PropValue> Values, Restriction? Inner) : Restriction;
    /// <summary>
    /// Limit is kept as read from the wire, and Inner is the restriction that it bounds.
    /// </summary>
    public sealed record Count(uint Limit, Restriction Inner) : Restriction;
}
