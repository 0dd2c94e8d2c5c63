using System.Collections;

namespace Evribex.Protocols.Mapi.Wire;

public abstract partial record Restriction
{
    /// <summary>
    /// Evaluates the restriction against one object whose properties <paramref name="get"/>
    /// returns by tag. A missing property, or one that holds an error value, never matches;
    /// multi-valued properties match when any element does. Sub-objects (recipients,
    /// attachments) are not reachable through a property getter, so SubObject never matches.
    /// </summary>
    public bool Evaluate(Func<uint, PropValue?> get) => this switch
    {
        And a => a.Items.All(i => i.Evaluate(get)),
        Or o => o.Items.Any(i => i.Evaluate(get)),
        Not n => !n.Inner.Evaluate(get),
        Content c => Present(get(c.Tag)) is { } v && Elements(v).Any(x => ContentMatch(c, x)),
        Property p => Present(get(p.Tag)) is { } v
            && Elements(v).Any(x => CompareResult(p.RelOp, CompareValues(x, p.Value.Value))),
        CompareProps cp => Present(get(cp.Tag1)) is { } v1 && Present(get(cp.Tag2)) is { } v2
            && CompareResult(cp.RelOp, CompareValues(v1.Value, v2.Value)),
        // BMR_EQZ (0): no masked bit set; BMR_NEZ (1): some masked bit set.
        Bitmask b => Present(get(b.Tag))?.Value is { } bits && IsNumber(bits)
            && ((Convert.ToInt64(bits) & b.Mask) == 0) == (b.BitmapRelOp == 0),
        Size s => Present(get(s.Tag)) is { } v && CompareResult(s.RelOp, ValueSize(v).CompareTo((long)s.Bytes)),
        Exist e => Present(get(e.Tag)) is not null,
        SubObject => false,
        Comment c => c.Inner?.Evaluate(get) ?? true,
        Count c => c.Inner.Evaluate(get),
        _ => false,
    };

    private static PropValue? Present(PropValue? v) =>
        v is { } value && value.Value is not null && value.Value is not MapiErrorValue ? value : null;

    /// <summary>The single value, or each element of a multi-valued property.</summary>
    private static IEnumerable<object> Elements(PropValue v)
    {
        if (IsMulti(v.Type) && v.Value is IEnumerable many)
        {
            foreach (var item in many)
                if (item is not null) yield return item;
            yield break;
        }
        yield return v.Value!;
    }
}
