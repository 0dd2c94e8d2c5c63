/*
 * Unwraps and builds RPC_HEADER_EXT framed buffers. Decode reads one chunk per loop pass: it
 * checks the header, undoes the XOR mask, inflates compressed chunks through MapiLz77.Decompress
 * and appends the result to one output, until a chunk carries FlagLast. The total decoded size is
 * held under MaxDecodedPayload. Encode emits a single uncompressed chunk marked last. MapiLz77's
 * Decompress and Compress share one token layout: 32-bit flag groups read from the high bit, a
 * literal byte for each 0 bit, a two-byte distance/length token for each 1 bit, and length
 * extensions through a nibble byte that two long matches share.
 */
namespace Evribex.Protocols.Mapi.Wire;
using System.Buffers.Binary;

/// <summary>
/// [MS-OXCRPC] §2.2.1.6 RPC_HEADER_EXT framing: 8-byte header (Version,
/// Flags, Size, SizeActual), optional MS-OXCRPC §3.1.4.2.4.3 LZ77
/// compression, optional XOR-0xA5 flag. Chunks chain via LAST_BUFFER.
/// </summary>
public static class RpcExtBuffer
{
    public const ushort FlagCompressed = 0x0001;
    public const ushort FlagXorMagic = 0x0002;
    public const ushort FlagLast = 0x0004;
    public const int HeaderSize = 8;

    /// <summary>Hard cap on decoded output across chunks.</summary>
    public const int MaxDecodedPayload = 1 << 20;

    public static byte[] Decode(ReadOnlySpan<byte> input)
    {
        // Twice the input length, clamped between 64 and MaxDecodedPayload; a 10-byte input gives
        // 64 and a 100-byte input gives 200.
        var output = new MapiWriter(Math.Min(Math.Max(64, input.Length * 2), MaxDecodedPayload));
        var reader = new MapiReader(input);
        while (true)
        {
            // Each loop pass consumes exactly one chunk, and fewer than 8 remaining bytes cannot
            // hold its header.
            if (reader.Remaining < HeaderSize)
                throw new MapiFormatException("Truncated RPC_HEADER_EXT");
            ushort version = reader.ReadUInt16();
            ushort flags = reader.ReadUInt16();
            ushort size = reader.ReadUInt16();
            ushort sizeActual = reader.ReadUInt16();
            if (version != 0)
                throw new MapiFormatException($"Unsupported RPC_HEADER_EXT version {version}");
            // Any bit outside the three known flags rejects the chunk; flags 0x0008, for example,
            // throw.
            if ((flags & ~(FlagCompressed | FlagXorMagic | FlagLast)) != 0)
                throw new MapiFormatException($"Unknown RPC_HEADER_EXT flags 0x{flags:X4}");
            // Size counts the stored bytes after the header, so they must all be present in what
            // remains.
            if (size > reader.Remaining)
                throw new MapiFormatException("RPC_HEADER_EXT size exceeds buffer");

            var data = reader.ReadByteArray(size);

            // The XOR mask is undone before decompression.
            if ((flags & FlagXorMagic) != 0)
                for (int i = 0; i < data.Length; i++)
                    data[i] ^= 0xA5;

            if ((flags & FlagCompressed) != 0)
            {
                // The declared SizeActual is checked before decompressing, so no chunk can make
                // Decompress allocate past the running cap.
                if (output.Length + sizeActual > MaxDecodedPayload)
                    throw new MapiFormatException("Decoded ROP payload too large");
                data = MapiLz77.Decompress(data, sizeActual);
            }
            else if (sizeActual != size)
            {
                // Without compression the stored bytes are the payload, so both sizes must match.
                throw new MapiFormatException("SizeActual differs from Size for an uncompressed buffer");
            }

            // Rechecked on the real length so uncompressed chunks are capped too.
            if (output.Length + data.Length > MaxDecodedPayload)
                throw new MapiFormatException("Decoded ROP payload too large");
            output.WriteBytes(data);
            // Only FlagLast ends the chain, and any bytes after that chunk are left unread.
            if ((flags & FlagLast) != 0) break;
            if (reader.AtEnd) throw new MapiFormatException("Missing last RPC_HEADER_EXT");
        }
        return output.ToArray();
    }

    /// <summary>Single-chunk uncompressed encode, enough for everything we send.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> payload)
    {
        // Size is a 16-bit field, so one chunk holds at most 65535 bytes.
        if (payload.Length > ushort.MaxValue)
            throw new MapiFormatException("Payload too large for one RPC_HEADER_EXT");
        var writer = new MapiWriter(payload.Length + HeaderSize);
        writer.WriteUInt16(0);
        // Version 0 and the single chunk is flagged last; the equal Size and SizeActual satisfy
        // Decode's check for uncompressed chunks.
        writer.WriteUInt16(FlagLast);
        writer.WriteUInt16((ushort)payload.Length);
        writer.WriteUInt16((ushort)payload.Length);
        writer.WriteBytes(payload);
        return writer.ToArray();
    }
}

/// <summary>
/// The MS-OXCRPC §3.1.4.2.4.3 LZ77 variant: bit groups of 32, then a
/// 2-byte match token under the bits, high bit first.
/// </summary>
public static class MapiLz77
{
    /// <summary>
    /// Decode to exactly <paramref name="expectedSize"/> bytes. Throws on
    /// overrun, bad distance, or a stream that can't reach the end.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> input, int expectedSize)
    {
        // Also bounds callers other than Decode, which checks the cap itself.
        if (expectedSize < 0 || expectedSize > RpcExtBuffer.MaxDecodedPayload)
            throw new MapiFormatException("Invalid decompressed size");
        var output = new byte[expectedSize];
        // nibblePos is -1 while no shared length byte has a free high nibble.
        int dst = 0, src = 0, nibblePos = -1;

        while (dst < expectedSize)
        {
            // A four-byte little-endian flag word precedes every group, even when fewer than 32
            // symbols remain.
            if (src + 4 > input.Length)
                throw new MapiFormatException("LZ77: truncated flag group");
            uint bits = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(src, 4));
            src += 4;

            // Decoding stops mid-group once the output is full, so unused low bits are never read.
            for (int bit = 31; bit >= 0 && dst < expectedSize; bit--)
            {
                if (((bits >> bit) & 1) == 0)
                {
                    if (src >= input.Length)
                        throw new MapiFormatException("LZ77: truncated literal");
                    output[dst++] = input[src++];
                    continue;
                }
                if (src + 2 > input.Length)
                    throw new MapiFormatException("LZ77: truncated match");
                ushort token = BinaryPrimitives.ReadUInt16LittleEndian(input.Slice(src, 2));
                src += 2;
                // The high 13 bits hold distance minus 1 and the low 3 bits hold length minus 3;
                // token 0x0012 gives distance 3 and a 5-byte match.
                int distance = (token >> 3) + 1;
                int run = token & 0x07;
                // Seven marks a saturated field, so the length continues in the nibble, byte or
                // word extensions that follow.
                if (run == 7)
                {
                    // Nibble length extension: 4-bit half of a shared
                    // byte, then a byte or word when saturated.
                    if (nibblePos < 0)
                    {
                        if (src >= input.Length) throw new MapiFormatException("LZ77: truncated nibble");
                        nibblePos = src++;
                        run = input[nibblePos] & 0x0F;
                    }
                    else
                    {
                        run = input[nibblePos] >> 4;
                        nibblePos = -1;
                    }
                    // A full nibble adds a byte, so the length becomes that byte plus 25; a nibble
                    // of 4 gives 4 + 7 + 3 = 14.
                    if (run == 0x0F)
                    {
                        if (src >= input.Length) throw new MapiFormatException("LZ77: truncated length byte");
                        run = input[src++];
                        // The word holds the whole length minus 3, which the -22 +15 +7 steps
                        // restore; a word of 300 gives a 303-byte match.
                        if (run == 0xFF)
                        {
                            if (src + 2 > input.Length) throw new MapiFormatException("LZ77: truncated length word");
                            run = BinaryPrimitives.ReadUInt16LittleEndian(input.Slice(src, 2));
                            src += 2;
                            if (run < 22) throw new MapiFormatException("LZ77: invalid length word");
                            run -= 22;
                        }
                        run += 0x0F;
                    }
                    run += 0x07;
                }
                run += 3;

                if (distance > dst)
                    throw new MapiFormatException("LZ77: match before start of output");
                if (run > expectedSize - dst)
                    throw new MapiFormatException("LZ77: match exceeds declared size");
                // The copy goes byte by byte so overlapping matches repeat recent output; distance
                // 1 with run 5 repeats one byte five times.
                for (int i = 0; i < run; i++) { output[dst] = output[dst - distance]; dst++; }
            }
        }
        return output;
    }

    /// <summary>
    /// Encode <paramref name="input"/>; the output decodes with
    /// <see cref="Decompress"/>. Keeps matches at length ≥ 3 with a
    /// distance within 13 bits.
    /// </summary>
    public static byte[] Compress(ReadOnlySpan<byte> input)
    {
        var output = new MapiWriter(input.Length + input.Length / 8 + 16);
        int src = 0, nibblePos = -1;
        while (src < input.Length)
        {
            // Reserve a four-byte bit group, then fill it with up to 32
            // symbols and patch the bits in afterwards.
            int groupAt = output.ReserveUInt32();
            uint bits = 0;

            for (int bit = 31; bit >= 0 && src < input.Length; bit--)
            {
                // Longest match in the 8 KiB window.
                int bestLen = 0, bestDist = 0;
                // 8192 back is the largest distance whose value minus 1 fits the token's 13 bits.
                int windowStart = Math.Max(0, src - 8192);
                for (int cand = src - 1; cand >= windowStart; cand--)
                {
                    int len = 0;
                    // Matches may run past src into bytes they themselves produce, which the
                    // decoder's byte-wise copy reproduces; the 0xFFFC cap keeps the length word
                    // within 16 bits.
                    while (src + len < input.Length && input[cand + len] == input[src + len] && len < 0xFFFC)
                        len++;
                    if (len > bestLen) { bestLen = len; bestDist = src - cand; }
                    // The search stops at the nearest match of 64 bytes or more instead of
                    // scanning the rest of the window.
                    if (bestLen >= 0x40) break;
                }

                // Matches shorter than three bytes go out as literals and leave their bit 0.
                if (bestLen < 3)
                {
                    output.WriteByte(input[src++]);
                    continue;
                }
                bits |= 1u << bit;
                int run = bestLen - 3;
                int run7 = Math.Min(run, 7);
                output.WriteUInt16((ushort)(((bestDist - 1) << 3) | run7));

                if (run7 == 7)
                {
                    int x = run - 7;
                    int nib = Math.Min(x, 15);
                    // This mirrors the decoder: the nibble byte follows the token of the first
                    // long match, and the second long match fills its high half in place.
                    if (nibblePos < 0) { nibblePos = output.Length; output.WriteByte((byte)nib); }
                    else { output.PatchByte(nibblePos, (byte)(output.ByteAt(nibblePos) | (nib << 4))); nibblePos = -1; }
                    if (nib == 15)
                    {
                        int rest = x - 15;
                        // Below 255 the byte holds the excess; bestLen 40 gives run 37, nibble 15
                        // and byte 15, which decodes as 15 + 15 + 7 + 3.
                        if (rest < 0xFF) output.WriteByte((byte)rest);
                        else { output.WriteByte(0xFF); output.WriteUInt16((ushort)(rest + 15 + 7)); }
                    }
                }
                src += bestLen;
            }

            // Bits for unused symbols stay 0 in a final short group.
            output.PatchUInt32(groupAt, bits);
        }

        return output.ToArray();
    }
}
