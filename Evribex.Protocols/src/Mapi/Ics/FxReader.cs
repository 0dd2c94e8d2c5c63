using System.Buffers.Binary;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Ics;

/// <summary>
/// Incremental reader for a FastTransfer stream as it arrives: feed the raw downloaded data with
/// <see cref="Append"/> and it returns each property whose bytes have all arrived. It decodes by
/// progress markers and property headers (not by count), buffering any partial element until the
/// rest of its data lands in a later call.
/// </summary>
public sealed class FxReader
{
    /// <summary>Largest number of bytes that may be buffered at once (guards the buffer).</summary>
    public const int MaxPending = 64 << 20;

    /// <summary>Marker delimiter tags with no value (the only bare four-byte element).</summary>
    private static readonly HashSet<uint> MarkerTags = new()
    {
        0x40090003, 0x400B0003, 0x400A0003, 0x400C0003,
        0x400D0003, 0x40100003, 0x40010003, 0x40020003,
        0x40030003, 0x40040003, 0x40000003, 0x400E0003,
        0x40120003, 0x407D0003, 0x40130003, 0x40140003,
        0x402F0003, 0x403A0003, 0x403B0003, 0x40150003,
    };

    /// <summary>
    /// Bytes left over from the last call that did not yet form a whole element; they are prepended
    /// to the next call's data.
    /// </summary>
    byte[] _pending = Array.Empty<byte>();

    public List<FxElement> Append(ReadOnlySpan<byte> data)
    {
        // The check runs before the copy, so a stream whose single element never completes fails
        // here instead of growing without bound.
        if (_pending.Length + data.Length > MaxPending)
            throw new MapiFormatException("FastTransfer element too large");
        // A fresh array is built on every call, so the cost of each call grows with the size of
        // any element still in progress.
        var combined = new byte[_pending.Length + data.Length];
        _pending.CopyTo(combined, 0);
        data.CopyTo(combined.AsSpan(_pending.Length));

        var results = new List<FxElement>();
        int index = 0;
        while (index < combined.Length)
        {
            // TryRead returns 0 both for an incomplete element and when fewer than four bytes
            // remain; either way the loop stops and the tail waits for more data.
            int consumed = TryRead(combined.AsSpan(index), out var element);
            if (consumed == 0)
                break;
            results.Add(element!);
            index += consumed;
        }

        // Only the undecoded tail is kept. When all input was consumed this is empty, which makes
        // IsEmpty true.
        _pending = combined[index..];
        return results;
    }

    /// <summary>True when no partial element is buffered (a stream boundary).</summary>
    public bool IsEmpty => _pending.Length == 0;

    // ---- one element ----

    private static int TryRead(ReadOnlySpan<byte> s, out FxElement? element)
    {
        element = null;
        // A tag is always four bytes, so anything shorter cannot start an element.
        if (s.Length < 4)
            return 0;

        uint tag = BinaryPrimitives.ReadUInt32LittleEndian(s);
        int i = 4;

        // Progress markers carry no type and no value.
        if (MarkerTags.Contains(tag))
        {
            // The tag is checked against the marker set before it is split into id and type, so a
            // marker is never read as a property.
            element = new FxElement(tag, true, default(PropValue), null);
            return i;
        }

        ushort id = (ushort)(tag >> 16);
        ushort type = (ushort)(tag & 0xFFFF);

        // Named properties carry a name block between the tag and the value.
        FxNamedProperty? named = null;
        if (id >= 0x8000)
        {
            // A name block is a 16-byte GUID followed by a one-byte kind. The tag bytes are
            // already counted in i.
            if (s.Length < i + 17) return 0;
            var set = new Guid(s.Slice(i, 16));
            byte kind = s[i + 16];
            i += 17;
            // Kind 0 carries a four-byte numeric id; any other kind value is read as a
            // NUL-terminated UTF-16 name.
            if (kind == 0)
            {
                if (s.Length < i + 4) return 0;
                named = new FxNamedProperty(set, BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(i)), null);
                i += 4;
            }
            else
            {
                int nameEnd = UnicodeEnd(s.Slice(i));
                if (nameEnd < 0) return 0;
                named = new FxNamedProperty(set, null, System.Text.Encoding.Unicode.GetString(s.Slice(i, nameEnd)));
                // The offset also skips the two-byte terminator, which GetString did not include.
                i += nameEnd + 2;
            }
        }

        // PtypMultipleValuePrefix (0x1000 bit): a uint count, then count single values of the base type.
        if ((type & 0x1000) != 0)
        {
            if (s.Length < i + 4) return 0;
            uint sizeCount = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(i));
            // Counts above 65536 are rejected outright, because an out-of-range count can never be
            // completed by waiting for more data.
            if (sizeCount > 0x00010000) throw new MapiFormatException("FastTransfer multi-value count too large");
            i += 4;
            ushort single = (ushort)(type & ~0x1000);
            // The initial capacity is capped at 1024 so a large declared count cannot force a
            // large allocation before any values arrive.
            var items = new List<object?>((int)Math.Min(sizeCount, 1024));
            for (uint n = 0; n < sizeCount; n++)
            {
                int c = TryValue(s.Slice(i), single, out var value);
                // If any single value is incomplete, the whole property is retried later from its
                // tag, and the items decoded so far are discarded.
                if (c == 0) return 0;
                items.Add(value);
                i += c;
            }
            element = new FxElement(tag, false, new PropValue(tag, ToArray(single, items)), named);
            return i;
        }

        int consumed = TryValue(s.Slice(i), type, out var scalar);
        if (consumed == 0)
            return 0;
        element = new FxElement(tag, false, new PropValue(tag, scalar), named);
        return i + consumed;
    }

    /// <summary>Unicode string: find the NUL terminator, return its byte length (or -1).</summary>
    private static int UnicodeEnd(ReadOnlySpan<byte> s)
    {
        // The search steps in two-byte units from offset 0, so a terminator is only matched on a
        // UTF-16 character boundary.
        for (int i = 0; i + 1 < s.Length; i += 2)
        {
            if (s[i] == 0 && s[i + 1] == 0)
                return i;
            // This limit is checked while scanning, so a name that never ends fails after about
            // 128 KiB instead of waiting for the MaxPending limit.
            if (i > 128 * 1024) throw new MapiFormatException("FastTransfer name too long");
        }
        return -1;
    }

    /// <summary>Decodes one scalar/blob value, returning bytes consumed (0 = need more data).</summary>
    private static int TryValue(ReadOnlySpan<byte> s, ushort type, out object? value)
    {
        value = null;
        int length = s.Length;
        // Guard so the locals to the side are read only when present.
        int Fixed(int size) => length >= size ? size : 0;

        switch (type)
        {
            case 0x0002:
            {
                if (Fixed(2) == 0) return 0;
                value = BinaryPrimitives.ReadInt16LittleEndian(s);
                return 2;
            }
            case 0x0003:
            {
                if (Fixed(4) == 0) return 0;
                value = BinaryPrimitives.ReadInt32LittleEndian(s);
                return 4;
            }
            case 0x000A:
            {
                if (Fixed(4) == 0) return 0;
                value = new MapiErrorValue(BinaryPrimitives.ReadUInt32LittleEndian(s));
                return 4;
            }
            case 0x0004:
            {
                if (Fixed(4) == 0) return 0;
                value = BinaryPrimitives.ReadSingleLittleEndian(s);
                return 4;
            }
            case 0x0005:
            case 0x0007:
            {
                if (Fixed(8) == 0) return 0;
                value = BinaryPrimitives.ReadDoubleLittleEndian(s);
                return 8;
            }
            case 0x0006:
            case 0x0014:
            {
                if (Fixed(8) == 0) return 0;
                value = BinaryPrimitives.ReadInt64LittleEndian(s);
                return 8;
            }
            case 0x0040:
            {
                if (Fixed(8) == 0) return 0;
                value = PropertyValueCodec.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(s));
                return 8;
            }
            case 0x000B:
            {
                if (Fixed(2) == 0) return 0;
                value = BinaryPrimitives.ReadUInt16LittleEndian(s) != 0;
                return 2;
            }
            case 0x0048:
            {
                if (Fixed(16) == 0) return 0;
                value = new Guid(s.Slice(0, 16));
                return 16;
            }
            case 0x000D:
            case 0x001E:
            case 0x001F:
            case 0x00FB:
            case 0x0102:
            {
                if (s.Length < 4) return 0;
                uint blobLength = BinaryPrimitives.ReadUInt32LittleEndian(s);
                // Lengths above 64 MiB are rejected before waiting. This also keeps 4 + blobLength
                // well within int range for the cast below.
                if (blobLength > 64u << 20)
                    throw new MapiFormatException("FastTransfer value too large");
                if (s.Length < 4 + blobLength) return 0;
                var body = s.Slice(4, (int)blobLength);
                value = type switch
                {
                    0x001E => System.Text.Encoding.Latin1.GetString(body).TrimEnd('\0'),
                    0x001F => System.Text.Encoding.Unicode.GetString(body).TrimEnd('\0'),
                    _ => body.ToArray(),
                };
                return (int)(4 + blobLength);
            }
            default:
                throw new MapiFormatException($"Unsupported FastTransfer property type 0x{type:X4}");
        }
    }

    /// <summary>Shapes collected multi-value items into the array type the reader expects.</summary>
    private static object? ToArray(ushort single, List<object?> items) => single switch
    {
        0x0002 => items.Select(i => (short)i!).ToArray(),
        0x0003 => items.Select(i => (int)i!).ToArray(),
        0x0004 => items.Select(i => (float)i!).ToArray(),
        0x0005 or 0x0007 => items.Select(i => (double)i!).ToArray(),
        0x0006 or 0x0014 => items.Select(i => (long)i!).ToArray(),
        0x0040 => items.Select(i => (DateTime)i!).ToArray(),
        0x0048 => items.Select(i => (Guid)i!).ToArray(),
        0x001E or 0x001F => items.Select(i => (string)i!).ToArray(),
        0x0102 => items.Select(i => (byte[])i!).ToArray(),
        _ => items.ToArray(),
    };
}

/// <summary>The (set, kind, name) triple that names a user-defined property in a FastTransfer stream.</summary>
public sealed record FxNamedProperty(Guid PropertySet, uint? Lid, string? Name);
