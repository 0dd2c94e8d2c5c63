namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// Composite codecs shared by MS-NSPI and MS-OXCSTOR: LargePropTagArray, tagged address book
/// property values, property value lists and property rows.
/// </summary>
public static class AddressBookCodec
{
    public const int MaxTags = 100_000; // MUST be able to process ≥ 100,000 (both specs)

    public static uint[] ReadLargeTagArray(ref MapiReader r)
    {
        var count = r.ReadUInt32();
        // The product is widened to ulong so a count near uint.MaxValue cannot overflow, and a
        // count larger than the remaining bytes is rejected before any array is allocated.
        if (count > MaxTags || (ulong)count * 4 > (ulong)r.Remaining)
            throw new MapiFormatException("PropertyTagCount out of range");
        return r.ReadUInt32Array((int)count);
    }

    public static void WriteLargeTagArray(MapiWriter w, IReadOnlyList<uint> tags)
    {
        w.WriteUInt32((uint)tags.Count);
        foreach (var t in tags) w.WriteUInt32(t);
    }

    // --- Single values

    /// <summary>Types that carry a per-value prefix byte: string, binary and multi-valued.</summary>
    private static bool HasValuePrefix(ushort type) =>
        type is 0x001E or 0x001F or 0x0102 || (type & 0x1000) != 0; // string / binary / multi-valued

    public static void WriteValue(MapiWriter w, ushort type, object? value)
    {
        // A multi-value instance type is written as its base type, as ReadValue reads it.
        if ((type & 0x2000) != 0 && (type & 0x1000) != 0)
            type = (ushort)(type & ~0x3000);
        // Fixed-size types have no prefix byte, so null cannot be represented for them.
        if (!HasValuePrefix(type)) { PropertyValueCodec.WriteValue(w, type, value!); return; }
        if (value is null) { w.WriteByte(0x00); return; } // 0x00 = no value
        w.WriteByte(0xFF);
        if ((type & 0x1000) == 0) { PropertyValueCodec.WriteValue(w, type, value); return; }
        // Multi-valued: count, then each element; string and binary elements carry their own prefix
        var elem = (ushort)(type & ~0x1000);
        // A value that is not a list is written as an empty multi-valued property rather than
        // failing.
        var list = value as System.Collections.IList ?? Array.Empty<object>();
        w.WriteUInt32((uint)list.Count);
        var stringElem = elem is 0x001E or 0x001F or 0x0102;
        foreach (var e in list)
        {
            // Elements are written without a null check; each string or binary element gets 0xFF,
            // the present-value marker.
            if (stringElem) w.WriteByte(0xFF);
            PropertyValueCodec.WriteValue(w, elem, e!);
        }
    }

    public static object? ReadValue(ref MapiReader r, ushort type)
    {
        // A type with both the array bit (0x2000) and the multi-valued bit (0x1000) is read as its base type.
        if ((type & 0x2000) != 0 && (type & 0x1000) != 0)
            type = (ushort)(type & ~0x3000);
        if (!HasValuePrefix(type))
            return PropertyValueCodec.ReadValue(ref r, type);
        if (r.ReadByte() == 0) return null; // no value
        if ((type & 0x1000) == 0) return PropertyValueCodec.ReadValue(ref r, type);
        var elem = (ushort)(type & ~0x1000);
        // The argument gives a minimum byte size per element, so a count too large for the
        // remaining bytes is refused before the list is allocated.
        var count = r.ReadCount32(1);
        var stringElem = elem is 0x001E or 0x001F or 0x0102;
        var items = new List<object?>(count);
        for (var i = 0; i < count; i++)
        {
            // A null element is kept as a placeholder so positions in the list still match the
            // wire order.
            if (stringElem && r.ReadByte() == 0) { items.Add(null); continue; }
            items.Add(PropertyValueCodec.ReadValue(ref r, elem));
        }
        // String and binary arrays replace null elements with empty values so callers get a
        // non-null typed array.
        return elem switch
        {
            0x001E or 0x001F => items.Select(x => (x as string) ?? "").ToArray(),
            0x0102 => items.Select(x => (x as byte[]) ?? Array.Empty<byte>()).ToArray(),
            _ => items.ToArray(),
        };
    }

    // --- Tagged values: property tag followed by the value ----------

    public static void WriteTaggedValue(MapiWriter w, PropValue v)
    {
        w.WriteUInt32(v.Tag);
        WriteValue(w, v.Type, v.Value);
    }

    public static PropValue ReadTaggedValue(ref MapiReader r)
    {
        var tag = r.ReadUInt32();
        return new PropValue(tag, ReadValue(ref r, PropType.Of(tag)));
    }

    public static void WriteValueList(MapiWriter w, IReadOnlyList<PropValue> values)
    {
        w.WriteUInt32((uint)values.Count);
        foreach (var v in values) WriteTaggedValue(w, v);
    }

    // --- PropertyRow ---------
    // Flag byte (1 when any column is missing or an error), then one entry per column with
    // no count prefix. In a flagged row each value is preceded by a 0x00 flag byte, and a
    // missing or error column is written as 0x0A followed by its error code.
    public static void WriteRow(MapiWriter w, IReadOnlyList<uint> columns, IReadOnlyList<PropValue?> values, bool unicode)
    {
        var normalized = new PropValue?[columns.Count];
        var hasError = false;
        for (var i = 0; i < columns.Count; i++)
        {
            normalized[i] = PropertyRowWriter.Normalize(columns[i], values[i], unicode);
            // The flag has to be known before any column is written, so this first pass is
            // required and cannot be merged with the writing loop.
            hasError |= normalized[i] is null || normalized[i]!.Value.Type == 0x000A;
        }
        w.WriteByte((byte)(hasError ? 1 : 0));
        for (var i = 0; i < columns.Count; i++)
        {
            // Columns requested as PT_UNSPECIFIED carry the actual value type ahead of the entry.
            var absent = PropType.Of(columns[i]) == 0x0000;
            var v = normalized[i];
            if (v is null || v.Value.Type == 0x000A)
            {
                // A PT_UNSPECIFIED column carries the error type 0x000A ahead of the flag byte,
                // because the reader has no other way to know the entry holds an error.
                if (absent) w.WriteUInt16(0x000A);
                w.WriteByte(0x0A); // flag: error code follows
                w.WriteUInt32(v?.Value is MapiErrorValue err ? err.Code : 0x8004010Fu); // MAPI_E_NOT_FOUND
            }
            else
            {
                if (absent) w.WriteUInt16(v.Value.Type);
                // The 0x00 flag is written only in a flagged row; an unflagged row holds bare
                // values.
                if (hasError) w.WriteByte(0x00); // flag: value follows
                WriteValue(w, v.Value.Type, v.Value.Value);
            }
        }
    }
}
