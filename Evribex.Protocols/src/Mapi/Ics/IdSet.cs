/*
 * Holds sets of 48-bit counter values grouped by replica GUID and stores them as sorted, merged
 * inclusive ranges. It also converts them to and from a compact byte encoding. AddRange and
 * FromValues keep each replica's list ordered and non-overlapping through Normalize, and Contains
 * relies on that for its binary search. Parse reads a replica key followed by a GLOBSET for each
 * entry and feeds the decoded ranges through AddRange, while Serialize writes each non-empty list
 * back with WriteGlobSet. The GLOBSET codec keeps a stack of shared high-order bytes, so later
 * commands only carry the low bytes.
 */
namespace Evribex.Protocols.Mapi.Ics;

using System.Buffers;

/// <summary>
/// An IDSET: for each replica (GUID or 16-bit replica id) a list of disjoint GLOBSET
/// ranges. Parsing caps the number of ranges per GLOBSET at MaxRangesPerGlobSet
/// to guard against corrupt data.
/// </summary>
public sealed class IdSet
{
    public const int MaxRangesPerGlobSet = 1_000_000;

    /// <summary>
    /// Each list is kept sorted by Low, with overlapping or touching ranges merged.
    /// </summary>
    private readonly Dictionary<Guid, List<GlobRange>> _byGuid = new();

    public IEnumerable<Guid> Replicas => _byGuid.Keys;

    /// <summary>
    /// An unknown replica yields a fresh empty list rather than null.
    /// </summary>
    public IReadOnlyList<GlobRange> RangesOf(Guid replica) =>
        _byGuid.TryGetValue(replica, out var list) ? list : new List<GlobRange>();

    public void Add(Guid replica, long globCnt) => AddRange(replica, globCnt, globCnt);

    public void AddRange(Guid replica, long low, long high)
    {
        // An inverted range is ignored silently rather than rejected.
        if (low > high) return;
        if (!_byGuid.TryGetValue(replica, out var list)) _byGuid[replica] = list = new List<GlobRange>();
        list.Add(new GlobRange(low, high));
        Normalize(list);
    }

    /// <summary>
    /// Binary search over sorted, disjoint ranges. With [1,3],[7,9] and 5, mid 0 sets lo=1, then
    /// mid 1 sets hi=0, so the result is false.
    /// </summary>
    public bool Contains(Guid replica, long globCnt)
    {
        if (!_byGuid.TryGetValue(replica, out var list)) return false;
        int lo = 0, hi = list.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (globCnt < list[mid].Low) hi = mid - 1;
            else if (globCnt > list[mid].High) lo = mid + 1;
            else return true;
        }
        return false;
    }

    public static IdSet FromValues(Guid replica, IEnumerable<long> values)
    {
        var set = new IdSet();
        // Values become single-value ranges, and Normalize then folds runs such as 4,5,6 into
        // [4,6].
        var list = values.Distinct().OrderBy(v => v).Select(v => new GlobRange(v, v)).ToList();
        if (list.Count > 0) { set._byGuid[replica] = list; Normalize(list); }
        return set;
    }

    private static void Normalize(List<GlobRange> list)
    {
        list.Sort((a, b) => a.Low.CompareTo(b.Low));
        var merged = new List<GlobRange>(list.Count);
        foreach (var r in list)
        {
            // Merges when the next range overlaps or is adjacent: [1,3] then [4,6] becomes [1,6],
            // while [1,3] and [5,6] stay apart.
            if (merged.Count > 0 && r.Low <= merged[^1].High + 1) merged[^1] = new GlobRange(merged[^1].Low, Math.Max(merged[^1].High, r.High));
            else merged.Add(r);
        }
        // Refills the caller's list in place, so the dictionary entry keeps referring to the same
        // list.
        list.Clear();
        list.AddRange(merged);
    }

    public static IdSet Parse(ReadOnlySpan<byte> data, bool replGuidForm, Func<ushort, Guid>? replIdToGuid = null)
    {
        var set = new IdSet();
        var r = new Wire.MapiReader(data);
        for (var entries = 0; !r.AtEnd;)
        {
            // At most 1024 replica entries are accepted per IDSET.
            if (++entries > 1024) throw new Wire.MapiFormatException("Too many IDSET entries");
            // Without a mapping callback, every 16-bit replica id maps to Guid.Empty, so all
            // entries merge under one key.
            var replica = replGuidForm ? r.ReadGuid() : (replIdToGuid ?? (_ => Guid.Empty))(r.ReadUInt16());
            foreach (var range in ParseGlobSet(ref r)) set.AddRange(replica, range.Low, range.High);
        }
        return set;
    }

    public static List<GlobRange> ParseGlobSet(ref Wire.MapiReader r)
    {
        var result = new List<GlobRange>();
        var stack = new List<byte[]>();
        // Counts stacked bytes, not entries: pushes of 2 and 3 bytes give depth 5.
        int Depth() => stack.Sum(v => v.Length);
        // Concatenates the stacked bytes big-endian and shifts them past the bytes still to come.
        // For example, stack 01 02 03 04 with shift 2 gives 0x010203040000.
        long Prefix(int extraBytesShift)
        {
            long v = 0;
            foreach (var arr in stack) foreach (var b in arr) v = (v << 8) | b;
            return v << (8 * extraBytesShift);
        }
        while (true)
        {
            var cmd = r.ReadByte();
            if (cmd == 0x00)
            {
                if (stack.Count != 0) throw new Wire.MapiFormatException("GLOBSET ended with a non-empty stack");
                return result;
            }
            // Checked before each command rather than after each addition, so one bitmask can add
            // up to nine ranges past the cap.
            if (result.Count > MaxRangesPerGlobSet) throw new Wire.MapiFormatException("GLOBSET too large");
            switch (cmd)
            {
                case >= 0x01 and <= 0x06:
                {
                    // The command value itself is the number of bytes pushed, and the stack never
                    // holds more than six bytes.
                    if (Depth() + cmd > 6) throw new Wire.MapiFormatException("GLOBSET stack overflow");
                    var bytes = r.ReadByteArray(cmd);
                    stack.Add(bytes);
                    if (Depth() == 6) // a complete 48-bit value: single-value range
                    {
                        long v = Prefix(0);
                        result.Add(new GlobRange(v, v));
                        // Popped at once, so a full-width push leaves the stack unchanged and
                        // needs no POP.
                        stack.RemoveAt(stack.Count - 1);
                    }
                    break;
                }
                case 0x50: // POP
                    if (stack.Count == 0) throw new Wire.MapiFormatException("GLOBSET pop on empty stack");
                    stack.RemoveAt(stack.Count - 1);
                    break;
                case 0x42: // BITMASK
                {
                    if (Depth() != 5) throw new Wire.MapiFormatException("GLOBSET bitmask needs 5 stack bytes");
                    byte last = r.ReadByte(), mask = r.ReadByte();
                    long prefix = Prefix(1);
                    result.Add(new GlobRange(prefix | last, prefix | last));
                    // Bit i marks the value start+1+i. With last 0x10 and mask 0x05, the values
                    // are 0x10, 0x11 and 0x13.
                    for (int i = 0; i < 8; i++) if ((mask & (1 << i)) != 0)
                    {
                        long v = (prefix | last) + 1 + i;
                        result.Add(new GlobRange(v, v));
                    }
                    break;
                }
                case 0x52: // RANGE
                {
                    // Low and high each carry the bytes the stack lacks; at depth 4, that is two
                    // bytes each.
                    int need = 6 - Depth();
                    if (need <= 0) throw new Wire.MapiFormatException("GLOBSET range with full stack");
                    // Big-endian integer of the next `need` bytes.
                    long low = 0, high = 0;
                    foreach (byte b in r.ReadBytes(need)) low = (low << 8) | b;
                    foreach (byte b in r.ReadBytes(need)) high = (high << 8) | b;
                    if (low > high) throw new Wire.MapiFormatException("GLOBSET range low > high");
                    // Shifting the prefix past those bytes lets the OR place low and high beneath
                    // it.
                    long prefix = Prefix(need);
                    result.Add(new GlobRange(prefix | low, prefix | high));
                    break;
                }
                default:
                    throw new Wire.MapiFormatException($"Unknown GLOBSET command 0x{cmd:X2}");
            }
        }
    }

    /// <summary>
    /// Each range pushes and pops its own prefix, so the stack is empty between ranges and at the
    /// final 0x00, which ParseGlobSet requires.
    /// </summary>
    public static void WriteGlobSet(Wire.MapiWriter w, IReadOnlyList<GlobRange> ranges)
    {
        Span<byte> ceAll = stackalloc byte[6], ceHigh = stackalloc byte[6];
        foreach (var range in ranges)
        {
            MapiIds.WriteGlobCnt(ceAll, range.Low);
            MapiIds.WriteGlobCnt(ceHigh, range.High);
            // A single value goes out as a six-byte push, which the parser turns into a range and
            // pops by itself.
            if (range.Low == range.High)
            {
                w.WriteByte(0x06);
                w.WriteBytes(ceAll);
                continue;
            }
            int common = 0; // up to 5 common leading bytes of the 48-bit representation
            while (common < 5 && ceAll[common] == ceHigh[common]) common++;
            // The cap of five leaves at least one byte for RANGE, because the parser rejects a
            // range on a full stack. When the two six-byte forms share five leading bytes, RANGE
            // carries one byte for low and one for high.
            if (common > 0)
            {
                w.WriteByte((byte)common);
                w.WriteBytes(ceAll.Slice(0, common));
            }
            w.WriteByte(0x52); // RANGE
            w.WriteBytes(ceAll.Slice(common));
            w.WriteBytes(ceHigh.Slice(common));
            // Pops only when a prefix was pushed, so the next range starts from an empty stack.
            if (common > 0) w.WriteByte(0x50); // POP
        }
        w.WriteByte(0x00);
    }

    public byte[] Serialize(bool replGuidForm, Func<Guid, ushort>? guidToReplId = null)
    {
        var w = new Wire.MapiWriter(256);
        foreach (var (replica, ranges) in _byGuid)
        {
            // Skipping empty lists avoids writing a replica key with no ranges behind it.
            if (ranges.Count == 0) continue;
            if (replGuidForm) w.WriteGuid(replica);
            else w.WriteUInt16((guidToReplId ?? (_ => (ushort)1))(replica));
            WriteGlobSet(w, ranges);
        }
        return w.ToArray();
    }
}
