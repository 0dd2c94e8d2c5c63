namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// Writing a PropertyRow against a known column set (MS-OXCDATA 2.8.1).
/// A flagged row is used whenever any value is missing or an error.
/// </summary>
public static class PropertyRowWriter
{
    // MAPI_E_NOT_FOUND
    private const uint NotFound = 0x8004010F;

    /// <summary>
    /// Adapts a value to the column's declared type. Where the column leaves the type open,
    /// strings are PtypString8 unless the client asked for Unicode.
    /// </summary>
    public static PropValue? Normalize(uint column, PropValue? v, bool unicode)
    {
        // A missing value stays null, and WriteRow writes it as a not-found error cell.
        if (v is null) return null;
        ushort wanted = PropType.Of(column);
        ushort have = v.Value.Type;
        // Error cells pass through unchanged whatever the column type, so their code reaches the
        // wire.
        if (have == PropType.Error) return v;

        if (wanted == PropType.Unspecified)
        {
            if (have == PropType.String8 && unicode)
                return new PropValue(PropType.WithType(v.Value.Tag, PropType.Unicode), v.Value.Value);
            if (have == PropType.Unicode && !unicode)
                return new PropValue(PropType.WithType(v.Value.Tag, PropType.String8), v.Value.Value);
            if (have == PropType.MvString8 && unicode)
                return new PropValue(PropType.WithType(v.Value.Tag, PropType.MvUnicode), v.Value.Value);
            if (have == PropType.MvUnicode && !unicode)
                return new PropValue(PropType.WithType(v.Value.Tag, PropType.MvString8), v.Value.Value);
            return v;
        }

        if (PropertyValueCodec.TryCoerce(v.Value.Value, have, wanted, out var type2, out var value2))
            return new PropValue(PropType.WithType(v.Value.Tag, type2), value2);

        // Types the client asked for but the server cannot produce degrade to a not-found
        // error cell rather than tearing down the whole ROP.
        return PropValue.Error(column, NotFound);
    }

    /// <summary>
    /// Writes a PropertyRow: a standard row when every value is present, otherwise a flagged row.
    /// </summary>
    public static void WriteRow(
        MapiWriter w,
        IReadOnlyList<uint> columns,
        IReadOnlyList<PropValue?> values,
        bool unicode = true)
    {
        // Every value is normalised before anything is written, because the row's leading flag
        // depends on all of them.
        var normalized = new PropValue?[columns.Count];
        bool anyFlagged = false;
        for (int i = 0; i < columns.Count; i++)
        {
            // The values list must have at least as many entries as columns.
            normalized[i] = Normalize(columns[i], values[i], unicode);
            if (normalized[i] is null || normalized[i]!.Value.Type == PropType.Error)
                anyFlagged = true;
        }

        // 0x01 = FlaggedPropertyRow, 0x00 = StandardPropertyRow.
        w.WriteByte(anyFlagged ? (byte)1 : (byte)0);
        for (int i = 0; i < columns.Count; i++)
        {
            // Despite its name, this is true when the column leaves the type open, and only then
            // is a type written inline.
            bool typeFixed = PropType.Of(columns[i]) == PropType.Unspecified;
            var v = normalized[i];
            if (v is null || v.Value.Type == PropType.Error)
            {
                // An inline type written as PtypErrorCode lets a reader with an open-typed column
                // read the 0x0A flag next.
                if (typeFixed) w.WriteUInt16(PropType.Error);
                // Flag 0x0A: an error code follows.
                w.WriteByte(0x0A);
                // A null cell, which has no stored code, writes NotFound.
                w.WriteUInt32(v?.Value is MapiErrorValue me ? me.Code : NotFound);
            }
            else
            {
                if (typeFixed) w.WriteUInt16(v.Value.Type);
                // In a flagged row every cell carries a flag byte; 0x00 marks a present value.
                if (anyFlagged) w.WriteByte(0x00);
                PropertyValueCodec.WriteValue(w, v.Value.Type, v.Value.Value);
            }
        }
    }
}
