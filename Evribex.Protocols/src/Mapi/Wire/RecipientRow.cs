/*
 * Decodes and encodes recipient rows. Read takes the 16-bit flags, then any fields tied to the
 * address kind, then the optional strings, whose encoding follows the Unicode flag. Last comes a
 * property row over the first columns of the caller's column set. WriteSmtp writes a fixed SMTP
 * header and hands the values to PropertyRowWriter.WriteRow, whose standard and flagged layouts
 * ReadPropertyRow reads back.
 */
namespace Evribex.Protocols.Mapi.Wire;

/// <summary>
/// RecipientRow (MS-OXCDATA 2.8.3).
/// </summary>
public sealed class RecipientRowData
{
    public ushort Flags { get; set; }
    /// <summary>
    /// The address kind is the low three bits of Flags; for example, 0x0213 &amp; 0x0007 gives
    /// 0x0003, which is TypeSmtp.
    /// </summary>
    public int AddressKind => Flags & 0x0007;

    public string? X500Dn { get; set; }
    public byte DisplayType { get; set; }
    public string? AddressType { get; set; }
    public string? EmailAddress { get; set; }
    public string? DisplayName { get; set; }
    public string? SimpleDisplayName { get; set; }
    public string? TransmittableDisplayName { get; set; }
    public byte[]? EntryId { get; set; }
    public byte[]? SearchKey { get; set; }

    public List<PropValue> Properties { get; } = [];
}

public static class RecipientRowCodec
{
    public const ushort TypeX500 = 0x0001;
    public const ushort TypeSmtp = 0x0003;
    public const ushort TypePdl1 = 0x0006;
    public const ushort TypePdl2 = 0x0007;

    public const ushort FlagE = 0x0008;   // EmailAddress
    public const ushort FlagD = 0x0010;   // DisplayName
    public const ushort FlagT = 0x0020;   // TransmittableDisplayName
    public const ushort FlagS = 0x0040;
    public const ushort FlagN = 0x0100;
    public const ushort FlagU = 0x0200;   // Unicode
    public const ushort FlagI = 0x0400;   // SimpleDisplayName
    public const ushort FlagO = 0x8000;   // AddressType present

    public static RecipientRowData Read(ReadOnlySpan<byte> row, IReadOnlyList<uint> columns)
    {
        var r = new MapiReader(row);
        var d = new RecipientRowData { Flags = r.ReadUInt16() };
        bool unicode = (d.Flags & FlagU) != 0;

        // Any other kind, SMTP included, has no fields of its own here, so reading goes straight
        // on to the optional strings.
        switch (d.AddressKind)
        {
            case TypeX500:
                r.ReadByte(); // reserved
                d.DisplayType = r.ReadByte();
                d.X500Dn = r.ReadString8();
                break;
            case TypePdl1 or TypePdl2:
                d.EntryId = r.ReadByteArray(r.ReadCount16());
                d.SearchKey = r.ReadByteArray(r.ReadCount16());
                break;
        }

        // AddressType is conditional on FlagO for recipients without an address type.
        if ((d.Flags & FlagO) != 0 && d.AddressKind == 0) d.AddressType = r.ReadString8();

        // Each string is present only when its flag is set.
        if ((d.Flags & FlagE) != 0) d.EmailAddress = ReadString(ref r, ref unicode);
        if ((d.Flags & FlagD) != 0) d.DisplayName = ReadString(ref r, ref unicode);
        if ((d.Flags & FlagI) != 0) d.SimpleDisplayName = ReadString(ref r, ref unicode);
        if ((d.Flags & FlagT) != 0) d.TransmittableDisplayName = ReadString(ref r, ref unicode);

        // Values are matched to columns in order, so a count of 2 against three columns reads only
        // the first two columns.
        int count = r.ReadUInt16();
        if (count > columns.Count) throw new MapiFormatException("RecipientColumnCount exceeds column set");
        if (count > 0) ReadPropertyRow(ref r, columns.Take(count).ToList(), d.Properties);

        return d;
    }

    /// <summary>
    /// FlagU picks UTF-16 for every optional string in the row; without it, all of them are 8-bit
    /// strings.
    /// </summary>
    static string? ReadString(ref MapiReader rr, ref bool unicode) =>
        unicode ? rr.ReadUnicodeString() : rr.ReadString8();

    /// <summary>PropertyRow (MS-OXCDATA 2.8.1). Values flagged as missing or errors are skipped.</summary>
    public static void ReadPropertyRow(ref MapiReader r, IReadOnlyList<uint> columns, List<PropValue> into)
    {
        // Flag 0 means a standard row, with each value written directly. Flag 1 means a flagged
        // row, with a flag byte before each value.
        byte flag = r.ReadByte();
        if (flag > 1) throw new MapiFormatException("Invalid PropertyRow flag");
        foreach (uint column in columns)
        {
            // With a fixed-type column set, values have no type field inline.
            ushort type = PropType.Of(column);
            if (type == PropType.Unspecified) type = r.ReadUInt16();
            // The inline type comes before the flag byte, the same order in which
            // PropertyRowWriter.WriteRow writes them.
            byte vflag = flag == 1 ? r.ReadByte() : (byte)0;
            switch (vflag)
            {
                case 0x00:
                    // The tag is rebuilt from the column with the type actually read. Values are
                    // read with 16-bit counts.
                    into.Add(new PropValue(PropType.WithType(column, type), PropertyValueCodec.ReadValue(ref r, type)));
                    break;
                case 0x01:
                    // Not found: no value follows.
                    break;
                // The error code is read and dropped, so into can end up shorter than columns and
                // its entries no longer line up with them by position.
                case 0x0A:
                    r.ReadUInt32();
                    break;
                default:
                    throw new MapiFormatException("Invalid FlaggedPropertyValue flag");
            }
        }
    }

    /// <summary>Writes a minimal SMTP recipient row, always declaring Unicode strings.</summary>
    public static void WriteSmtp(MapiWriter w, string email, string? displayName,
        IReadOnlyList<uint> columns, IReadOnlyList<PropValue?> values)
    {
        // These flags combine to 0x031B: an SMTP kind with an email address, a display name and
        // Unicode strings.
        ushort flags = TypeSmtp | FlagE | FlagD | FlagN | FlagU;
        w.WriteUInt16(flags);
        w.WriteUnicodeString(email);
        // A null or empty display name falls back to the email address, so the string that FlagD
        // promises is always written.
        w.WriteUnicodeString(string.IsNullOrEmpty(displayName) ? email : displayName!);
        w.WriteUInt16((ushort)columns.Count);
        // WriteRow runs with its default unicode setting of true. Untyped string columns therefore
        // come out as PtypUnicode, which matches FlagU.
        PropertyRowWriter.WriteRow(w, columns, values);
    }
}
