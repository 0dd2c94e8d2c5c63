namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// Serialization of PropertyValue.
/// </summary>
public static class PropertyValueCodec
{
    /// <summary>Ticks between 0001-01-01 and 1601-01-01.</summary>
    public const long FileTimeEpochTicks = 504911232000000000L;
    /// <summary>MS-OXCDATA 2.11.1: marks a multi-value instance property type.</summary>
    public const ushort MvInstanceFlag = 0x2000;

    /// <summary>
    /// Times at or before 1601-01-01 write as 0; a later time is first converted to UTC, so a Local
    /// value shifts by its offset before the epoch is subtracted.
    /// </summary>
    public static long ToFileTime(DateTime utc) =>
        utc.Ticks > FileTimeEpochTicks ? utc.ToUniversalTime().Ticks - FileTimeEpochTicks : 0;

    /// <summary>
    /// Zero, negative values and values beyond the range of DateTime are returned as
    /// 1601-01-01 rather than throwing.
    /// </summary>
    public static DateTime FromFileTime(long ft)
    {
        // The upper bound keeps ft + FileTimeEpochTicks from passing DateTime.MaxValue.Ticks,
        // which the DateTime constructor would reject.
        if (ft <= 0 || ft > DateTime.MaxValue.Ticks - FileTimeEpochTicks)
            return new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A value of 1 reads back as one 100-ns tick after 1601-01-01 UTC.
        return new DateTime(ft + FileTimeEpochTicks, DateTimeKind.Utc);
    }

    /// <summary>
    /// A null value writes the type's zero or empty form, so a missing value never throws here;
    /// only an unknown type does.
    /// </summary>
    public static void WriteValue(MapiWriter w, ushort type, object? value, bool wideCounts = false)
    {
        switch (type)
        {
            case PropType.Int16: w.WriteInt16(Convert.ToInt16(value ?? 0)); return;
            case PropType.Int32: w.WriteInt32(Convert.ToInt32(value ?? 0)); return;
            case PropType.Float32: w.WriteSingle(Convert.ToSingle(value ?? 0f)); return;
            case PropType.Float64 or PropType.FloatingTime:
                w.WriteDouble(Convert.ToDouble(value ?? 0d)); return;
            case PropType.Int64 or PropType.Currency:
                w.WriteInt64(Convert.ToInt64(value ?? 0L)); return;
            case PropType.Error:
                w.WriteUInt32(value is MapiErrorValue me ? me.Code : Convert.ToUInt32(value ?? 0u)); return;
            case PropType.Boolean:
                w.WriteByte(value is true ? (byte)1 : (byte)0); return;
            case PropType.String8:
                w.WriteString8(value as string ?? ""); return;
            case PropType.Unicode:
                w.WriteUnicodeString(value as string ?? ""); return;
            case PropType.Time:
                // A non-DateTime value is taken as a ready FILETIME count and written unchanged.
                w.WriteInt64(value is DateTime dt ? ToFileTime(dt) : Convert.ToInt64(value ?? 0L)); return;
            case PropType.Guid:
                w.WriteGuid(value as Guid? ?? Guid.Empty); return;
            // 16-bit COUNT in ROPs; 32-bit inside RestrictionData.
            case PropType.Binary or PropType.ServerId:
                // A null or non-byte[] value writes a zero count with no payload.
                var bin = value as byte[] ?? [];
                WriteCount(w, bin.Length, wideCounts);
                w.WriteBytes(bin);
                return;
            case PropType.Restriction or PropType.RuleAction:
                // Restriction and rule-action values are already encoded, so they go out verbatim
                // with no count prefix.
                w.WriteBytes(value as byte[] ?? []);
                return;
        }

        // Multi-value instance types: written as the underlying single-valued type, as ReadValue reads them.
        if ((type & MvInstanceFlag) != 0 && (type & PropType.MultiFlag) != 0)
        { WriteValue(w, (ushort)(type & ~(MvInstanceFlag | PropType.MultiFlag)), value, wideCounts); return; }
        // This runs after the switch, so a multi-valued type is reached only when no single-valued
        // case matched it.
        if ((type & PropType.MultiFlag) != 0) { WriteMulti(w, type, value, wideCounts); return; }
        if (type == PropType.Unspecified || type == PropType.Null) return;
        throw new MapiFormatException($"Cannot serialize property type 0x{type:X4}");
    }

    /// <summary>16-bit COUNT in ROP payloads, 32-bit COUNT inside RestrictionData.</summary>
    private static void WriteCount(MapiWriter w, int count, bool wide)
    {
        // A wide count casts without a range check; only the 16-bit form rejects lengths above
        // 65535.
        if (wide) w.WriteUInt32((uint)count);
        else if (count > ushort.MaxValue) throw new MapiFormatException("Value too large for 16-bit COUNT");
        else w.WriteUInt16((ushort)count);
    }

    static void WriteMulti(MapiWriter w, ushort type, object? value, bool wideCounts)
    {
        // Strips the multi-value bit, so each element is written as its single-valued type.
        var element = (ushort)(type & ~PropType.MultiFlag);
        // A null or non-list value writes a count of zero.
        var items = value as System.Collections.IList ?? Array.Empty<object>();
        // A single 32-bit value count.
        w.WriteUInt32((uint)items.Count);
        // Elements are written through WriteValue, so null elements get the element type's zero
        // form.
        foreach (var item in items) WriteValue(w, element, item, wideCounts);
    }

    public static object? ReadValue(ref MapiReader r, ushort type, bool wideCounts = false)
    {
        switch (type)
        {
            case PropType.Int16: return r.ReadInt16();
            case PropType.Int32: return r.ReadInt32();
            case PropType.Float32: return r.ReadSingle();
            case PropType.Float64 or PropType.FloatingTime: return r.ReadDouble();
            case PropType.Int64 or PropType.Currency: return r.ReadInt64();
            case PropType.Error: return new MapiErrorValue(r.ReadUInt32());
            case PropType.Boolean: return r.ReadByte() != 0;
            case PropType.String8: return r.ReadString8();
            case PropType.Unicode: return r.ReadUnicodeString();
            case PropType.Time: return FromFileTime(r.ReadInt64());
            case PropType.Guid: return r.ReadGuid();
            case PropType.Binary or PropType.ServerId:
                // The reader checks the count against what remains of the payload before the bytes
                // are read.
                return r.ReadByteArray(wideCounts ? r.ReadCount32() : r.ReadCount16());
            case PropType.Null: return null;
            case PropType.Unspecified:
                return null;

            case PropType.Restriction:
                // The restriction is parsed to find its extent and handed on as its raw bytes.
                int pos = r.Position;
                // Parsing advances the reader past the whole restriction; the returned bytes span
                // from pos to the new position.
                Restriction.Parse(ref r, wideCounts, false);
                return r.Since(pos).ToArray();
            // PtypRuleAction: a count of action blocks, each carrying its own size. The blocks
            // are skipped by size and handed on as raw bytes.
            case PropType.RuleAction:
                int actionsPos = r.Position;
                // minElementSize 3 lets the reader reject a count that the remaining payload could
                // not hold.
                int actions = wideCounts ? r.ReadCount32(minElementSize: 3) : r.ReadCount16(minElementSize: 3);
                for (int i = 0; i < actions; i++)
                {
                    int dataSize = wideCounts ? r.ReadCount32() : r.ReadCount16();
                    // Only the size prefix is honoured; the action contents are not checked.
                    r.Skip(dataSize);
                }
                // The result includes the leading count, so WriteValue can later write it back
                // verbatim.
                return r.Since(actionsPos).ToArray();

            case PropType.MvInt16:
                {
                    // The element size passed to ReadMvCount is the smallest each element can
                    // take, letting an oversized count fail before the array is allocated.
                    int count = ReadMvCount(ref r, wideCounts, 2);
                    var values = new short[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadInt16();
                    return values;
                }
            case PropType.MvInt32:
                {
                    int count = ReadMvCount(ref r, wideCounts, 4);
                    var values = new int[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadInt32();
                    return values;
                }
            case PropType.MvFloat32:
                {
                    int count = ReadMvCount(ref r, wideCounts, 4);
                    var values = new float[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadSingle();
                    return values;
                }
            case PropType.MvFloat64 or PropType.MvFloatingTime:
                {
                    int count = ReadMvCount(ref r, wideCounts, 8);
                    var values = new double[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadDouble();
                    return values;
                }
            case PropType.MvInt64 or PropType.MvCurrency:
                {
                    int count = ReadMvCount(ref r, wideCounts, 8);
                    var values = new long[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadInt64();
                    return values;
                }
            case PropType.MvTime:
                {
                    int count = ReadMvCount(ref r, wideCounts, 8);
                    var values = new DateTime[count];
                    for (int i = 0; i < count; i++) values[i] = FromFileTime(r.ReadInt64());
                    return values;
                }
            case PropType.MvGuid:
                {
                    int count = ReadMvCount(ref r, wideCounts, 16);
                    var values = new Guid[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadGuid();
                    return values;
                }
            case PropType.MvString8:
                {
                    // An 8-bit string is at least its one-byte terminator, hence 1.
                    int count = ReadMvCount(ref r, wideCounts, 1);
                    var values = new string[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadString8();
                    return values;
                }
            case PropType.MvUnicode:
                {
                    int count = ReadMvCount(ref r, wideCounts, 2);
                    var values = new string[count];
                    for (int i = 0; i < count; i++) values[i] = r.ReadUnicodeString();
                    return values;
                }
            case PropType.MvBinary:
                {
                    // The minimum 2 is the 16-bit length prefix, even when wide counts make each
                    // prefix 4 bytes.
                    int count = ReadMvCount(ref r, wideCounts, 2);
                    var values = new byte[count][];
                    for (int i = 0; i < count; i++)
                        values[i] = r.ReadByteArray(wideCounts ? r.ReadCount32() : r.ReadCount16());
                    return values;
                }
        }

        // Multi-value instance types: read as the underlying single-valued type.
        if ((type & MvInstanceFlag) != 0 && (type & PropType.MultiFlag) != 0)
            return ReadValue(ref r, (ushort)(type & ~(MvInstanceFlag | PropType.MultiFlag)), wideCounts);

        // The base single-valued types that fall through are the ones the switch does not handle.
        throw new MapiFormatException($"Unsupported property type 0x{type:X4}");
    }

    /// <summary>
    /// Multi-valued values carry a single 32-bit count. The count is checked against the payload,
    /// since allocating a list from an unchecked 32-bit value is a denial of service.
    /// </summary>
    static int ReadMvCount(ref MapiReader r, bool wide, int minElementSize) =>
        // The 32-bit count form is used regardless of the stream's NSPI/ROP division, so it is
        // checked against the payload only, never folded to 16 bits.
        r.ReadCount32(minElementSize);

    public static PropValue ReadTagged(ref MapiReader r, bool wideCounts = false)
    {
        // The type is taken from the low 16 bits of the tag, so the tag alone decides how the
        // value is read.
        uint tag = r.ReadUInt32();
        return new PropValue(tag, ReadValue(ref r, PropType.Of(tag), wideCounts));
    }

    public static void WriteTagged(MapiWriter w, PropValue v, bool wideCounts = false)
    {
        w.WriteUInt32(v.Tag);
        WriteValue(w, v.Type, v.Value, wideCounts);
    }

    /// <summary>
    /// Checks whether a value stored with one type can be returned as the wanted type. Only the
    /// two string encodings, single- or multi-valued, may stand in for each other.
    /// </summary>
    public static bool TryCoerce(object? value, ushort storedType, ushort wantedType, out ushort effectiveType, out object? effectiveValue)
    {
        effectiveValue = value; effectiveType = storedType;
        // PtypUnspecified means any stored type is acceptable and is returned unchanged.
        if (wantedType == PropType.Unspecified || wantedType == storedType) return true;
        // Only the type changes; the value stays the same string, and the writer encodes it in the
        // new form.
        if (PropType.IsString(wantedType) && PropType.IsString(storedType)) { effectiveType = wantedType; return true; }
        // The multi-valued counterparts of the two string encodings.
        if ((wantedType == PropType.MvString8 && storedType == PropType.MvUnicode)
            || (wantedType == PropType.MvUnicode && storedType == PropType.MvString8))
        { effectiveType = wantedType; return true; }
        // Any other mismatch is refused, and the caller decides what to return instead.
        return false;
    }
}
