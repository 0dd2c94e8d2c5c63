/*
 * Gives typed access to property values and builds the property-context variant on top of a node
 * heap. PstPropertyBag leaves lookup to subclasses through TryGetValue and PropertyIds. It
 * converts the raw type-plus-bytes pair into strings, integers, flags, times, binaries and
 * multi-valued lists, returning null or an empty list when the ID is missing or the type does not
 * fit. PstPropertyContext reads the heap's tree once in its constructor into an ID map and
 * resolves values lazily. Named lookups first map a set and LID or name to an ID through NameMap.
 */
using System.Buffers.Binary;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Ein aufgelöster Wert: Eigenschaftstyp plus Rohdaten.</summary>
public readonly record struct PstPropValue(ushort Type, byte[] Data);

/// <summary>
/// Gemeinsames Eigenschaftszugriffs-Modell für Nachricht, Ordnerinhalt
/// und Kontakt/Termin: typisierte Getter mit ANSI/Unicode- und HENTRY-Auflösung sowie
/// benannten Eigenschaften über eine optionale <see cref="PstNamedPropertyMap"/>.
/// </summary>
public abstract class PstPropertyBag
{
    /// <summary>
    /// This stays null until assigned; the getter then falls back to the default encoding, so
    /// assigning null restores the default.
    /// </summary>
    private System.Text.Encoding? _ansi;

    /// <summary>ANSI-Codierung (Standard: <see cref="PstEncodings.Default"/>).</summary>
    public System.Text.Encoding AnsiEncoding
    {
        get => _ansi ?? PstEncodings.Default;
        set => _ansi = value;
    }

    /// <summary>Benannten Eigenschaften (<see cref="Named"/>).</summary>
    public PstNamedPropertyMap? NameMap { get; init; }

    public abstract bool TryGetValue(ushort id, out PstPropValue value);
    public abstract IEnumerable<ushort> PropertyIds { get; }

    public bool Has(ushort id) => TryGetValue(id, out _);

    public string? GetString(ushort id)
    {
        if (!TryGetValue(id, out var v)) return null;
        // String8 and Binary both decode with AnsiEncoding, and Unicode drops a trailing odd byte
        // before decoding. Every result is cut at its first NUL.
        return v.Type switch
        {
            PstPropType.String8 => TrimNul(AnsiEncoding.GetString(v.Data)),
            PstPropType.Unicode => TrimNul(System.Text.Encoding.Unicode.GetString(v.Data, 0, v.Data.Length & ~1)),
            PstPropType.Binary => TrimNul(AnsiEncoding.GetString(v.Data)),
            _ => null
        };
    }

    public int? GetInt32(ushort id)
    {
        if (!TryGetValue(id, out var v)) return null;
        // Each case needs enough bytes or yields null. Int16 is sign-extended, Boolean returns its
        // raw byte, and Int64 keeps only its low 32 bits.
        return v.Type switch
        {
            PstPropType.Int32 or PstPropType.Error when v.Data.Length >= 4
                => BinaryPrimitives.ReadInt32LittleEndian(v.Data),
            PstPropType.Int16 when v.Data.Length >= 2
                => BinaryPrimitives.ReadInt16LittleEndian(v.Data),
            PstPropType.Boolean when v.Data.Length >= 1 => v.Data[0],
            PstPropType.Int64 when v.Data.Length >= 8 => (int)BinaryPrimitives.ReadInt64LittleEndian(v.Data),
            _ => null
        };
    }

    public long? GetInt64(ushort id)
    {
        if (!TryGetValue(id, out var v)) return null;
        if (v.Type == PstPropType.Int64 && v.Data.Length >= 8)
            return BinaryPrimitives.ReadInt64LittleEndian(v.Data);
        // Other types fall back to GetInt32, which repeats the lookup.
        return GetInt32(id);
    }

    public bool? GetBool(ushort id)
    {
        // An empty value gives null. Non-Boolean types count as true when their 32-bit reading is
        // nonzero.
        if (!TryGetValue(id, out var v) || v.Data.Length is 0) return null;
        if (v.Type == PstPropType.Boolean) return v.Data[0] != 0;
        return GetInt32(id) is { } i ? i != 0 : null;
    }

    public DateTimeOffset? GetTime(ushort id)
    {
        if (!TryGetValue(id, out var v) || v.Data.Length < 8) return null;
        // Only Int64 or SysTime values of at least 8 bytes reach FromFileTime; other types give
        // null.
        return v.Type is PstPropType.Int64 or PstPropType.SysTime
            ? PstEncodings.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(v.Data))
            : null;
    }

    public byte[]? GetBinary(ushort id)
    {
        if (!TryGetValue(id, out var v)) return null;
        return v.Type is PstPropType.Binary or PstPropType.String8 or PstPropType.Unicode or PstPropType.Object
            ? v.Data
            : null;
    }

    /// <summary>Mehrwertige Zeichenkettenwerte; bei einem einzelnen Wert: dieser.</summary>
    public IReadOnlyList<string> GetMultiString(ushort id)
    {
        if (!TryGetValue(id, out var v)) return Array.Empty<string>();
        // A single-valued string comes back as a one-element list, decoded the same way as in
        // GetString.
        if (v.Type is PstPropType.Unicode or PstPropType.String8)
            return [GetString(id)!];
        // Multi-valued types are the base type combined with MultiFlag, and any other type gives
        // an empty list.
        bool unicode = v.Type == (PstPropType.MultiFlag | PstPropType.Unicode);
        if (!unicode && v.Type != (PstPropType.MultiFlag | PstPropType.String8)) return Array.Empty<string>();
        var parts = SplitMulti(v.Data);
        return parts.Select(p => TrimNul(unicode
            ? System.Text.Encoding.Unicode.GetString(p, 0, p.Length & ~1)
            : AnsiEncoding.GetString(p))).ToList();
    }

    /// <summary>Mehrwertige Binärwerte (z. B. Fortschrittssätze).</summary>
    public IReadOnlyList<byte[]> GetMultiBinary(ushort id)
    {
        if (!TryGetValue(id, out var v) || v.Type != (PstPropType.MultiFlag | PstPropType.Binary)) return Array.Empty<byte[]>();
        return SplitMulti(v.Data);
    }

    /// <summary>PT_MV_-Blob: Anzahl, Offsets, konkatenierte Einzelwerte.</summary>
    private static List<byte[]> SplitMulti(byte[] d)
    {
        var result = new List<byte[]>();
        if (d.Length < 4)
            return result;
        // The blob starts with a 32-bit count, followed by one 32-bit start offset per value. Each
        // value ends where the next starts, and the last ends at the blob's end. With count 2,
        // offsets 12 and 16, and a 20-byte blob, the parts are bytes 12–15 and 16–19.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(d);
        // The count is capped at 100 000 and the offset table must fit in the blob; the long
        // multiplication keeps this size check from overflowing.
        if (count > 100_000 || 4 + (long)count * 4 > d.Length)
            throw new PstFormatException("Ungültiger Mehrfachwert.");
        for (int i = 0; i < count; i++)
        {
            int start = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4 + i * 4));
            int end = i + 1 < count ? (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8 + i * 4)) : d.Length;
            // Offsets of 2^31 or more turn negative in the int cast and are rejected here, along
            // with reversed or overlong ranges.
            if (start < 0 || end < start || end > d.Length)
                throw new PstFormatException("Ungültiger Mehrfachwert-Offset.");
            result.Add(d[start..end]);
        }
        return result;
    }

    // - Benannte Eigenschaften

    /// <summary>Bezeichner einer benannten Eigenschaft der <see cref="NameMap"/> (falls vorhanden).</summary>
    public ushort? Named(Guid set, int lid) => NameMap?.Find(set, lid);

    public ushort? Named(Guid set, string name) => NameMap?.Find(set, name);

    /// <summary>
    /// Without a NameMap, or for an unknown name, these helpers return null before any value
    /// lookup.
    /// </summary>
    public string? GetNamedString(Guid set, int lid) => Named(set, lid) is { } id ? GetString(id) : null;
    public int? GetNamedInt32(Guid set, int lid) => Named(set, lid) is { } id ? GetInt32(id) : null;
    public bool? GetNamedBool(Guid set, int lid) => Named(set, lid) is { } id ? GetBool(id) : null;
    public DateTimeOffset? GetNamedTime(Guid set, int lid) => Named(set, lid) is { } id ? GetTime(id) : null;
    public byte[]? GetNamedBinary(Guid set, int lid) => Named(set, lid) is { } id ? GetBinary(id) : null;

    private static string TrimNul(string s)
    {
        int i = s.IndexOf('\0');
        return i < 0 ? s : s[..i];
    }
}

/// <summary>
/// Eigenschaftskontext (Kontextknoten = Nachrichtenobjekt/Anlagenobjekt/Ordner, HNID 0x1F,
/// MS-PST 2.3.3.x): BTH mit Eigenschafts-ID→[Typ][HNID/Wert].
/// </summary>
public sealed class PstPropertyContext : PstPropertyBag
{
    private readonly PstHeap _heap;
    private readonly Dictionary<ushort, (ushort Type, uint Value)> _props = [];
    private readonly Dictionary<ushort, PstPropValue> _cache = [];

    public PstPropertyContext(PstNode node)
    {
        _heap = new PstHeap(node, 0xBC);
        // The tree under the user root maps each 2-byte property ID to 6 bytes: a 16-bit type and
        // a 32-bit value or HNID. A limit from the node's database caps the record count.
        foreach (var (key, data) in PstBth.ReadAll(_heap, _heap.UserRoot, node.Ndb.Limits.MaxProperties))
        {
            if (key.Length != 2 || data.Length != 6)
                throw new PstFormatException("Ungültiger Eintrag im Eigenschaftskontext.");
            var id = BinaryPrimitives.ReadUInt16LittleEndian(key);
            // A repeated ID overwrites the earlier entry, so the last record wins.
            _props[id] = (BinaryPrimitives.ReadUInt16LittleEndian(data), BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2)));
        }
    }

    public PstNode Node => _heap.Node;
    public override IEnumerable<ushort> PropertyIds => _props.Keys;
    public ushort? TypeOf(ushort id) => _props.TryGetValue(id, out var p) ? p.Type : null;

    public override bool TryGetValue(ushort id, out PstPropValue value)
    {
        // Cached values return without touching the heap again.
        if (_cache.TryGetValue(id, out value)) return true;
        if (!_props.TryGetValue(id, out var raw))
        {
            value = default;
            return false;
        }
        byte[] data;
        int fixedSize = PstPropType.FixedSize(raw.Type);
        // Types of up to four bytes are stored inline in the 32-bit value, little-endian. For
        // example, an Int16 with value 5 yields the bytes 05 00.
        if (fixedSize is > 0 and <= 4)
        {
            var tmp = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(tmp, raw.Value);
            data = tmp[..fixedSize];
        }
        else if (raw.Type == PstPropType.Object)
        {
            data = _heap.GetHnid(raw.Value);
        }
        else
        {
            data = _heap.GetHnid(raw.Value); // NID → Subknoten, HID → Heap
        }
        value = new PstPropValue(raw.Type, data);
        // Only values under 64 KiB are cached, so larger ones are resolved from the heap or
        // subnode again on each call.
        if (data.Length < 64 * 1024) _cache[id] = value;
        return true;
    }

    /// <summary>Objekteigenschaft (PtypObject) als Kontextknoten (z. B. Anlagenobjekte).</summary>
    public PstNode? GetObjectNode(ushort id)
    {
        // Missing, non-Object or zero values give null instead of throwing.
        if (!_props.TryGetValue(id, out var p) || p.Type != PstPropType.Object || p.Value == 0)
            return null;
        byte[] data = _heap.GetHnid(p.Value);
        if (data.Length < 4) return null;
        // The first four bytes of the object's data are read as a NID and looked up among this
        // node's subnodes.
        uint nid = BinaryPrimitives.ReadUInt32LittleEndian(data);
        return Node.GetSubnode(nid);
    }
}
