/*
 * Resolves references inside a node's heap and walks the sorted key trees stored in such heaps.
 * PstHeap checks the first page's signature and client signature. Get turns a HID into a slice of
 * one page through that page's allocation directory, and GetHnid also follows non-HID values into
 * subnodes. PstBth reads a tree header from any allocation reader, validates its key size, record
 * size and depth, and walks depth-first from the root to the leaf records, returning pairs in
 * stored order. Malformed structures raise PstFormatException, while zero references yield empty
 * results.
 */
using System.Buffers.Binary;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Ein Heap-auf-Knoten (MS-PST 2.3.1): <c>HID</c> adressiert mit Block-Index und
/// Zuordnungsindex in das Seitenverzeichnis der ersten Seite des Knotens, Daten ab Offset 4.
/// </summary>
public sealed class PstHeap
{
    private readonly IReadOnlyList<byte[]> _pages;

    public PstHeap(PstNode node, byte expectedClientSig)
    {
        Node = node;
        _pages = node.Blocks;
        if (_pages.Count == 0)
            throw new PstFormatException("Leerer Heap-Knoten.");
        var first = _pages[0];
        // The first page needs at least 12 bytes: byte 2 must be the fixed signature, byte 3
        // carries the client signature checked next, and bytes 4–7 hold the user root HID.
        if (first.Length < 12 || first[2] != 0xEC)
            throw new PstFormatException("Ungültiger Heap-Knoten (Signatur).");
        ClientSig = first[3];
        if (ClientSig != expectedClientSig)
            throw new PstFormatException($"Unerwarteter Heap-Typ 0x{ClientSig:X2}.");
        UserRoot = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(4));
    }

    public PstNode Node { get; }
    public byte ClientSig { get; }
    public uint UserRoot { get; }

    /// <summary>
    /// A HNID whose low five bits are zero is a HID; GetHnid treats any other nonzero value as a
    /// subnode NID.
    /// </summary>
    public static bool IsHid(uint hnid) => (hnid & 0x1F) == 0;

    /// <summary>Gibt den Speicher einer HID (Lesesicht in die Heap-Seite).</summary>
    public ReadOnlySpan<byte> Get(uint hid)
    {
        if (hid == 0) return default;
        if (!IsHid(hid)) throw new PstFormatException("Erwartete HID, erhielt NID.");
        // Bits 5–15 give the 1-based allocation index and bits 16–31 the page, so 0x00010040
        // decodes to entry 2 on page 1.
        int entry = (int)(hid >> 5) & 0x7FF;
        int block = (int)(hid >> 16);
        if (block >= _pages.Count || entry == 0)
            throw new PstFormatException("HID außerhalb des Heaps.");
        var page = _pages[block];
        if (page.Length < 4) throw new PstFormatException("Heap-Seite zu klein.");
        // Each page starts with a 16-bit offset to its allocation directory. The directory holds
        // the count cAlloc, two skipped bytes, and then cAlloc+1 16-bit boundaries from dir+4.
        int dir = BinaryPrimitives.ReadUInt16LittleEndian(page);
        if (dir + 4 > page.Length) throw new PstFormatException("Heap-Seitenverzeichnis außerhalb der Seite.");
        int cAlloc = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(dir));
        // The size check ensures the whole boundary array lies inside the page, so both reads
        // below stay in range.
        if (entry > cAlloc || dir + 4 + (cAlloc + 1) * 2 > page.Length)
            throw new PstFormatException("HID-Index außerhalb des Heap-Verzeichnisses.");
        // Allocation n spans from boundary n-1 up to boundary n, so entry 2 reads the words at
        // dir+6 and dir+8.
        int start = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(dir + 4 + (entry - 1) * 2));
        int end = BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(dir + 4 + entry * 2));
        // An allocation must not run backwards or into the directory, and the returned span views
        // the page array without copying it.
        if (start > end || end > dir) throw new PstFormatException("Ungültige Heap-Zuordnung.");
        return page.AsSpan(start, end - start);
    }

    /// <summary>Wie <see cref="Get"/>, löst aber NIDs als Subknoten auf (HNID).</summary>
    public byte[] GetHnid(uint hnid)
    {
        if (hnid == 0) return Array.Empty<byte>();
        // HIDs are copied out of the page; other values are looked up as subnodes of this node and
        // read in full.
        if (IsHid(hnid)) return Get(hnid).ToArray();
        var sub = Node.GetSubnode(hnid)
                  ?? throw new PstFormatException($"Subknoten 0x{hnid:X} fehlt.");
        return sub.ReadAll();
    }
}

/// <summary>
/// BTH (B-Tree-auf-Heap, MS-PST 2.3.2): sortierter Schlüssel→Datensatz-Baum mit festen
/// Abmessungen, geführt von einer HID.
/// </summary>
public static class PstBth
{
    /// <summary>Liest alle (Schlüssel, Datensatz)-Paare in Sortierreihenfolge.</summary>
    public static List<(byte[] Key, byte[] Data)> ReadAll(PstHeap heap, uint hidHeader, int maxRecords)
        => ReadAll(new PstHeapAllocationReader(heap.Get), hidHeader, maxRecords);

    /// <summary>
    /// Liest BTH-Einträge generisch aus jeder Heap-Zuordnung, nicht nur aus <see cref="PstHeap"/>.
    /// Tabellenkontext-Indexe liegen in Alloc-Page-Maps statt im klassischen 13-Seiten-Heap.
    /// </summary>
    public static List<(byte[] Key, byte[] Data)> ReadAll(
        PstHeapAllocationReader heap, uint hidHeader, int maxRecords)
    {
        // The header allocation needs eight bytes: a signature byte, the key size, the record
        // size, the depth, and the root HID at offset 4.
        var h = heap(hidHeader);
        if (h.Length < 8 || h[0] != 0xB5)
            throw new PstFormatException("Ungültiger BTH-Kopf.");
        int cbKey = h[1];
        int cbEnt = h[2];
        int level = h[3];
        uint hidRoot = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]);
        // Keys are 2, 4, 8 or 16 bytes, records 1 to 32 bytes, and depth at most 8, which bounds
        // the recursion in Walk.
        if (cbKey is not 2 and not 4 and not 8 and not 16 || cbEnt < 1 || cbEnt > 32 || level > 8)
            throw new PstFormatException("BTH mit ungültigen Abmessungen.");
        var result = new List<(byte[], byte[])>();
        if (hidRoot != 0)
            Walk(heap, hidRoot, level, cbKey, cbEnt, maxRecords, result, []);
        return result;
    }

    private static void Walk(PstHeapAllocationReader heap, uint hid, int level, int cbKey, int cbEnt,
        int max, List<(byte[], byte[])> result, HashSet<uint> visited)
    {
        // One set is shared across the entire walk, so both a cycle and two parents pointing at
        // one allocation throw instead of looping or duplicating records.
        if (!visited.Add(hid))
            throw new PstFormatException("BTH verweist mehrfach auf dieselbe Heap-Zuordnung.");
        var data = heap(hid);
        // Leaf records are key plus data, and inner records are key plus a 4-byte child HID. With
        // cbKey 2 and cbEnt 6, a 48-byte leaf allocation holds 6 records.
        int rec = level == 0 ? cbKey + cbEnt : cbKey + 4;
        if (data.Length % rec != 0)
            throw new PstFormatException("BTH-Datensätze haben eine ungültige Länge.");
        int n = data.Length / rec;
        for (int i = 0; i < n; i++)
        {
            var r = data.Slice(i * rec, rec);
            if (level == 0)
            {
                // Exceeding the caller's limit throws rather than truncating the result.
                if (result.Count >= max) throw new PstFormatException("Zu viele Einträge in einer Tabelle.");
                result.Add((r[..cbKey].ToArray(), r[cbKey..].ToArray()));
            }
            else
            {
                uint child = BinaryPrimitives.ReadUInt32LittleEndian(r[cbKey..]);
                // Zero child references are skipped. Each child is read one level lower, until
                // level 0 yields leaf records.
                if (child != 0) Walk(heap, child, level - 1, cbKey, cbEnt, max, result, visited);
            }
        }
    }
}
