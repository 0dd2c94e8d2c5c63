/*
 * Decides matches for leaf restrictions against property values. ContentMatch applies a Content
 * node's fuzzy flags to a string or byte array. CompareValues orders two values of possibly
 * different kinds, and CompareResult turns the sign of that ordering into a relop verdict. All
 * three are static helpers with no shared state.
 */
namespace Evribex.Protocols.Mapi.Wire;

public abstract partial record Restriction : IEquatable<Restriction>
{
    private static bool ContentMatch(Content ct, object value)
    {
        // Either of these two FuzzyHigh bits switches string matching to ordinal case-insensitive
        // comparison; binary matching ignores this flag.
        var ignoreCase = (ct.FuzzyHigh & 0x0001) != 0 || (ct.FuzzyHigh & 0x0004) != 0;
        // Only the low two bits are kept, so mode 3 falls into the default arm and behaves as a
        // prefix match.
        var mode = ct.FuzzyLow & 0x0003;   // FL_FULLSTRING=0, FL_SUBSTRING=1, FL_PREFIX=2
        var strVal = value as string;
        if (strVal != null && ct.Value.Value is string pat)
        {
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool hit = mode switch { 0 => strVal.Equals(pat, cmp), 1 => strVal.Contains(pat, cmp), _ => strVal.StartsWith(pat, cmp) };
            return hit;
        }
        if (value is byte[] bin && ct.Value.Value is byte[] pat2)
        {
            bool hit = mode switch { 0 => bin.AsSpan().SequenceEqual(pat2), 1 => bin.AsSpan().IndexOf(pat2) >= 0, _ => bin.AsSpan().StartsWith(pat2) };
            return hit;
        }
        // A null value, a value of another kind, or a string paired with a binary pattern (or the
        // reverse) never matches.
        return false;
    }

    /// <summary>Applies a relop to a comparison result; RE and unknown relops never match.</summary>
    private static bool CompareResult(byte relOp, int cmp) => relOp switch
    {
        RelLt => cmp < 0,
        RelLe => cmp <= 0,
        RelGt => cmp > 0,
        RelGe => cmp >= 0,
        RelEq => cmp == 0,
        RelNe => cmp != 0,
        _ => false,
    };

    /// <summary>Orders two property values: numbers numerically (across widths), strings ordinally case-insensitively
    /// (MAPI string comparison default); other kinds fall back to ordinal text order, and to 1 when that is equal.</summary>
    public static int CompareValues(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        switch (a)
        {
            case string asz when b is string bsz: return string.Compare(asz, bsz, StringComparison.OrdinalIgnoreCase);
            case byte[] ab when b is byte[] bb: return ab.AsSpan().SequenceCompareTo(bb);
            case DateTime ad when b is DateTime bd: return ad.CompareTo(bd);
            case bool ab2 when b is bool bb2: return ab2.CompareTo(bb2);
            case Guid ag when b is Guid bg: return ag.CompareTo(bg);
            // An error value compares greater than anything non-null, including another error
            // value.
            case MapiErrorValue: return 1;
        }
        if (IsNumber(a) && IsNumber(b)) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        // Mixed kinds compare by ordinal text. When the texts are equal the result is forced to 1,
        // so for example int 5 against string "5" yields 1 rather than 0.
        return string.CompareOrdinal(a.ToString(), b.ToString()) is var s && s != 0 ? s : 1;
    }

    private static bool IsNumber(object o) =>
        o is short or int or long or float or double or ushort or uint or ulong or byte;
}
