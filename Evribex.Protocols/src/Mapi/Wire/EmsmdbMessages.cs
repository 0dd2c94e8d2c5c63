/*
 * Parses the request bodies of the connect, execute, disconnect and notification-wait calls, and
 * builds the matching response bodies, using MapiReader and MapiWriter. Each parser reads its
 * fixed fields in wire order, then validates and skips the trailing auxiliary buffer with SkipAux.
 * Any bounds failure surfaces as MapiFormatException. Each builder writes a status code and an
 * error code first and ends with a zero 32-bit auxiliary size. SplitRopPayload and JoinRopPayload
 * convert between an execute payload and its separate ROP bytes and handle table.
 */
using System.Buffers.Binary;

namespace Evribex.Protocols.Mapi.Wire;

/// <summary>The Execute() method's request/response framing
/// ([MS-OXCRPC] 2.2.3.1.1).</summary>
public static class EmsmdbMessages
{
    public const uint ExecuteFlagNoCompression = 0x01;
    public const uint ExecuteFlagNoXorMagic = 0x02;
    public const uint ExecuteFlagChain = 0x04;

    /// <summary>The maximum size of the auxiliary buffer.</summary>
    public const int MaxAuxBuffer = 0x10000;

    /// <summary>
    /// Reads a 32-bit auxiliary size and advances past that many bytes without interpreting them.
    /// The size must fit both the 0x10000 cap and the bytes left, so the cast to int cannot
    /// overflow. Bytes after the auxiliary buffer are not checked.
    /// </summary>
    public static void SkipAux(ref MapiReader r)
    {
        var cb = r.ReadUInt32();
        if (cb > MaxAuxBuffer || cb > (uint)r.Remaining)
            throw new MapiFormatException("Auxiliary buffer size invalid");
        r.Skip((int)cb);
    }

    /// <summary>
    /// Connect request body: the user DN, flags, code page and locale IDs,
    /// followed by the auxiliary buffer.
    /// </summary>
    public sealed record ConnectRequest(
        string UserDn,
        uint Flags,
        uint DefaultCodePage,
        uint LcidSort,
        uint LcidString);

    /// <summary>
    /// Fields are read strictly in order: a NUL-terminated 8-bit DN, four 32-bit values, then the
    /// auxiliary buffer. A body that ends early throws MapiFormatException from the reader.
    /// </summary>
    public static ConnectRequest ParseConnect(ReadOnlySpan<byte> body)
    {
        var r = new MapiReader(body);
        var dn = r.ReadString8();
        var flags = r.ReadUInt32();
        var cp = r.ReadUInt32();
        var lc1 = r.ReadUInt32();
        var lc2 = r.ReadUInt32();
        SkipAux(ref r);
        return new ConnectRequest(dn, flags, cp, lc1, lc2);
    }

    public sealed record ExecuteRequest(uint Flags, byte[] RopBuffer, uint MaxRopOut);

    public static ExecuteRequest ParseExecute(ReadOnlySpan<byte> body)
    {
        var r = new MapiReader(body);
        var flags = r.ReadUInt32();
        var cb = r.ReadUInt32();
        // The unsigned size is checked against both the remaining bytes and a 0x100000 cap before
        // the int cast, so a value such as 0xFFFFFFFF is rejected rather than turned negative.
        if (cb > (uint)r.Remaining || cb > 0x100000u)
            throw new MapiFormatException("RopBufferSize exceeds body");
        var rop = r.ReadByteArray((int)cb);
        var maxOut = r.ReadUInt32();
        SkipAux(ref r);
        return new ExecuteRequest(flags, rop, maxOut);
    }

    /// <summary>EcDoDisconnect request body: the auxiliary buffer only.</summary>
    public static void ParseDisconnect(ReadOnlySpan<byte> body)
    {
        var r = new MapiReader(body);
        // A body with fewer than four bytes, including an empty one, is accepted without reading
        // anything; otherwise the auxiliary buffer is validated.
        if (r.Remaining >= 4) SkipAux(ref r);
    }

    /// <summary>Notification wait request body: a 32-bit value followed by
    /// the auxiliary buffer.</summary>
    public static uint ParseNotificationWait(ReadOnlySpan<byte> body)
    {
        var r = new MapiReader(body);
        var timeout = r.ReadUInt32();
        SkipAux(ref r);
        return timeout;
    }

    // ---------------------------------------------------------------
    // Response bodies
    // ---------------------------------------------------------------

    public static byte[] BuildConnectResponse(
        uint statusCode, uint errorCode, uint pollsMax, uint retryCount,
        uint retryDelay, string dnPrefix, string displayName)
    {
        var w = new MapiWriter(256);
        w.WriteUInt32(statusCode);
        w.WriteUInt32(errorCode);
        w.WriteUInt32(pollsMax);
        w.WriteUInt32(retryCount);
        w.WriteUInt32(retryDelay);
        w.WriteString8(dnPrefix);
        w.WriteUnicodeString(displayName);
        w.WriteUInt32(0); // no auxiliary buffer
        return w.ToArray();
    }

    public static byte[] BuildExecuteResponse(
        uint statusCode, uint errorCode, uint flags,
        ReadOnlySpan<byte> ropBuffer)
    {
        var w = new MapiWriter(ropBuffer.Length + 24);
        w.WriteUInt32(statusCode);
        w.WriteUInt32(errorCode);
        w.WriteUInt32(flags);
        // The ROP buffer gets a 32-bit length prefix so a reader knows where the trailing
        // auxiliary size begins.
        w.WriteUInt32((uint)ropBuffer.Length);
        w.WriteBytes(ropBuffer);
        w.WriteUInt32(0);
        return w.ToArray();
    }

    public static byte[] BuildDisconnectResponse(uint statusCode, uint errorCode)
    {
        var w = new MapiWriter(12);
        w.WriteUInt32(statusCode);
        w.WriteUInt32(errorCode);
        w.WriteUInt32(0);
        return w.ToArray();
    }

    public static byte[] BuildNotificationWaitResponse(uint statusCode, uint errorCode, bool eventPending)
    {
        var w = new MapiWriter(16);
        w.WriteUInt32(statusCode);
        w.WriteUInt32(errorCode);
        w.WriteUInt32(eventPending ? 1u : 0u);
        w.WriteUInt32(0);
        return w.ToArray();
    }

    // ---------------------------------------------------------------
    // The rgbOut packing inside an Execute response
    // ---------------------------------------------------------------

    /// <summary>
    /// An Execute response's rgbOut is a ROP response buffer: a RopSize
    /// prefix that counts its own two bytes, the ROP response bytes, then
    /// the server object handle table.
    /// </summary>
    public static (byte[] RopResponses, uint[] Handles) SplitRopPayload(ReadOnlySpan<byte> payload)
    {
        var r = new MapiReader(payload);
        // RopSize includes its own two bytes. A 10-byte payload starting with RopSize 6 yields 4
        // ROP bytes and 4 remaining bytes, which become one handle. Values below 2 would give a
        // negative length and are rejected.
        var ropSize = r.ReadUInt16();
        if (ropSize < 2 || ropSize > payload.Length)
            throw new MapiFormatException("RopSize out of range");
        var rops = r.ReadByteArray(ropSize - 2);
        var rest = r.Remaining;
        if (rest % 4 != 0) throw new MapiFormatException("Handle table not a multiple of 4 bytes");
        // Every byte after the ROP bytes belongs to the handle table, which must split into whole
        // 32-bit handles and holds at most 255 of them.
        if (rest / 4 > 255) throw new MapiFormatException("Handle table too large");
        var handles = r.ReadUInt32Array(rest / 4);
        return (rops, handles);
    }

    public static byte[] JoinRopPayload(ReadOnlySpan<byte> ropResponses, IReadOnlyList<uint> handles)
    {
        var w = new MapiWriter(ropResponses.Length + 2 + handles.Count * 4);
        // Inverse of SplitRopPayload: the prefix adds 2 for itself, so 4 ROP bytes produce RopSize
        // 6. The handles follow with no count of their own.
        w.WriteUInt16((ushort)(ropResponses.Length + 2));
        w.WriteBytes(ropResponses);
        foreach (var h in handles) w.WriteUInt32(h);
        return w.ToArray();
    }
}
