/*
 * Reads a table stored in a node heap. The table has a header describing its columns and row
 * layout, a tree mapping row IDs to row positions, and a row matrix held either in one heap
 * allocation or in a subnode's blocks. The constructor validates the header and columns and loads
 * the whole row index up front. Row bytes are only fetched when Rows() is enumerated, in ascending
 * index order. Each PstTableRow copies its row's bytes and answers lookups through TryGetCell,
 * which checks the column's existence bit and then reads the cell inline or through the heap.
 */
using System.Buffers.Binary;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Tabellenkontext (Hierarchie-, Inhalts-, Empfängertabelle, MS-PST 2.3.4): beschreibt
/// feste Zeilen über TC-Spalten, geführt von einer BTH von Zeilen-ID zu
/// Zeilenindex (4 Byte mit PidTagLtpRowVer, sonst 2 Byte). Die Zeilendaten liegen
/// in der Zeilenmatrix-HID bzw. im Subknoten.
/// </summary>
public sealed class PstTableContext
{
    private readonly PstHeap _heap;
    private readonly int _rowSize;
    private readonly int _bitmapOffset;
    private readonly uint _hnidRows;
    private readonly List<(uint Id, int Offset, int Size, int CEB)> _cols = [];
    private readonly List<(uint RowId, int Index)> _rowIndex = [];
    private byte[]? _rowsHeap;                  // Inhalt bei HID-Zeilenmatrix (verzögert geladen)
    private IReadOnlyList<byte[]>? _rowBlocks;  // Datenblöcke bei Subknoten-Zeilenmatrix

    public PstTableContext(PstNode node)
    {
        _heap = new PstHeap(node, 0x7C);
        var h = _heap.Get(_heap.UserRoot);
        // The header needs 22 fixed bytes: signature, column count, three 16-bit boundaries at
        // bytes 2, 4 and 6, the row size at 8, the row index HID at 10, and the row matrix HNID at
        // 14.
        if (h.Length < 22 || h[0] != 0x7C)
            throw new PstFormatException("Ungültiger Tabellenkopf.");
        int cCols = h[1];
        int rgibTcol = BinaryPrimitives.ReadUInt16LittleEndian(h[2..]);
        int ibStartI = BinaryPrimitives.ReadUInt16LittleEndian(h[4..]);
        int ibStartEb = BinaryPrimitives.ReadUInt16LittleEndian(h[6..]);
        int cbRow = BinaryPrimitives.ReadUInt16LittleEndian(h[8..]);
        uint hidRowIndex = BinaryPrimitives.ReadUInt32LittleEndian(h[10..]);
        _hnidRows = BinaryPrimitives.ReadUInt32LittleEndian(h[14..]);

        // The boundaries must not decrease and must stay within the row, and the bitmap from
        // ibStartEb to the row end must hold one bit per column. Together with ceb < cCols, this
        // keeps TryGetCell's bitmap read inside the row.
        if (h.Length < 22 + cCols * 8 || rgibTcol > ibStartI || ibStartI > ibStartEb
            || ibStartEb > cbRow || cbRow - ibStartEb < (cCols + 7) / 8 || cbRow == 0)
            throw new PstFormatException("Tabellenkopf mit ungültigen Abmessungen.");
        _rowSize = cbRow;
        _bitmapOffset = ibStartEb;
        for (int i = 0; i < cCols; i++)
        {
            // Each 8-byte column descriptor holds the property tag, the cell offset, the cell size
            // and the bit number in the existence bitmap.
            var c = h.Slice(22 + i * 8, 8);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(c);
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(c[4..]);
            int size = c[6];
            int ceb = c[7];
            if (offset + size > _rowSize || ceb >= cCols)
                throw new PstFormatException("Tabellenspalte außerhalb der Zeile.");
            _cols.Add((id, offset, size, ceb));
        }
        if (hidRowIndex != 0)
        {
            // Each 4-byte row ID maps to a 2- or 4-byte index into the row matrix, and the
            // database's table row limit caps the entries.
            foreach (var (key, data) in PstBth.ReadAll(_heap, hidRowIndex, node.Ndb.Limits.MaxTableRows))
            {
                if (key.Length != 4 || data.Length is not (2 or 4))
                    throw new PstFormatException("Ungültiger Zeilenindex.");
                int index = (int)(data.Length == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(data) : BinaryPrimitives.ReadUInt16LittleEndian(data));
                // A 4-byte index of 2^31 or more turns negative in the cast and is rejected.
                if (index < 0)
                    throw new PstFormatException("Ungültiger Zeilenindex.");
                _rowIndex.Add((BinaryPrimitives.ReadUInt32LittleEndian(key), index));
            }
        }
    }

    /// <summary>
    /// This counts every index entry, including rows that Rows() skips because their bytes cannot
    /// be located.
    /// </summary>
    public int RowCount => _rowIndex.Count;
    public IEnumerable<uint> RowIds => _rowIndex.OrderBy(r => r.Index).Select(r => r.RowId);

    public IEnumerable<PstTableRow> Rows()
    {
        foreach (var (rowId, index) in _rowIndex.OrderBy(r => r.Index))
        {
            var row = GetRowBytes(index);
            if (row != null)
                yield return new PstTableRow(this, rowId, row);
        }
    }

    private byte[]? GetRowBytes(int index)
    {
        if (_hnidRows == 0) return null;
        if (PstHeap.IsHid(_hnidRows))
        {
            // The whole matrix allocation is copied once on first use and then reused for every
            // row.
            _rowsHeap ??= _heap.Get(_hnidRows).ToArray();
            // The long product avoids overflow, and rows beyond the matrix come back as null
            // rather than an error.
            long pos = (long)index * _rowSize;
            if (pos + _rowSize > _rowsHeap.Length) return null;
            return _rowsHeap.AsSpan((int)pos, _rowSize).ToArray();
        }
        _rowBlocks ??= (_heap.Node.GetSubnode(_hnidRows)
                        ?? throw new PstFormatException("Zeilenmatrix fehlt.")).Blocks;
        // Rows never cross block boundaries, since each block holds block data size divided by row
        // size rows, rounded down. With 8000 bytes and 100-byte rows, index 170 lands in block 2
        // at offset 1000.
        int perBlock = _heap.Node.Ndb.MaxBlockDataSize / _rowSize;
        if (perBlock == 0) throw new PstFormatException("Tabellenzeile größer als ein Block.");
        int block = index / perBlock;
        int off = (index % perBlock) * _rowSize;
        if (block >= _rowBlocks.Count) return null;
        var data = _rowBlocks[block];
        if (off + _rowSize > data.Length) return null;
        return data.AsSpan(off, _rowSize).ToArray();
    }

    internal bool TryGetCell(byte[] row, ushort id, out PstPropValue value)
    {
        foreach (var (colId, offset, size, ceb) in _cols)
        {
            // The upper 16 bits of a column tag are the property ID and the lower 16 bits its
            // type. Only the first matching column is examined.
            if ((ushort)(colId >> 16) != id) continue;
            ushort type = (ushort)colId;
            int byteAt = _bitmapOffset + ceb / 8;
            // Bits are numbered from the most significant bit, so bit 10 tests mask 0x20 in the
            // second bitmap byte. A clear bit means the cell is absent.
            if ((row[byteAt] & (1 << (7 - ceb % 8))) == 0)
                break;
            var cell = row.AsSpan(offset, size);
            int fixedSize = PstPropType.FixedSize(type);
            // Fixed-size types up to eight bytes are read straight from the cell; anything else
            // must be a 4-byte HNID resolved through the heap.
            if (fixedSize is > 0 and <= 8 && size >= fixedSize)
            {
                value = new PstPropValue(type, cell[..fixedSize].ToArray());
                return true;
            }
            if (size != 4) break;
            value = new PstPropValue(type, _heap.GetHnid(BinaryPrimitives.ReadUInt32LittleEndian(cell)));
            return true;
        }
        value = default;
        return false;
    }

    internal IEnumerable<ushort> ColumnIds => _cols.Select(c => (ushort)(c.Id >> 16));
}

/// <summary>Eine Zeile einer Tabelle mit PidTag-Zugriff.</summary>
public sealed class PstTableRow : PstPropertyBag
{
    private readonly PstTableContext _table;
    private readonly byte[] _row;

    internal PstTableRow(PstTableContext table, uint rowId, byte[] row)
    {
        _table = table;
        RowId = rowId;
        _row = row;
    }

    public uint RowId { get; }

    /// <summary>
    /// This lists every column ID even where the row's existence bit is clear, so TryGetValue can
    /// still fail for a listed ID.
    /// </summary>
    public override IEnumerable<ushort> PropertyIds => _table.ColumnIds;
    /// <summary>
    /// Lookups are not cached, so HNID cells are resolved through the heap again on each call.
    /// </summary>
    public override bool TryGetValue(ushort id, out PstPropValue value) => _table.TryGetCell(_row, id, out value);
}
