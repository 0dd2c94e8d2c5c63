using System.Buffers.Binary;
using System.Text;

namespace Evribex.Protocols.Mapi.Wire;

/// <summary>Thrown when a MAPI wire buffer is malformed.</summary>
public sealed class MapiFormatException : Exception
{
    public MapiFormatException(string message) : base(message) { }
}

/// <summary>
/// Cursor over a byte buffer for MAPI primitives: little-endian
/// fixed-width integers, 8-bit and Unicode strings, GUIDs, and counted
/// arrays. Every read bounds-checks against the buffer end and throws
/// <see cref="MapiFormatException"/> on malformed input rather than
/// reading past it.
/// </summary>
public ref struct MapiReader
{
    private readonly ReadOnlySpan<byte> _buffer;
    private int _pos;

    public MapiReader(ReadOnlySpan<byte> buffer)
    {
        _buffer = buffer;
        _pos = 0;
    }

    public readonly int Position => _pos;
    public readonly int Remaining => _buffer.Length - _pos;
    public readonly bool AtEnd => _pos >= _buffer.Length;

    private ReadOnlySpan<byte> Take(int count)
    {
        // The single bounds check behind every fixed-width read, Skip and ReadBytes; a negative
        // count is rejected here too, so callers may pass unvalidated ints.
        if (count < 0 || count > Remaining)
            throw new MapiFormatException($"Buffer underrun: need {count} bytes at offset {_pos}, {Remaining} left");
        var span = _buffer.Slice(_pos, count);
        // The position only advances after the check succeeds, so a failed read leaves the cursor
        // where it was.
        _pos += count;
        return span;
    }

    public byte ReadByte() => Take(1)[0];
    public bool ReadBool() => ReadByte() != 0;
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    public Guid ReadGuid() => new Guid(Take(16));

    /// <summary>
    /// The returned span points into the caller's buffer and is valid only while that buffer is.
    /// </summary>
    public ReadOnlySpan<byte> ReadBytes(int count) => Take(count);
    public byte[] ReadByteArray(int count) => Take(count).ToArray();
    public void Skip(int count) => Take(count);

    /// <summary>The bytes consumed since <paramref name="start"/>.</summary>
    public readonly ReadOnlySpan<byte> Since(int start) =>
        _buffer.Slice(start, _pos - start);

    /// <summary>
    /// Reads a 4-byte element count and validates that at least
    /// <paramref name="minElementSize"/> bytes remain per element, so a
    /// corrupt count can never trigger a giant allocation.
    /// </summary>
    public int ReadCount32(int minElementSize = 1)
    {
        var c = ReadUInt32();
        return CheckCount(c, minElementSize);
    }

    public int ReadCount16(int minElementSize = 1)
    {
        var c = ReadUInt16();
        return CheckCount(c, minElementSize);
    }

    private readonly int CheckCount(uint c, int minElementSize)
    {
        // Widened to long so the multiplication cannot overflow; for example a count of 65536 with
        // minElementSize 4 needs 262144 bytes remaining.
        if (c > MaxCount || (long)c * Math.Max(1, minElementSize) > Remaining)
            throw new MapiFormatException($"Count {c} exceeds limits at offset {_pos}");
        return (int)c;
    }

    /// <summary>A NUL-terminated 8-bit string, decoded as Latin-1.</summary>
    public string ReadString8()
    {
        var rest = _buffer.Slice(_pos);
        // The search runs to the buffer end, so an unterminated string scans everything left
        // before it throws.
        var nul = rest.IndexOf((byte)0);
        if (nul < 0) throw new MapiFormatException("Unterminated 8-bit string");
        if (nul > MaxStringChars) throw new MapiFormatException("8-bit string too long");
        var value = Encoding.Latin1.GetString(rest[..nul]);
        // Skips the terminator as well, so the next read starts just past the NUL.
        _pos += nul + 1;
        return value;
    }

    /// <summary>A NUL-terminated Unicode (UTF-16LE) string.</summary>
    public string ReadUnicodeString()
    {
        var rest = _buffer.Slice(_pos);
        // Steps in whole 2-byte units from the start, so a zero pair that straddles two characters
        // is never taken as the terminator.
        for (int i = 0; i + 1 < rest.Length; i += 2)
        {
            if (rest[i] == 0 && rest[i + 1] == 0)
            {
                // i is a byte offset; halving gives the character count compared with
                // MaxStringChars.
                if (i / 2 > MaxStringChars)
                    throw new MapiFormatException("Unicode string too long");
                var value = Encoding.Unicode.GetString(rest[..i]);
                _pos += i + 2;
                return value;
            }
        }
        throw new MapiFormatException("Unterminated Unicode string");
    }

    /// <summary>Reads <paramref name="count"/> uint32 values.</summary>
    public uint[] ReadUInt32Array(int count)
    {
        // Checked before allocating, so a large count cannot force a big array when the data is
        // short.
        if ((long)count * 4 > Remaining)
            throw new MapiFormatException("uint32 array exceeds buffer");
        var arr = new uint[count];
        for (int i = 0; i < count; i++) arr[i] = ReadUInt32();
        return arr;
    }

    /// <summary>
    /// Both limits are checked against every string and count, so raising them raises the largest
    /// allocation a single message can cause.
    /// </summary>
    public const int MaxStringChars = 64 * 1024;
    public const int MaxCount = 65536;
}

/// <summary>Growable little-endian writer. Mirrors MapiReader.</summary>
public sealed class MapiWriter
{
    private byte[] _buf;
    private int _len;

    /// <summary>
    /// At least 16 bytes, so doubling in Grow always makes progress even when the requested
    /// capacity is zero.
    /// </summary>
    public MapiWriter(int capacity = 256) => _buf = new byte[Math.Max(16, capacity)];

    public int Length => _len;

    private Span<byte> Grow(int count)
    {
        // Grows to at least double, or to the exact size when one write exceeds double, keeping
        // appends amortized constant.
        if (_len + count > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
        var span = _buf.AsSpan(_len, count);
        _len += count;
        return span;
    }

    public void WriteByte(byte v) => Grow(1)[0] = v;
    public void WriteBool(bool v) => WriteByte(v ? (byte)1 : (byte)0);
    public void WriteUInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
    public void WriteInt16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Grow(2), v);
    public void WriteUInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
    public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v);
    public void WriteUInt64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), v);
    public void WriteInt64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
    public void WriteDouble(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Grow(8), v);
    public void WriteSingle(float v) => BinaryPrimitives.WriteSingleLittleEndian(Grow(4), v);

    /// <summary>
    /// The return value is ignored; Grow has already reserved exactly 16 bytes, which is a Guid's
    /// size.
    /// </summary>
    public void WriteGuid(Guid g) => g.TryWriteBytes(Grow(16));

    public void WriteBytes(ReadOnlySpan<byte> data) => data.CopyTo(Grow(data.Length));

    /// <summary>Writes an 8-bit string as Latin-1, interior NULs mapped to space.</summary>
    public void WriteString8(string s)
    {
        // Interior NULs become spaces because a NUL would end the string early for a reader such
        // as ReadString8. Characters outside Latin-1 are left to the encoder's replacement
        // behaviour.
        var bytes = Encoding.Latin1.GetBytes(s.Replace('\0', ' '));
        WriteBytes(bytes);
        WriteByte(0);
    }

    public void WriteUnicodeString(string s)
    {
        WriteBytes(Encoding.Unicode.GetBytes(s.Replace('\0', ' ')));
        WriteUInt16(0);
    }

    /// <summary>Reserves space to be patched later (lengths only written at the end).</summary>
    public int ReserveUInt16() { var pos = _len; WriteUInt16(0); return pos; }
    /// <summary>
    /// The returned offset is for PatchUInt32 once the final value is known.
    /// </summary>
    public int ReserveUInt32() { var pos = _len; WriteUInt32(0); return pos; }

    public byte ByteAt(int offset) => _buf[offset];
    public void PatchByte(int offset, byte v) => _buf[offset] = v;
    /// <summary>
    /// Offsets are not checked against Length, only against the backing array, so patching past the
    /// written data does not throw when capacity remains.
    /// </summary>
    public void PatchUInt16(int offset, ushort v) =>
        BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(offset, 2), v);
    public void PatchUInt32(int offset, uint v) =>
        BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(offset, 4), v);

    /// <summary>
    /// Rolls the output back to a prior <see cref="Length"/> — drops a
    /// partially written element that could not be encoded. Only ever
    /// shortens the buffer.
    /// </summary>
    public void Truncate(int length)
    {
        if (length < 0 || length > _len)
            throw new ArgumentOutOfRangeException(nameof(length));
        // Bytes past the new length stay in the array but are dropped from WrittenSpan and
        // ToArray, and later writes overwrite them.
        _len = length;
    }

    /// <summary>
    /// A view over the internal array that goes stale once a later write resizes it.
    /// </summary>
    public ReadOnlySpan<byte> WrittenSpan => _buf.AsSpan(0, _len);

    /// <summary>
    /// Returns a copy of the written bytes, so later writes do not change it.
    /// </summary>
    public byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
}
