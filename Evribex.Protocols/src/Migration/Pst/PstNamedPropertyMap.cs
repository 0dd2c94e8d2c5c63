using System.Buffers.Binary;
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Die Named-Property-Map (NID_NAME_TO_ID_MAP) eines PST übersetzt
/// GUID+Kennung bzw. GUID+Name in die materialisierten IDs 0x8000-0xFFFF.
/// <list type="bullet">
/// <item>Knoten 0x61 ist ein PC mit drei Streams: 0x0002 = GUID-Stream
/// (16 Byte je GUID), 0x0003 = Entry-Stream, 0x0004 = String-Stream.</item>
/// <item>Der Entry-Stream hat 8 Byte je Eintrag: dwPropertyId ist die
/// Kennung (lid) oder der Versatz des UTF-16LE-Namens im String-Stream;
/// danach wGuid (Bit 0 = Name, Rest = GUID-Index: 1 = MAPI,
/// 2 = Public Strings, ab 3 Position im GUID-Stream) und wPropIdx.</item>
/// <item>Materialisierte ID = 0x8000 + wPropIdx.</item>
/// </list>
/// </summary>
public sealed class PstNamedPropertyMap
{
    public static readonly Guid PsMapi = new("00020328-0000-0000-C000-000000000046");
    public static readonly Guid PsPublicStrings = new("00020329-0000-0000-C000-000000000046");

    private readonly Dictionary<(Guid Set, int Lid), ushort> _byLid = new();
    private readonly Dictionary<(Guid Set, string Name), ushort> _byName = new();

    public static PstNamedPropertyMap Load(PstNdb ndb)
    {
        var map = new PstNamedPropertyMap();
        // A PST without the map node, or with an unreadable one, gives an empty map, so every
        // lookup returns null.
        if (ndb.GetNode(PstIds.NidNameToIdMap) is not { } namedMap)
            return map;

        PstPropertyContext pc;
        try { pc = new PstPropertyContext(namedMap); }
        catch (PstFormatException) { return map; }

        var guidStream = pc.GetBinary(PstIds.NameIdMapGuidStream) ?? Array.Empty<byte>();
        var entryStream = pc.GetBinary(PstIds.NameIdMapEntryStream) ?? Array.Empty<byte>();
        var stringStream = pc.GetBinary(PstIds.NameIdMapStringStream) ?? Array.Empty<byte>();

        // Each entry is 8 bytes; a trailing fragment shorter than that is ignored, so an empty or
        // missing stream simply yields an empty map.
        for (var offset = 0; offset + 8 <= entryStream.Length; offset += 8)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(entryStream.AsSpan(offset));
            var kind = BinaryPrimitives.ReadUInt16LittleEndian(entryStream.AsSpan(offset + 4));
            var index = BinaryPrimitives.ReadUInt16LittleEndian(entryStream.AsSpan(offset + 6));

            var isName = (kind & 0x0001) != 0;
            // Bit 0 marks a named entry; the remaining 15 bits select the property set.
            var guidIndex = kind >> 1;

            Guid set;
            if (guidIndex == 1) set = PsMapi;
            else if (guidIndex == 2) set = PsPublicStrings;
            else
            {
                // Indexes from 3 upward count into the GUID stream, so index 3 reads bytes 0..15
                // and index 4 reads bytes 16..31.
                var guidPos = (guidIndex - 3) * 16;
                // Index 0 and GUIDs past the end of the stream are skipped rather than guessed.
                if (guidIndex < 3 || guidPos + 16 > guidStream.Length)
                    continue;
                set = new Guid(guidStream.AsSpan(guidPos, 16));
            }

            // Example: wPropIdx 5 gives 0x8005. An index above 0x7FFF wraps around in the ushort
            // cast.
            var materialized = (ushort)(0x8000 + index);

            if (!isName)
            {
                // Bei doppelten Einträgen gewinnt der erste Treffer.
                map._byLid.TryAdd((set, (int)id), materialized);
            }
            else if (id + 4 <= (uint)stringStream.Length)
            {
                // A named entry points at a 4-byte length prefix, followed by that many bytes of
                // UTF-16LE text.
                var length = BinaryPrimitives.ReadUInt32LittleEndian(stringStream.AsSpan((int)id));
                // Names longer than 1024 bytes, or names that run past the string stream, are
                // dropped.
                if (length > 1024 || id + 4 + length > (uint)stringStream.Length)
                    continue;
                var name = Encoding.Unicode.GetString(stringStream, (int)id + 4, (int)length);
                // The first entry for a (set, name) pair wins, as with the lid entries.
                map._byName.TryAdd((set, name), materialized);
            }
        }

        return map;
    }

    /// Gibt die materialisierte Kennung (0x8000 + Index) zurück, falls die
    /// Property über Lid deklariert ist.
    public ushort? Find(Guid set, int lid) => _byLid.TryGetValue((set, lid), out var id) ? id : null;

    /// <summary>
    /// The name lookup is exact and case-sensitive, because the dictionary uses the default string
    /// comparer.
    /// </summary>
    public ushort? Find(Guid set, string name) => _byName.TryGetValue((set, name), out var id) ? id : null;
}
