using System.Buffers;
using System.Text;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Ics;

/// <summary>
/// A FastTransfer byte stream with independent read and write cursors: a producer appends markers
/// and properties at the tail while the connection removes what has already been written at the
/// head. Storage is fixed 64 KiB segments from <see cref="ArrayPool{T}"/>
/// — never one large buffer, and never grown by doubling.
///
/// Multi-byte units (a tag, a name block, a count, a length prefix) are recorded as atoms, so a
/// removal never lands inside one of them.
/// </summary>
public sealed class FxStream : IDisposable
{
    private const int SegmentSize = 64 * 1024;

    private sealed class Segment
    {
        /// <summary>
        /// Rented arrays can be larger than SegmentSize, but only SegmentSize bytes of each are
        /// ever used.
        /// </summary>
        public byte[] Buffer = ArrayPool<byte>.Shared.Rent(SegmentSize);
        public int ReadPos;   // consume point
        public int WritePos;  // produce point
    }

    private readonly Queue<Segment> _segments = new();
    private Segment? _tail;
    /// <summary>
    /// This scratch writer is reused by every Atom call, so the bytes it holds are valid only until
    /// the next atom is written.
    /// </summary>
    private readonly MapiWriter _atomScratch = new(256);
    private long _totalWritten;
    private long _totalConsumed;
    private bool _disposed;

    /// <summary>(start, end) byte ranges, in write order, of atoms not to split across a Take.</summary>
    private readonly Queue<(long From, long To)> _atoms = new();

    /// <summary>Total bytes produced whether or not they have been consumed.</summary>
    public int Length => (int)Math.Min((long)int.MaxValue, _totalWritten);

    /// <summary>Bytes produced but not yet consumed.</summary>
    public int Available => (int)Math.Min(int.MaxValue, _totalWritten - _totalConsumed);

    /// <summary>Appends raw bytes at the tail, opening a new segment whenever the current one is full.</summary>
    private void WriteSpan(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            if (_tail is null || _tail.WritePos >= SegmentSize)
            {
                // A full tail segment is never reused; writing always continues in a new segment
                // at the back of the queue.
                _tail = new Segment();
                _segments.Enqueue(_tail);
            }
            int count = Math.Min(SegmentSize - _tail.WritePos, data.Length);
            data.Slice(0, count).CopyTo(_tail.Buffer.AsSpan(_tail.WritePos, count));
            _tail.WritePos += count;
            _totalWritten += count;
            data = data.Slice(count);
        }
    }

    /// <summary>Writes one unit through the scratch writer and records its range when it spans more than one byte.</summary>
    private void Atom(Action<MapiWriter> write)
    {
        _atomScratch.Truncate(0);
        write(_atomScratch);
        var bytes = _atomScratch.WrittenSpan;
        // An empty write records nothing and creates no atom range.
        if (bytes.IsEmpty)
            return;
        long start = _totalWritten;
        WriteSpan(bytes);
        // Single-byte writes cannot be split, so only writes longer than one byte are tracked.
        if (bytes.Length > 1)
            _atoms.Enqueue((start, _totalWritten));
    }

    // ---- raw writes (atomic) ----

    public void Marker(uint marker) => Atom(w => w.WriteUInt32(marker));

    /// <summary>Writes one property (skipping unspecified, null and object-typed values).</summary>
    public void Property(PropValue v, Func<ushort, FxNamedProperty?>? named = null)
    {
        ushort type = v.Type;
        // Types 0x0000, 0x0001 and 0x000D produce no output at all, so no tag is written for them
        // either.
        if (type is 0x0000 or 0x0001 or 0x000D)
            return;
        ushort id = v.Id;
        FxNamedProperty? np = null;
        if (id >= 0x8000)
        {
            np = named?.Invoke(id);
            // The property is dropped before anything is written, so the stream never holds a
            // named tag that has no name block.
            if (np is null) return; // unknown id: drop
        }
        // The tag and the whole name block form one atom, so a Take never separates the two.
        Atom(w =>
        {
            w.WriteUInt32(v.Tag);
            if (np is not null)
            {
                w.WriteGuid(np.PropertySet);
                if (np.Lid is { } lid)
                {
                    w.WriteByte(0);
                    w.WriteUInt32(lid);
                }
                else
                {
                    w.WriteByte(1);
                    w.WriteUnicodeString(np.Name ?? string.Empty);
                }
            }
        });

        // PtypMultipleValuePrefix is a count followed by N single values.
        if ((type & 0x1000) != 0)
        {
            // A value that is not an IList is written as a count of 0 with no items.
            var items = v.Value as System.Collections.IList ?? Array.Empty<object>();
            // The count is its own atom, so a Take may end between the count and the first item.
            Atom(w => w.WriteUInt32((uint)items.Count));
            ushort single = (ushort)(type & ~0x1000);
            foreach (var item in items)
                Value(single, item);
            return;
        }
        Value(type, v.Value);
    }

    /// <summary>One scalar/blob value body.</summary>
    private void Value(ushort type, object? value)
    {
        switch (type)
        {
            case 0x000B:
                Atom(w => w.WriteUInt16((value is true) ? (ushort)1 : (ushort)0));
                return;
            case 0x001F:
                WriteEncodedStringVarValue(value as string ?? string.Empty, isUnicode: true);
                return;
            case 0x001E:
                WriteEncodedStringVarValue(value as string ?? string.Empty, isUnicode: false);
                return;
            case 0x00FB or 0x0102:
                VarValue((value as byte[]) ?? Array.Empty<byte>());
                return;
            default:
                Atom(w => PropertyValueCodec.WriteValue(w, type, value, false));
                return;
        }
    }

    /// <summary>
    /// A string value: a 4-byte byte-length prefix followed by the encoded characters and a NUL terminator.
    /// </summary>
    private void WriteEncodedStringVarValue(string raw, bool isUnicode)
    {
        // The length includes the terminator. For example, "ab" is (2 + 1) * 2 = 6 bytes in
        // UTF-16, or 3 bytes in Latin1.
        int byteLen = isUnicode ? (raw.Length + 1) * 2 : raw.Length + 1; // +1 for the terminating NUL
        Atom(w => w.WriteUInt32((uint)byteLen));
        // Encode the source in 16K-character windows. Any bare U+0000 is replaced with a space,
        // so the terminator stays the only NUL and the prefixed length stays exact.
        byte[] chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(32 * 1024);
        // A 16K-character window encodes to at most 32 KiB in UTF-16, which fits the rented chunk
        // buffer.
        char[]? scratch = raw.Contains('\0') ? System.Buffers.ArrayPool<char>.Shared.Rent(Math.Min(raw.Length, 16 * 1024)) : null;
        try
        {
            int pos = 0;
            while (pos < raw.Length)
            {
                int chars = Math.Min(16 * 1024, raw.Length - pos);
                var window = raw.AsSpan(pos, chars);
                int length;
                if (scratch is not null)
                {
                    var vis = scratch.AsSpan(0, chars);
                    for (int i = 0; i < chars; i++)
                    {
                        char ch = window[i];
                        vis[i] = ch == '\0' ? ' ' : ch;
                    }
                    length = (isUnicode ? Encoding.Unicode : Encoding.Latin1).GetBytes(vis, chunk);
                }
                else
                {
                    length = (isUnicode ? Encoding.Unicode : Encoding.Latin1).GetBytes(window, chunk);
                }
                // The string body is written raw, not as an atom, so a Take may end in the middle
                // of a string. Only the length prefix is protected.
                WriteSpan(chunk.AsSpan(0, length));
                pos += chars;
            }
            byte[] terminator = isUnicode ? [0, 0] : [0];
            WriteSpan(terminator);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk, false);
            if (scratch is not null)
                System.Buffers.ArrayPool<char>.Shared.Return(scratch, false);
        }
    }

    /// <summary>MS-OXCFXICS 2.2.1.5.3.4/.5: PT_BINARY or PT_OBJECT variable-size blob with a 4-byte counted-size prefix.</summary>
    private void VarValue(ReadOnlySpan<byte> data)
    {
        int len = data.Length;
        Atom(w => w.WriteUInt32((uint)len));
        // The blob body is also written outside any atom, so Takes may split it at any byte.
        WriteSpan(data);
    }

    /// <summary>Writes a tag followed by a length-prefixed binary value.</summary>
    public void Raw(uint tag, byte[] binaryValue)
    {
        Atom(w => w.WriteUInt32(tag));
        VarValue(binaryValue);
    }

    // ---- consumer side ----

    /// <summary>Copies about <paramref name="max"/> bytes out, ending on an atom boundary, moving the consume point forward.</summary>
    public byte[] Take(int max)
    {
        if (_totalConsumed >= _totalWritten)
            return Array.Empty<byte>();

        // Plan the take to land on atom boundaries: find how far we may advance without
        // splitting an in-progress atom. The emission is a series of full atoms left to right;
        // only a take's final sliver can bisect, so the cap moves to the nearest boundary.
        long cap = Math.Min(_totalWritten, _totalConsumed + Math.Max(1, max));
        foreach (var (from, to) in _atoms)
        {
            if (from >= cap) break;
            // Only an atom that starts at or after the consume point is considered. If the cap
            // falls inside it, the take ends before it, or extends to its end when the atom starts
            // right at the consume point; that case can return more than max bytes.
            if (from < cap && cap < to && from >= _totalConsumed)
            {
                cap = from > _totalConsumed ? from : to;
                break;
            }
        }

        int available = (int)(cap - _totalConsumed);
        var result = available == 0 ? Array.Empty<byte>() : new byte[available];
        int filled = 0;

        while (filled < available && _segments.Count > 0)
        {
            var seg = _segments.Peek();
            int span = Math.Min(seg.WritePos - seg.ReadPos, available - filled);
            if (span > 0)
            {
                seg.Buffer.AsSpan(seg.ReadPos, span).CopyTo(result.AsSpan(filled));
                seg.ReadPos += span;
                filled += span;
                _totalConsumed += span;
            }
            if (seg.ReadPos >= seg.WritePos)
            {
                // The tail segment may still receive more writes even while empty,
                // so only retire it when there's more data waiting to be written.
                if (!ReferenceEquals(seg, _tail) || _totalConsumed >= _totalWritten || seg.WritePos >= SegmentSize)
                {
                    _segments.Dequeue();
                    // Clearing _tail makes the next WriteSpan open a fresh segment instead of
                    // writing into a returned buffer.
                    if (ReferenceEquals(seg, _tail)) _tail = null;
                    ArrayPool<byte>.Shared.Return(seg.Buffer);
                }
            }
        }

        // Trim the atom queue to the bytes actually consumed.
        while (_atoms.Count > 0 && _atoms.Peek().To <= _totalConsumed)
            _atoms.Dequeue();

        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes a repeated Dispose a no-op, so no buffer is returned to the
        // pool twice.
        _disposed = true;
        _tail = null;
        _atoms.Clear();
        while (_segments.TryDequeue(out var segment))
        {
            ArrayPool<byte>.Shared.Return(segment.Buffer);
        }
    }
}

/// <summary>An inclusive (Low, High) range of values.</summary>
public readonly record struct GlobRange(long Low, long High);
