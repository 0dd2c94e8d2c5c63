/*
 * Reads the node database layer of a PST file from a seekable stream. Open checks the header,
 * picks the ANSI or Unicode layout, and records the two B-tree root offsets and the encoding
 * method. Lookups walk 512-byte B-tree pages, shared through a page cache, to turn a block ID into
 * a file offset and size, or a node ID into its data and subnode block IDs. ReadBlock decodes
 * block payloads, while ReadDataBlocks and ReadSubnodeMap expand XBLOCK and subnode trees
 * recursively under the size, depth and count caps in Limits. Every stream read goes through
 * ReadAt under one lock, so seek-and-read pairs do not interleave.
 */
using System.Buffers.Binary;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Lesezugriff auf die NDB-Schicht einer Unicode-PST (Schlüssel-/Datenbaum, Blöcke, Knoten).</summary>
public sealed class PstNdb : IDisposable
{
    private const int PageSize = 512;
    /// <summary>
    /// Upper bound for a block's stored size as recorded in the block tree; LookupBlock rejects
    /// larger entries.
    /// </summary>
    private const int MaxBlockSize = 8192;

    private readonly Stream _stream;
    /// <summary>
    /// When true, both Dispose and a failed Open close the stream.
    /// </summary>
    private readonly bool _ownsStream;
    /// <summary>
    /// Guards the Position/ReadExactly pair in ReadAt; the page cache uses its own lock.
    /// </summary>
    private readonly object _io = new();
    /// <summary>
    /// Pages keyed by file offset; the cache is cleared entirely once it holds more than 4096
    /// entries, which keeps it near 2 MB of page data.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> _pageCache = new();
    /// <summary>
    /// Root page offsets from the header; in the ANSI layout they are zero-extended from 32 bits.
    /// </summary>
    private ulong _nbtRootIb;
    private ulong _bbtRootIb;

    /// <summary>
    /// Page type bytes that must appear twice in each page's trailer, telling block-tree pages from
    /// node-tree pages.
    /// </summary>
    private const byte PtypeBbt = 0x80;
    private const byte PtypeNbt = 0x81;

    public bool IsUnicode { get; private set; }
    public int FormatVersion { get; private set; }
    public PstCryptMethod Crypt { get; private set; }
    public long FileLength { get; }
    public PstReadLimits Limits { get; }

    /// <summary>Größtmögliche Nutzdatenlänge eines Blocks (8 KB abzüglich Auffüllung und Signatur).</summary>
    public int MaxBlockDataSize => MaxBlockSize - (IsUnicode ? 16 : 12);

    private PstNdb(Stream stream, bool ownsStream, PstReadLimits limits)
    {
        _stream = stream;
        _ownsStream = ownsStream;
        // Read once at construction, so every range check in ReadAt uses the length the stream had
        // when it was opened.
        FileLength = stream.Length;
        Limits = limits;
    }

    /// <summary>Öffnet einen lesenden Zugriff. Der Stream muss lesbar und suchfähig sein.</summary>
    public static PstNdb Open(Stream stream, PstReadLimits? limits = null, bool ownsStream = false)
    {
        if (!stream.CanRead || !stream.CanSeek)
            throw new ArgumentException("PST stream must be readable and seekable.", nameof(stream));
        var ndb = new PstNdb(stream, ownsStream, limits ?? PstReadLimits.Default);
        try
        {
            // Header parsing also loads both root pages, so any instance Open returns has passed
            // the signature, version, encoding and root page type checks.
            ndb.ReadHeader();
            return ndb;
        }
        catch
        {
            // A stream the caller still owns stays open on failure.
            if (ownsStream) stream.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (_ownsStream) _stream.Dispose();
    }

    // ------------------------------------------------------------------ Header

    private void ReadHeader()
    {
        // Files of 512 to 563 bytes are read as far as they go and fail below only if they turn
        // out to be Unicode.
        if (FileLength < 512) throw new PstFormatException("Datei ist zu klein für eine PST-Datei.");
        var head = ReadAt(0, (int)Math.Min(FileLength, 564));
        if (head[0] != (byte)'!' || head[1] != (byte)'B' || head[2] != (byte)'D' || head[3] != (byte)'N')
            throw new PstFormatException("Keine PST-Datei (Signatur !BDN fehlt).");
        if (head[8] != (byte)'S' || head[9] != (byte)'M')
            throw new PstFormatException("Keine PST-Datei (Client-Signatur SM fehlt).");
        // Version 14 or 15 selects the ANSI layout, 23 through 37 except 36 selects the Unicode
        // layout, and anything else fails.
        FormatVersion = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));
        switch (FormatVersion)
        {
            case 14 or 15: IsUnicode = false; break;
            case 36: throw new PstFormatException("OST-Datei mit 4K-Seiten wird nicht unterstützt. Bitte in Outlook als PST exportieren.");
            default:
                if (FormatVersion is >= 23 and <= 37) IsUnicode = true;
                else throw new PstFormatException($"Unbekannte PST-Formatversion {FormatVersion}.");
                break;
        }
        if (IsUnicode)
        {
            // The Unicode encoding byte lies past offset 512, so a shorter head cannot hold it.
            if (head.Length < 564) throw new PstFormatException("PST-Header ist unvollständig.");
            _nbtRootIb = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(224));
            _bbtRootIb = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(240));
            Crypt = ToCrypt(head[513]);
        }
        else
        {
            _nbtRootIb = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(188));
            _bbtRootIb = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(196));
            Crypt = ToCrypt(head[461]);
        }
        // Wurzelseiten prüfen.
        ReadPage(_nbtRootIb, PtypeNbt);
        // Besides checking the page types, this also primes the page cache with both roots.
        ReadPage(_bbtRootIb, PtypeBbt);
    }

    /// <summary>
    /// Any value other than 0, 1 or 2 throws, so Crypt only ever holds None, Permute or Cyclic.
    /// </summary>
    private static PstCryptMethod ToCrypt(byte b) => b switch
    {
        0 => PstCryptMethod.None,
        1 => PstCryptMethod.Permute,
        2 => PstCryptMethod.Cyclic,
        0x10 => throw new PstFormatException("PST ist mit Windows Information Protection geschützt und kann nicht gelesen werden."),
        _ => throw new PstFormatException($"Unbekannte PST-Verschlüsselung 0x{b:X2}."),
    };

    // ------------------------------------------------------ Datei / Seiten

    private byte[] ReadAt(ulong offset, int count)
    {
        // The check avoids overflow by subtracting only after offset ≤ FileLength holds; e.g.
        // offset 1000 and count 600 in a 1500-byte file fail because 600 > 500.
        if (count < 0 || offset > (ulong)FileLength || (ulong)count > (ulong)FileLength - offset)
            throw new PstFormatException($"Verweis außerhalb der Datei (Offset {offset}, Länge {count}).");
        var buffer = new byte[count];
        lock (_io)
        {
            _stream.Position = (long)offset;
            // ReadExactly throws if the stream delivers fewer bytes than requested.
            _stream.ReadExactly(buffer);
        }
        return buffer;
    }

    /// <summary>Liest eine 512-Byte-Seite der PST.</summary>
    private byte[] ReadPage(ulong ib, byte ptype)
    {
        // A cache hit returns the same array instance, so callers must not modify page contents.
        lock (_pageCache) if (_pageCache.TryGetValue(ib, out var cached)) return cached;
        var page = ReadAt(ib, PageSize);
        // The two type bytes sit at 496/497 in Unicode pages and at 500/501 in ANSI pages.
        int sigOffset = IsUnicode ? 496 : 500;
        if (page[sigOffset] != ptype || page[sigOffset + 1] != ptype)
            throw new PstFormatException($"Ungültige B-Baum-Seite bei Offset {ib}.");
        lock (_pageCache)
        {
            if (_pageCache.Count > 4096) _pageCache.Clear();
            _pageCache[ib] = page;
        }
        return page;
    }

    /// <summary>Seite des B-Baums (BT-Seite mit Eintragsverzeichnis am Ende).</summary>
    private readonly record struct BtPage(byte[] Data, int Count, int EntrySize, int Level);

    /// <summary>
    /// Reads count, maximum, entry size and level from the trailer and checks that the entries fit
    /// before it; e.g. 20 Unicode entries of 24 bytes use 480 ≤ 488 bytes.
    /// </summary>
    private BtPage ParseBtPage(byte[] page)
    {
        int t = IsUnicode ? 488 : 496;
        int cEnt = page[t];        // cEnt
        int cEntMax = page[t + 1]; // cEntMax
        int cbEnt = page[t + 2];   // cbEnt
        int cLevel = page[t + 3];  // cLevel
        if (cEnt > cEntMax || cbEnt == 0 || cEnt * cbEnt > t)
            throw new PstFormatException("B-Baum-Seite mit ungültiger Eintragsanzahl.");
        return new BtPage(page, cEnt, cbEnt, cLevel);
    }

    /// <summary>
    /// Keys and BIDs are 8 bytes wide in Unicode and 4 bytes in ANSI; KeySize mirrors that width.
    /// </summary>
    private ulong ReadKey(byte[] d, int off) => IsUnicode ? BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(off)) : BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(off));

    private int KeySize => IsUnicode ? 8 : 4;

    /// <summary>Sucht in einem Baum ab <paramref name="rootIb"/> das Blatt mit dem Schlüssel.</summary>
    private bool TryFindLeaf(ulong rootIb, byte ptype, ulong key, Func<ulong, ulong> normalize,
        out byte[] data, out int entryOffset)
    {
        data = [];
        entryOffset = 0;
        ulong ib = rootIb;
        int? expectedLevel = null; // jede Tiefe muss genau um 1 kleiner sein als im Elternknoten
        // The loop count bounds the descent even when level bytes are wrong, so a chain of pages
        // pointing back on itself ends in an exception.
        for (int depth = 0; depth <= Limits.MaxBTreeDepth; depth++)
        {
            var page = ParseBtPage(ReadPage(ib, ptype));
            if (expectedLevel is { } lvl && page.Level != lvl)
                throw new PstFormatException("B-Baum mit inkonsistenter Ebenenstruktur (Zyklus?).");
            if (page.Level > Limits.MaxBTreeDepth) throw new PstFormatException("B-Baum ist zu tief.");
            if (page.Level == 0)
            {
                // Leaf entries are scanned linearly for an exact match after normalizing; if
                // nothing matches, the key is absent.
                for (int i = 0; i < page.Count; i++)
                {
                    int off = i * page.EntrySize;
                    if (normalize(ReadKey(page.Data, off)) == key)
                    {
                        data = page.Data;
                        entryOffset = off;
                        return true;
                    }
                }
                return false;
            }
            // The child page offset is read at two key widths into the entry, so an entry needs at
            // least three key widths.
            if (page.EntrySize < KeySize * 3) throw new PstFormatException("B-Baum-Zwischenseite mit zu kleinen Einträgen.");
            // Eintrag mit höchstem Schlüssel kleiner gleich gesuchtem Schlüssel wählen.
            int child = -1;
            for (int i = 0; i < page.Count; i++)
            {
                // Entries are taken to be sorted. With keys 10, 40 and 90, a search for 50
                // descends via 40; a search for 5 matches no entry and returns false.
                if (normalize(ReadKey(page.Data, i * page.EntrySize)) > key) break;
                child = i;
            }
            if (child < 0) return false;
            int childOff = child * page.EntrySize;
            ib = ReadKey(page.Data, childOff + KeySize * 2); // btChildBREF: ib
            expectedLevel = page.Level - 1;
        }
        throw new PstFormatException("B-Baum ist zu tief.");
    }

    /// <summary>Das niedrigste Bit des BID wird beim Nachschlagen ignoriert.</summary>
    private static ulong NormBid(ulong bid) => bid & ~1UL;

    /// <summary>
    /// Returns the offset, the stored size and the stored, unmasked BID; ReadBlock uses that BID as
    /// the cyclic decoding key.
    /// </summary>
    private (ulong FileOffset, int Size, ulong Key) LookupBlock(ulong bid)
    {
        // The lowest bit is masked on both sides, so BIDs 0x24 and 0x25 find the same entry.
        ulong key = NormBid(bid);
        if (!TryFindLeaf(_bbtRootIb, PtypeBbt, key, NormBid, out var data, out int off))
            throw new PstFormatException($"Block 0x{bid:X} fehlt in der PST-Datei.");
        int k = KeySize;
        ulong ib = ReadKey(data, off + k);
        int cb = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + k * 2));
        if (cb > MaxBlockSize) throw new PstFormatException("Block ist größer als 8 KB.");
        return (ib, cb, ReadKey(data, off));
    }

    /// <summary>Liest einen Block und entschlüsselt ihn, sofern <paramref name="bid"/> keinen internen Block bezeichnet.</summary>
    public byte[] ReadBlock(ulong bid)
    {
        var (ib, cb, key) = LookupBlock(bid);
        var data = ReadAt(ib, cb);
        // BIDs with bit 2 set mark internal blocks (XBLOCKs, subnode blocks), which are returned
        // as stored.
        if ((bid & 2) == 0) // interner Block ist nicht verschlüsselt
            switch (Crypt)
            {
                case PstCryptMethod.Permute: PstCrypto.DecodePermute(data); break;
                // Cyclic decoding takes the low 32 bits of the stored BID as its key.
                case PstCryptMethod.Cyclic: PstCrypto.Cyclic(data, (uint)key); break;
            }
        return data;
    }

    /// <summary>Sammelt die Nutzdaten eines Knoten-Datenteilbaums (Datenblock, XBLOCK oder XXBLOCK) in Reihenfolge.</summary>
    public List<byte[]> ReadDataBlocks(ulong bid)
    {
        var result = new List<byte[]>();
        // BID zero means the node has no data, so an empty list comes back.
        if (bid == 0) return result;
        long total = 0;
        var seen = new HashSet<ulong>();
        // Starting at maxLevel 2 allows an XXBLOCK at the top but nothing deeper.
        CollectDataBlocks(bid, 2, result, ref total, seen);
        return result;
    }

    /// <summary>
    /// Caps distinct blocks per node; e.g. a MaxNodeBytes of 100 MB gives 102400 + 64 = 102464
    /// blocks.
    /// </summary>
    private long MaxBlocksPerNode => Limits.MaxNodeBytes / 1024 + 64;

    private void CollectDataBlocks(ulong bid, int maxLevel, List<byte[]> result, ref long total, HashSet<ulong> seen)
    {
        // A BID seen twice within one tree, including through a cycle, throws instead of being
        // read again.
        if (!seen.Add(NormBid(bid))) throw new PstFormatException("Datenblock wird im selben Element mehrfach verwendet.");
        if (seen.Count > MaxBlocksPerNode) throw new PstFormatException("Element besteht aus zu vielen Datenblöcken.");
        var block = ReadBlock(bid);
        if ((bid & 2) == 0)
        {
            // seen also counts XBLOCKs, so an empty data block passes only when it is the tree's
            // root; an empty first child of an XBLOCK already fails.
            if (block.Length == 0 && seen.Count > 1) throw new PstFormatException("Leerer Datenblock im Datenbaum.");
            total += block.Length;
            // The running total over all leaves enforces the limit even if the XBLOCK's declared
            // total is smaller.
            if (total > Limits.MaxNodeBytes) throw new PstFormatException($"Element ist größer als das Limit von {Limits.MaxNodeBytes / (1024 * 1024)} MB.");
            result.Add(block);
            return;
        }
        // XBLOCK / XXBLOCK
        if (block.Length < 8 || block[0] != 1) throw new PstFormatException("Ungültiger XBLOCK.");
        // Level 1 lists data blocks and level 2 lists XBLOCKs; maxLevel drops by one per step, so
        // an XXBLOCK cannot sit below another.
        int level = block[1];
        if (level < 1 || level > maxLevel) throw new PstFormatException("XBLOCK mit ungültiger Ebene.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(2));
        // The declared total is checked before any child is read.
        long totalBytes = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(4));
        if (totalBytes > Limits.MaxNodeBytes) throw new PstFormatException($"Element ist größer als das Limit von {Limits.MaxNodeBytes / (1024 * 1024)} MB.");
        int k = KeySize;
        // Child BIDs follow the 8-byte header, one key width each.
        if (8 + count * k > block.Length) throw new PstFormatException("XBLOCK ist abgeschnitten.");
        for (int i = 0; i < count; i++)
        {
            ulong child = ReadKey(block, 8 + i * k);
            if (level == 1 && (child & 2) != 0) throw new PstFormatException("XBLOCK verweist auf einen internen Block.");
            if (level == 2 && (child & 2) == 0) throw new PstFormatException("XXBLOCK verweist auf einen Datenblock.");
            CollectDataBlocks(child, level - 1, result, ref total, seen);
        }
    }

    /// <summary>Knoten an einer Knoten-ID im Schlüsselbaum. <c>null</c>, wenn der Knoten nicht existiert.</summary>
    public PstNode? GetNode(uint nid)
    {
        // Only the low 32 bits of each stored key are compared, since node IDs are 32-bit.
        if (!TryFindLeaf(_nbtRootIb, PtypeNbt, nid, k => k & 0xFFFFFFFF, out var data, out int off))
            return null;
        int k = KeySize;
        ulong bidData = ReadKey(data, off + k);
        ulong bidSub = ReadKey(data, off + k * 2);
        // Top-level nodes start at depth 0 for the subnode nesting limit.
        return new PstNode(this, nid, bidData, bidSub, 0);
    }

    /// <summary>Alle Knoten im Schlüsselbaum.</summary>
    public IEnumerable<NbtEntry> EnumerateNodes()
    {
        // An explicit stack carries the expected level of each child page; visited page offsets
        // detect cycles.
        var stack = new Stack<(ulong Ib, int? ExpectedLevel)>();
        stack.Push((_nbtRootIb, null));
        var visited = new HashSet<ulong>();
        while (stack.Count > 0)
        {
            var (ib, expectedLevel) = stack.Pop();
            if (!visited.Add(ib)) throw new PstFormatException("Knoten-B-Baum enthält einen Zyklus.");
            var page = ParseBtPage(ReadPage(ib, PtypeNbt));
            if (expectedLevel is { } lvl && page.Level != lvl)
                throw new PstFormatException("Knoten-B-Baum mit inkonsistenter Ebenenstruktur.");
            if (page.Level > Limits.MaxBTreeDepth) throw new PstFormatException("B-Baum ist zu tief.");
            int k = KeySize;
            if (page.Level == 0)
            {
                // Leaf entries need room for the NID, both BIDs and a 4-byte parent NID.
                if (page.EntrySize < k * 3 + 4) throw new PstFormatException("NBT-Eintrag zu klein.");
                for (int i = 0; i < page.Count; i++)
                {
                    int off = i * page.EntrySize;
                    yield return new NbtEntry(
                        Nid: (uint)ReadKey(page.Data, off),
                        BidData: ReadKey(page.Data, off + k),
                        BidSub: ReadKey(page.Data, off + k * 2),
                        ParentNid: BinaryPrimitives.ReadUInt32LittleEndian(page.Data.AsSpan(off + k * 3)));
                }
            }
            else
            {
                for (int i = page.Count - 1; i >= 0; i--) // so kommen die Knoten in aufsteigender Reihenfolge heraus
                    stack.Push((ReadKey(page.Data, i * page.EntrySize + k * 2), page.Level - 1));
            }
        }
    }

    /// <summary>Liest die Zuordnung Subknoten-ID → (Datenblock, Subknoten-Block) eines Knotens.</summary>
    internal Dictionary<uint, (ulong BidData, ulong BidSub)> ReadSubnodeMap(ulong bidSub)
    {
        var result = new Dictionary<uint, (ulong, ulong)>();
        // Zero means no subnodes, so an empty map comes back.
        if (bidSub == 0) return result;
        // maxLevel 1 allows one intermediate subnode block above the leaf blocks.
        CollectSubnodes(bidSub, 1, result);
        return result;
    }

    private void CollectSubnodes(ulong bid, int maxLevel, Dictionary<uint, (ulong, ulong)> map)
    {
        // Subnode blocks must be internal blocks, so a BID without bit 2 is rejected before any
        // read.
        if ((bid & 2) == 0) throw new PstFormatException("Subknoten-Baum verweist auf einen Datenblock.");
        var block = ReadBlock(bid);
        if (block.Length < 4 || block[0] != 2) throw new PstFormatException("Ungültiger Subknoten-Block.");
        int level = block[1];
        if (level > maxLevel) throw new PstFormatException("Subknoten-Block mit ungültiger Ebene.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(2));
        int k = KeySize;
        int refBase = IsUnicode ? 8 : 4; // bei der 64-Bit-Variante folgt ein 4-Byte-Padding
        // Leaf entries hold NID, data BID and sub BID; intermediate entries hold NID and child
        // BID. E.g. a Unicode leaf with 3 entries needs 8 + 3 × 24 = 80 bytes.
        int stride = level == 0 ? k * 3 : k * 2;
        if (refBase + count * stride > block.Length) throw new PstFormatException("Subknoten-Block ist abgeschnitten.");
        for (int i = 0; i < count; i++)
        {
            int off = refBase + i * stride;
            // NIDs are stored one key width wide, but only their low 32 bits are kept.
            uint nid = (uint)ReadKey(block, off);
            if (level == 0)
            {
                if (map.Count >= Limits.MaxSubnodeEntries) throw new PstFormatException("Zu viele Subknoten.");
                // A repeated NID overwrites the earlier entry.
                map[nid] = (ReadKey(block, off + k), ReadKey(block, off + k * 2));
            }
            else CollectSubnodes(ReadKey(block, off + k), level - 1, map);
        }
    }

    public readonly record struct NbtEntry(uint Nid, ulong BidData, ulong BidSub, uint ParentNid);
}
