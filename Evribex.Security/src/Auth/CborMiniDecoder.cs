/*
 * Decodes a bounded subset of CBOR from a byte span into plain .NET values: integers as long, byte
 * strings as byte[], text as string, arrays as object?[], maps as Dictionary<object, object?>, and
 * booleans and null. The three public entry points apply the same size cap, then call ReadItem at
 * depth 0 with an offset that every read advances. ReadItem takes the head byte, gets its argument
 * from ReadArg and recurses into arrays and maps. Only definite lengths are accepted, tags and
 * indefinite lengths are refused, and truncation, depth and size violations raise
 * CryptographicException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Security.Auth;

internal static class CborMiniDecoder
{
    /// <summary>
    /// Every public entry point checks this before decoding, which keeps offsets small enough that
    /// the offset + n checks in ReadArg cannot overflow.
    /// </summary>
    private const int MaxCborInputBytes = 128 * 1024;

    /// <summary>
    /// The top-level item is depth 0, so containers may nest 16 levels below it, and an item at
    /// depth 17 throws.
    /// </summary>
    private const int MaxCborRecursionDepth = 16;

    /// <summary>
    /// Upper bound on array elements and map pairs, checked before the array or dictionary is
    /// allocated.
    /// </summary>
    private const int MaxCborContainerItems = 256;

    /// <summary>
    /// Keys become strings through ToString, so the integer key 1 and the text key "1" fall on the
    /// same entry and the later one wins. Bytes after the first item are ignored.
    /// </summary>
    public static Dictionary<string, object?> DecodeMap(ReadOnlySpan<byte> data)
    {
        if (data.Length > MaxCborInputBytes)
        {
            throw new CryptographicException($"CBOR payload exceeds maximum allowed size ({MaxCborInputBytes} bytes).");
        }

        var offset = 0;
        var obj = ReadItem(data, ref offset, 0);
        if (obj is not Dictionary<object, object?> map)
        {
            throw new CryptographicException("Expected CBOR map.");
        }

        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var kv in map)
        {
            result[kv.Key.ToString()!] = kv.Value;
        }

        return result;
    }

    /// <summary>
    /// Each key goes through Convert.ToInt32, so an integer key beyond int range, or a key Convert
    /// cannot turn into an int, throws from Convert rather than as CryptographicException.
    /// </summary>
    public static Dictionary<int, object?> DecodeIntKeyMap(ReadOnlySpan<byte> data)
    {
        if (data.Length > MaxCborInputBytes)
        {
            throw new CryptographicException($"CBOR payload exceeds maximum allowed size ({MaxCborInputBytes} bytes).");
        }

        var offset = 0;
        var obj = ReadItem(data, ref offset, 0);
        if (obj is not Dictionary<object, object?> map)
        {
            throw new CryptographicException("Expected COSE CBOR map.");
        }

        var result = new Dictionary<int, object?>();
        foreach (var kv in map)
        {
            result[Convert.ToInt32(kv.Key)] = kv.Value;
        }

        return result;
    }

    /// <summary>
    /// Returns how many bytes the first complete item occupies, so a caller can separate a leading
    /// item from the bytes that follow it.
    /// </summary>
    public static int MeasureSingleItem(ReadOnlySpan<byte> data)
    {
        if (data.Length > MaxCborInputBytes)
        {
            throw new CryptographicException($"CBOR payload exceeds maximum allowed size ({MaxCborInputBytes} bytes).");
        }

        var offset = 0;
        _ = ReadItem(data, ref offset, 0);
        return offset;
    }

    /// <summary>
    /// Reads one item at offset and leaves offset just past it. Depth rises by one for each
    /// element, key or value read inside a container.
    /// </summary>
    private static object? ReadItem(ReadOnlySpan<byte> data, ref int offset, int depth)
    {
        if (depth > MaxCborRecursionDepth)
        {
            throw new CryptographicException($"CBOR nesting depth exceeded maximum allowed ({MaxCborRecursionDepth}).");
        }

        if (offset >= data.Length)
        {
            throw new CryptographicException("Unexpected end of CBOR payload.");
        }

        // For example, 0xA2 gives major type 5 with additional info 2, which is a map of two
        // pairs.
        var initialByte = data[offset++];
        var majorType = initialByte >> 5;
        var additionalInfo = initialByte & 0x1F;
        var arg = ReadArg(data, ref offset, additionalInfo);
        // This is taken after ReadArg, so it counts only the bytes that follow the head and its
        // argument.
        var remaining = data.Length - offset;

        switch (majorType)
        {
            case 0:
                return (long)arg;
            case 1:
                // Negative integers are stored as -1 - n: the head 0x38 0x63 gives arg 99 and the
                // value -100.
                return -1L - (long)arg;
            case 2:
            {
                if (arg > (ulong)remaining)
                {
                    throw new CryptographicException("Truncated CBOR byte string.");
                }
                var bytes = data.Slice(offset, (int)arg).ToArray();
                offset += (int)arg;
                return bytes;
            }
            case 3:
            {
                // Text has a 64 KiB cap on top of the remaining-bytes check.
                if (arg > 64 * 1024 || arg > (ulong)remaining)
                {
                    throw new CryptographicException("Truncated or oversize CBOR text string.");
                }
                var text = Encoding.UTF8.GetString(data.Slice(offset, (int)arg));
                offset += (int)arg;
                return text;
            }
            case 4:
            {
                // Each element takes at least one byte, so a count larger than the bytes left
                // cannot be valid and is refused before allocating.
                if (arg > MaxCborContainerItems || arg > (ulong)remaining)
                {
                    throw new CryptographicException("Truncated or oversize CBOR array count.");
                }
                var count = (int)arg;
                var list = new object?[count];
                for (var i = 0; i < count; i++)
                {
                    list[i] = ReadItem(data, ref offset, depth + 1);
                }
                return list;
            }
            case 5:
            {
                // A pair needs at least two bytes. The first test short-circuits, so arg * 2 is
                // only computed for counts up to 256 and cannot overflow.
                if (arg > MaxCborContainerItems || arg * 2 > (ulong)remaining)
                {
                    throw new CryptographicException("Truncated or oversize CBOR map count.");
                }
                var count = (int)arg;
                var map = new Dictionary<object, object?>(count);
                for (var i = 0; i < count; i++)
                {
                    // A null key (CBOR null or undefined) is stored as the empty string because
                    // Dictionary keys cannot be null. A repeated key overwrites the earlier value.
                    var key = ReadItem(data, ref offset, depth + 1) ?? string.Empty;
                    var value = ReadItem(data, ref offset, depth + 1);
                    map[key] = value;
                }
                return map;
            }

            // Values 20 and 21 are false and true, and 22 and 23 (null and undefined) both map to
            // null. Any other value comes back as the raw ulong argument, so a float after 0xF9,
            // 0xFA or 0xFB is returned as its bit pattern.
            case 7:
                return additionalInfo switch
                {
                    20 => false,
                    21 => true,
                    22 or 23 => null,
                    _ => arg
                };
            // Major type 6 (tags) ends up here.
            default:
                throw new CryptographicException($"Unsupported CBOR major type {majorType}.");
        }
    }

    /// <summary>
    /// Additional info below 24 is the value itself. Values 24 to 27 read 1, 2, 4 or 8 big-endian
    /// bytes after the head, so 0x19 0x01 0x00 gives 256.
    /// </summary>
    private static ulong ReadArg(ReadOnlySpan<byte> data, ref int offset, int addInfo)
    {
        if (addInfo < 24)
        {
            return (ulong)addInfo;
        }
        if (addInfo == 24)
        {
            if (offset + 1 > data.Length)
            {
                throw new CryptographicException("Truncated CBOR uint8.");
            }
            return data[offset++];
        }
        if (addInfo == 25)
        {
            if (offset + 2 > data.Length)
            {
                throw new CryptographicException("Truncated CBOR uint16.");
            }
            var value = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
            offset += 2;
            return value;
        }
        if (addInfo == 26)
        {
            if (offset + 4 > data.Length)
            {
                throw new CryptographicException("Truncated CBOR uint32.");
            }
            var value = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
            offset += 4;
            return value;
        }
        if (addInfo == 27)
        {
            if (offset + 8 > data.Length)
            {
                throw new CryptographicException("Truncated CBOR uint64.");
            }
            var value = BinaryPrimitives.ReadUInt64BigEndian(data.Slice(offset, 8));
            offset += 8;
            return value;
        }

        // 28 to 30 are reserved and 31 marks an indefinite length, and both are refused.
        throw new CryptographicException($"Unsupported CBOR indefinite/reserved length ({addInfo}).");
    }
}
