/*
 * Reads a restriction tree from a MapiReader by recursive descent, turning each type byte into the
 * matching record and reading leaf values in one of three encodings. It also renders trees as
 * short debug text. One node counter is passed by reference through every recursive call, so
 * MaxNodes bounds the whole tree, while depth grows by one per nesting level. An unknown type byte
 * or an exceeded limit throws MapiFormatException.
 */
namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// Typed restriction tree: the wire form (<c>RestrictType</c> discriminants per MS-OXCDATA 2.12) parsed into records
/// (And/Or/Not/Content/Property/CompareProps/Bitmask/Size/Exist/SubObject/Comment/Count), with depth and node count
/// capped against malformed input, plus the value comparison helpers used when evaluating it.
/// </summary>
public abstract partial record Restriction
{
    /// <summary>
    /// Depth counts from 0 at the root and is checked before reading, so depths 0 through 32 parse
    /// and a node at depth 33 throws.
    /// </summary>
    public const int MaxDepth = 32;
    /// <summary>
    /// Counts every node, leaves included, across the whole tree rather than per branch.
    /// </summary>
    public const int MaxNodes = 4096;

    // RelOp values of a PropertyRestriction (MS-OXCDATA 'RelOp').
    public const byte RelLt = 0x00, RelLe = 0x01, RelGt = 0x02, RelGe = 0x03, RelEq = 0x04, RelNe = 0x05, RelRe = 0x06, RelMemberOfDl = 0x64;

    /// <summary>
    /// Compatibility form: true selects the address-book value encoding and false the plain one;
    /// this overload never selects ShortBinary.
    /// </summary>
    public static Restriction Parse(ref MapiReader r, bool wide = false, bool addressBookValues = false) =>
        Parse(ref r, wide, addressBookValues ? RestrictionValueForm.AddressBook : RestrictionValueForm.Plain);

    /// <summary>
    /// Starts a fresh node counter on each call, so separate trees parsed from one reader are
    /// limited independently.
    /// </summary>
    public static Restriction Parse(ref MapiReader r, bool wide, RestrictionValueForm values)
    {
        var nodes = 0;
        return ParseNode(ref r, wide, values, 0, ref nodes);
    }

    /// <summary>
    /// ShortBinary reads values with wide forced off whatever the caller passed, Plain and any
    /// other form honour wide, and AddressBook ignores it.
    /// </summary>
    private static PropValue ReadValue(ref MapiReader r, bool wide, RestrictionValueForm ab) => ab switch
    {
        RestrictionValueForm.AddressBook => AddressBookCodec.ReadTaggedValue(ref r),
        RestrictionValueForm.ShortBinary => PropertyValueCodec.ReadTagged(ref r, false),
        _ => PropertyValueCodec.ReadTagged(ref r, wide),
    };

    private static Restriction ParseNode(ref MapiReader r, bool wide, RestrictionValueForm ab, int depth, ref int nodes)
    {
        if (depth > MaxDepth) throw new MapiFormatException("Restriction nested too deeply");
        // The increment happens before the type byte is read, so a tree of exactly 4096 nodes
        // parses and the 4097th node throws before any of its bytes are consumed.
        if (++nodes > MaxNodes) throw new MapiFormatException("Restriction too large");
        var type = r.ReadByte();
        switch (type)
        {
            case 0x00 or 0x01:
            {
                // In wide mode And/Or child counts are 32-bit, otherwise 16-bit, and the list is
                // presized from that count.
                var count = wide ? r.ReadCount32(1) : r.ReadCount16(1);
                var list = new List<Restriction>(count);
                for (var i = 0; i < count; i++) list.Add(ParseNode(ref r, wide, ab, depth + 1, ref nodes));
                return type == 0x00 ? new And(list) : new Or(list);
            }
            case 0x02: return new Not(ParseNode(ref r, wide, ab, depth + 1, ref nodes));
            case 0x03:
            {
                // Content layout is two 16-bit fuzzy words (low first), then the column tag, then
                // the tagged value.
                var fl = r.ReadUInt16();
                var fh = r.ReadUInt16();
                var tag = r.ReadUInt32();
                return new Content(fl, fh, tag, ReadValue(ref r, wide, ab));
            }
            case 0x04:
            {
                var relop = r.ReadByte();
                var tag = r.ReadUInt32();
                return new Property(relop, tag, ReadValue(ref r, wide, ab));
            }
            case 0x05:
            {
                var relop = r.ReadByte();
                var t1 = r.ReadUInt32();
                var t2 = r.ReadUInt32();
                return new CompareProps(relop, t1, t2);
            }
            case 0x06:
            {
                var brelop = r.ReadByte();
                var tag = r.ReadUInt32();
                var mask = r.ReadUInt32();
                return new Bitmask(brelop, tag, mask);
            }
            case 0x07:
            {
                var relop = r.ReadByte();
                var tag = r.ReadUInt32();
                var bytes = r.ReadUInt32();
                return new Size(relop, tag, bytes);
            }
            case 0x08: return new Exist(r.ReadUInt32());
            case 0x09:
            {
                var sub = r.ReadUInt32();
                return new SubObject(sub, ParseNode(ref r, wide, ab, depth + 1, ref nodes));
            }
            case 0x0A:
            {
                // The Comment value count is a single byte, so there are at most 255 values. It is
                // followed by a flag byte where any nonzero value means an inner restriction
                // follows.
                var count = r.ReadByte();
                var vals = new List<PropValue>(count);
                for (var i = 0; i < count; i++) vals.Add(ReadValue(ref r, wide, ab));
                bool has = r.ReadByte() != 0;
                return new Comment(vals, has ? ParseNode(ref r, wide, ab, depth + 1, ref nodes) : null);
            }
            case 0x0B:
            {
                var limit = r.ReadUInt32();
                return new Count(limit, ParseNode(ref r, wide, ab, depth + 1, ref nodes));
            }
            // Unknown types abort the whole parse rather than being skipped.
            default: throw new MapiFormatException($"Unknown restriction type 0x{type:X2}");
        }
    }

    /// <summary>Compact debug rendering of a restriction tree.</summary>
    public static string Describe(Restriction r) => r switch
    {
        And a => "AND(" + string.Join(",", a.Items.Take(8).Select(Describe)) + ")",
        Or o => "OR(" + string.Join(",", o.Items.Take(8).Select(Describe)) + ")",
        Not n => "NOT(" + Describe(n.Inner) + ")",
        Content c => $"CONTENT({c.Tag:X8},0x{c.FuzzyLow:X4})",
        Property p => $"PROP({p.Tag:X8},op{p.RelOp},{p.Value.Tag:X8})",
        CompareProps c => $"CMP({c.Tag1:X8},{c.Tag2:X8})",
        Bitmask b => $"BITMASK({b.Tag:X8})",
        Size s => $"SIZE({s.Tag:X8})",
        Exist e => $"EXIST({e.Tag:X8})",
        SubObject s => $"SUB({s.SubTag:X8},{Describe(s.Inner)})",
        Comment c => "COMMENT" + (c.Inner == null ? "" : "(" + Describe(c.Inner) + ")"),
        Count c => "COUNT(" + Describe(c.Inner) + ")",
        _ => "?",
    };

    // --- evaluation ----------------------------------------------------

    /// <summary>Multi-valued kinds (PT_MV_*): compare against any element.</summary>
    private static bool IsMulti(ushort type) => (type & 0x1000) != 0;

    /// <summary>PropertySize of a value: strings as UTF-16 including the terminator, binary as its byte count,
    /// everything else as 8.</summary>
    private static long ValueSize(PropValue v) => v.Value switch
    {
        string s => (s.Length + 1) * 2,   // UTF-16 incl. terminator
        byte[] b => b.Length,
        _ => 8,
    };
}
